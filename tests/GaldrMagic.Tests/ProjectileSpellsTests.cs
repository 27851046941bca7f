/*
 * Tests five projectile spells cast at two "Charred_Mage" foes ahead. Casting applies the given
 * settings, holds a staff of the chosen level and equips armour. It faces +z, spawns _a 4 m ahead
 * and _b at (2, 0, 5), then waits before running the body. Cast clicks and steps frames until new
 * projectiles appear. Spell projectiles are recognised as objects carrying both SpellSize and
 * Projectile. Health snapshots both foes and Lost checks each foe's loss. Afterwards settings are
 * restored and stray projectiles are destroyed before Reset.
 */
using Action = System.Action;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using GaldrMagic.Magic;
using UnityEngine;
using Xunit;

namespace GaldrMagic.Tests
{
    /// <summary>Fireball, Frost Shards, Venom Bolt, Entangle and Chain Lightning cast at two creatures ahead.</summary>
    [Collection("world")]
    public class ProjectileSpellsTests
    {
        /// <summary>
        /// Taking the World fixture places the class in the shared "world" collection; the
        /// parameter is not kept.
        /// </summary>
        public ProjectileSpellsTests(World world) { }

        /// <summary>
        /// Replaced by each Casting call, then read by Health, Lost and the assertions.
        /// </summary>
        private Character _a, _b;

        /// <summary>With the settings given: a staff of that level with the spell, magic armour on, facing two foes a few
        /// metres ahead; then the world as it was (no spell projectile left flying).</summary>
        private void Casting(string spell, int level, Action body, params (ConfigEntryBase entry, object value)[] settings)
        {
            // The old values are read before anything is set, index-aligned with settings, so the
            // finally block restores each entry.
            var old = settings.Select(s => s.entry.BoxedValue).ToArray();
            var look = Play.Me.GetLookDir();
            try
            {
                foreach (var s in settings) s.entry.BoxedValue = s.value;
                Play.HoldStaff(spell, level);
                foreach (var n in new[] { "HelmetMage", "ArmorMageChest" })
                    Play.Me.EquipItem(Play.Me.GetInventory().AddItem(n, 1, 1, 0, 0L, ""));
                // Facing +z aims casts at the two foes spawned next.
                Play.Me.SetLookDir(Vector3.forward);
                _a = Play.Spawn<Character>("Charred_Mage", new Vector3(0f, 0f, 4f));
                // The foes are √5 ≈ 2.24 m apart, close enough for blasts of 3 m or more to reach
                // both.
                _b = Play.Spawn<Character>("Charred_Mage", new Vector3(2f, 0f, 5f));
                Play.Frames(1f);                              // any attack still running ends first
                body();
            }
            finally
            {
                for (int i = 0; i < settings.Length; i++) settings[i].entry.BoxedValue = old[i];
                Play.Me.SetLookDir(look);
                // Projectiles still in flight are destroyed before Reset so none can land in the
                // next test.
                Flying().ForEach(p => Object.Destroy(p.gameObject));
                Play.Reset();
            }
        }

        /// <summary>Clicks the attack (the middle button for the alt) and steps until the cast's projectiles fly.</summary>
        private static List<Projectile> Cast(bool alt)
        {
            // New projectiles are found by taking the list before the click away from each later
            // list. The loop steps at most 40 frames and returns an empty list if nothing appears,
            // which then fails Assert.Single.
            var before = Flying();
            Input.ClickMouseButton(alt ? 2 : 0);
            for (int i = 0; i < 40; i++)
            {
                Engine.Step();
                var cast = Flying().Except(before).ToList();
                if (cast.Count > 0) return cast;
            }
            return new List<Projectile>();
        }

        /// <summary>
        /// Objects with SpellSize but no Projectile component are dropped.
        /// </summary>
        private static List<Projectile> Flying() => Object.FindObjectsOfType<SpellSize>().Select(s => s.GetComponent<Projectile>()).Where(p => p != null).ToList();

