/*
 * Tests for the Heal spell and for Arcane Explosion, the "light" spell, run in the shared world.
 * Each test goes through Casting, which applies the given config values, holds a staff with the
 * spell, equips magic armour and runs the body. Afterwards it restores the settings and the look
 * direction, strips status effects and calls Reset. Casts are mouse clicks through Click, and time
 * passes only through Frames. Expected amounts, radii and glyph counts are computed from
 * PluginConfig at the staff's level rather than written as literals. Arcane positions are checked
 * against AimPoint, where the camera ray meets the ground.
 */
using System;
using System.Linq;
using BepInEx.Configuration;
using GaldrMagic.Magic;
using GaldrMagic.Staff;
using UnityEngine;
using Xunit;
using static GaldrMagic.Tests.Play;

namespace GaldrMagic.Tests
{
    /// <summary>Job 12: Heal with its cleanse, Arcane Explosion with its marker, its alt and its ground preview.</summary>
    [Collection("world")]
    public class HealArcaneTests
    {
        /// <summary>
        /// Taking the World fixture places each instance in the "world" collection; the fixture
        /// itself is not used.
        /// </summary>
        public HealArcaneTests(World world) { }

        /// <summary>
        /// Made the owner of the mate's ZDO, so the mate's cleanse must leave as a routed call
        /// aimed at this peer id, which the test then finds by target.
        /// </summary>
        const long MatePeer = 7L;
        /// <summary>
        /// Both are added before casting; Heal must remove Poison and keep Cold, so the cleanse is
        /// checked as selective.
        /// </summary>
        static readonly int Poison = "Poison".GetStableHashCode(), Cold = "Cold".GetStableHashCode();

        /// <summary>Holds a staff with the spells in magic armour, runs the body with the settings given, then cleans up.</summary>
        static void Casting(string spells, Action<ItemDrop.ItemData> body, params (ConfigEntryBase entry, object value)[] settings)
        {
            // The old values are read before any are changed, index-aligned with settings, so the
            // finally block can restore every entry even if a later step throws.
            var old = settings.Select(s => s.entry.BoxedValue).ToArray();
            var look = Me.GetLookDir();
            Frames(1f); // any attack still queued or running ends first
            try
            {
                // Done inside try so that settings applied before a failure are still put back.
                foreach (var s in settings) s.entry.BoxedValue = s.value;
                var staff = HoldStaff(spells);
                // Fresh armour is added each run; Reset later unequips everything and empties the
                // inventory.
                foreach (var n in new[] { "HelmetMage", "ArmorMageChest" })
                    Me.EquipItem(Me.GetInventory().AddItem(n, 1, 1, 0, 0L, ""));
                body(staff);
            }
            finally
            {
                // Each old[i] goes back to the entry it was read from.
                for (int i = 0; i < settings.Length; i++) settings[i].entry.BoxedValue = old[i];
                Me.SetLookDir(look);
                // Effects such as Poison, Cold or Burning are stripped here because Reset restores
                // health and eitr but not status effects.
                Me.GetSEMan().RemoveAllStatusEffects();
                Reset();
            }
        }

        /// <summary>
        /// The button is held down for 0.05 s of stepped frames before release, so the game sees a
        /// press followed by a release.
        /// </summary>
        static void Click(int button)
        {
            Input.SetMouseButton(button, true);
            Frames(0.05f);
            Input.SetMouseButton(button, false);
        }

        /// <summary>
        /// Spawn registers the player for Reset to destroy. Health is set to 10 so any heal shows
        /// as a gain over a known base; id 2 is named "P2".
        /// </summary>
        static Player Other(long id, Vector3 at)
        {
            var p = Spawn<Player>("Player", at);
            p.SetPlayerID(id, "P" + id);
            p.SetHealth(10f);
            return p;
        }

        /// <summary>Where the camera's ray meets the ground.</summary>
        static Vector3 AimPoint()
        {
            // Solves cam.y + t·forward.y = 0, so t = −y/forward.y. A camera at height 2 looking
            // with forward.y = −0.4 meets the ground 5 units along its ray. This only works while
            // the camera looks downward.
            var cam = Utils.GetMainCamera().transform;
            return cam.position + cam.forward * (-cam.position.y / cam.forward.y);
        }

