using System.Linq;
using GaldrMagic.Magic;
using HarmonyLib;
using UnityEngine;
using Xunit;
using static GaldrMagic.Tests.Play;

namespace GaldrMagic.Tests
{
    /// <summary>The Blood Ritual: the caster's channel and lock-on, and the target's lift, flight and landing.</summary>
    [Collection("world")]
    public class BloodRitualTests
    {
        public BloodRitualTests(World world) { }

        static ZDO Z(Player p) => p.GetComponent<ZNetView>().GetZDO();
        static void Run(float seconds) => Engine.Run(seconds, 0.05f);
        static bool Shown(Player p) => p.transform.Find("Visual").gameObject.activeSelf;
        static void Near(Vector3 expected, Vector3 actual) => Assert.True(Vector3.Distance(expected, actual) < 0.05f, $"{actual} is not at {expected}");

        /// <summary>A level 5 staff with Chain Lightning, magic armour worn, looking ahead (+z); the camera sits 0.6 m right.</summary>
        static ItemDrop.ItemData Ready()
        {
            var staff = HoldStaff("lightning", 5);
            foreach (var n in new[] { "HelmetMage", "ArmorMageChest" })
                Me.EquipItem(Me.GetInventory().AddItem(n, 1, 1, 0, 0L, ""));
            Me.SetLookDir(Vector3.forward);
            Run(0.2f);
            return staff;
        }

        static void Channel(bool held) { Input.SetMouseButton(2, held); Run(0.1f); }

        [Fact]
        public void TheCasterDrainsEitrBurnsAFoeInTheBeamAndLocksOntoAFriend()
        {
            var foe = Spawn<Character>("Charred_Mage", new Vector3(0.6f, 0f, 10f));
            var friend = Spawn<Player>("Player", new Vector3(0.6f, 0f, 14f));
            try
            {
                Ready();
                var eitr = Me.GetEitr();
                var health = foe.GetHealth();
                var mark = World.Mark;
                Channel(true);
                Run(3f);
                Assert.Equal(1, Z(Me).GetInt(BloodRitual.PhaseKey));
                Assert.Equal(eitr - 3.1f * PluginConfig.RitualEitr.Value, Me.GetEitr(), 1);
                Assert.Equal(health - 4f * PluginConfig.RitualEnemyDamage.Value, foe.GetHealth(), 3);
                Near(foe.GetCenterPoint(), Z(Me).GetVec3(BloodRitual.AimKey, Vector3.zero));

                ZNetScene.instance.Destroy(foe.gameObject);
                Run(0.2f);
                Assert.Equal(2, Z(Me).GetInt(BloodRitual.PhaseKey));
                Assert.Equal(friend.GetZDOID(), Z(Me).GetZDOID(BloodRitual.TargetKey));
                Assert.Contains(World.Since(mark), l => l.Contains("Blood ritual: locked onto"));
            }
            finally
            {
                Input.Reset();
                Reset();
            }
        }
    }
}