        /// <summary>
        /// Returns the last clone with that name, or null if there is none.
        /// </summary>
        private static T Spawned<T>(string name) where T : Component => Object.FindObjectsOfType<T>().LastOrDefault(c => c.name == name + "(Clone)");
        private float[] Health() => new[] { _a.GetHealth(), _b.GetHealth() };
        /// <summary>
        /// before[i] minus current health must equal the expected loss for each foe, to 2 decimals.
        /// </summary>
        private void Lost(float[] before, float a, float b)
        {
            Assert.Equal(a, before[0] - _a.GetHealth(), 2);
            Assert.Equal(b, before[1] - _b.GetHealth(), 2);
        }
        /// <summary>
        /// Returns null when the effect is absent, which the tests check with Assert.Null.
        /// </summary>
        private static StatusEffect Se(Character c, string name) => c.GetSEMan().GetStatusEffect(name.GetStableHashCode());

        [Fact]
        public void FireballBurnsBothInItsBlastAndTheAltIsABigSlowFireball() => Casting("fireball", 1, () =>
        {
            var h = Health();
            var ball = Assert.Single(Cast(false));
            // At level 1 with Size set to 1.5, the fireball carries 12 fire and no blunt.
            Assert.Equal(12f, ball.m_damage.m_fire);
            Assert.Equal(0f, ball.m_damage.m_blunt);
            Assert.Equal(4.5f, ball.m_aoe, 3);           // BlastRadius 3 x size 1.5
            Assert.Equal(1.5f, ball.transform.localScale.x, 3);
            Play.Frames(0.3f);
            Assert.Equal(1.8f, Spawned<Transform>("fx_fireball_staff_explosion").localScale.x, 3);  // 4.5 m over the game's 2.5 m
            Play.Frames(5f);
            // Both foes lie inside the 4.5 m blast, so each loses the full 12.
            Lost(h, 12f, 12f);

            h = Health();
            var big = Assert.Single(Cast(true));
            Assert.Equal(Magic.Casting.BigFireballName + "(Clone)", big.name);
            // The alt doubles the fire to 24 and widens the blast to 6 m. It flies at 0.7 of 25,
            // that is 17.5.
            Assert.Equal(24f, big.m_damage.m_fire);
            Assert.Equal(6f, big.m_aoe, 3);
            Assert.Equal(1.6f, big.transform.localScale.x, 3);
            Assert.Equal(25f * 0.7f, big.GetVelocity().magnitude, 1);
            Play.Frames(5.5f);
            Lost(h, 24f, 24f);
        }, (PluginConfig.Spell["fireball"].Size, "1.5"));

        [Fact]
        public void FrostShardsHitTheOneAheadAndTheAltShardBurstsOnEveryFoeNear() => Casting("frost", 1, () =>
        {
            var h = Health();
            var shards = Cast(false);
            // The main cast fires three shards of 5 frost each. All three strike _a, giving 15 to
            // _a and 0 to _b.
            Assert.Equal(3, shards.Count);
            Assert.All(shards, s => Assert.Equal(5f, s.m_damage.GetTotalDamage()));
            Assert.All(shards, s => Assert.Equal(5f, s.m_damage.m_frost));
            Play.Frames(0.5f);
            Lost(h, 15f, 0f);

            h = Health();
            // The alt shard deals no damage itself; the burst costs each foe 16.
            var shard = Assert.Single(Cast(true));
            Assert.Equal(FrostBurst.ShardName + "(Clone)", shard.name);
            Assert.Equal(0f, shard.m_damage.GetTotalDamage());
            Play.Frames(0.5f);
            Lost(h, 16f, 16f);
            foreach (var c in new[] { _a, _b })
            {
                Assert.Equal(5f, Se(c, FrostBurst.ChillName).m_ttl);
                Assert.Equal(10f, c.GetLastHit().m_pushForce);
                // A positive dot product means each foe was pushed away from the shard's position.
                Assert.True(Vector3.Dot(c.GetLastHit().m_dir, c.transform.position - shard.transform.position) > 0f);
            }
            // The caster is inside the cast but must not be chilled.
            Assert.Null(Se(Play.Me, FrostBurst.ChillName));
        });

