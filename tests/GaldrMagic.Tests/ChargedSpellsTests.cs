/*
 * Tests the charged spells by holding the main attack in 0.1 s frames and reading the cast keys
 * DragonCast writes on the player's ZDO. While the button is held, CastKey holds the start time in
 * ticks (0 when there is no cast), CastLengthKey the charge length, SpellKey the spell and
 * PhaseKey 1 while charging and 2 once released. Runes are counted with GaldrStaff.Ammo, and spell
 * effects are found in the scene by their clone names. The last test makes a ZDO for another
 * session and checks that its view draws the casting ring and hex from those keys alone.
 */
using System.Collections.Generic;
using System.Linq;
using GaldrMagic.Magic;
using GaldrMagic.Staff;
using UnityEngine;
using Xunit;

namespace GaldrMagic.Tests
{
    /// <summary>Dragon Breath, Mana Ray and Blight, charged while the attack is held, and the cast seen on another player.</summary>
    [Collection("world")]
    public class ChargedSpellsTests
    {
        private static Player Me => Play.Me;
        private static ZDO Zdo => Me.GetComponent<ZNetView>().GetZDO();
        private static void Run(float seconds) => Engine.Run(seconds, 0.1f);
        /// <summary>
        /// Sets the main mouse button and steps one 0.1 s frame so the change is seen.
        /// </summary>
        private static void Attack(bool held) { Input.SetMouseButton(0, held); Engine.Step(0.1f); }

        /// <summary>A level 5 staff in hand, runes of the spell bound by using them, and two magic armour pieces worn.</summary>
        private static ItemDrop.ItemData Ready(string spell, int runes)
        {
            // The staff starts with no spells; using the rune stack then binds the spell to it
            // with that many charges.
            var staff = Play.HoldStaff("", 5);
            var rune = Me.GetInventory().AddItem(SpellRunes.PrefabFor(spell), runes, 1, 0, 0L, "");
            Me.UseItem(Me.GetInventory(), rune, false);
            foreach (var n in new[] { "HelmetMage", "ArmorMageChest" })
                Me.EquipItem(Me.GetInventory().AddItem(n, 1, 1, 0, 0L, ""));
            return staff;
        }

        /// <summary>
        /// Status effects are removed by the stable hash of their names before Play.Reset.
        /// </summary>
        private static void CleanUp(params string[] effects)
        {
            Input.Reset();
            foreach (var se in effects) Me.GetSEMan().RemoveStatusEffect(se.GetStableHashCode(), true);
            Play.Reset();
        }

        /// <summary>
        /// Matches Unity's "(Clone)" suffix on spawned copies; FindObjectsOfType skips inactive
        /// objects, so only live effects are returned.
        /// </summary>
        private static List<GameObject> Live(string prefab) =>
            Object.FindObjectsOfType<Transform>().Select(t => t.gameObject).Where(g => g.name == prefab + "(Clone)").ToList();

        [Fact]
        public void DragonBreathChargesThenSpendsARuneAndBreathesOnFoesInItsCone()
        {
            // One foe ahead at 12 m inside the cone and one 6 m behind that must not be hit.
            var front = Play.Spawn<Character>("Charred_Mage", new Vector3(0, 0, 12));
            var behind = Play.Spawn<Character>("Charred_Mage", new Vector3(0, 0, -6));
            // Off to the side with its body, but a second collider of its own reaches into the cone.
            var wide = Play.Spawn<Character>("Charred_Mage", new Vector3(15, 0, 12));
            // The extra collider sits at local x −15 on a body at x 15, so it lands at (0, 0, 12),
            // inside the cone, on the foe's own layer.
            var reach = new GameObject("reach", typeof(CapsuleCollider)) { layer = wide.gameObject.layer };
            reach.transform.SetParent(wide.transform, false);
            reach.transform.localPosition = new Vector3(-15, 0, 0);
            try
            {
                var staff = Ready("dragon", 2);
                Attack(true);
                // Stops 0.5 s before the charge ends: still in the attack and phase 1, no rune
                // spent and no breath yet.
                Run(PluginConfig.DragonCastSeconds.Value - 0.5f);
                Assert.True(Me.InAttack());
                Assert.NotEqual(0L, Zdo.GetLong(DragonCast.CastKey));
                Assert.Equal(PluginConfig.DragonCastSeconds.Value, Zdo.GetFloat(DragonCast.CastLengthKey));
                Assert.Equal("dragon", Zdo.GetString(DragonCast.SpellKey));
                Assert.Equal(1, Zdo.GetInt(DragonCast.PhaseKey));
                Assert.Equal(2, GaldrStaff.Ammo(staff, "dragon"));
                Assert.Empty(Live(DragonCast.BreathName));

                // One more second passes the end of the charge: phase 2, one rune spent, the
                // breath spawned and Frost put on the caster.
                Run(1f);
                Assert.Equal(2, Zdo.GetInt(DragonCast.PhaseKey));
                Assert.Equal(1, GaldrStaff.Ammo(staff, "dragon"));
                Assert.Single(Live(DragonCast.BreathName));
                Assert.True(Me.GetSEMan().HaveStatusEffect("Frost".GetStableHashCode()));

                Run(PluginConfig.DragonBreathSeconds.Value);
                Assert.Equal(0L, Zdo.GetLong(DragonCast.CastKey));
                Assert.Equal(0, Zdo.GetInt(DragonCast.PhaseKey));
                // Moder's 100 frost, once each HitInterval while the breath lasts; nothing behind the caster.
                int hits = Mathf.RoundToInt(PluginConfig.DragonBreathSeconds.Value / PluginConfig.DragonHitInterval.Value);
                Assert.Equal(front.GetMaxHealth() - hits * 100f, front.GetHealth());
                // The foe reached only through its extra collider takes the same hits as the one
                // standing in the cone.
                Assert.Equal(wide.GetMaxHealth() - hits * 100f, wide.GetHealth());
                Assert.Equal(behind.GetMaxHealth(), behind.GetHealth());
                // Give the breath object up to 3.2 s to clear itself away.
                Run(3.2f);
                Assert.Empty(Live(DragonCast.BreathName));
            }
            finally { CleanUp("Frost"); }
        }

