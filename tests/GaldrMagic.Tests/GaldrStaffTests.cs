/*
 * Tests the Galdr Staff item in the shared "world" fixture: the prefab and its stats against
 * config, a crafted model and the stock fire staff; the recipe's station levels and per-level
 * costs, including crafting and an upgrade; how live setting changes rewrite the recipe and stats;
 * the tooltip's mana, slot and spell lines; and the mana ManaShield reports. Tests that change
 * settings restore them in finally and call Settle, so the file watcher's reload happens inside
 * the same test.
 */
using System.Linq;
using GaldrMagic.Staff;
using ManaShield;
using UnityEngine;
using Xunit;

namespace GaldrMagic.Tests
{
    /// <summary>The Galdr Staff: the item, its recipe and upgrades, its tooltip and its mana.</summary>
    [Collection("world")]
    public class GaldrStaffTests
    {
        /// <summary>
        /// Takes the World fixture only so xUnit builds the shared world first; the fixture is not
        /// kept.
        /// </summary>
        public GaldrStaffTests(World world) { }

        private static ItemDrop.ItemData.SharedData Shared(string prefab) => ObjectDB.instance.GetItemPrefab(prefab).GetComponent<ItemDrop>().m_itemData.m_shared;
        /// <summary>
        /// Single throws unless exactly one recipe makes the staff.
        /// </summary>
        private static Recipe StaffRecipe => ObjectDB.instance.m_recipes.Single(r => r.m_item != null && r.m_item.name == GaldrStaff.PrefabName);
        /// <summary>
        /// Formats a cost as "Item:amount" pieces joined by commas, the same form as the LevelCosts
        /// settings, so the two compare as strings.
        /// </summary>
        private static string Cost(Recipe recipe, int quality) => string.Join(",", recipe.GetCost(quality).Select(c => c.item.name + ":" + c.amount));
        private static string Shown(ItemDrop.ItemData item) => Localization.instance.Localize(item.GetTooltip());

        // Each setting saves the file: lets the watcher's reload of the restored values run now, not in a later test.
        private static void Settle()
        {
            System.Threading.Thread.Sleep(150);
            Play.Frames(0.1f);
        }

        [Fact]
        public void TheStaffIsNamedByItsTextSwingsLikeItsModelHandlesLikeTheStockStaffAndHasTheConfiguredStats()
        {
            var prefab = ObjectDB.instance.GetItemPrefab(GaldrStaff.PrefabName);
            Assert.Same(prefab, ZNetScene.instance.GetPrefab(GaldrStaff.PrefabName));
            var s = prefab.GetComponent<ItemDrop>().m_itemData.m_shared;
            Assert.Equal("Galdr Staff", Localization.instance.Localize(s.m_name));
            Assert.StartsWith("A gnarled staff", Localization.instance.Localize(s.m_description));

            var model = Shared("Staffbase_BlackForest_TW");
            var stock = Shared("StaffFireball");
            // Blunt damage and its per-level growth come from the crafted model, and the staff has
            // no fire damage of its own.
            Assert.Equal((model.m_damages.m_blunt, model.m_damagesPerLevel.m_blunt, 0f), (s.m_damages.m_blunt, s.m_damagesPerLevel.m_blunt, s.m_damages.m_fire));
            Assert.Equal(model.m_attack.m_attackAnimation, GaldrStaff.MeleeAttack.m_attackAnimation);
            Assert.Equal((stock.m_animationState, stock.m_skillType), (s.m_animationState, s.m_skillType));
            // The staff gets its own attack object, so changes to it do not reach the stock staff.
            Assert.NotSame(stock.m_attack, s.m_attack);
            // The stock staff keeps its own.
            Assert.Equal(("$item_stafffireball", 45f), (stock.m_name, stock.m_damages.m_fire));

            Assert.Equal((PluginConfig.MaxStaffLevel.Value, PluginConfig.BlockPower.Value, PluginConfig.BlockPowerPerLevel.Value, PluginConfig.Durability.Value, PluginConfig.DurabilityPerLevel.Value, PluginConfig.Weight.Value),
                         (s.m_maxQuality, s.m_blockPower, s.m_blockPowerPerLevel, s.m_maxDurability, s.m_durabilityPerLevel, s.m_weight));
            Assert.Equal((1, true, 0), (s.m_maxStackSize, s.m_teleportable, s.m_value));
            Assert.Equal(GaldrStaff.PrefabName + "_icon", s.m_icons.Single().name);
        }

