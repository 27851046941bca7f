/*
 * Tests that drive Astral Projection end to end. The player stands on a mage table, the map opens,
 * and a map click sends the spirit far off. They check the Eitr cost and the hidden body, its
 * shadow copy and the ghost at the target, then the return, the cooldown and logging out. Refusals
 * are covered for too little Eitr, stepping off the table and the config switch, and the trip also
 * ends when the ghost dies or the table is destroyed. Each test changes the shared player and
 * config and undoes this in its finally block.
 */
using System.Collections.Generic;
using System.Linq;
using GaldrMagic.Magic;
using HarmonyLib;
using TMPro;
using UnityEngine;
using Xunit;
using static GaldrMagic.Tests.Play;

namespace GaldrMagic.Tests
{
    /// <summary>
    /// xUnit runs tests of one collection one at a time and hands each the same World fixture, so
    /// the player, config and spawned objects carry over unless they are restored.
    /// </summary>
    [Collection("world")]
    public class AstralProjectionTests
    {
        public AstralProjectionTests(World world) { }

        /// <summary>
        /// The custom-data key under which the player keeps the spot to return to, as "x,y,z", for
        /// example "20,0.99…,20" for this table.
        /// </summary>
        const string ReturnKey = "ValvoVex.GaldrMagic.astralReturn";
        /// <summary>
        /// Far lies about 497 units from Table (380 on x, 320 on z), well outside the table's own
        /// zone. Top is one unit above Table, where the player stands on the table.
        /// </summary>
        static readonly Vector3 Table = new(20f, 0f, 20f), Top = Table + Vector3.up, Far = new(400f, 0f, -300f);

        /// <summary>
        /// SingleOrDefault throws if two characters share a prefab name, so each lookup also proves
        /// that at most one ghost or shadow exists.
        /// </summary>
        static Character Find(string prefab) => Character.GetAllCharacters().SingleOrDefault(c => Utils.GetPrefabName(c.gameObject) == prefab);
        static bool Shown(Player p) => p.transform.Find("Visual").gameObject.activeSelf;
        /// <summary>
        /// The hidden state is read from the ZDO because that is what other clients see.
        /// </summary>
        static bool Flagged(Player p) => p.GetComponent<ZNetView>().GetZDO().GetBool("DGM_astralHidden");
        static void Near(Vector3 expected, Vector3 actual) => Assert.True(Vector3.Distance(expected, actual) < 0.05f, $"{actual} is not at {expected}");

        /// <summary>
        /// The player waits 0.4 s away from the table first, so moving to Top is a step onto it and
        /// not a stay on it.
        /// </summary>
        static void StepOnTable()
        {
            Me.transform.position = Vector3.zero;
            Frames(0.4f);
            Me.transform.position = Top;
            Frames(0.1f);
        }

        /// <summary>
        /// The mouse is set to the screen point of the world position, and the map's left-click
        /// handler is called directly.
        /// </summary>
        static void Click(Vector3 world)
        {
            ZInput.mousePosition = Minimap.instance.WorldToScreenPoint(world);
            Minimap.instance.OnMapLeftClick();
        }

