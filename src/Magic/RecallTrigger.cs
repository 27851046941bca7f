/*
 * Decides what happens when the local player steps into a recall portal and links that step to the
 * teleport that follows. RecallTrigger checks the parent RecallPortal's MayEnter, then either
 * sends the player home at once or, when Recall.TargetPortalLoaded is set, calls TargetPortal's
 * map-opening prefix found by reflection. Either way it stores the portal in the static Pending
 * with PendingSince. The RecallUsed postfix on Player.TeleportTo reads that shared state, clears
 * it and calls the portal's Used, so Pending must be set before the teleport it should match.
 */
using System.Reflection;
using GaldrMagic.Tools;
using HarmonyLib;
using UnityEngine;

namespace GaldrMagic.Magic
{
    /// <summary>Stepping into the recall portal opens TargetPortal's map, or,
    /// without TargetPortal, sends the player straight home; the teleport is
    /// picked up by <see cref="RecallUsed"/>.</summary>
    public class RecallTrigger : MonoBehaviour
    {
        /// <summary>
        /// Looked up once per game session; _looked caches a failed lookup too, so a missing method
        /// is not searched for again on each entry.
        /// </summary>
        static MethodInfo _openMap;
        static bool _looked;
        /// <summary>
        /// Time of the last accepted entry into this instance's trigger, used as a one-second
        /// debounce.
        /// </summary>
        float _last;

        /// <summary>The portal a pending teleport came from.</summary>
        public static RecallPortal Pending;
        /// <summary>
        /// Time.time at which Pending was set; RecallUsed ignores teleports arriving more than 120
        /// seconds after it.
        /// </summary>
        public static float PendingSince;

        void OnTriggerEnter(Collider other)
        {
            var player = other != null ? other.GetComponent<Player>() : null;
            // Only the local player counts, at most once a second: entries at 10.0 s and 10.6 s
            // accept only the first, while one at 11.2 s is accepted again.
            if (player == null || player != Player.m_localPlayer ||
                Time.time - _last < 1f) return;
            _last = Time.time;
            Log.Guard("RecallTrigger", () =>
            {
                var portal = GetComponentInParent<RecallPortal>();
                if (portal == null || !portal.MayEnter(player))
                {
                    player.Message(MessageHud.MessageType.Center,
                                   "$msg_dgm_recall_denied");
                    return;
                }
                if (!Recall.TargetPortalLoaded)
                {
                    // Pending is set before SendHome so that, if SendHome teleports during the
                    // call, RecallUsed already sees this portal.
                    Pending = portal;
                    PendingSince = Time.time;
                    if (Recall.SendHome(player))
                    {
                        player.Message(MessageHud.MessageType.Center,
                                       "$msg_dgm_recall_home");
                        return;
                    }
                    // A failed send clears Pending, so a later unrelated teleport does not close
                    // this portal.
                    Pending = null;
                    return;
                }
                if (!_looked)
                {
                    _looked = true;
                    // Type.GetType with an assembly-qualified name gives null when that assembly
                    // is not loaded, and the null-conditional keeps _openMap null.
                    _openMap = System.Type.GetType(
                            "TargetPortal.Map+OpenMapOnPortalEnter, TargetPortal")
                        ?.GetMethod("Prefix",
                                    BindingFlags.Static | BindingFlags.Public |
                                    BindingFlags.NonPublic);
                    Log.Debug(_openMap != null
                        ? "Recall: opening TargetPortal's map through " +
                          "TargetPortal.Map.OpenMapOnPortalEnter.Prefix"
                        : "Recall: TargetPortal's map opener wasn't found");
                }
                // The true argument also finds the teleport trigger on an inactive child.
                var world = GetComponentInChildren<TeleportWorldTrigger>(true);
                if (_openMap == null || world == null)
                {
                    player.Message(MessageHud.MessageType.Center,
                                   "$msg_dgm_recall_nomap");
                    return;
                }
                // The prefix is static, hence the null target; world and other are passed
                // positionally as its two arguments. The player picks a destination later on the
                // map, so Pending marks this portal until RecallUsed sees the teleport.
                _openMap.Invoke(null, new object[] { world, other });
                Pending = portal;
                PendingSince = Time.time;
                return;
            });
        }
    }

    /// <summary>Hears about a completed teleport. TargetPortal doesn't say why
    /// anyone moved; it must only count when it's us, so this is the check.</summary>
    [HarmonyPatch(typeof(Player), "TeleportTo")]
    static class RecallUsed
    {
        /// <summary>
        /// Ignores failed teleports, other players and stale records: with Pending set at 100 s, a
        /// teleport at 230 s is skipped and Pending stays. Clearing Pending before Used makes one
        /// entry close the portal at most once.
        /// </summary>
        static void Postfix(Player __instance, bool __result)
        {
            var portal = RecallTrigger.Pending;
            if (!__result || __instance != Player.m_localPlayer ||
                portal == null ||
                Time.time - RecallTrigger.PendingSince > 120f) return;
            RecallTrigger.Pending = null;
            Log.Guard("RecallUsed", portal.Used);
        }
    }
}
