/*
 * Rewrites the staff's registered recipe from the config whenever items or prefabs are registered
 * or the config changes: its station, station level and one requirement per configured level cost.
 * Each requirement maps back to its LevelRequirement, and two Harmony patches use that map and the
 * stored recipe to replace the game's per-quality amount and station level for this recipe only.
 * Apply returns early until both the ObjectDB and the staff item exist.
 */
using System;
using System.Collections.Generic;
using GaldrMagic.Core;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace GaldrMagic.Staff
{
    /// Puts the staff's recipe under config control: the station and its level, and the
    /// cost per staff level (the amounts go in through the GetAmount override).
    [HarmonyPatch]
    internal static class StaffRecipe
    {
        private static Recipe _recipe;
        /// <summary>
        /// Cleared and refilled on every Apply with the requirements placed in the recipe;
        /// GetAmount uses it to recognise them.
        /// </summary>
        private static readonly Dictionary<Piece.Requirement, LevelRequirement> ByRequirement =
            new Dictionary<Piece.Requirement, LevelRequirement>();

        public static void Register()
        {
            ItemManager.OnItemsRegistered += Apply;
            PrefabManager.OnPrefabsRegistered += Apply;
            // Subscribed to three events because any of them may come first; Apply can safely run
            // again and again.
            PluginConfig.Changed += Apply;
        }

        public static void Apply() => Log.Guard("StaffRecipe.Apply", () =>
        {
            if (ObjectDB.instance == null || GaldrStaff.ItemDrop == null)
            {
                return; // too early; the item events re-run this
            }

            Recipe recipe = FindRecipe();
            if (recipe == null)
            {
                Log.Warning("The Galdr Staff recipe isn't registered.");
                return;
            }
            _recipe = recipe;

            // The item stats are reapplied together with the recipe, so one config change reaches
            // both.
            GaldrStaff.ApplyConfig();

            CraftingStation station = null;
            string stationName = PluginConfig.CraftingStation.Value?.Trim();
            if (!string.IsNullOrEmpty(stationName) && ZNetScene.instance != null)
            {
                GameObject stationPrefab = ZNetScene.instance.GetPrefab(stationName);
                station = stationPrefab != null ? stationPrefab.GetComponent<CraftingStation>() : null;
            }
            // Warns only once the scene exists; without a station the recipe keeps its previous
            // station.
            if (station == null && ZNetScene.instance != null)
            {
                Log.Warning($"Crafting station '{stationName}' not found (is Wizardry enabled?); " +
                            "the Galdr Staff can't be crafted.");
            }

            var invalid = new List<string>();
            // Build problems and failed item lookups are gathered in invalid and logged together
            // below.
            List<LevelRequirement> levels = LevelCosts.Build(PluginConfig.LevelCostStrings(),
                                                              PluginConfig.MaxStaffLevel.Value, invalid);
            var resources = new List<Piece.Requirement>();
            ByRequirement.Clear();

            foreach (LevelRequirement line in levels)
            {
                GameObject itemPrefab = ObjectDB.instance.GetItemPrefab(line.Prefab);
                ItemDrop itemDrop = itemPrefab != null ? itemPrefab.GetComponent<ItemDrop>() : null;
                if (itemDrop == null)
                {
                    invalid.Add($"level {line.Level}: '{line.Prefab}' is not an item");
                    continue;
                }
                // A level-1 line becomes the base amount and a higher level becomes a per-level
                // amount; for example, level 1 with 10 sets amount 10, and level 3 with 5 sets
                // amountPerLevel 5. The GetAmount prefix then replaces both for these
                // requirements.
                var requirement = new Piece.Requirement
                {
                    m_resItem = itemDrop,
                    m_amount = line.Level == 1 ? line.Amount : 0,
                    m_amountPerLevel = line.Level == 1 ? 0 : line.Amount,
                    m_recover = true,
                };
                resources.Add(requirement);
                ByRequirement[requirement] = line;
            }
            foreach (string problem in invalid)
            {
                Log.Warning($"Galdr Staff costs: {problem}");
            }

            if (station != null)
            {
                recipe.m_craftingStation = station;
                recipe.m_repairStation = station; // repairing is crafting at the same tier
            }
            // The base station level comes from level 1; higher qualities get theirs from the
            // StationLevel postfix.
            recipe.m_minStationLevel = PluginConfig.StationLevelFor(1);
            recipe.m_resources = resources.ToArray();
            recipe.m_enabled = true;

            Log.Debug($"Galdr Staff recipe: {(station != null ? station.name : "no station")}, " +
                      $"{resources.Count} requirement(s) over {PluginConfig.MaxStaffLevel.Value} level(s), " +
                      $"station levels {PluginConfig.StationLevels.Value}");
        });

        private static Recipe FindRecipe()
        {
            foreach (Recipe recipe in ObjectDB.instance.m_recipes)
            {
                if (recipe != null && recipe.m_item != null && recipe.m_item.name == GaldrStaff.PrefabName)
                {
                    return recipe;
                }
            }
            return null;
        }

        /// The per-level recipe amounts: the configured per-level values replace the game's
        /// amount math for the staff's requirements. Untouched for every other recipe.
        [HarmonyPatch(typeof(Piece.Requirement), nameof(Piece.Requirement.GetAmount))]
        [HarmonyPrefix]
        private static bool GetAmount(Piece.Requirement __instance, int qualityLevel, ref int __result)
        {
            // Returning true lets the game's own GetAmount run for every requirement not built
            // here.
            if (ByRequirement.Count == 0 || !ByRequirement.TryGetValue(__instance, out LevelRequirement line))
            {
                return true;
            }
            // A qualityLevel below 1 is treated as 1.
            __result = LevelCosts.AmountAt(line, Mathf.Max(1, qualityLevel));
            return false;
        }

        /// The staff's station level follows its level: the postfix only
        /// changes the answer for this recipe, so every other recipe keeps the game's own.
        [HarmonyPatch(typeof(Recipe), nameof(Recipe.GetRequiredStationLevel))]
        [HarmonyPostfix]
        private static void StationLevel(Recipe __instance, int quality, ref int __result)
        {
            // _recipe is null until the first successful Apply, so nothing changes before then.
            if (_recipe != null && __instance == _recipe)
            {
                __result = PluginConfig.StationLevelFor(Mathf.Max(1, quality));
            }
        }
    }
}
