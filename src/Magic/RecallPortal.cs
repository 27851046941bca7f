/*
 * Keeps a recall portal's shared state in its ZDO and animates its closing on every client. Used
 * broadcasts an RPC; only the owner's handler writes the closing tick, and only the first time.
 * Each client's Update turns that tick into elapsed network seconds and shrinks the portal over
 * ShrinkSeconds. The owner destroys it after the shrink, or when the stored end tick has passed.
 * MayEnter reads the caster id, guild and closing state from the same ZDO.
 */
using GaldrMagic.Tools;
using UnityEngine;

namespace GaldrMagic.Magic
{
    public class RecallBolt : MonoBehaviour
    {
        public bool Done;
    }

    /// <summary>A portal the recall spell dropped. Stepping into it is handled
    /// by <see cref="RecallTrigger"/>; this end only shrinks away once used
    /// or when its time is up.</summary>
    public class RecallPortal : MonoBehaviour
    {
        /// <summary>ZDO tick the portal starts closing, so every client shows the
        /// same thing.</summary>
        public const string ClosingKey = "DGM_recallClosing";
        /// <summary>
        /// RPC name registered in Awake and sent by Used.
        /// </summary>
        const string UsedRpc = "DGM_RecallUsed";
        const float ShrinkSeconds = 1f;
        ZNetView _nview;
        /// <summary>
        /// Scale captured in Awake, the full size the closing shrink starts from.
        /// </summary>
        Vector3 _scale;

        void Awake()
        {
            _nview = GetComponent<ZNetView>();
            _scale = transform.localScale;
            // The long parameter is the sender's id and is ignored.
            if (_nview != null && _nview.IsValid())
                _nview.Register(UsedRpc, (long _) => MarkClosing());
        }

        /// <summary>You went home through this one.</summary>
        public void Used()
        {
            if (_nview != null && _nview.IsValid())
                _nview.InvokeRPC(ZNetView.Everybody, UsedRpc);
        }

        void MarkClosing()
        {
            // Only the owner writes, and a non-zero tick is kept, so repeated Used calls keep the
            // first closing time.
            if (_nview == null || !_nview.IsValid() || !_nview.IsOwner() ||
                _nview.GetZDO().GetLong(ClosingKey, 0) != 0) return;
            _nview.GetZDO().Set(ClosingKey, ZNet.instance.GetTime().Ticks);
            Log.Debug("Recall portal used: closing");
        }

        float ClosingFor()
        {
            long at = _nview != null && _nview.IsValid()
                ? _nview.GetZDO().GetLong(ClosingKey, 0) : 0;
            if (at == 0 || ZNet.instance == null) return -1f;
            // Seconds since closing began, on network time; -1 means the portal is not closing.
            return (float)(ZNet.instance.GetTime() - new System.DateTime(at)).TotalSeconds;
        }

        /// <summary>Who may step in. Nobody, once someone has used it.</summary>
        public bool MayEnter(Player player)
        {
            var zdo = _nview != null && _nview.IsValid() ? _nview.GetZDO() : null;
            if (zdo == null || zdo.GetBool("DGM_recallClosed", false) ||
                zdo.GetLong(ClosingKey, 0) != 0) return false;
            // The caster may always enter an open portal; others need a non-zero stored guild
            // equal to their own, so a portal with guild 0 admits only its caster.
            if (zdo.GetLong("DGM_recallCaster", 0) == player.GetPlayerID()) return true;
            int guild = zdo.GetInt("DGM_recallGuild", 0);
            var mine = Tools.GuildBridge.GuildIdOf(player);
            return guild != 0 && mine.HasValue && mine.Value == guild;
        }

        void Update()
        {
            float closing = ClosingFor();
            if (closing >= 0f)
                transform.localScale = _scale *
                    Mathf.Clamp01(1f - closing / ShrinkSeconds);
            // Non-owners only animate; destruction is left to the owner.
            if (_nview == null || !_nview.IsValid() || !_nview.IsOwner() ||
                ZNet.instance == null) return;
            if (closing >= ShrinkSeconds)
            {
                ZNetScene.instance.Destroy(gameObject);
                return;
            }
            // A missing end tick reads as long.MaxValue, so such a portal never expires by time.
            long end = _nview.GetZDO().GetLong("DGM_recallEnd", long.MaxValue);
            if (ZNet.instance.GetTime().Ticks > end)
            {
                // A portal that expires plays a placement effect; a used one just shrinks and is
                // destroyed.
                Fx.Play("vfx_Place_portal", transform.position);
                ZNetScene.instance.Destroy(gameObject);
            }
        }
    }
}
