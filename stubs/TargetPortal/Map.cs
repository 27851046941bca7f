// Stand-in for the TargetPortal mod (assembly TargetPortal): stepping into a portal opens the large
// map to pick a destination, and picking one teleports the local player there. Galdr Magic calls
// TargetPortal.Map+OpenMapOnPortalEnter.Prefix(trigger, collider) through reflection; the host (or a
// test) picks the destination with Map.ChooseDestination.
using UnityEngine;

namespace TargetPortal
{
    public static class Map
    {
        /// <summary>The map was opened from a portal and waits for a destination.</summary>
        public static bool Teleporting { get; private set; }

        /// <summary>The portal trigger the map was opened from.</summary>
        public static TeleportWorldTrigger ActivePortal { get; private set; }

        /// <summary>How many times a portal opened the map.</summary>
        public static int TimesOpened { get; private set; }

        /// <summary>
        /// Teleports the local player to the destination picked on the map, closes the map and ends
        /// the wait. False when the map wasn't opened from a portal, or there is no local player.
        /// </summary>
        public static bool ChooseDestination(Vector3 position)
        {
            var player = Player.m_localPlayer;
            if (!Teleporting || player == null) return false;
            Close();
            return player.TeleportTo(position, player.transform.rotation, true);
        }

        /// <summary>Closes the map without teleporting.</summary>
        public static void Close()
        {
            Teleporting = false;
            ActivePortal = null;
            if (Minimap.instance != null) Minimap.instance.SetMapMode(Minimap.MapMode.Small);
        }

        /// <summary>Forgets the open map (a fresh world).</summary>
        public static void Reset()
        {
            Teleporting = false;
            ActivePortal = null;
            TimesOpened = 0;
        }

        /// <summary>TargetPortal's patch of TeleportWorldTrigger.OnTriggerEnter: the local player entering opens the map.</summary>
        private static class OpenMapOnPortalEnter
        {
            private static bool Prefix(TeleportWorldTrigger __instance, Collider colliderIn)
            {
                var player = colliderIn != null ? colliderIn.GetComponent<Player>() : null;
                if (player == null || player != Player.m_localPlayer) return false;
                Teleporting = true;
                ActivePortal = __instance;
                TimesOpened++;
                if (Minimap.instance != null) Minimap.instance.SetMapMode(Minimap.MapMode.Large);
                return false;
            }
        }
    }
}

namespace TargetPortal
{
    /// <summary>The TargetPortal plug-in, for a host that loads it (Chainloader.Load) so it is listed as installed.</summary>
    [BepInEx.BepInPlugin(Guid, "TargetPortal", Version)]
    public class TargetPortalPlugin : BepInEx.BaseUnityPlugin
    {
        public const string Guid = "org.bepinex.plugins.targetportal";
        public const string Version = "1.1.17";
    }
}
