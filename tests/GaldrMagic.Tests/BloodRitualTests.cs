/*
 * Tests the Blood Ritual from both ends in the shared "world" fixture, stepping the engine in 0.05
 * s frames and reading what the ritual writes on each player's ZDO. On the caster's side, Me
 * channels with the alt attack (mouse button 2) and the tests check eitr drain, damage to a foe in
 * the beam, lock-on to a guild mate, and each logged reason the channel stops. On the target's
 * side, other players are spawned and Lock writes the keys their own clients would share; two
 * locked casters lift Me, who then flies as a hidden debug flyer beside a copy of himself and
 * lands when a caster lets go. Each test changes config values and restores them in its finally
 * block before calling Reset, so no state leaks into the next test.
 */
using System.Linq;
using GaldrMagic.Magic;
using UnityEngine;
using Xunit;
using static GaldrMagic.Magic.BloodRitual;
using static GaldrMagic.Tests.Play;

namespace GaldrMagic.Tests
{
    /// <summary>Blood Ritual: the caster's channel and lock-on; the target's lift, flight and landing; what others see.</summary>
    [Collection("world")]
    public class BloodRitualTests
    {
        /// <summary>
        /// Takes the World fixture only so xUnit builds the shared world before these tests run;
        /// the fixture is not kept.
        /// </summary>
        public BloodRitualTests(World world) { }

        static ZDO Z(Player p) => p.GetComponent<ZNetView>().GetZDO();
        static void Run(float seconds) => Engine.Run(seconds, 0.05f);
        /// <summary>
        /// Visibility is read from the "Visual" child's active flag, which the ritual turns off
        /// while the target flies.
        /// </summary>
        static bool Shown(Player p) => p.transform.Find("Visual").gameObject.activeSelf;
        static void Near(Vector3 e, Vector3 a, float d = 0.05f) => Assert.True(Vector3.Distance(e, a) < d, $"{a} is not at {e}");
        /// <summary>
        /// SingleOrDefault returns null when no copy exists and throws if more than one does, so a
        /// second leftover copy fails the test.
        /// </summary>
        static Character Copy() => Character.GetAllCharacters().SingleOrDefault(c => c.name.StartsWith(AstralProjection.ShadowName));
        static bool Storm => EnvMan.instance.GetCurrentEnvironmentName() == EnvName;
        /// <summary>
        /// Key in the player's m_customData that holds the landing point as "x,y,z" while he flies;
        /// it is gone once he has landed.
        /// </summary>
        const string ReturnKey = "ValvoVex.GaldrMagic.ritualReturn";

        /// <summary>A level 5 staff with Chain Lightning, magic armour on, looking along +z (the camera 0.6 m to the right).</summary>
        static ItemDrop.ItemData Ready()
        {
            // The camera-based aim helpers assume this level 5 Chain Lightning staff; the two mage
            // pieces follow it.
            var staff = HoldStaff("lightning", 5);
            foreach (var n in new[] { "HelmetMage", "ArmorMageChest" })
                Me.EquipItem(Me.GetInventory().AddItem(n, 1, 1, 0, 0L, ""));
            Me.SetLookDir(Vector3.forward);
            // Lets the equipment and look direction settle for a few frames before the caller
            // starts channelling.
            Run(0.2f);
            return staff;
        }

        /// <summary>Clicks the alt attack and keeps it held.</summary>
        static void Channel() { Input.SetMouseButton(2, false); Run(0.05f); Input.SetMouseButton(2, true); Run(0.2f); }

        /// <summary>What another player's client writes on his ZDO when he locks on to this one, or lets go.</summary>
        static void Lock(Player p, bool on)
        {
            // Phase 2 means locked on and 0 means idle; the target is Me, and the lock time is the
            // current network time in ticks.
            Z(p).Set(PhaseKey, on ? 2 : 0);
            Z(p).Set(TargetKey, on ? Me.GetZDOID() : ZDOID.None);
            Z(p).Set(LockTimeKey, ZNet.instance.GetTime().Ticks);
        }

        static Player Caster(Vector3 at) { var p = Spawn<Player>("Player", at); Lock(p, true); return p; }