        [Fact]
        public void VenomBoltBlastAddsUpToItsPowerAndTheAltLeavesAPoisonCloud() => Casting("poison", 2, () =>
        {
            var h = Health();
            var bolt = Assert.Single(Cast(false));
            // The level-2 bolt deals nothing on impact; all of its harm comes from the blast Aoe
            // found below.
            Assert.Equal(0f, bolt.m_damage.GetTotalDamage());
            Play.Frames(0.3f);
            Assert.NotNull(Spawned<Transform>("fx_writhan_explosion"));
            var blast = Spawned<Transform>(VenomBolts.BlastName).GetComponentInChildren<Aoe>();
            Assert.Equal(30f, blast.m_damage.GetTotalDamage(), 3);   // the Writhan's 20 blunt, 10 pierce, 30 poison at half
            Assert.Equal(15f, blast.m_damage.m_poison, 3);
            Assert.Equal(3f, blast.m_radius);
            Play.Frames(8f);
            // After 8 s the poison has run its course, and each foe's total loss equals the
            // blast's 30.
            Lost(h, 30f, 30f);

            Cast(true);
            Play.Frames(0.3f);
            var cloud = Spawned<Aoe>(VenomBolts.CloudName);
            // The alt cloud has a 4 m radius and deals only poison, 35 of it.
            Assert.Equal(4f, cloud.m_radius);
            Assert.Equal(35f, cloud.m_damage.m_poison);
            Assert.Equal(35f, cloud.m_damage.GetTotalDamage());
            Play.Frames(1f);
            // The cloud is destroyed after 1 s so it ticks no further. Both foes must carry Poison
            // by then and the caster must not.
            Object.Destroy(cloud.gameObject);
            Assert.All(new[] { _a, _b }, c => Assert.NotNull(Se(c, "Poison")));
            Assert.Null(Se(Play.Me, "Poison"));
        });

        [Fact]
        public void EntangleRootsTheFoesNearForTheSetTimeAndTheAltOnlyTheNearest() => Casting("root", 3, () =>
        {
            // A ShadowPerson placed among the foes must not be rooted.
            var friend = Play.Spawn<Character>("ShadowPerson", new Vector3(-1.5f, 0f, 4.5f));
            var bolt = Assert.Single(Cast(false));
            Assert.Equal(Entangle.BoltName + "(Clone)", bolt.name);
            Assert.Equal(0f, bolt.m_damage.GetTotalDamage());
            Play.Frames(0.3f);
            Assert.All(new[] { _a, _b }, c => Assert.Equal(5f, Se(c, "SE_GaldrEntangled_3").m_ttl));
            Assert.Null(Se(friend, "SE_GaldrEntangled_3"));
            Assert.Null(Se(Play.Me, "SE_GaldrEntangled_3"));
            // Passing 700 as the before-values asserts each foe is still at 700, the health this
            // check expects, so the root dealt nothing.
            Lost(new[] { 700f, 700f }, 0f, 0f);
            Play.Frames(5f);
            Assert.Null(Se(_b, "SE_GaldrEntangled_3"));     // the hold ran out

            Cast(true);
            Play.Frames(0.3f);
            // The alt holds only the nearest foe, _a, and for longer than the main cast's 5 s.
            Assert.Equal(7.8f, Se(_a, "SE_GaldrEntangled_3").m_ttl, 3);
            Assert.Null(Se(_b, "SE_GaldrEntangled_3"));
        }, (PluginConfig.Spell["root"].Power, "3,3.45,5"));   // level 3 holds 5 s: the levels follow the edit

        [Fact]
        public void ChainLightningLeapsFromTheStruckFoeToTheNextFoeOnly() => Casting("lightning", 4, () =>
        {
            // The ShadowPerson sits nearer the first foe than _b does, so a leap that skipped
            // non-foes must pass it over.
            var friend = Play.Spawn<Character>("ShadowPerson", new Vector3(-1.5f, 0f, 4.5f));  // nearer the first foe than the second
            var h = Health();
            var bolt = Assert.Single(Cast(false));
            Assert.Equal(ChainBolt.BoltName + "(Clone)", bolt.name);
            Assert.Equal(56f, bolt.m_damage.m_lightning);
            Play.Frames(0.3f);
            // The chain strike is an Aoe with a 6 m radius.
            Assert.Equal(6f, Spawned<Aoe>(ChainBolt.ChainName).m_radius);
            Lost(h, 56f + 39.2f, 39.2f);                     // the blast and its leap strike at JumpDamage 0.7
            Assert.Equal(friend.GetMaxHealth(), friend.GetHealth());
            Assert.Equal(Play.Me.GetMaxHealth(), Play.Me.GetHealth());

            // With ChainJumps at 0, _b takes nothing while _a still loses 56 + 39.2.
            PluginConfig.ChainJumps.Value = 0;
            h = Health();
            Cast(false);
            Play.Frames(0.3f);
            Lost(h, 56f + 39.2f, 0f);
        }, (PluginConfig.ChainJumps, 2));                    // (its alt is the Blood Ritual, no bolt)
    }
}