        [Fact]
        public void ManaRayFiresABoltEachIntervalForItsBeamTime()
        {
            var bolts = new HashSet<Projectile>();
            try
            {
                var staff = Ready("manaray", 1);
                Attack(true);
                // 0.1 s before the charge ends, no ray has fired yet.
                Run(PluginConfig.ManaCastSeconds.Value - 0.1f);
                Assert.Empty(Live(DragonCast.ManaRayName));
                // Bolts live for several frames, so they are gathered into a set each frame and
                // each one is counted once.
                for (float t = 0; t < PluginConfig.ManaBeamSeconds.Value + 0.5f; t += 0.1f)
                {
                    Engine.Step(0.1f);
                    bolts.UnionWith(Object.FindObjectsOfType<Projectile>().Where(p => p.name == DragonCast.ManaRayName + "(Clone)"));
                }
                // Yagluth's beam: a bolt every 0.05 s (the edge frame may add or drop one) at 70 m/s with his 25 fire + 20 pierce.
                int due = Mathf.RoundToInt(PluginConfig.ManaBeamSeconds.Value / 0.05f);
                Assert.InRange(bolts.Count, due - 1, due + 1);
                Assert.All(bolts, b => Assert.Equal(45f, b.m_damage.GetTotalDamage()));
                Assert.All(bolts, b => Assert.Equal(70f, b.GetVelocity().magnitude, 3));
                // The single rune is spent, and at zero charges the spell is also gone from the
                // staff's spell list.
                Assert.Equal(0, GaldrStaff.Ammo(staff, "manaray"));
                Assert.DoesNotContain("manaray", GaldrStaff.SpellsOf(staff));
                Assert.Equal(0L, Zdo.GetLong(DragonCast.CastKey));
            }
            finally
            {
                foreach (var b in bolts) if (b != null) Object.Destroy(b.gameObject);
                CleanUp();
            }
        }

        [Fact]
        public void BlightBurstsIntoACloudAndBlobsThatSickenThePlayerInside()
        {
            try
            {
                var staff = Ready("blight", 3);
                Attack(true);
                // Held just past the charge, Blight spends one of its three runes and clears the
                // cast keys even with the button still down.
                Run(PluginConfig.BlightCastSeconds.Value + 0.1f);
                Assert.Equal(2, GaldrStaff.Ammo(staff, "blight"));
                Assert.Equal(0L, Zdo.GetLong(DragonCast.CastKey));
                Attack(false);
                // Two seconds for the shot to travel and burst.
                Run(2f);
                var cloud = Assert.Single(Live(Blight.CloudName));
                var blobs = Live("Blob");
                Assert.Equal(PluginConfig.BlightBlobs.Value, blobs.Count);
                // Blobs are counted as settings say and must spawn within 2 m of the cloud, which
                // lies more than 10 m ahead along +z.
                Assert.All(blobs, b => Assert.True(Vector3.Distance(b.transform.position, cloud.transform.position) < 2f));
                Assert.True(cloud.transform.position.z > 10f);
                int puke = "Puke".GetStableHashCode();
                Assert.False(Me.GetSEMan().HaveStatusEffect(puke));
                // Standing 3 m from the cloud's centre is inside it; 0.6 s is enough for Puke to
                // take hold.
                Me.transform.position = cloud.transform.position + Vector3.right * 3f;
                Run(0.6f);
                Assert.True(Me.GetSEMan().HaveStatusEffect(puke));
                Run(Blight.CloudSeconds);
                Assert.Empty(Live(Blight.CloudName));
            }
            finally
            {
                // Destroys anything still alive so later tests find no leftover blobs or cloud.
                foreach (var go in Live("Blob").Concat(Live(Blight.CloudName))) Object.Destroy(go);
                CleanUp("Puke");
            }
        }