        [Fact]
        public void TheCasterDrainsEitrBurnsAFoeInTheBeamLocksOntoAFriendAndStopsWhenOutOfEitr()
        {
            var cooldown = PluginConfig.RitualCooldown.Value;
            // A 1 s cooldown is long enough to be refused right after the channel ends yet short
            // enough that Run(1f) outlasts it.
            PluginConfig.RitualCooldown.Value = 1f;
            // The foe stands 0.6 m right of the origin, on the line of the camera that sits 0.6 m
            // to the right, with the friend 4 m behind him on the same line.
            var foe = Spawn<Character>("Charred_Mage", new Vector3(0.6f, 0f, 10f));
            var friend = Spawn<Player>("Player", new Vector3(0.6f, 0f, 14f));
            friend.SetPlayerID(13, "Ally");
            // Guild membership is what makes the friend a lock-on target rather than a foe.
            var guild = Guilds.API.CreateGuild("Rite", Guilds.PlayerReference.fromPlayer(Me));
            Guilds.API.AddPlayerToGuild(friend, guild);
            try
            {
                Ready();
                var eitr = Me.GetEitr();
                var health = foe.GetHealth();
                var mark = World.Mark;
                Channel();
                Run(3f);
                // After 3 s held, the caster is still in phase 1, channelling rather than locked.
                Assert.Equal(1, Z(Me).GetInt(PhaseKey));
                Assert.Equal(eitr - 3.15f * PluginConfig.RitualEitr.Value, Me.GetEitr(), 1); // 3.15 s of channel so far
                // Hurt at once, then each second: four hits.
                Assert.Equal(health - 4f * PluginConfig.RitualEnemyDamage.Value, foe.GetHealth(), 3);
                // The beam runs from the camera (1.6 m up, 0.6 m right) to the foe's capsule.
                Near(new Vector3(0.6f, 1.6f, 10f - Mathf.Sqrt(0.24f)), Z(Me).GetVec3(AimKey, Vector3.zero));

                // The foe gone, the beam reaches the guild mate behind: locked on, the caster turns to him.
                ZNetScene.instance.Destroy(foe.gameObject);
                Run(0.3f);
                Assert.True(Z(Me).GetInt(PhaseKey) == 2 && Z(Me).GetZDOID(TargetKey) == friend.GetZDOID());
                // Me stands at the origin, so facing the friend means forward ≈ (0.6, 0,
                // 14).normalized ≈ (0.043, 0, 0.999), within 0.01.
                Near(new Vector3(0.6f, 0f, 14f).normalized, Me.transform.forward, 0.01f);
                // Locked, letting go of the button holds the channel.
                Input.SetMouseButton(2, false);
                Run(1f);
                Assert.True(Me.InAttack() && Z(Me).GetInt(PhaseKey) == 2);

                // Leaves 0.5 eitr, which the drain uses up within the next 0.6 s, ending the lock
                // and clearing the phase and target keys.
                Me.UseEitr(Me.GetEitr() - 0.5f);
                Run(0.6f);
                Assert.True(!Me.InAttack() && Z(Me).GetInt(PhaseKey) == 0 && Z(Me).GetZDOID(TargetKey) == ZDOID.None);
                // Each stop is logged as a line ending in ": " plus its reason.
                Assert.Contains(World.Since(mark), l => l.EndsWith(": out of Eitr"));
                Channel();
                // Channelling again at once is refused while the 1 s cooldown runs; after Run(1f)
                // only the empty eitr bar stops it.
                Assert.Equal("Chain Lightning: 1 s", LastMessage);
                Run(1f);
                Channel();
                Assert.True(LastMessage == "Not enough Eitr to channel" && !Me.InAttack());
            }
            finally
            {
                PluginConfig.RitualCooldown.Value = cooldown;
                Guilds.API.DeleteGuild(guild);
                Input.Reset();
                Run(2.1f); // past the guild look-up's cache
                // Play.Reset, brought in by the static using, puts Me back to the fixture's
                // default state.
                Reset();
            }
        }

        [Fact]
        public void MovingAStaggerAnotherWeaponTheEndKeyOrLettingGoStopTheChannel()
        {
            var cooldown = PluginConfig.RitualCooldown.Value;
            // No cooldown, so each round of the loop can start a new channel straight after the
            // previous one stopped.
            PluginConfig.RitualCooldown.Value = 0f;
            try
            {
                var staff = Ready();
                var mace = Me.GetInventory().AddItem("MaceSilver", 1, 1, 0, 0L, "");
                // Each pair holds the reason the plugin must log and an action that should break
                // the channel after it has run for 0.5 s.
                foreach (var (why, act) in new (string, System.Action)[] {
                    ("moved", () => ZInput.SetButton("Forward", true)),
                    ("staggered", () => Me.Stagger(Vector3.back)),
                    ("staff put away", () => Me.EquipItem(mace)),
                    ("ended", () => Input.Press(KeyCode.Z)),
                    ("let go", () => Input.SetMouseButton(2, false)) })
                {
                    Channel();
                    Run(0.5f);
                    Assert.True(Z(Me).GetInt(PhaseKey) == 1, why);
                    var mark = World.Mark;
                    act();
                    Run(0.2f);
                    Assert.True(Z(Me).GetInt(PhaseKey) == 0, why);
                    // The reason texts here must match the plugin's log lines word for word.
                    Assert.Contains(World.Since(mark), l => l.EndsWith(": " + why));
                    // Undoes each action (input, weapon, position) and waits 1 s, so the next
                    // round starts from a still, armed caster.
                    Input.Reset();
                    Me.EquipItem(staff);
                    Me.transform.position = Vector3.zero;
                    Run(1f);
                }
            }
            finally
            {
                Input.Reset();
                Run(0.2f);
                PluginConfig.RitualCooldown.Value = cooldown;
                Reset();
            }
        }

