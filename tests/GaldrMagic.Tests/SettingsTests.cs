/*
 * Checks the plugin's config file: the sections written at start, retired keys dropped, and
 * reloading when the file changes on disk. SetOnDisk rewrites one "key = value" line in place.
 * Reloaded steps the engine until the reload log line appears, and the test follows a StaffMana
 * edit through to ManaShield.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using GaldrMagic.Staff;
using ManaShield;
using UnityEngine;
using Xunit;

namespace GaldrMagic.Tests
{
    [Collection("world")]
    public class SettingsTests
    {
        private readonly World _world;
        public SettingsTests(World world) { _world = world; }

        /// <summary>
        /// (?m) makes ^ and $ match at each line, so only the line that starts with the key is
        /// replaced.
        /// </summary>
        private void SetOnDisk(string key, string value) =>
            File.WriteAllText(_world.ConfigPath, Regex.Replace(File.ReadAllText(_world.ConfigPath), $"(?m)^{key} = .*$", $"{key} = {value}"));

        // Frames until the reload line shows up, or until a few real seconds passed.
        private static bool Reloaded(int mark)
        {
            // The sleep is real wall-clock time, 60 × 50 ms = 3 s, with one engine frame per
            // round.
            for (var i = 0; i < 60; i++)
            {
                Thread.Sleep(50);
                Engine.Step();
                if (World.Since(mark).Any(l => l.Contains("Config file changed on disk: reloaded")))
                {
                    return true;
                }
            }
            return false;
        }

        [Fact]
        public void StartWritesEverySectionAndDropsRetiredKeys()
        {
            var text = File.ReadAllText(_world.ConfigPath);
            foreach (var section in new[] { "[1 - Staff]", "[2 - Staff stats]", "[3 - Wizardry]", "[4 - Shards]", "[5 - Magic armour]", "[6 - Spell: Fireball]", "[7 - Astral Projection]", "[8 - Visuals]", "[9 - Debug]" })
            {
                Assert.Contains(section, text);
            }
            Assert.DoesNotContain("RetiredSetting", text);
            // StartLines holds the log lines written while the world started.
            Assert.Contains(_world.StartLines, l => l.Contains("Removed settings this version no longer uses: [9 - Debug] RetiredSetting"));
        }

        [Fact]
        public void AnEditOnDiskReachesTheHandlersOnTheServerOnly()
        {
            // At the start, the staff's mana known to ManaShield is the default 8.
            Assert.Equal(8f, ManaShieldApi.GetManaItem(GaldrStaff.PrefabName));
            try
            {
                // As a client the edit is not reloaded and StaffMana stays 8.
                ZNet.instance.m_isServer = false;
                var mark = World.Mark;
                SetOnDisk("StaffMana", "12");
                Assert.False(Reloaded(mark));
                Assert.Equal(8f, PluginConfig.StaffMana.Value);

                ZNet.instance.m_isServer = true;
                mark = World.Mark;
                SetOnDisk("StaffMana", "15");
                // As the server the file is reloaded, and the new 15 also reaches ManaShield.
                Assert.True(Reloaded(mark));
                Assert.Equal(15f, PluginConfig.StaffMana.Value);
                Assert.Equal(15f, ManaShieldApi.GetManaItem(GaldrStaff.PrefabName));
            }
            finally
            {
                // Writes 8 back as the server and waits for the reload, so later tests see the
                // default.
                ZNet.instance.m_isServer = true;
                var mark = World.Mark;
                SetOnDisk("StaffMana", "8");
                Reloaded(mark);
            }
            Assert.Equal(8f, ManaShieldApi.GetManaItem(GaldrStaff.PrefabName));
        }
    }
}