        [Fact]
        public void TheRecipeCraftsAndUpgradesAtTheConfiguredStationLevelsForTheConfiguredCosts()
        {
            var recipe = StaffRecipe;
            Assert.Same(ZNetScene.instance.GetPrefab(PluginConfig.CraftingStation.Value).GetComponent<CraftingStation>(), recipe.m_craftingStation);
            var levels = PluginConfig.StationLevels.Value.Split(',');
            // Qualities 1 to 7 read the station level list and the LevelCosts entry for each
            // quality.
            for (var q = 1; q <= 7; q++)
            {
                Assert.Equal(int.Parse(levels[q - 1]), recipe.GetRequiredStationLevel(q));
                Assert.Equal(PluginConfig.LevelCosts[q - 1].Value, Cost(recipe, q));
            }

            var inventory = Play.Me.GetInventory();
            try
            {
                var table = Play.Spawn<CraftingStation>(PluginConfig.CraftingStation.Value, new Vector3(2f, 0f, 0f));
                // Materials for both level 1 and level 2 are added up front.
                foreach (var (item, amount) in recipe.GetCost(1).Concat(recipe.GetCost(2)))
                {
                    inventory.AddItem(item.name, amount, 1, 0, 0L, "");
                }
                Assert.True(recipe.Craft(inventory, table, 1));
                var staff = inventory.GetItem(GaldrStaff.NameToken);
                // The first upgrade fails at the new table's level and succeeds once it is raised
                // to 2.
                Assert.False(recipe.Craft(inventory, table, 2, staff));
                table.m_level = 2;
                Assert.True(recipe.Craft(inventory, table, 2, staff));
                Assert.Equal(2, staff.m_quality);
                // Afterwards the staff is the only item left: both costs were consumed and the
                // upgrade changed the same item in place.
                Assert.Same(staff, inventory.GetAllItems().Single());
            }
            finally
            {
                Play.Reset();
            }
        }

        [Fact]
        public void SettingChangesRewriteTheRecipeAndStatsAndLeaveOtherRecipesAlone()
        {
            var recipe = StaffRecipe;
            var station = recipe.m_craftingStation;
            var (levels, cost3, max, stationName, block) = (PluginConfig.StationLevels.Value, PluginConfig.LevelCosts[2].Value, PluginConfig.MaxStaffLevel.Value, PluginConfig.CraftingStation.Value, PluginConfig.BlockPower.Value);
            var mark = World.Mark;
            try
            {
                PluginConfig.StationLevels.Value = "2,4";
                PluginConfig.LevelCosts[2].Value = "Resin:3, resin:2, NoSuchThing:1";
                PluginConfig.MaxStaffLevel.Value = 5;
                PluginConfig.CraftingStation.Value = "NoSuchTable";
                PluginConfig.BlockPower.Value = 33f;

                // Past the list, the last station level; repeated items summed; above the top level, nothing.
                Assert.Equal(new[] { 2, 4, 4, 4, 4 }, Enumerable.Range(1, 5).Select(recipe.GetRequiredStationLevel));
                // The two Resin pieces sum to 5, and the unknown item is dropped with a warning.
                Assert.Equal("Resin:5", Cost(recipe, 3));
                // With the top level set to 5, levels 6 and 7 cost nothing.
                Assert.Equal(("", ""), (Cost(recipe, 6), Cost(recipe, 7)));
                // An unknown station name leaves the recipe at its old station.
                Assert.Same(station, recipe.m_craftingStation);
                Assert.Equal((5, 33f), (Shared(GaldrStaff.PrefabName).m_maxQuality, Shared(GaldrStaff.PrefabName).m_blockPower));
                var warnings = World.Since(mark);
                Assert.Contains(warnings, l => l.Contains("Galdr Staff costs: level 3: 'NoSuchThing' is not an item"));
                Assert.Contains(warnings, l => l.Contains("Crafting station 'NoSuchTable' not found"));

                // Wizardry's own recipes keep the game's answers.
                var other = ObjectDB.instance.m_recipes.First(r => r.m_item != null && r.m_item.name == "Staffbase_BlackForest_TW");
                Assert.Equal(3, other.GetRequiredStationLevel(3));
                // Another recipe keeps the game's scaling: at quality 3 it asks for twice its
                // per-level amount.
                Assert.Equal(2 * other.m_resources[0].m_amountPerLevel, other.m_resources[0].GetAmount(3));
            }
            finally
            {
                PluginConfig.StationLevels.Value = levels;
                PluginConfig.LevelCosts[2].Value = cost3;
                PluginConfig.MaxStaffLevel.Value = max;
                PluginConfig.CraftingStation.Value = stationName;
                PluginConfig.BlockPower.Value = block;
                Settle();
            }
            // Once the settings are restored and reloaded, the level 3 cost matches its setting
            // again.
            Assert.Equal(PluginConfig.LevelCosts[2].Value, Cost(recipe, 3));
        }

