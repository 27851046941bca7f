// The start: does the host's part and no more. Starts the stand-in game, loads the plug-in through the
// BepInEx stand-in (its Awake, then its Start), raises Jotunn's events in the game's order, brings in
// the local player and runs frames; each line on standard input is run as a console command.
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using GaldrMagic;
using Jotunn.Managers;
using UnityEngine;

namespace Example
{
    public static class Host
    {
        public static Plugin Plugin { get; private set; }

        /// <summary>Starts the world with the plug-in loaded, its config file under root.</summary>
        public static Plugin Start(string root)
        {
            Paths.GameRootPath = root;
            Chainloader.Register(Jotunn.Main.ModGuid, "Jotunn", "2.20.0");
            Chainloader.Register(Plugin.WizardryGuid, "Wizardry", "1.1.0");
            Chainloader.Register(Plugin.ManaShieldGuid, "ManaShield", "1.5.0");
            Chainloader.Register(Plugin.TargetPortalGuid, "TargetPortal", "1.1.0");
            Chainloader.Register(Plugin.GuildsGuid, "Guilds", "1.0.0");
            Plugin = Chainloader.Load<Plugin>();
            Engine.Step();
            StandInWorld.Start((scene, db) =>
            {
                GameContent.Fill(scene, db);
                Wizardry.Content.Fill(scene, db);
            });
            PrefabManager.RaiseVanillaPrefabsAvailable();
            ItemManager.RaiseItemsRegistered();
            PrefabManager.RaisePrefabsRegistered();
            Game.instance.SpawnPlayer(Vector3.zero);
            Engine.Step();
            return Plugin;
        }

        public static void Main()
        {
            Start(Directory.GetCurrentDirectory());
            global::Console.m_cheat = true;
            string line;
            while ((line = System.Console.ReadLine()) != null)
            {
                global::Console.instance.TryRunCommand(line);
                Engine.Run(0.1f);
            }
        }
    }
}
