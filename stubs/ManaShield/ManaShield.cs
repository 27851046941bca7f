// Stand-in for the ManaShield mod: items that give Mana while carried, and a bubble around a player
// that takes hits and pays for them with that Mana (damage / damagePerMana each), collapsing when
// its Mana can't pay. Written from Galdr Magic's calls (ManaShieldApi) and its patch of Appear.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ManaShield
{
    /// <summary>ManaShield's API: mana items and bubbles, a bubble named by its network id.</summary>
    public static class ManaShieldApi
    {
        /// <summary>ZDO key marking a bubble started through the API (1 = stays put, 2 = follows its owner).</summary>
        public const string ModeKey = "ValvoVex.ManaShield.mode";

        private static readonly Dictionary<string, float> ManaItemsByPrefab = new Dictionary<string, float>();

        /// <summary>Registers (or re-rates) an item that gives Mana while carried; 0 or less takes it off.</summary>
        public static void RegisterManaItem(string prefabName, float mana)
        {
            if (string.IsNullOrEmpty(prefabName)) return;
            if (mana <= 0f) ManaItemsByPrefab.Remove(prefabName);
            else ManaItemsByPrefab[prefabName] = mana;
        }

        public static float GetManaItem(string prefabName) =>
            prefabName != null && ManaItemsByPrefab.TryGetValue(prefabName, out var mana) ? mana : 0f;

        /// <summary>The Mana a player has: the sum over the mana items in their inventory.</summary>
        public static float GetMaxMana(Player player)
        {
            if (player == null) return 0f;
            var inventory = player.GetInventory();
            if (inventory == null) return 0f;
            var total = 0f;
            foreach (var item in inventory.GetAllItems())
            {
                var prefab = item?.m_dropPrefab;
                if (prefab != null) total += GetManaItem(prefab.name) * Mathf.Max(1, item.m_stack);
            }
            return total;
        }

        /// <summary>Live bubbles.</summary>
        public static IEnumerable<Shield.ManaShieldBubble> Bubbles => Shield.ManaShieldBubble.All.Where(b => b != null && !b.Collapsed);

        /// <summary>The local player's live bubble, or ZDOID.None.</summary>
        public static ZDOID LocalBubble
        {
            get
            {
                var local = Player.m_localPlayer;
                var bubble = local != null ? Bubbles.FirstOrDefault(b => b.Owner == local) : null;
                return bubble != null ? bubble.Id : ZDOID.None;
            }
        }

        public static bool HasBubble(Player player) => player != null && Bubbles.Any(b => b.Owner == player);

        public static Shield.ManaShieldBubble GetBubble(ZDOID id) =>
            id == ZDOID.None ? null : Bubbles.FirstOrDefault(b => b.Id == id);

        /// <summary>
        /// Raises a bubble of the given diameter around the player, its centre height metres above their
        /// feet, following them when mobile. It holds the player's Mana; each point takes damagePerMana
        /// damage. ZDOID.None when the player has no Mana or already has a bubble.
        /// </summary>
        public static ZDOID StartBubble(Player player, float diameter, bool mobile, float damagePerMana, float height)
        {
            if (player == null || HasBubble(player)) return ZDOID.None;
            var mana = GetMaxMana(player);
            if (mana <= 0f || damagePerMana <= 0f) return ZDOID.None;
            var bubble = Shield.ManaShieldBubble.Create(player, diameter, mobile, damagePerMana, height, mana);
            return bubble != null ? bubble.Id : ZDOID.None;
        }

        public static void SetBubbleHeight(ZDOID id, float height)
        {
            var bubble = GetBubble(id);
            if (bubble != null) bubble.SetHeight(height);
        }

        public static void StopBubble(ZDOID id)
        {
            var bubble = GetBubble(id);
            if (bubble != null) bubble.Collapse();
        }

        /// <summary>
        /// The bubble takes a hit: true when its Mana paid for the whole damage. When it can't, it
        /// collapses and the hit is not taken (false).
        /// </summary>
        public static bool AbsorbDamage(ZDOID id, float damage, Vector3 point)
        {
            var bubble = GetBubble(id);
            return bubble != null && bubble.Absorb(damage, point);
        }

        /// <summary>Forgets the mana items and removes every bubble (a fresh world).</summary>
        public static void Reset()
        {
            ManaItemsByPrefab.Clear();
            foreach (var bubble in Shield.ManaShieldBubble.All.ToArray()) bubble?.Collapse();
        }
    }
}