        [Fact]
        public void TheTooltipListsManaSlotsAndSpellsGreyingOneAboveTheStaffsLevel()
        {
            try
            {
                var staff = Play.HoldStaff("fireball,lightning", 3);
                // Spell power is shown with at most one decimal.
                var fireball = PluginConfig.Spell["fireball"].PowerAt(false, 3).ToString("0.#");
                var need = PluginConfig.Spell["lightning"].MinStaffLevel.Value;
                // Lightning needs level 4, one above the staff's level 3, so its entry is shown
                // grey with what it needs.
                Assert.Equal(4, need);
                Assert.EndsWith($"\n\nMana: <color=#7FB2FF>+{PluginConfig.StaffMana.Value:0.#}</color>\nSpell slots: <color=orange>2/{PluginConfig.SlotsAt(3)}</color>" +
                                $"\n<color=#C080FF>Fireball {fireball}, <color=#808080>Chain Lightning (needs level 4)</color></color>", Shown(staff));

                // The crafting menu's preview of the upgrade shows the level it asks for, not the staff's own.
                var preview = Localization.instance.Localize(ItemDrop.ItemData.GetTooltip(staff, 5, true, 0f));
                Assert.Contains($"Spell slots: <color=orange>2/{PluginConfig.SlotsAt(5)}</color>", preview);
                Assert.Contains($"Chain Lightning {PluginConfig.Spell["lightning"].PowerAt(false, 5):0.#}</color>", preview);

                // Other items keep the game's tooltip.
                var other = Play.Me.GetInventory().AddItem("StaffFireball", 1, 1, 0, 0L, "");
                // Only the Galdr Staff's tooltip gains the plugin's text tokens.
                Assert.DoesNotContain("$item_dgm", other.GetTooltip());
            }
            finally
            {
                Play.Reset();
            }
        }

        [Fact]
        public void CarryingTheStaffGivesItsManaThroughManaShieldFollowingTheSetting()
        {
            var mana = PluginConfig.StaffMana.Value;
            // ManaShield has the staff's mana registered under its prefab name.
            Assert.Equal(mana, ManaShieldApi.GetManaItem(GaldrStaff.PrefabName));
            try
            {
                var staff = Play.HoldStaff();
                Assert.Equal(mana, ManaShieldApi.GetMaxMana(Play.Me));
                // Changing StaffMana takes effect at once on the carrier's maximum mana, and at 0
                // the mana line leaves the tooltip.
                PluginConfig.StaffMana.Value = 0f;
                Assert.Equal(0f, ManaShieldApi.GetMaxMana(Play.Me));
                Assert.DoesNotContain("$item_dgm_tt_mana", staff.GetTooltip());
                PluginConfig.StaffMana.Value = 3f;
                Assert.Equal(3f, ManaShieldApi.GetMaxMana(Play.Me));
            }
            finally
            {
                PluginConfig.StaffMana.Value = mana;
                Play.Reset();
                Settle();
            }
        }
    }
}
