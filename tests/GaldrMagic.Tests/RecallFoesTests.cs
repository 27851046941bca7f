/*
 * Tests Recall and the guild and PvP filter on marked blasts, with other clients simulated in one
 * process. Other spawns players, As makes a player local to stand for that player's own game, and
 * Deliver replays the newest routed call queued for a peer id. Casting builds a guild of the
 * players given, zeroes the cooldown and waits out the guild cache. Its finally block restores the
 * cooldown, look and PvP, deletes the guild, destroys portals, drops the calls queued for the two
 * fake peers, closes the map, waits and resets.
 */
using System;
using System.Linq;
using BepInEx.Bootstrap;
using GaldrMagic.Magic;
using UnityEngine;
using Xunit;
using static GaldrMagic.Tests.Play;

namespace GaldrMagic.Tests
{
    /// <summary>Job 9: Recall's bolt, portal, send-home and banish; foes and guilds for marked blasts.</summary>
    [Collection("world")]
    public class RecallFoesTests
    {
        /// <summary>
        /// Taking the World fixture places the class in the shared "world" collection; the
        /// parameter is not kept.
        /// </summary>
        public RecallFoesTests(World world) { }

        /// <summary>
        /// Fake peer ids, used as ZDO owners and as the from and to sides in Deliver.
        /// </summary>
        const long FoePeer = 8L, CasterPeer = 9L;

        /// <summary>In magic armour with the staff, looking north, spells without cooldown; the players given
        /// join one guild (if any) before it runs; everything is put back after.</summary>
        static void Casting(string spell, int quality, Action body, params Player[] guild)
        {
            var s = PluginConfig.Spell[spell];
            string cooldown = s.Cooldown.Value;
            var look = Me.GetLookDir();
            bool pvp = Me.IsPVPEnabled();
            // A guild is created only when players are given; otherwise g stays null and is not
            // deleted.
            var g = guild.Length > 0 ? Guilds.API.CreateGuild("G" + spell) : null;
            try
            {
                // The cooldown is set to zero so a test can cast more than once.
                s.Cooldown.Value = "0";
                foreach (var p in guild) Guilds.API.AddPlayerToGuild(p, g);
                Me.SetLookDir(Vector3.forward);
                Frames(2.1f); // past the guild look-up's cache
                HoldStaff(spell, quality);
                foreach (var n in new[] { "HelmetMage", "ArmorMageChest" })
                    Me.EquipItem(Me.GetInventory().AddItem(n, 1, 1, 0, 0L, ""));
                body();
            }
            finally
            {
                s.Cooldown.Value = cooldown;
                if (g != null) Guilds.API.DeleteGuild(g);
                Me.SetLookDir(look);
                Me.SetPVP(pvp);
                // Portals are destroyed through ZNetScene so their networked objects go too.
                foreach (var p in UnityEngine.Object.FindObjectsOfType<RecallPortal>()) ZNetScene.instance.Destroy(p.gameObject);
                // Calls still queued for the fake peers are dropped so a later Deliver cannot pick
                // up a stale one.
                ZRoutedRpc.instance.m_sentToOthers.RemoveAll(c => c.target == FoePeer || c.target == CasterPeer);
                TargetPortal.Map.Close();
                // Waits out the guild cache again after the guild is deleted.
                Frames(2.1f);
                Reset();
            }
        }

        static void Cast()
        {
            Input.SetMouseButton(0, true);
            Frames(0.05f);
            Input.SetMouseButton(0, false);
        }

        static RecallPortal CastPortal()
        {
            Cast();
            // Polls for up to 150 × 0.02 s = 3 s. Assert.Single fails if no portal, or more than
            // one, exists by then.
            for (int i = 0; i < 150 && Portals.Length == 0; i++) Frames(0.02f);
            return Assert.Single(Portals);
        }

        static RecallPortal[] Portals => UnityEngine.Object.FindObjectsOfType<RecallPortal>();

        static ZDO Zdo(Component c) => c.GetComponent<ZNetView>().GetZDO();

        /// <summary>
        /// A player counts as hurt below maximum health.
        /// </summary>
        static bool Hurt(Player p) => p.GetHealth() < p.GetMaxHealth();

        /// <summary>
        /// PvP is on unless set otherwise, so these players can be hit by marked blasts.
        /// </summary>
        static Player Other(long id, Vector3 at, bool pvp = true)
        {
            var p = Spawn<Player>("Player", at);
            p.SetPlayerID(id, "P" + id);
            p.SetPVP(pvp);
            return p;
        }

        /// <summary>Runs the body on that player's own game: the local player there.</summary>
        static void As(Player p, Action body)
        {
            // The previous local player is restored even if the body throws.
            var me = Me;
            p.SetLocalPlayer();
            try { body(); }
            finally { me.SetLocalPlayer(); }
        }