        /// <summary>
        /// Horizontal distance that ignores height, so glyphs raised above the ground still measure
        /// against the ring radius.
        /// </summary>
        static float Flat(Vector3 a, Vector3 b) => Vector2.Distance(new Vector2(a.x, a.z), new Vector2(b.x, b.z));

        [Fact]
        public void HealReachesGuildMatesInRangeOverFiveSecondsAndCleansesEachOnTheirOwnClient()
        {
            var heal = PluginConfig.Spell["heal"];
            Casting("heal", staff =>
            {
                int level = GaldrStaff.LevelOf(staff);
                // The mate stands 1 m inside this radius and away stands 1 m outside it.
                float radius = PluginConfig.HealRadius.Value * heal.SizeAt(false, level);
                // The skill factor scales power by 0.75 to 1.25. For example, power 20 with factor
                // 0.2 gives 20 × 0.85 = 17.
                float amount = heal.PowerAt(false, level) * (0.75f + 0.5f * Me.GetSkillFactor(Skills.SkillType.BloodMagic));
                var mate = Other(2, new Vector3(radius - 1f, 0f, 0f));
                mate.GetComponent<ZNetView>().GetZDO().SetOwner(MatePeer); // the mate's own client owns its player
                var away = Other(3, new Vector3(radius + 1f, 0f, 0f));
                // Stranger is 2 m away, well in range, but belongs to no guild, so it must not be
                // healed.
                var stranger = Other(4, new Vector3(0f, 0f, 2f));
                var guild = Guilds.API.CreateGuild("Galdr", Guilds.PlayerReference.fromPlayer(Me));
                try
                {
                    Guilds.API.AddPlayerToGuild(mate, guild);
                    // Away is a guild member but out of range, which separates the range check
                    // from the guild check.
                    Guilds.API.AddPlayerToGuild(away, guild);
                    // The caster's health is lowered to the same base of 10 as the mates.
                    Me.SetHealth(10f);
                    foreach (var p in new[] { Me, mate })
                    {
                        p.GetSEMan().AddStatusEffect(Poison);
                        p.GetSEMan().AddStatusEffect(Cold);
                    }

                    Click(0);
                    Frames(0.5f);
                    // After 0.5 s exactly one fifth of the total has landed; with amount 17 that
                    // is 13.4.
                    Assert.Equal(10f + amount / 5f, Me.GetHealth(), 3);
                    Assert.Equal(10f + amount / 5f, mate.GetHealth(), 3);
                    Assert.NotNull(GameObject.Find(Heals.PoofName + "(Clone)"));
                    // The caster's own cleanse runs at once on this client.
                    Assert.False(Me.GetSEMan().HaveStatusEffect(Poison));
                    Assert.True(Me.GetSEMan().HaveStatusEffect(Cold));

                    // the mate's cleanse goes to the mate's client, where the mate is the local player
                    var rpc = ZRoutedRpc.instance;
                    // Exactly one call may be queued for the mate's peer. The mate still has
                    // Poison because that call has not run yet.
                    var call = Assert.Single(rpc.m_sentToOthers, c => c.target == MatePeer);
                    Assert.Equal("DGM_HealCleanse", call.method);
                    Assert.True(mate.GetSEMan().HaveStatusEffect(Poison));
                    var me = Me;
                    // With the mate as local player, replaying the call mimics the mate's own
                    // client handling it; the finally block restores the local player and drops
                    // the call so no other test sees it.
                    mate.SetLocalPlayer();
                    try { rpc.HandleRoutedRPC(ZDOMan.GetSessionID(), call.method, call.args); }
                    finally { me.SetLocalPlayer(); rpc.m_sentToOthers.RemoveAll(c => c.target == MatePeer); }
                    Assert.False(mate.GetSEMan().HaveStatusEffect(Poison));
                    Assert.True(mate.GetSEMan().HaveStatusEffect(Cold));

                    // 5.5 s after the cast the full amount has landed, nobody outside the rules
                    // gained anything and no heal is left pending.
                    Frames(5f);
                    Assert.Equal(10f + amount, Me.GetHealth(), 3);
                    Assert.Equal(10f + amount, mate.GetHealth(), 3);
                    Assert.Equal(10f, away.GetHealth());
                    Assert.Equal(10f, stranger.GetHealth());
                    Assert.Equal(0, Heals.PendingCount);
                }
                finally
                {
                    // Deleted inside finally so a failed assertion cannot leave the guild behind
                    // for later tests.
                    Guilds.API.DeleteGuild(guild);
                    Frames(2.1f); // past the guild look-up's cache
                }
            }, (heal.Cooldown, "0"));
        }