namespace ManaShield.Shield
{
    /// <summary>
    /// A bubble: a networked object with a shield generator's look, holding Mana. Appear runs once
    /// before its first frame (its "appear" effect); bubbles started through the API carry a mode in
    /// their ZDO.
    /// </summary>
    public class ManaShieldBubble : MonoBehaviour
    {
        internal static readonly List<ManaShieldBubble> All = new List<ManaShieldBubble>();

        public Player Owner;
        public float Diameter;
        public bool Mobile;
        public float DamagePerMana;
        public float Height;
        public float Mana;
        public float MaxMana;
        public Vector3 Anchor;
        public ZDOID Id = ZDOID.None;

        /// <summary>Appear ran (it didn't when a patch skipped it).</summary>
        public bool Appeared;
        public bool Collapsed;
        /// <summary>Damage taken so far.</summary>
        public float Absorbed;
        /// <summary>Where the last hit landed.</summary>
        public Vector3 LastHitPoint;

        internal static ManaShieldBubble Create(Player owner, float diameter, bool mobile, float damagePerMana, float height, float mana)
        {
            var go = new GameObject("ManaShieldBubble");
            var nview = go.AddComponent<ZNetView>();
            // Its generator bursts when the bubble comes down (an ordinary bubble's look).
            var burst = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("vfx_StaffShield") : null;
            go.AddComponent<ShieldGenerator>().m_shieldStop.m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = burst } };
            var bubble = go.AddComponent<ManaShieldBubble>();
            bubble.Owner = owner;
            bubble.Diameter = Mathf.Max(0.1f, diameter);
            bubble.Mobile = mobile;
            bubble.DamagePerMana = damagePerMana;
            bubble.Height = height;
            bubble.Mana = bubble.MaxMana = mana;
            bubble.Anchor = owner.transform.position;
            go.transform.localScale = Vector3.one * bubble.Diameter;
            bubble.Place();
            var zdo = nview.IsValid() ? nview.GetZDO() : null;
            if (zdo != null)
            {
                zdo.Set(ManaShieldApi.ModeKey, mobile ? 2 : 1);
                bubble.Id = zdo.m_uid;
            }
            All.Add(bubble);
            return bubble;
        }

        private void Start()
        {
            Appear();
        }

        /// <summary>Shows the bubble coming up (sets Appeared). Galdr Magic skips it for API bubbles.</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void Appear()
        {
            Appeared = true;
        }

        private void Update()
        {
            if (Collapsed) return;
            if (Owner == null || Owner.IsDead())
            {
                Collapse();
                return;
            }
            Place();
        }

        internal void SetHeight(float height)
        {
            Height = height;
            Place();
        }

        private void Place()
        {
            var feet = Mobile && Owner != null ? Owner.transform.position : Anchor;
            transform.position = feet + Vector3.up * Height;
        }

        internal bool Absorb(float damage, Vector3 point)
        {
            if (Collapsed) return false;
            LastHitPoint = point;
            var cost = damage / DamagePerMana;
            if (cost > Mana + 1e-4f)
            {
                Collapse();
                return false;
            }
            Mana = Mathf.Max(0f, Mana - cost);
            Absorbed += damage;
            return true;
        }

        /// <summary>Takes the bubble down, playing its generator's stop effect.</summary>
        public void Collapse()
        {
            if (Collapsed) return;
            Collapsed = true;
            All.Remove(this);
            var generator = GetComponent<ShieldGenerator>();
            if (generator != null && generator.m_shieldStop != null)
            {
                generator.m_shieldStop.Create(transform.position, transform.rotation);
            }
            // Through the network scene, so the bubble's ZDO goes too.
            var nview = GetComponent<ZNetView>();
            if (nview != null) nview.Destroy();
            else Destroy(gameObject);
        }

        private void OnDestroy()
        {
            Collapsed = true;
            All.Remove(this);
        }
    }
}

namespace ManaShield
{
    /// <summary>The ManaShield plug-in, for a host that loads it (Chainloader.Load) so it is listed as installed.</summary>
    [BepInEx.BepInPlugin(Guid, "Mana Shield", Version)]
    public class ManaShieldPlugin : BepInEx.BaseUnityPlugin
    {
        public const string Guid = "ValvoVex.ManaShield";
        public const string Version = "1.5.2";
    }
}
