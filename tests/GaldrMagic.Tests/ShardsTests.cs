/*
 * Checks the two shard items: their localized names, body colour, creature drops read from config,
 * and which wizardry staff recipes stay disabled. ShardDrop finds a creature prefab's drop entry
 * for one shard. Tests that change a setting restore it in finally and undo what they added to
 * prefabs.
 */
using System.Linq;
using GaldrMagic.Items;
using Jotunn.Managers;
using UnityEngine;
using Xunit;

namespace GaldrMagic.Tests
{
    [Collection("world")]
    public class ShardsTests
    {
        public ShardsTests(World world) { }

        /// <summary>
        /// SingleOrDefault gives null when the creature has no such drop and throws if the shard
        /// was added twice, so a duplicate entry fails the test.
        /// </summary>
        private static CharacterDrop.Drop ShardDrop(string creature, string shard) =>
            ZNetScene.instance.GetPrefab(creature).GetComponent<CharacterDrop>().m_drops.SingleOrDefault(d => d.m_prefab.name == shard);

        [Fact]
        public void ShardsAreItemsWithTheirLookAndDropFromTheConfiguredCreatures()
        {
            var ash = ObjectDB.instance.GetItemPrefab(Shards.Ashlands);
            var north = ObjectDB.instance.GetItemPrefab(Shards.DeepNorth);
            Assert.Equal("Shard of the Ashlands", Localization.instance.Localize(ash.GetComponent<ItemDrop>().m_itemData.m_shared.m_name));
            Assert.Equal("Shard of the Deep North", Localization.instance.Localize(north.GetComponent<ItemDrop>().m_itemData.m_shared.m_name));
            // Particle renderers are skipped so the first renderer found is the shard's body.
            var body = ash.GetComponentsInChildren<Renderer>(true).First(r => r is not ParticleSystemRenderer).sharedMaterial;
            Assert.Equal(new Color(0.90f, 0.12f, 0.05f), body.GetColor("_Color"));

            var drop = ShardDrop("Charred_Mage", Shards.Ashlands);
            // The default line makes Charred_Mage drop 1 to 2 shards with chance 1.
            Assert.Equal((1, 2, 1f), (drop.m_amountMin, drop.m_amountMax, drop.m_chance));
            Assert.NotNull(ShardDrop("JotunWitch", Shards.DeepNorth));

            var mage = Play.Spawn<Character>("Charred_Mage", new Vector3(30, 0, 30));
            // The damage is far above its health, so the mage dies at once and its drops spawn.
            mage.Damage(new HitData { m_damage = { m_damage = 100000f } });
            Play.Frames(0.2f);
            var dropped = Object.FindObjectsOfType<ItemDrop>().Where(i => i.name.StartsWith(Shards.Ashlands)).ToList();
            Assert.InRange(dropped.Count, 1, 2);
            // Removes the shards so later searches of the scene's ItemDrops don't find them.
            dropped.ForEach(Object.Destroy);
            Play.Reset();
        }

        [Fact]
        public void EachDropLineAddsItsCreature()
        {
            var before = PluginConfig.AshlandsShardDrops.Value;
            try
            {
                // Lines are separated by newlines as creature:amount:chance; "JotunWitch:3:50%"
                // gives min 3, max 3 and chance 0.5, and an unknown creature line does not stop
                // the others.
                PluginConfig.AshlandsShardDrops.Value = before + "\nJotunWitch:3:50%\nNoSuchBeast:1";
                // Raising the event makes the drops get applied again from the changed setting.
                PrefabManager.RaisePrefabsRegistered();
                var drop = ShardDrop("JotunWitch", Shards.Ashlands);
                Assert.Equal((3, 3, 0.5f), (drop.m_amountMin, drop.m_amountMax, drop.m_chance));
                Assert.NotNull(ShardDrop("Charred_Mage", Shards.Ashlands));
            }
            finally
            {
                PluginConfig.AshlandsShardDrops.Value = before;
                // Strips the added drop from the JotunWitch prefab so later tests find none.
                ZNetScene.instance.GetPrefab("JotunWitch").GetComponent<CharacterDrop>().m_drops.RemoveAll(d => d.m_prefab.name == Shards.Ashlands);
            }
        }

        [Fact]
        public void ListedWizardryRecipesStayOffUntilTakenOffTheList()
        {
            // m_item is checked for null because some recipes have no item.
            var recipe = ObjectDB.instance.m_recipes.Single(r => r.m_item != null && r.m_item.name == "StaffBlackforest_TW");
            Play.Me.AddKnownRecipe(recipe);
            var available = new System.Collections.Generic.List<Recipe>();
            // Turned on by hand; the query below turns a listed recipe off again and leaves it
            // out.
            recipe.m_enabled = true;
            Play.Me.GetAvailableRecipes(ref available);
            Assert.False(recipe.m_enabled);
            Assert.DoesNotContain(recipe, available);

            var before = PluginConfig.WizardryStaffPrefabs.Value;
            try
            {
                // Removes the entry together with its comma, which takes the staff off the list.
                PluginConfig.WizardryStaffPrefabs.Value = before.Replace("StaffBlackforest_TW,", "");
                Play.Me.GetAvailableRecipes(ref available);
                Assert.True(recipe.m_enabled);
                Assert.Contains(recipe, available);
            }
            finally
            {
                PluginConfig.WizardryStaffPrefabs.Value = before;
            }
            // Once the setting is back, the recipe is disabled again without another recipe query.
            Assert.False(recipe.m_enabled);
        }
    }
}