        [Fact]
        public void BreakingOffTheChargeCancelsAndKeepsTheRuneAndBadCastsAreRefused()
        {
            try
            {
                var staff = Ready("dragon", 1);
                // Letting go is no break: the game's abort of the held swing is kept off while it charges.
                Attack(true);
                Attack(false);
                Run(2f);
                // After a quick press and release, the cast is still charging 2 s later.
                Assert.Equal(1, Zdo.GetInt(DragonCast.PhaseKey));
                var breaks = new (string, System.Action)[] {
                    ("moved", () => Input.SetKey(KeyCode.W, true)),
                    ("left the ground", () => Me.transform.position = Vector3.up * 3f),
                    ("staggered", () => Me.Stagger(Vector3.back)),
                    ("staff away", () => Me.UnequipItem(staff)),
                };
                foreach (var (why, act) in breaks)
                {
                    Attack(true);
                    Run(0.5f);
                    Assert.Equal(1, Zdo.GetInt(DragonCast.PhaseKey));
                    // Clears shown messages so LastMessage can only be the interrupt message from
                    // this round.
                    MessageHud.instance.ClearShown();
                    act();
                    Run(0.3f);
                    Assert.True(Play.LastMessage == "Casting interrupted", why);
                    Assert.Equal(0L, Zdo.GetLong(DragonCast.CastKey));
                    // An interrupted cast clears its keys but keeps the rune.
                    Assert.Equal(1, GaldrStaff.Ammo(staff, "dragon"));
                    Input.Reset();
                    Me.transform.position = Vector3.zero;
                    Me.EquipItem(staff);
                    Run(1f);
                }

                // Dragon Breath has no alt cast, so holding the alt button only shows a message.
                Input.SetMouseButton(2, true);
                Run(0.3f);
                Assert.Equal("This spell has no alt cast", Play.LastMessage);
                Input.Reset();
                Run(0.3f);
                // A fresh staff that lists Dragon Breath but holds no runes for it refuses the
                // cast without starting an attack.
                Play.HoldStaff("dragon", 5);
                Attack(true);
                Run(0.3f);
                Assert.Equal("No runes left for that spell", Play.LastMessage);
                Assert.False(Me.InAttack());
            }
            finally { CleanUp(); }
        }

        [Fact]
        public void AnotherPlayersViewBuildsTheRingWhileItsCastIsSetAndClearsAfter()
        {
            // Adding 7 to this session's ID makes the ZDO belong to another peer, so this client
            // only views it and never drives its cast.
            var zdo = ZDOMan.instance.CreateNewZDO(new ZDOID(ZDOMan.GetSessionID() + 7, 1), new Vector3(5, 0, 5), "Player".GetStableHashCode());
            var other = ZNetScene.instance.CreateObject(zdo);
            try
            {
                Run(0.3f);
                Assert.Null(other.transform.Find("dgm_dragoncast"));
                // What the caster's own client writes when its cast starts.
                zdo.Set(DragonCast.CastKey, ZNet.instance.GetTime().Ticks);
                zdo.Set(DragonCast.CastLengthKey, 2f);
                zdo.Set(DragonCast.SpellKey, "manaray");
                zdo.Set(DragonCast.PhaseKey, 1);
                Run(0.3f);
                var root = other.transform.Find("dgm_dragoncast");
                Assert.NotNull(root);
                var ring = root.Find("ring");
                // The ring has eight pieces that grow with the charge: 0.3 s into a 2 s cast the
                // first has begun and the last is still at scale 0.
                Assert.Equal(8, ring.childCount);
                Assert.True(ring.GetChild(0).localScale.x > 0f);
                Assert.Equal(0f, ring.GetChild(7).localScale.x);
                Assert.Equal(2, root.Find("hex").childCount);
                Run(2f);
                // By 2.3 s the charge is full and the last piece has reached its full size of
                // 0.32.
                Assert.Equal(0.32f, ring.GetChild(7).localScale.x, 3);

                zdo.Set(DragonCast.PhaseKey, 2);
                Run(0.8f);
                Color Of(Transform quad) => quad.GetComponent<MeshRenderer>().sharedMaterial.GetColor("_Color");
                // After the release (phase 2), the ring's quads have no red left and the hex has
                // taken Mana Ray's colour.
                Assert.Equal(0f, Of(ring.GetChild(0).GetChild(0)).r);
                Assert.True(Of(root.Find("hex").GetChild(0)).r > 0.3f);
                Assert.True(Of(root.Find("hex").GetChild(0)).r > Of(root.Find("hex").GetChild(0)).g); // Mana Ray's pink

                zdo.Set(DragonCast.CastKey, 0L);
                zdo.Set(DragonCast.PhaseKey, 0);
                Run(0.3f);
                // With the keys cleared, the root is still there 0.3 s later and gone by 0.8 s.
                Assert.NotNull(other.transform.Find("dgm_dragoncast"));
                Run(0.5f);
                Assert.Null(other.transform.Find("dgm_dragoncast"));
            }
            finally
            {
                ZNetScene.instance.Destroy(other);
                // Both the view object and its ZDO are destroyed so the fake peer does not outlive
                // the test.
                ZDOMan.instance.DestroyZDO(zdo);
                Run(0.1f);
            }
        }
    }
}
