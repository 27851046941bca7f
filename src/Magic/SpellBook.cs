/*
 * Reads a staff's spell slots, tracks which slot is loaded, and decides whether a spell may be
 * loaded or cast. The loaded slot is stored as an index string in the staff's m_customData and
 * revalidated every time it is read. Block is the single gate, returning the first failing reason
 * in the order implemented, enabled, staff level, armour, cooldown; loading checks skip cooldown
 * and armour. Cooldowns live only in a static dictionary keyed by spell id plus an alt suffix and
 * are measured on Time.time. The worn magic-armour count is cached for half a second and feeds
 * both HasArmour and ArmourBonus.
 */
using System.Collections.Generic;
using GaldrMagic.Core;
using GaldrMagic.Staff;
using UnityEngine;

namespace GaldrMagic.Magic
{
    /// <summary>What's in each of a staff's tinkering slots, which one is
    /// loaded, and whether it may cast (level, armour, cooldown).</summary>
    internal static class SpellBook
    {
        /// <summary>m_customData key for the slot loaded onto the staff.</summary>
        public const string SelectedKey = "ValvoVex.GaldrMagic.selslot";

        /// <summary>Spells whose logic exists.</summary>
        public static readonly HashSet<string> Implemented = new HashSet<string>
        {
            "fireball", "frost", "heal", "light", "shield", "recall", "poison",
            "root", "lightning", "dragon", "manaray", "blight"
        };

        /// <summary>
        /// End time in Time.time seconds, keyed by Key(id, alt).
        /// </summary>
        static readonly Dictionary<string, float> CooldownEnds = new Dictionary<string, float>();

        /// <summary>The staff's slots, one entry for each slot it has.</summary>
        public static List<string> SlotsFor(ItemDrop.ItemData staff)
        {
            var slots = GaldrStaff.Slots(staff);
            int count = GaldrStaff.SlotCount(staff);
            // The list always has SlotCount entries, each filled through SlotList.At.
            var list = new List<string>(count);
            for (int i = 0; i < count; i++)
                list.Add(SlotList.At(slots, i));
            return list;
        }

        /// <summary>A staff slot that can be loaded: empty is fine, a filled one needs a
        /// known, enabled, non-passive spell the staff is tall enough for.</summary>
        public static bool SlotSelectable(ItemDrop.ItemData staff,
                                          List<string> slots, int i)
        {
            // An index outside the list is never selectable.
            if (i < 0 || i >= slots.Count) return false;
            string id = SlotList.At(slots, i);
            // An empty slot can always be loaded.
            if (id.Length == 0) return true;
            var spell = GaldrMagic.Core.Spells.Get(id);
            // Passive spells are never loadable, even when every other check passes.
            return spell != null && !spell.Passive && Selectable(staff, id);
        }

        /// <summary>Slot loaded onto the staff, or -1 if nothing fits it.</summary>
        public static int SelectedSlot(ItemDrop.ItemData staff)
        {
            if (staff?.m_customData == null) return -1;
            var slots = SlotsFor(staff);
            // A stored index is used only while that slot is still selectable; otherwise the
            // search below runs.
            if (staff.m_customData.TryGetValue(SelectedKey, out var stored) &&
                int.TryParse(stored, out int seen) && SlotSelectable(staff, slots, seen))
                return seen;
            for (int i = 0; i < slots.Count; i++)
                if (SlotList.At(slots, i).Length > 0 &&
                    SlotSelectable(staff, slots, i)) return i;
            // With no filled selectable slot the result is slot 0 whenever the staff has slots, so
            // slots ["", "x"] with x unselectable give 0; -1 only for a staff with no slots.
            return slots.Count > 0 ? 0 : -1;
        }

        /// <summary>Spell in the selected slot, or null when there isn't one.</summary>
        public static string Selected(ItemDrop.ItemData staff)
        {
            int slot = SelectedSlot(staff);
            string id = slot < 0 ? "" : SlotList.At(SlotsFor(staff), slot);
            // An empty slot id becomes null.
            return id.Length > 0 ? id : null;
        }

        /// <summary>Load a slot onto the staff.</summary>
        public static void SelectSlot(ItemDrop.ItemData staff, int slot)
        {
            if (staff?.m_customData == null || slot < 0) return;
            // The index is not checked against the slot count here; SelectedSlot ignores a stored
            // index that is not selectable.
            staff.m_customData[SelectedKey] = slot.ToString();
        }