        [Fact]
        public void TwoCastersLiftTheTargetWhoFliesUntouchableAndLandsAtHisCopy()
        {
            var lift = PluginConfig.RitualLiftSeconds.Value;
            // A 2 s lift keeps the test short; the checks below are timed against it.
            PluginConfig.RitualLiftSeconds.Value = 2f;
            // Two casters 4 m either side of Me, both locked on at spawn, meet the count that
            // starts the lift.
            var a = Caster(new Vector3(4f, 0f, 0f));
            var b = Caster(new Vector3(-4f, 0f, 0f));
            try
            {
                int wet = "Wet".GetStableHashCode();
                // Wet is applied before the lift so the test can check that taking off strips it.
                Assert.NotNull(Me.GetSEMan().AddStatusEffect(wet));
                Run(1f);
                var up = Z(Me).GetFloat(LiftKey);
                // After 1 s of the 2 s lift, LiftKey holds the share done (about 0.4 to 0.5),
                // StateKey 1 marks the lift and the storm environment is on.
                Assert.True(Z(Me).GetInt(StateKey) == 1 && up >= 0.4f && up <= 0.5f && Storm);
                // The full lift is 2.5 m, so a share of 0.45 puts Me about 1.1 m up.
                Near(new Vector3(0f, 2.5f * up, 0f), Me.transform.position, 0.15f);
                var ring = GameObject.Find("dgm_ritual_runes");
                // One rune per tenth of the lift, rounded up: a share of 0.45 lights 5.
                Assert.Equal(Mathf.CeilToInt(up * 10), ring.GetComponentsInChildren<MeshRenderer>().Length); // runes lit of ten
                Assert.All(ring.GetComponentsInChildren<MeshRenderer>(), r => Assert.True(Vector3.Dot(r.transform.forward, Utils.GetMainCamera().transform.forward) > 0.999f)); // each card's front faces the camera

                // That brings the total past 2 s, so the lift ends and the flight (StateKey 2)
                // begins.
                Run(1.1f);
                Assert.Equal(2, Z(Me).GetInt(StateKey));
                var copy = Copy();
                // The copy is left at the top of the lift, 2.5 m above the origin, and is where Me
                // lands later.
                Near(new Vector3(0f, 2.5f, 0f), copy.transform.position);
                Assert.True(Z(Me).GetZDOID(CopyKey) == copy.GetZDOID() && copy.transform.Find("dgm_ritual_sparks") != null);
                // While flying, Me is hidden, in debug flight, the rune ring is off and Wet has
                // been removed.
                Assert.True(!Shown(Me) && Me.IsDebugFlying() && !ring.activeSelf && !Me.GetSEMan().HaveStatusEffect(wet));
                // Each caster's arc, drawn by his view on this client, ends on the copy and has turned red.
                foreach (var c in new[] { a, b })
                {
                    var arc = c.GetComponentInChildren<LineRenderer>();
                    Assert.True(arc.enabled && arc.startColor.r > arc.startColor.b);
                    Near(copy.GetCenterPoint(), arc.GetPosition(arc.positionCount - 1));
                }

                // Flying: no damage, no new status effect, no bar over a flyer; the attack fires; the leash holds.
                var health = Me.GetHealth();
                // 30 blunt damage is thrown at the flyer to show it does nothing.
                Me.Damage(new HitData { m_damage = new HitData.DamageTypes { m_blunt = 30f } });
                var burning = ObjectDB.instance.GetStatusEffect(SEMan.s_statusEffectBurning);
                Assert.True(Me.GetSEMan().AddStatusEffect(wet) == null && Me.GetSEMan().AddStatusEffect(burning) == null);
                Assert.True(Me.GetHealth() == health && !Me.GetSEMan().HaveStatusEffect(wet));
                Assert.NotNull(a.GetSEMan().AddStatusEffect(burning)); // others still take them
                // A normal player gets an enemy bar; a player whose StateKey is 2 does not, and
                // the key is set back to 0 afterwards.
                Assert.True(EnemyHud.instance.TestShow(a, true));
                Z(a).Set(StateKey, 2); // as a flying player's client shares it
                Assert.False(EnemyHud.instance.TestShow(a, true));
                Z(a).Set(StateKey, 0);
                ZInput.PressButton("Attack");
                Run(0.1f);
                // The blood thunder staff's volley: its three bolts of 60 lightning, times the level 1 multiplier.
                var bolts = Object.FindObjectsOfType<Projectile>().Where(p => p.name == "staff_thunderblood_projectile(Clone)").ToList();
                Assert.True(bolts.Count == 3 && bolts.All(p => p.m_damage.m_lightning == 60f));
                // The bolts are destroyed so they cannot hit anything later in this test or the
                // next.
                bolts.ForEach(p => Object.Destroy(p.gameObject));
                // Flying 300 m out, the leash pulls Me back within one 0.1 s step to
                // RitualFlyRadius from the origin, where the lift took place.
                Me.transform.position = new Vector3(300f, 2.5f, 0f);
                Run(0.1f);
                Assert.Equal(PluginConfig.RitualFlyRadius.Value, Me.transform.position.magnitude, 0.1f);

                Me.transform.position = new Vector3(10f, 5f, 3f);
                // With one of the two casters gone, the flight ends and Me drops back to the copy
                // at (0, 2.5, 0), wherever he had flown.
                Lock(b, false);
                Run(0.2f);
                Near(new Vector3(0f, 2.5f, 0f), Me.transform.position, 0.3f);
                Assert.True(Copy() == null && Shown(Me) && !Me.IsDebugFlying() && Z(Me).GetInt(StateKey) == 0);
                Assert.False(Storm || b.GetComponentInChildren<LineRenderer>().enabled);
            }
            finally
            {
                // Releasing the last caster too keeps a lift from starting again or carrying into
                // the next test.
                Lock(a, false);
                Run(0.2f);
                PluginConfig.RitualLiftSeconds.Value = lift;
                Input.Reset();
                Reset();
            }
        }