        [Fact]
        public void HealWithoutGuildsReachesEveryoneNearAndAStaggeredChantHealsNobody()
        {
            var heal = PluginConfig.Spell["heal"];
            Casting("heal", staff =>
            {
                var stranger = Other(4, new Vector3(0f, 0f, 2f));
                // With Loaded false the guild check is skipped, so the guildless stranger in range
                // is healed; the finally block turns it back on.
                Guilds.API.Loaded = false;
                try
                {
                    Click(0);
                    Frames(1.5f);
                    Assert.True(stranger.GetHealth() > 10f);
                }
                finally { Guilds.API.Loaded = true; }
                // Together with the 1.5 s above this passes the five-second heal, so its ticks are
                // done before health is reset.
                Frames(4f);

                Me.SetHealth(10f);
                stranger.SetHealth(10f);
                // The button is held for 0.1 s and the caster is staggered right after. The
                // staggered chant must end the attack with nothing pending and nobody healed.
                Input.SetMouseButton(0, true);
                Frames(0.1f);
                Input.SetMouseButton(0, false);
                Me.Stagger(Vector3.back);
                Frames(1.5f);
                Assert.False(Me.InAttack());
                Assert.Equal(0, Heals.PendingCount);
                Assert.Equal(10f, Me.GetHealth());
                Assert.Equal(10f, stranger.GetHealth());
            }, (heal.Cooldown, "0"));
        }

        [Fact]
        public void ArcaneExplosionMarksTheAimedGroundThenBlastsAndTheAltBlastsAtTheFeetAtOnce()
        {
            var light = PluginConfig.Spell["light"];
            // Both cooldowns are set to zero so main and alt can be cast back to back; the ground
            // preview is turned off for this test.
            Casting("light", staff =>
            {
                int level = GaldrStaff.LevelOf(staff);
                float radius = PluginConfig.ArcaneRadius.Value * light.SizeAt(false, level);
                float damage = light.PowerAt(false, level);
                // Looking down at a slant makes the camera ray hit the ground ahead. The 0.1 s
                // step lets the camera follow before AimPoint reads it.
                Me.SetLookDir(new Vector3(0f, -0.45f, 1f).normalized);
                Frames(0.1f);
                var aim = AimPoint();
                // Near sits 2 m inside the radius along x; away sits 2 m outside it along z.
                var near = Spawn<Character>("Blob", aim + new Vector3(radius - 2f, 0f, 0f));
                var away = Spawn<Character>("Blob", aim + new Vector3(0f, 0f, radius + 2f));
                float hp = near.GetHealth();

                Click(0);
                Frames(0.5f);
                var marker = GameObject.Find(ArcaneNova.MarkerName + "(Clone)");
                Assert.NotNull(marker);
                Assert.True(Vector3.Distance(aim, marker.transform.position) < 0.01f);
                // By this point about ArcaneMarkerSeconds have passed since the click and the blob
                // is still untouched; the blast lands within the next 0.5 s.
                Frames(PluginConfig.ArcaneMarkerSeconds.Value - 0.5f);
                Assert.Equal(hp, near.GetHealth());
                Frames(0.5f);
                Assert.True(near.GetHealth() < hp);
                Assert.NotNull(GameObject.Find(ArcaneNova.FxName + "(Clone)"));
                Assert.True(near.GetSEMan().HaveStatusEffect("Burning".GetStableHashCode())); // the nova's fire share
                // After 6 s, including the burn, the total loss equals the spell's power, and the
                // marker is gone.
                Frames(6f);
                Assert.Equal(hp - damage, near.GetHealth(), 2);
                Assert.Equal(hp, away.GetHealth());
                Assert.Null(GameObject.Find(ArcaneNova.MarkerName + "(Clone)"));

                // The alt uses its own radius setting and its alt size and power at the same
                // level.
                radius = PluginConfig.ArcaneAltRadius.Value * light.SizeAt(true, level);
                damage = light.PowerAt(true, level);
                // Close is 2 m inside the alt radius on +x; far is 2 m beyond it on −x.
                var close = Spawn<Character>("Blob", Me.transform.position + new Vector3(radius - 2f, 0f, 0f));
                var far = Spawn<Character>("Blob", Me.transform.position + new Vector3(-radius - 2f, 0f, 0f));
                float mine = Me.GetHealth();
                Click(2);
                Frames(0.5f);
                // This compares with hp from the first blob because every "Blob" spawns with the
                // same health.
                Assert.True(close.GetHealth() < hp);
                Assert.True(Me.GetHealth() < mine); // it hurts the caster too
                // The alt blasts at once, with no marker in between.
                Assert.Null(GameObject.Find(ArcaneNova.MarkerName + "(Clone)"));
                Frames(6f);
                Assert.Equal(hp - damage, close.GetHealth(), 2);
                Assert.Equal(hp, far.GetHealth());
            }, (light.Cooldown, "0"), (light.AltCooldown, "0"), (PluginConfig.ArcaneShowPreview, false));
        }

