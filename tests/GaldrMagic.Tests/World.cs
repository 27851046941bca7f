/*
 * Starts one plugin host in a new temporary folder and shares it with every test in the "world"
 * collection through an xUnit collection fixture. Test parallelization is turned off for the
 * assembly. Console output is sent to a writer that splits it into lines and keeps them all. The
 * lines printed during start are copied into their own list, and tests read later output with Mark
 * and Since. Before start, a config file holding a key the plugin does not bind is written, so
 * start has to load it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GaldrMagic.Tests
{
    /// <summary>One world, started as the example starts it, for the whole run; it keeps every line printed.</summary>
    public sealed class World
    {
        /// <summary>
        /// Static so that the static Mark and Since read the same list that the constructor fills.
        /// </summary>
        private static readonly Lines Output = new(System.Console.Out);

        public string Root { get; } = Path.Combine(Path.GetTempPath(), "galdr-tests-" + Guid.NewGuid().ToString("N"));
        public string ConfigPath => Path.Combine(Root, "BepInEx", "config", Plugin.PluginGuid + ".cfg");
        public Plugin Plugin { get; }
        public List<string> StartLines { get; }

        public World()
        {
            System.Console.SetOut(Output);
            // A key that an earlier version wrote and this one no longer binds.
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath));
            File.WriteAllText(ConfigPath, "[9 - Debug]\n\nRetiredSetting = 3\n");
            Plugin = Example.Host.Start(Root);
            // The copy keeps StartLines fixed while later tests add more lines to Output.
            StartLines = Output.All.ToList();
        }

        /// <summary>Lines printed since the mark.</summary>
        public static int Mark => Output.All.Count;
        public static List<string> Since(int mark) => Output.All.Skip(mark).ToList();

        private sealed class Lines : TextWriter
        {
            private readonly TextWriter _inner;
            private readonly StringBuilder _line = new();
            public readonly List<string> All = new();
            public Lines(TextWriter inner) { _inner = inner; }
            public override Encoding Encoding => Encoding.UTF8;
            /// <summary>
            /// The base TextWriter write methods pass their text on to this one character by
            /// character, so it receives all of the text. Text after the last newline stays in
            /// _line and is not added to All.
            /// </summary>
            public override void Write(char value)
            {
                if (value == '\n')
                {
                    // Removes the carriage return of a Windows line ending, so "ok\r\n" is stored
                    // as "ok".
                    All.Add(_line.ToString().TrimEnd('\r'));
                    _line.Clear();
                }
                else
                {
                    _line.Append(value);
                }
            }
        }
    }

    [CollectionDefinition("world")]
    public sealed class WorldCollection : ICollectionFixture<World> { }
}
