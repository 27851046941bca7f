/*
 * Every 0.1 s, writes the runes, slot count and selected spell of the local player's wielded staff
 * into three entries on that player's ZDO, which RuneView reads on every client. Each value is
 * written only when it differs from the stored one, and having no staff stores "", 0 and "".
 */
using UnityEngine;

namespace GaldrMagic.Staff
{
    /// Keeps the worn staff's runes on the local player's ZDO, so other clients can read
    /// them and show the runes too.
    internal static class RuneSync
    {
        public const string ZdoKey = "OBDALIO_runes";
        public const string SlotsKey = "OBDALIO_slots";
        public const string SelectedKey = "OBDALIO_sel";

        private const float Interval = 0.1f;
        private static float _timer;

        /// Polled from the plugin's Update.
        public static void Update(float dt)
        {
            _timer += dt;
            if (_timer < Interval)
            {
                return;
            }
            _timer = 0f;

            Player player = Player.m_localPlayer;
            ZNetView netView = player != null ? player.GetComponent<ZNetView>() : null;
            if (netView == null || !netView.IsValid() || !netView.IsOwner())
            {
                return; // not our character, or the ZDO isn't loaded yet
            }

            ItemDrop.ItemData staff = GaldrStaff.Wielded(player);
            string value = staff != null ? Core.Parsing.FormatSpells(GaldrStaff.ShownRunes(staff)) : "";
            ZDO zdo = netView.GetZDO();
            // Comparing first avoids setting an unchanged value every 0.1 s.
            if (zdo.GetString(ZdoKey, "") != value)
            {
                zdo.Set(ZdoKey, value);
                Log.Debug("Runes on the player ZDO: '" + value + "'");
            }

            int slots = staff != null ? GaldrStaff.SlotCount(staff) : 0;
            if (zdo.GetInt(SlotsKey, 0) != slots)
            {
                zdo.Set(SlotsKey, slots);
            }

            // A null selection is stored as "", which RuneView turns back into null.
            string selected = staff != null ? Magic.SpellBook.Selected(staff) ?? "" : "";
            if (zdo.GetString(SelectedKey, "") != selected)
            {
                zdo.Set(SelectedKey, selected);
            }
        }
    }
}