        [Fact]
        public void OneCasterInRangeLiftsNobodyLosingOneDropsHimAndSpawningMidFlightWakesAtTheCentre()
        {
            var lift = PluginConfig.RitualLiftSeconds.Value;
            PluginConfig.RitualLiftSeconds.Value = 2f;
            // The centre is away from the origin so that landing there cannot be mistaken for the
            // respawn point used below.
            var centre = new Vector3(10f, 0f, 10f);
            Me.transform.position = centre;
            var a = Caster(centre + Vector3.right * 4f);
            // This caster stands RitualRange + 16 m away, out of range, so he does not count
            // toward the lift.
            Caster(centre + Vector3.forward * (PluginConfig.RitualRange.Value + 16f));
            try
            {
                Run(0.5f);
                Assert.Equal(0, Z(Me).GetInt(StateKey)); // one in range, one too far
                var b = Caster(centre + Vector3.left * 4f);
                Run(1f);
                Assert.Equal(1, Z(Me).GetInt(StateKey));
                // Losing a caster during the lift, before the flight, cancels it: StateKey and
                // LiftKey both go back to 0.
                Lock(b, false);
                Run(0.1f);
                Assert.True(Z(Me).GetInt(StateKey) == 0 && Z(Me).GetFloat(LiftKey) == 0f);
                Assert.Null(GameObject.Find("dgm_ritual_runes")); // the ring is hidden

                Run(1f); // down on the ground again
                Lock(b, true);
                // 2.3 s is more than the 2 s lift, so Me is flying when he logs out.
                Run(2.3f);
                Assert.Equal(2, Z(Me).GetInt(StateKey));
                // The stored landing point keeps the centre's x and z of 10; any float is allowed
                // for y, including exponent form.
                Assert.Matches(@"^10,[-.\dE]+,10$", Me.m_customData[ReturnKey]);
                // Logging out mid-flight and spawning at the origin must end with Me at the stored
                // centre, visible, not flying and with the key removed.
                Game.instance.Logout();
                Run(0.1f);
                Game.instance.SpawnPlayer(Vector3.zero);
                Run(1.2f);
                Near(centre, Me.transform.position);
                Assert.True(Shown(Me) && !Me.IsDebugFlying() && !Me.m_customData.ContainsKey(ReturnKey));
            }
            finally
            {
                Lock(a, false);
                Run(0.2f);
                // The copy from the flight is removed if it is still in the scene.
                if (Copy() != null) ZNetScene.instance.Destroy(Copy().gameObject);
                PluginConfig.RitualLiftSeconds.Value = lift;
                Reset();
            }
        }
    }
}
