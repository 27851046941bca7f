/*
 * Keeps a configured set of another mod's staff and scroll recipes switched off in the live
 * ObjectDB, and puts back their earlier enabled state when they leave the set. Enforce is the
 * single entry point: the item-registration event, every config change, an ObjectDB.Awake postfix
 * and prefixes on the player's two recipe-list methods all call it. It rebuilds the target list
 * only when the database, its recipe count or the settings change. Otherwise it just writes false
 * to each target again.
 */
using System.Collections.Generic;
using GaldrMagic.Core;
using GaldrMagic.Tools;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace GaldrMagic.Items
{
    /// <summary>
    /// Turns Wizardry's recipes off without touching any of its files.
    ///
    /// The listed staff and scroll prefabs keep existing; only their recipes are disabled.
    /// Each target's original enabled state is kept by Recipe reference, so flipping the
    /// config off and on (or changing the list) restores exactly what was there. Targets
    /// are found again whenever the ObjectDB instance, its recipe count or the settings
    /// change.
    /// </summary>
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Reliability", "CA2000:Dispose objects before losing scope", Justification = "Reviewed")]
    [HarmonyPatch]
    internal static class WizardryDisable
    {
        /// <summary>
        /// Holds the enabled state each target had before this class first switched it off; Restore
        /// writes these back and then empties it.
        /// </summary>
        private static readonly Dictionary<Recipe, bool> Original = new Dictionary<Recipe, bool>();
        private static readonly List<Recipe> Targets = new List<Recipe>();
        private static ObjectDB _db;
        /// <summary>
        /// Null means the settings changed and the targets must be rebuilt; any non-null value
        /// means they are current.
        /// </summary>
        private static string _key;
        private static int _count;
        /// <summary>
        /// Number of distinct names requested, compared case-insensitively; the summary line
        /// reports how many of them matched a recipe.
        /// </summary>
        private static int _listed;
        private static bool _logged;

        public static void Register()
        {
            ItemManager.OnItemsRegistered += Enforce;
            // Clearing _key first forces a rebuild even when the database and its recipe count are
            // unchanged.
            PluginConfig.Changed += () => { _key = null; Enforce(); };
        }

        /// <summary>
        /// Turn the listed prefabs' recipes off in the current ObjectDB. Cheap after the
        /// first pass: it only writes one bool per target, so it also runs ahead of the
        /// player's recipe lists.
        /// </summary>
        public static void Enforce()
        {
            Log.Guard("WizardryDisable.Enforce", () =>
            {
            ObjectDB db = ObjectDB.instance;
            if (db == null || db.m_recipes == null)
            {
                return;
            }

            // Rebuild the targets when the database, its recipe count or the settings changed.
            if (_key == null || db != _db || db.m_recipes.Count != _count)
            {
                var wanted = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
                if (PluginConfig.DisableWizardryStaffs.Value)
                {
                    wanted.UnionWith(Parsing.SplitList(PluginConfig.WizardryStaffPrefabs.Value));
                }
                if (PluginConfig.DisableWizardryScrolls.Value)
                {
                    wanted.UnionWith(Parsing.SplitList(PluginConfig.WizardryScrollPrefabs.Value));
                }
                _listed = wanted.Count;

                // Restore must run before the new targets record their state. Otherwise a recipe
                // this class had already disabled would be saved as originally off and could never
                // be switched back on.
                Restore();
                _db = db;
                _key = "built";
                _count = db.m_recipes.Count;
                Targets.Clear();
                foreach (Recipe recipe in db.m_recipes)
                {
                    if (recipe != null && recipe.m_item != null && wanted.Contains(recipe.m_item.name))
                    {
                        Targets.Add(recipe);
                        Original[recipe] = recipe.m_enabled;
                    }
                }
                // Resetting the flag makes the pass below print one summary for the rebuilt set.
                _logged = false;
            }

            int reEnabled = 0;
            foreach (Recipe recipe in Targets)
            {
                // On the first pass after a rebuild this also counts the recipes just turned off.
                // The summary branch below takes precedence, so those are not reported as
                // re-enabled.
                if (recipe != null && recipe.m_enabled)
                {
                    recipe.m_enabled = false;
                    reEnabled++;
                }
            }
            if (!_logged && _listed > 0)
            {
                _logged = true;
                var names = new List<string>();
                foreach (Recipe recipe in Targets)
                {
                    names.Add(recipe.m_item.name);
                }
                Log.Debug($"Wizardry recipes turned off: {Targets.Count} of {_listed} listed ({string.Join(", ", names)})");
            }
            else if (reEnabled > 0)
            {
                // Something turned a target back on since the last pass.
                Log.Debug($"Wizardry recipes: {reEnabled} re-enabled by something else, turned off again");
            }
            });
        }

        private static void Restore()
        {
            foreach (KeyValuePair<Recipe, bool> kv in Original)
            {
                // Entries whose recipe now compares as null are skipped.
                if (kv.Key != null)
                {
                    kv.Key.m_enabled = kv.Value;
                }
            }
            Original.Clear();
        }

        /// <summary>
        /// Running before the game builds the player's recipe lists means a target switched back on
        /// elsewhere is off again before it can be listed.
        /// </summary>
        [HarmonyPatch(typeof(Player), nameof(Player.GetAvailableRecipes))]
        [HarmonyPrefix]
        private static void BeforeAvailable()
        {
            Enforce();
        }

        [HarmonyPatch(typeof(Player), "UpdateKnownRecipesList")]
        [HarmonyPrefix]
        private static void BeforeKnown()
        {
            Enforce();
        }

        // Runs at the lowest priority, after other postfixes on ObjectDB.Awake.
        [HarmonyPatch(typeof(ObjectDB), "Awake")]
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        private static void AfterObjectDbAwake()
        {
            Enforce();
        }
    }
}