        /// <summary>Walks into the portal (one physics step on that player's game).</summary>
        static void Enter(Player p, RecallPortal portal) => As(p, () =>
        {
            // The player is placed on the portal, and one 0.02 s step lets the portal react to it.
            p.transform.position = portal.transform.position;
            Frames(0.02f);
        });

        /// <summary>Carries the last routed call sent to peer `to` over, run there as from peer `from`.</summary>
        static string Deliver(long to, long from, Player there)
        {
            var rpc = ZRoutedRpc.instance;
            // Last picks the newest call for that peer. It is removed before being handled so it
            // cannot be delivered twice, and the method name is returned for the assertions.
            var call = rpc.m_sentToOthers.Last(c => c.target == to);
            rpc.m_sentToOthers.Remove(call);
            As(there, () => rpc.HandleRoutedRPC(from, call.method, call.args));
            return call.method;
        }

        [Fact]
        public void RecallOpensAPortalWhereItLandsThatTakesItsCasterThroughTargetPortalsMapThenShrinksAway()
        {
            Casting("recall", 2, () =>
            {
                var portal = CastPortal();
                var at = portal.transform.position;
                // The portal lands straight ahead, more than 5 m out, on the ground.
                Assert.True(at.z > 5f && at.y == 0f && at.x == 0f, at.ToString());
                Assert.True(Vector3.Dot(portal.transform.forward, Vector3.back) > 0.99f); // facing the caster
                var z = Zdo(portal);
                Assert.Equal(Me.GetPlayerID(), z.GetLong(Recall.CasterKey, -1));
                Assert.Equal(Guilds.API.GetPlayerGuild(Me).General.id, z.GetInt(Recall.GuildKey));
                // The end time is about 30 s after now, within a second.
                Assert.Equal(30.0, (new DateTime(z.GetLong(Recall.EndKey)) - ZNet.instance.GetTime()).TotalSeconds, 0);
                Assert.False(z.GetBool(Recall.ClosedKey));
                // TargetPortal's own ZDO keys are filled in as this test expects.
                Assert.Equal(4, z.GetInt("TargetPortal PortalMode"));
                Assert.Equal("76561190000000001", z.GetString("TargetPortal PortalOwnerId"));
                Assert.Equal(Me.GetPlayerName(), z.GetString("TargetPortal PortalOwnerName"));

                // Entering starts a TargetPortal map teleport.
                Enter(Me, portal);
                Assert.True(TargetPortal.Map.Teleporting);
                Assert.True(Minimap.IsOpen());
                var picked = new Vector3(40f, 0f, -25f);
                Assert.True(TargetPortal.Map.ChooseDestination(picked));
                Frames(0.5f);
                // After choosing a destination the portal shrinks: half-way after 0.5 s and
                // destroyed by 1.1 s. Unity reports a destroyed object as equal to null.
                Assert.InRange(portal.transform.localScale.x, 0.3f, 0.7f);
                Frames(0.6f);
                Assert.True(portal == null);
                Assert.Equal(picked, Me.transform.position);
            }, Me);
        }

        [Fact]
        public void RecallPortalRefusesAnotherGuildAndWithoutTargetPortalSendsAGuildMateToTheirBed()
        {
            var mate = Other(912, new Vector3(3f, 0f, 0f));
            var stranger = Other(913, new Vector3(-3f, 0f, 0f));
            var other = Guilds.API.CreateGuild("Others");
            Guilds.API.AddPlayerToGuild(stranger, other);
            // Removing TargetPortal from PluginInfos makes it look absent; the finally block
            // restores it along with the spawn point.
            var targetPortal = Chainloader.PluginInfos[Plugin.TargetPortalGuid];
            Chainloader.PluginInfos.Remove(Plugin.TargetPortalGuid);
            var profile = Game.instance.GetPlayerProfile();
            var bed = new Vector3(-30f, 0f, 20f);
            profile.SetCustomSpawnPoint(bed);
            try
            {
                Casting("recall", 2, () =>
                {
                    var portal = CastPortal();
                    Enter(stranger, portal);
                    Assert.Equal("This Recall portal answers only its caster and their guild", LastMessage);
                    // The stranger is in another guild, so it is refused with a message and not
                    // teleported.
                    Assert.False(stranger.IsTeleporting());

                    Frames(1f);
                    Enter(mate, portal);
                    Assert.Equal("Recall takes you home", LastMessage);
                    Frames(1.1f);
                    // The guild mate is sent to the bed instead; only x and z are compared.
                    Assert.Equal((bed.x, bed.z), (mate.transform.position.x, mate.transform.position.z));
                    Assert.True(portal == null);
                    Assert.False(TargetPortal.Map.Teleporting);
                }, Me, mate);
            }
            finally
            {
                Guilds.API.DeleteGuild(other);
                Chainloader.PluginInfos[Plugin.TargetPortalGuid] = targetPortal;
                profile.ClearCustomSpawnPoint();
            }
        }