        [Fact]
        public void ArcanePreviewRingsTheAimPointOnTheGroundWhileLightIsSelected()
        {
            var show = PluginConfig.ArcaneShowPreview;
            Casting("light", staff =>
            {
                float radius = PluginConfig.ArcaneRadius.Value * PluginConfig.Spell["light"].SizeAt(false, GaldrStaff.LevelOf(staff));
                // The sideways component tests that glyphs turn toward a camera that is not
                // looking straight ahead.
                Me.SetLookDir(new Vector3(0.3f, -0.4f, 1f).normalized);
                Frames(0.1f);
                var aim = AimPoint();
                var root = GameObject.Find("dgm_arcane_preview");
                Assert.NotNull(root);
                // Only active children count, so glyphs kept inactive under the root are left out.
                var glyphs = Enumerable.Range(0, root.transform.childCount).Select(i => root.transform.GetChild(i))
                    .Where(t => t.gameObject.activeSelf).ToList();
                // The count is the ring's circumference over 1.1 m, rounded; a radius of 5 gives
                // 2π·5/1.1 ≈ 28.6, so 29 glyphs.
                Assert.Equal(Mathf.RoundToInt(2f * Mathf.PI * radius / 1.1f), glyphs.Count);
                Assert.All(glyphs, g =>
                {
                    // Each glyph lies on the ring around the aim point horizontally, and all sit
                    // at the same height of 0.26.
                    Assert.Equal(radius, Flat(g.position, aim), 2);
                    Assert.Equal(0.26f, g.position.y, 3);
                    // The quad's front (its -Z side) turns to the camera, so the glyph reads the right way round.
                    Assert.True(Vector3.Dot(g.forward, Utils.GetMainCamera().transform.forward) > 0.999f);
                });

                // Turning the setting off must remove the preview, turning it on must bring it
                // back, and putting the staff away must remove it again.
                show.Value = false;
                Frames(0.1f);
                Assert.Null(GameObject.Find("dgm_arcane_preview"));
                show.Value = true;
                Frames(0.1f);
                Assert.NotNull(GameObject.Find("dgm_arcane_preview"));
                Me.UnequipItem(staff);
                Frames(0.1f);
                Assert.Null(GameObject.Find("dgm_arcane_preview"));
            }, (show, true));
        }
    }
}