        [Fact]
        public void TheSpiritRidesAGhostFarOffAndComesBackToTheTable()
        {
            var cooldown = PluginConfig.AstralCooldown.Value;
            // A 5 s cooldown lets the retry below land inside the cooldown window and the later
            // one land after it.
            PluginConfig.AstralCooldown.Value = 5f;
            var table = Spawn<ZNetView>("piece_magetable", Table);
            // A second player 3 units from Far sits near the ghost's arrival point, for the hiding
            // and health-bar checks.
            var other = Spawn<Player>("Player", Far + Vector3.right * 3f);
            try
            {
                // An equipped helmet lets the test check that the shadow copy shows the body's
                // gear.
                var helmet = Me.GetInventory().AddItem("HelmetMage", 1, 1, 0, 0L, "");
                Me.EquipItem(helmet);
                StepOnTable();
                Assert.True(Minimap.IsOpen());
                Assert.Equal("Astral Projection: click where to send your spirit, or close the map", LastMessage);

                var eitr = Me.GetEitr();
                Click(Far);
                // The trip costs 20 Eitr, compared to 3 decimal places.
                Assert.Equal(eitr - 20f, Me.GetEitr(), 3);
                Assert.False(Minimap.IsOpen());
                Assert.True(!Shown(Me) && Flagged(Me));
                // The stored y sits just under 1, the height of the table top.
                Assert.Matches(@"^20,0\.99\d*,20$", Me.m_customData[ReturnKey]);
                var copy = Find(AstralProjection.ShadowName);
                Near(Me.transform.position, copy.transform.position);
                // The copy's helmet slot holds the stable hash of the helmet's drop prefab name.
                Assert.Equal(helmet.m_dropPrefab.name.GetStableHashCode(), Traverse.Create(copy.GetComponent<VisEquipment>()).Field<int>("m_helmetItem").Value);

                Frames(1.5f);
                var ghost = Find(AstralProjection.GhostName);
                // The ghost appears at Far's x and z, 1.2 units up.
                Near(new Vector3(Far.x, 1.2f, Far.z), ghost.transform.position);
                Assert.Equal("You walk as a spirit. Z returns you to your body", LastMessage);
                var tint = copy.GetComponentInChildren<SkinnedMeshRenderer>().sharedMaterial.GetColor("_Color");
                // The copy is tinted with blue above red above green.
                Assert.True(tint.b > tint.r && tint.r > tint.g);
                Assert.Equal("<color=yellow>[Z]</color> End Astral Projection", GameObject.Find("GaldrAstralHint").GetComponentInChildren<TextMeshProUGUI>().text);
                // Holding Forward for 1 s must move the ghost more than 4 units along +z. The
                // player transform follows the ghost exactly, and the camera sits 1.8 up and 4
                // back along the look direction from the ghost's centre.
                ZInput.SetButton("Forward", true);
                Frames(1f);
                ZInput.SetButton("Forward", false);
                Assert.True(ghost.transform.position.z > Far.z + 4f, ghost.transform.position.ToString());
                Assert.Equal(ghost.transform.position, Me.transform.position);
                Near(ghost.GetCenterPoint() + Vector3.up * 1.8f - Me.GetLookDir() * 4f, GameCamera.instance.transform.position);

                // The body is out of reach and out of play; the ghost gets no bar; the scan round the
                // ghost keeps the copy and the table; another player's client hides a flagged body.
                var health = Me.GetHealth();
                // 30 blunt damage must leave health unchanged, a hotbar key must leave the helmet
                // equipped, and the inventory must not open.
                Me.Damage(new HitData { m_damage = new HitData.DamageTypes { m_blunt = 30f } });
                ZInput.PressButton("Hotbar1");
                InventoryGui.instance.Show(null);
                // Setting the flag on the other player's ZDO checks that this client hides any
                // flagged body.
                other.GetComponent<ZNetView>().GetZDO().Set("DGM_astralHidden", true);
                Frames(0.1f);
                Assert.True(Me.GetHealth() == health && helmet.m_equipped && !InventoryGui.IsVisible() && !Shown(other));
                Assert.True(!EnemyHud.instance.TestShow(ghost, true) && EnemyHud.instance.TestShow(other, true));
                var sector = new List<ZDO>();
                // The scan covers the ghost's zone with an area of 1, yet it must still hold the
                // copy and the table, about 497 units away.
                ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(ghost.transform.position), 1, sector);
                Assert.Contains(copy.GetComponent<ZNetView>().GetZDO(), sector);
                Assert.Contains(table.GetZDO(), sector);

                Input.Press(KeyCode.Z);
                // A single step after Z is enough for gravity to be back on.
                Engine.Step();
                Assert.True(Me.GetComponent<Rigidbody>().useGravity); // the body falls again from the moment the trip ends
                Frames(2f);
                // Destroyed Unity objects compare equal to null, so this checks that the ghost,
                // the copy and the hint are gone.
                Assert.True(ghost == null && copy == null && GameObject.Find("GaldrAstralHint") == null);
                Assert.True(Shown(Me) && !Flagged(Me) && !Me.m_customData.ContainsKey(ReturnKey));
                Near(Top, Me.transform.position);
                Assert.False(Minimap.IsOpen() || AstralProjection.Active);

                eitr = Me.GetEitr();
                StepOnTable();
                Assert.True(Minimap.IsOpen());
                Click(Far);
                // The return came about 2.5 s earlier (2 s plus the 0.5 s step), so the 5 s
                // cooldown refuses the trip. No Eitr is spent, though regeneration may raise it,
                // and the map stays open.
                Assert.Matches(@"^Astral Projection is ready in [1-5] s$", LastMessage);
                Assert.True(Me.GetEitr() >= eitr && Find(AstralProjection.ShadowName) == null && Minimap.IsOpen());

                // Logging out mid-trip, the next spawn wakes at the table.
                Frames(3f);
                Click(Far);
                Frames(1.5f);
                Assert.NotNull(Find(AstralProjection.GhostName));
                // Logging out removes the ghost and the copy, and a spawn at the origin wakes at
                // Top with the return key cleared.
                Game.instance.Logout();
                Frames(0.1f);
                Assert.True(Find(AstralProjection.GhostName) == null && Find(AstralProjection.ShadowName) == null);
                Game.instance.SpawnPlayer(Vector3.zero);
                Frames(1.2f);
                Near(Top, Me.transform.position);
                Assert.False(Me.m_customData.ContainsKey(ReturnKey));
            }
            finally
            {
                PluginConfig.AstralCooldown.Value = cooldown;
                Reset();
                // The profile is saved again after the logout and respawn above.
                Game.instance.GetPlayerProfile().SavePlayerData(Me);
            }
        }

