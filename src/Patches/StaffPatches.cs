/*
 * A Harmony postfix on the item tooltip appends staff details to the vanilla text. It adds a mana
 * bonus line when one is configured, a used/total slot count for the staff's quality level, and
 * the staff's spells. Each spell shows its power, or is greyed out with the staff level it needs.
 */
using System.Collections.Generic;
using System.Text;
using GaldrMagic.Core;
using GaldrMagic.Staff;
using HarmonyLib;

namespace GaldrMagic.Patches
{
    [HarmonyPatch]
    internal static class StaffPatches
    {
        /// <summary>
        /// Inventory tooltips: the mana bonus, the spell slots in use, and which spells the staff holds.
        /// </summary>
        [HarmonyPatch(typeof(ItemDrop.ItemData), "GetTooltip",
            new[] { typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool) })]
        [HarmonyPostfix]
        private static void Tooltip(ItemDrop.ItemData item, int qualityLevel, ref string __result)
        {
            // Tooltips for items that are not staffs are returned untouched.
            if (!GaldrStaff.Is(item))
            {
                return;
            }
            // The result is copied into a local because a ref parameter cannot be captured by the
            // anonymous method below. It is written back afterwards.
            string text = __result;
            Log.Guard("Tooltip", delegate
            {
                // The quality is clamped to 1–7 before it is used for power, unlocking and slot
                // counts.
                int level = UnityEngine.Mathf.Clamp(qualityLevel, 1, PluginConfig.MaxLevels);
                var sb = new StringBuilder(text);
                sb.Append('\n');
                if (PluginConfig.StaffMana.Value > 0f)
                {
                    sb.Append($"\n$item_dgm_tt_mana: <color=#7FB2FF>+{PluginConfig.StaffMana.Value:0.#}</color>");
                }
                List<string> known = GaldrStaff.SpellsOf(item);
                var names = new List<string>();
                foreach (string id in known)
                {
                    SpellDef spell = Spells.Get(id);
                    // Ids with no spell definition are skipped and do not count toward the slot
                    // total.
                    if (spell == null)
                    {
                        continue;
                    }
                    // When a spell has no config entry, s is null. The spell's own MinLevel then
                    // applies, the power is 0, and the name is shown without a number.
                    int need = PluginConfig.Spell.TryGetValue(id, out SpellSettings s) ? s.MinStaffLevel.Value : spell.MinLevel;
                    float power = s != null ? s.PowerAt(alt: false, level) : 0f;
                    string shown = power > 0f ? $"{spell.Name} {power:0.#}" : spell.Name;
                    // A spell whose required level is above the quality level is greyed out. For
                    // example, need 3 at level 2 shows the name followed by the needs-3 note.
                    names.Add(need > level ? $"<color=#808080>{spell.Name} ($item_dgm_tt_needs {need})</color>" : shown);
                }
                int slots = PluginConfig.SlotsAt(level);
                // The used count includes greyed-out spells, so a level-1 staff can show 2/1.
                sb.Append($"\n$item_dgm_tt_slots: <color=orange>{names.Count}/{slots}</color>");
                if (names.Count > 0)
                {
                    sb.Append("\n<color=#C080FF>" + string.Join(", ", names) + "</color>");
                }
                text = sb.ToString();
            });
            __result = text;
        }
    }
}