        [Fact]
        public void RecallOnAnEnemyPlayerSendsThemHomeOrWhenTheyAreAnchoredOpensTheCastersPortal()
        {
            var temple = new Vector3(60f, 0f, -40f);
            var icons = ZoneSystem.instance.m_locationIcons;
            // Registers the "StartTemple" location icon, where a banished foe is expected to land;
            // the finally block removes it.
            icons["StartTemple"] = temple;
            try
            {
                Casting("recall", 2, () =>
                {
                    Me.SetPVP(true);
                    var foe = Other(921, new Vector3(0f, 0f, 5f));
                    // The foe is owned by FoePeer, so banishing it needs a routed call to that
                    // peer.
                    Zdo(foe).SetOwner(FoePeer);
                    var flash = CastPortal();
                    // Casting at a foe leaves a closed portal, which even its caster cannot enter.
                    Assert.True(Zdo(flash).GetBool(Recall.ClosedKey));
                    Enter(Me, flash);
                    Assert.Equal("This Recall portal answers only its caster and their guild", LastMessage);
                    Me.transform.position = Vector3.zero;

                    // The banish runs on the foe's game as if sent from CasterPeer.
                    Assert.Equal(Recall.BanishRpc, Deliver(FoePeer, CasterPeer, foe));
                    Assert.Equal("A Recall spell sends you home", LastMessage);
                    As(foe, () =>
                    {
                        // The foe's own game takes ownership long enough to move them, then gives
                        // it back to FoePeer.
                        Zdo(foe).SetOwner(ZDOMan.GetSessionID()); // their game moves them
                        Frames(1.2f);
                        Zdo(foe).SetOwner(FoePeer);
                    });
                    Assert.Equal((temple.x, temple.z), (foe.transform.position.x, foe.transform.position.z));
                    Assert.Empty(Portals); // the flash has had its time

                    // The foe is returned to 5 m ahead and given Iron, which anchors them.
                    Zdo(foe).SetPosition(new Vector3(0f, 0f, 5f));
                    Frames(0.1f);
                    foe.GetInventory().AddItem("Iron", 1, 1, 0, 0L, "");
                    CastPortal();
                    Assert.Equal(Recall.BanishRpc, Deliver(FoePeer, CasterPeer, foe));
                    Assert.Equal("A Recall spell pulls at you, but what you carry anchors you here", LastMessage);
                    Assert.False(foe.IsTeleporting());
                    // The anchored foe's game sends the fallback call back to the caster, which
                    // opens an open portal at the foe's spot facing the caster.
                    Assert.Equal(Recall.FallbackRpc, Deliver(CasterPeer, FoePeer, Me));
                    var portal = Portals.Single(p => !Zdo(p).GetBool(Recall.ClosedKey));
                    Assert.Equal(0f, Vector3.Distance(portal.transform.position, new Vector3(0f, 0f, 5f)), 0);
                    Assert.True(Vector3.Dot(portal.transform.forward, Vector3.back) > 0.99f);
                });
            }
            finally { icons.Remove("StartTemple"); }
        }

        [Fact]
        public void MarkedBlastsHitEnemyPlayersWithPvpButNeverGuildMatesUnlessGuildsIsOff()
        {
            var struck = Other(931, new Vector3(0f, 0f, 8f));
            var enemy = Other(932, new Vector3(2f, 0f, 8f));
            var mate = Other(933, new Vector3(-2f, 0f, 8f));
            // Peaceful has PvP off; mate joins the caster's guild through Casting.
            var peaceful = Other(934, new Vector3(0f, 0f, 10f), false);
            var all = new[] { struck, enemy, mate, peaceful };
            Casting("lightning", 4, () =>
            {
                Me.SetPVP(true);
                Cast();
                Frames(1.5f);
                // With guilds loaded only the enemy is hurt; the mate, the peaceful player and the
                // caster are spared.
                Assert.Equal((true, false, false, false), (Hurt(enemy), Hurt(mate), Hurt(peaceful), Hurt(Me)));
                foreach (var p in all) p.SetHealth(p.GetMaxHealth());
                // With Loaded false the mate is hit too, while the peaceful player stays unhurt;
                // the finally block turns guilds back on.
                Guilds.API.Loaded = false;
                try
                {
                    Cast();
                    Frames(1.5f);
                    Assert.Equal((true, false), (Hurt(mate), Hurt(peaceful)));
                }
                finally { Guilds.API.Loaded = true; }
            }, Me, mate);
        }
    }
}
