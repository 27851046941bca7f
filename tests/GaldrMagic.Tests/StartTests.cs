/*
 * Checks, against the lines printed while the shared world started, that start patched as many
 * classes as carry a Harmony patch attribute, reported the plugin's version and which companion
 * mods it found, printed no warning, error or missing-item text, and wrote its config file under
 * the world root.
 */
using System.IO;
using System.Linq;
using HarmonyLib;
using Xunit;

namespace GaldrMagic.Tests
{
    [Collection("world")]
    public class StartTests
    {
        private readonly World _world;
        public StartTests(World world) { _world = world; }

        [Fact]
        public void StartAppliesEveryPatchClassAndLogsNoWarning()
        {
            // Passing true also counts the attribute when a type inherits it.
            var patchClasses = typeof(Plugin).Assembly.GetTypes().Count(t => t.GetCustomAttributes(typeof(HarmonyPatch), true).Length > 0);
            Assert.Contains(_world.StartLines, l => l.Contains($"Patched {patchClasses} class(es);"));
            Assert.Contains(_world.StartLines, l => l.Contains("Galdr Magic 0.16.7 loaded") && l.Contains("TargetPortal yes") && l.Contains("RMPP no"));
            Assert.DoesNotContain(_world.StartLines, l => l.Contains("Warning") || l.Contains("Error") || l.Contains("wasn't found") || l.Contains("missing"));
            Assert.True(File.Exists(Path.Combine(_world.Root, "BepInEx", "config", Plugin.PluginGuid + ".cfg")));
        }
    }
}