        /// <summary>May this spell be loaded: implemented, enabled and staff level,
        /// armour and cooldown aside.</summary>
        public static bool Selectable(ItemDrop.ItemData staff, string id)
        {
            return Block(staff, id, false, Player.m_localPlayer, true, true)
                == CastBlock.None;
        }
        /// <summary>
        /// Checks run in a fixed order and the first failure wins: a disabled spell on a staff too
        /// low for it reports Disabled, not StaffLevel.
        /// </summary>
        public static CastBlock Block(ItemDrop.ItemData staff, string id, bool alt, Player player,
                                      bool ignoreCooldown = false, bool ignoreArmour = false)
        {
            if (!Implemented.Contains(id) ||
                !PluginConfig.Spell.TryGetValue(id, out var s)) return CastBlock.NotImplemented;
            if (!s.Enabled.Value) return CastBlock.Disabled;
            if (GaldrStaff.LevelOf(staff) < s.MinStaffLevel.Value) return CastBlock.StaffLevel;
            if (!ignoreArmour && !HasArmour(player)) return CastBlock.Armour;
            if (!ignoreCooldown && CooldownLeft(id, alt) > 0f) return CastBlock.Cooldown;
            return CastBlock.None;
        }

        /// <summary>Seconds before the spell may be cast again.</summary>
        public static float CooldownLeft(string id, bool alt)
        {
            // An unknown key gives 0, and Mathf.Max turns a passed end time into 0.
            return CooldownEnds.TryGetValue(Key(id, alt), out var end)
                ? Mathf.Max(0f, end - Time.time) : 0f;
        }
        public static float CooldownFraction(string id, bool alt, int level)
        {
            float left = CooldownLeft(id, alt);
            float full = PluginConfig.Spell.TryGetValue(id, out var s)
                ? s.CooldownFor(alt, level) : 0f;
            // Share of the full cooldown left: 4 s left of 10 s gives 0.4; zero when the spell has
            // no config or no cooldown.
            return left > 0f && full > 0f ? Mathf.Clamp01(left / full) : 0f;
        }

        /// <summary>A cast of the spell has just been sent. Even if it missed.</summary>
        public static void StartCooldown(string id, bool alt, int level)
        {
            float seconds = PluginConfig.Spell.TryGetValue(id, out var s)
                ? s.CooldownFor(alt, level) : 0f;
            // A zero or unconfigured cooldown writes nothing; a new cast overwrites any earlier
            // end time.
            if (seconds > 0f) CooldownEnds[Key(id, alt)] = Time.time + seconds;
        }
        /// <summary>
        /// The alt cast keeps its own cooldown, apart from the normal cast.
        /// </summary>
        static string Key(string id, bool alt) => alt ? id + ":alt" : id;

        /// <summary>Magic-suit pieces being worn, by prefab name.</summary>
        public static int ArmourPieces(Player player)
        {
            if (player == null) return 0;
            // The configured prefab list is re-parsed on each call, one reason callers go through
            // ArmourCached.
            var wanted = new List<string>(Parsing.SplitList(PluginConfig.MagicArmourPrefabs.Value));
            int count = 0;
            foreach (var item in player.GetInventory().GetEquippedItems())
            {
                string name = item?.m_dropPrefab != null ? item.m_dropPrefab.name : null;
                // An item counts only with a drop prefab, in an armour slot, and with a prefab
                // name matching the list.
                if (name != null && IsArmour(item) && Layout.MatchesAny(name, wanted)) count++;
            }
            return count;
        }

        /// <summary>Only worn armour slots count: helmet, chest, legs, shoulder
        /// and utility.</summary>
        static bool IsArmour(ItemDrop.ItemData item)
        {
            switch (item.m_shared.m_itemType)
            {
                case ItemDrop.ItemData.ItemType.Chest:
                case ItemDrop.ItemData.ItemType.Legs:
                case ItemDrop.ItemData.ItemType.Helmet:
                case ItemDrop.ItemData.ItemType.Shoulder:
                case ItemDrop.ItemData.ItemType.Utility:
                    return true;
                default: return false;
            }
        }

        /// <summary>
        /// ArmourPieces, kept for half a second for the same player.
        /// </summary>
        static float _armourAt = -1f;
        static int _armourCached;
        static Player _armourPlayer;

        static int ArmourCached(Player player)
        {
            // Starting _armourAt at -1 makes the first call compute; after that a new player or a
            // count older than 0.5 s is recounted.
            if (player != _armourPlayer || Time.time - _armourAt > 0.5f)
            {
                _armourPlayer = player;
                _armourAt = Time.time;
                _armourCached = ArmourPieces(player);
            }
            return _armourCached;
        }
        public static bool HasArmour(Player player)
        {
            // With the requirement off this is true whatever is worn.
            return !PluginConfig.RequireMagicArmour.Value ||
                ArmourCached(player) >= PluginConfig.MinArmourPieces.Value;
        }

        /// <summary>Additional magnitude per piece worn over the minimum, so a bigger
        /// set reads as stronger. (1.0 with nothing configured.)</summary>
        public static float ArmourBonus(Player player)
        {
            float per = PluginConfig.BonusPerExtraPiece.Value;
            if (per <= 0f) return 1f;
            int extra = Mathf.Max(0, ArmourCached(player) - PluginConfig.MinArmourPieces.Value);
            // Example: 10 per piece, minimum 3, five pieces worn gives 2 extra pieces and 1 + 2 ×
            // 10 / 100 = 1.2.
            return 1f + extra * per / 100f;
        }
    }
}
