/*
 * Tests the Shield block rune together with the ManaShield bubble. Holding Block with a
 * shield-bound staff raises one bubble whose mana is the staff's mana. Each hit is paid from it at
 * ShieldDamagePerMana damage per point of mana, and the bubble collapses when a hit costs more
 * than is left. Helpers hold Block through ZInput, apply a blunt hit and return the health lost,
 * and CleanUp releases Block before Play.Reset. Settings changed by a test are restored in
 * finally.
 */
using GaldrMagic.Staff;
using GaldrMagic.UI;
using ManaShield;
using ManaShield.Shield;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using static GaldrMagic.Tests.Play;

namespace GaldrMagic.Tests
{
    [Collection("world")]
    public class ShieldTests
    {
        public ShieldTests(World world) { }

        /// <summary>
        /// The local player's bubble, looked up again on each read.
        /// </summary>
        static ManaShieldBubble Bubble => ManaShieldApi.GetBubble(ManaShieldApi.LocalBubble);

        /// <summary>A staff of that level in hand, the Shield rune used on it.</summary>
        static ItemDrop.ItemData ShieldStaff(int quality)
        {
            var staff = HoldStaff(quality: quality);
            Me.UseItem(Me.GetInventory(), Me.GetInventory().AddItem("SpellRune_Shield_DGM", 1, 1, 0, 0L, ""), true);
            Assert.Equal("shield", GaldrStaff.BlockRune(staff));
            return staff;
        }

        static void Block(bool held)
        {
            // The button stays held across frames until it is set false.
            ZInput.SetButton("Block", held);
            Frames(0.1f);
        }

        /// <summary>The health the hit took.</summary>
        static float Hit(float blunt, HitData.HitType type = HitData.HitType.EnemyHit)
        {
            float before = Me.GetHealth();
            // The hit point is the player's centre, so the hit lands on the player.
            Me.Damage(new HitData { m_damage = new HitData.DamageTypes { m_blunt = blunt }, m_point = Me.GetCenterPoint(), m_hitType = type });
            return before - Me.GetHealth();
        }

        static void CleanUp()
        {
            // Releases Block first so a held button does not carry into the next test.
            ZInput.SetButton("Block", false);
            Reset();
        }

        [Fact]
        public void BlockingWithTheShieldRuneRaisesOneBubbleThatTakesTheHitsUntilItsManaRunsOut()
        {
            var perMana = PluginConfig.ShieldDamagePerMana.Value;
            try
            {
                // 10 damage per mana keeps the arithmetic in round numbers.
                PluginConfig.ShieldDamagePerMana.Value = 10f;
                ShieldStaff(2);
                Block(true);
                Frames(0.1f);
                var bubble = Bubble;
                Assert.Single(ManaShieldApi.Bubbles);
                Assert.Equal(8f, bubble.Mana); // the staff's mana

                // 50 blunt is paid entirely from the bubble, so no health is lost.
                Assert.Equal(0f, Hit(50f));
                Assert.Equal(3f, bubble.Mana, 3); // 50 / 10 spent
                Assert.Equal(40f, Hit(40f)); // 4 > 3: the bubble collapses and the hit lands
                Assert.True(bubble.Collapsed);
                Frames(0.2f);
                Assert.False(ManaShieldApi.HasBubble(Me)); // still blocking: no new one

                Block(false);
                Block(true);
                // Releasing and pressing again raises a fresh bubble at the full 8 mana.
                Assert.Equal(8f, Bubble.Mana);
                Block(false);
                // Releasing Block removes the bubble.
                Assert.False(ManaShieldApi.HasBubble(Me));
            }
            finally
            {
                PluginConfig.ShieldDamagePerMana.Value = perMana;
                CleanUp();
            }
        }

        [Fact]
        public void FallsAndABurningCasterGoThroughAndTheBubbleStaysQuietAndFollowsTheHeightSetting()
        {
            var perMana = PluginConfig.ShieldDamagePerMana.Value;
            var height = PluginConfig.ShieldHeight.Value;
            try
            {
                ShieldStaff(2);
                Block(true);
                var bubble = Bubble;
                // The bubble has not played its appearance and has no stop effects, so it raises
                // and drops silently.
                Assert.False(bubble.Appeared);
                Assert.Empty(bubble.GetComponent<ShieldGenerator>().m_shieldStop.m_effectPrefabs);

                // Fall damage passes straight through: all 5 is lost.
                Assert.Equal(5f, Hit(5f, HitData.HitType.Fall));
                Me.GetSEMan().AddStatusEffect(SEMan.s_statusEffectBurning);
                // While burning, an ordinary hit also goes through.
                Assert.Equal(5f, Hit(5f));
                Me.GetSEMan().RemoveStatusEffect(SEMan.s_statusEffectBurning, true);
                Assert.Equal(0f, Hit(5f));
                // The setting is at its default in this test, so 5 damage costs 5 / perMana mana.
                Assert.Equal(8f - 5f / perMana, bubble.Mana, 4);

                PluginConfig.ShieldHeight.Value = 2f;
                Frames(0.1f);
                // With a height of 2 the bubble sits 2 above the player's position after one
                // frame.
                Assert.Equal(Me.transform.position.y + 2f, bubble.transform.position.y, 3);
            }
            finally
            {
                PluginConfig.ShieldHeight.Value = height;
                CleanUp();
            }
        }

        [Fact]
        public void NoBubbleBelowTheSpellsLevelOrWithoutMana_AndTheBlockSlotShowsWhenItIsReady()
        {
            var mana = PluginConfig.StaffMana.Value;
            // A local function, so the icon is looked up fresh each time it is read.
            Image icon() => GameObject.Find("dgm_slot_block").transform.Find("icon").GetComponent<Image>();
            try
            {
                var staff = ShieldStaff(1);
                Block(true);
                Assert.Same(SpellIcons.For("block"), icon().sprite);
                // At quality 1 the staff is below the shield spell's level: the slot shows the
                // plain block icon and no bubble rises.
                Assert.False(ManaShieldApi.HasBubble(Me));

                staff.m_quality = 2; // upgraded while blocking: the block counts from now
                Frames(0.1f);
                Assert.Same(SpellIcons.For("shield"), icon().sprite);
                Assert.True(ManaShieldApi.HasBubble(Me));
                Block(false);

                PluginConfig.StaffMana.Value = 0f;
                // With zero staff mana no bubble is raised.
                Block(true);
                Assert.False(ManaShieldApi.HasBubble(Me));
                PluginConfig.StaffMana.Value = mana; // the failed start used up this press
                Frames(0.1f);
                Assert.False(ManaShieldApi.HasBubble(Me));
                Block(false);
                Block(true);
                // A new press with mana restored raises the bubble again.
                Assert.True(ManaShieldApi.HasBubble(Me));
            }
            finally
            {
                PluginConfig.StaffMana.Value = mana;
                CleanUp();
            }
        }
    }
}