        [Fact]
        public void TooLittleEitrRefusesAndSteppingOffOrTheSwitchOpensNoTrip()
        {
            Spawn<ZNetView>("piece_magetable", Table);
            try
            {
                // This leaves exactly 15 Eitr, below the cost of 20.
                Me.UseEitr(Me.GetEitr() - 15f);
                StepOnTable();
                Click(Far);
                Assert.Equal("Not enough Eitr for Astral Projection", LastMessage);
                Frames(1.5f);
                // Nothing is spent, and the map stays open for another choice.
                Assert.True(Me.GetEitr() == 15f && Shown(Me) && Minimap.IsOpen());
                Assert.True(Find(AstralProjection.ShadowName) == null && Find(AstralProjection.GhostName) == null);
                Near(Top, Me.transform.position);

                // Off the table the choice is over: the next click is the map's own.
                Me.AddEitr(100f);
                Me.transform.position = Vector3.zero;
                Frames(0.4f);
                Click(Far);
                // Off the table, the click goes to the map's own click list.
                Near(Far, Minimap.instance.m_clicks.Last());
                Assert.Null(Find(AstralProjection.ShadowName));
                // Small map mode closes the large map this test left open.
                Minimap.instance.SetMapMode(Minimap.MapMode.Small);

                PluginConfig.AstralEnabled.Value = false;
                // With the switch off, stepping onto the table must not open the map.
                StepOnTable();
                Assert.False(Minimap.IsOpen());
            }
            finally
            {
                PluginConfig.AstralEnabled.Value = true;
                Minimap.instance.SetMapMode(Minimap.MapMode.Small);
                Reset();
            }
        }

        [Fact]
        public void TheTripEndsWhenTheGhostDiesOrTheTableGoes()
        {
            var table = Spawn<ZNetView>("piece_magetable", Table);
            try
            {
                StepOnTable();
                Click(Far);
                Frames(1.5f);
                // 1000 blunt damage kills the ghost, which ends the trip and returns the body to
                // Top.
                Find(AstralProjection.GhostName).Damage(new HitData { m_damage = new HitData.DamageTypes { m_blunt = 1000f } });
                Frames(2f);
                Assert.True(Find(AstralProjection.ShadowName) == null && Shown(Me));
                Near(Top, Me.transform.position);

                StepOnTable();
                Click(Far);
                Frames(1.5f);
                // With the table destroyed mid-trip, the body ends at Table's ground height
                // instead of at Top.
                ZNetScene.instance.Destroy(table.gameObject);
                Frames(2f);
                Assert.True(Find(AstralProjection.ShadowName) == null && Find(AstralProjection.GhostName) == null && Shown(Me));
                Near(Table, Me.transform.position);
            }
            finally
            {
                Reset();
            }
        }
    }
}
