/*
 * Bootstraps the mod: Awake sets up logging and config, registers items and recipes, then commands
 * and spells, hooks mana registration and staff visuals to config changes, starts a file watcher
 * and applies every Harmony patch class. Update then drives the spell systems each frame, each
 * step behind its own Log.Guard, and applies config edits flagged from the watcher's thread. The
 * frame delta sits in a static field so the cached step delegates can read it. OnDestroy stops the
 * watcher and removes the patches this instance applied.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using GaldrMagic.Items;
using GaldrMagic.Magic;
using GaldrMagic.Staff;
using GaldrMagic.Tools;
using GaldrMagic.UI;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using ManaShield;
using UnityEngine;

namespace GaldrMagic
{
    /// <summary>
    /// Galdr Magic plugin: the Galdr Staff with its spell rune system and the magic
    /// spells. Every side of a connection must have the mod (checked at handshake).
    /// </summary>
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInDependency(Jotunn.Main.ModGuid, BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency(WizardryGuid, BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency(ManaShieldGuid, "1.5.0")]
    [BepInDependency(RmppGuid, BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency(TargetPortalGuid, BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency(GuildsGuid, BepInDependency.DependencyFlags.SoftDependency)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
    [SynchronizationMode(AdminOnlyStrictness.IfOnServer)]
    public class Plugin : BaseUnityPlugin
    {
        public const string PluginGuid = "ValvoVex.GaldrMagic";
        public const string PluginName = "Galdr Magic";
        public const string PluginVersion = "0.16.7";

        public const string WizardryGuid = "Therzie.Wizardry";
        public const string ManaShieldGuid = "ValvoVex.ManaShield";
        public const string RmppGuid = "WackyMole.RareMagicPortalPlus";
        public const string TargetPortalGuid = "org.bepinex.plugins.targetportal";
        public const string GuildsGuid = "org.bepinex.plugins.guilds";

        /// <summary>
        /// Keyed by the plugin id, so UnpatchAll(Id) in OnDestroy removes only patches made through
        /// this instance.
        /// </summary>
        private readonly Harmony _harmony = new(PluginGuid);
        private FileSystemWatcher _watcher;
        /// <summary>
        /// Set from the watcher's event, which FileSystemWatcher raises on a thread-pool thread;
        /// volatile so the main-thread Update sees the write.
        /// </summary>
        private volatile bool _configDirty;
        /// <summary>
        /// Earliest Time.time at which a flagged reload may run; the watcher sets it to zero, so
        /// the reload happens on the next frame.
        /// </summary>
        private float _reloadAt;
        /// <summary>
        /// Written at the start of every Update before any step runs, so each step that takes a
        /// delta sees this frame's Time.deltaTime.
        /// </summary>
        private static float _dt;

        /// <summary>
        /// These lambdas read _dt when invoked rather than capturing a value, which is why _dt is
        /// static and refreshed every frame.
        /// </summary>
        private static readonly Action RuneSyncStep = () => RuneSync.Update(_dt);
        private static readonly Action CastingStep = () => Casting.Update(_dt);
        /// <summary>
        /// Method-group conversions for the steps that need no delta.
        /// </summary>
        private static readonly Action ShieldStep = ShieldSpell.Update;
        private static readonly Action RecallStep = Recall.Update;
        private static readonly Action SpellBarStep = SpellBar.Update;
        private static readonly Action AstralStep = () => AstralProjection.Update(_dt);

        private void Awake()
        {
            Log.Init(Logger);
            // Bound before any Register call, so RegisterMana below reads a bound StaffMana entry.
            PluginConfig.Bind(Config);
            AddLocalization();

            // Items and recipes before everything else: structures and spells look them
            // up by name.
            GaldrStaff.Register();
            StaffRecipe.Register();
            Shards.Register();
            WizardryDisable.Register();

            Commands.Register();
            Recall.Register();
            ArcaneNova.Register();
            VenomBolts.Register();
            ChainBolt.Register();
            Entangle.Register();
            AstralProjection.Register();
            BloodRitual.Register();
            Heals.Register();
            Casting.Register();
            SpellRunes.Register();

            // Runs once now and again on every PluginConfig.Changed, so a new StaffMana value
            // reaches ManaShield without a restart.
            RegisterMana();
            PluginConfig.Changed += RegisterMana;
            PluginConfig.Changed += StaffVisuals.Changed;
            // If the watcher can't be created this only logs a warning, so Awake still reaches
            // PatchEach.
            WatchConfigFile();

            // Patching comes last, so an exception thrown by any Register call above ends Awake
            // with the game left unpatched.
            PatchEach();
        }

        private void PatchEach()
        {
            // Counts classes whose patches applied; a class that throws is logged and skipped, so
            // one failing class leaves the others patched.
            var patched = 0;
            foreach (var type in AccessTools.GetTypesFromAssembly(typeof(Plugin).Assembly))
            {
                // Only types carrying a HarmonyPatch attribute get a class processor; inherit is
                // true, so the attribute may also come from a base class.
                if (type.GetCustomAttributes(typeof(HarmonyPatch), true).Length == 0)
                {
                    continue;
                }

                try
                {
                    _harmony.CreateClassProcessor(type).Patch();
                    patched++;
                }
                catch (Exception e)
                {
                    Log.Error($"Patching {type.Name} failed: {e}");
                }
            }

            // The second count is every method patched under this Harmony id, so it can exceed the
            // class count when one class patches several methods.
            Log.Info($"Patched {patched} class(es); " +
                     $"{_harmony.GetPatchedMethods().Count()} game method(s)");
        }

        private void Start()
        {
            // Reports whether each optional dependency is installed, by id lookup in
            // Chainloader.PluginInfos, followed by the config summary.
            Log.Info($"{PluginName} {PluginVersion} loaded (Valheim {Version.CurrentVersion}, " +
                     "network 42; " +
                     $"RMPP {(Chainloader.PluginInfos.ContainsKey(RmppGuid) ? "yes" : "no")}, " +
                     $"TargetPortal {(Chainloader.PluginInfos.ContainsKey(TargetPortalGuid) ? "yes" : "no")}, " +
                     $"Guilds {(Chainloader.PluginInfos.ContainsKey(GuildsGuid) ? "yes" : "no")}). " +
                     $"Config: {PluginConfig.Describe()}");
        }

        // Per-frame campaigns. Each step is guarded on its own so one fault doesn't stop
        // the others, and the stable step delegates are cached (a lambda here is created
        // anew for the guard every frame).
        private void Update()
        {
            _dt = Time.deltaTime;
            Log.Guard("RuneSync.Update", RuneSyncStep);
            Log.Guard("Casting.Update", CastingStep);
            Log.Guard("ShieldSpell.Update", ShieldStep);
            Log.Guard("Recall.Update", RecallStep);
            Log.Guard("SpellBar.Update", SpellBarStep);
            Log.Guard("AstralProjection.Update", AstralStep);
            // Several Changed events from one save collapse into a single reload, because the flag
            // is cleared before reloading and only checked once per frame.
            if (_configDirty == true && Time.time >= _reloadAt)
            {
                // Cleared even when the client branch below returns, so a client's edit is dropped
                // rather than retried every frame.
                _configDirty = false;

                // A client's own config file isn't what the server says: don't apply it.
                if (ZNet.instance != null && ZNet.instance.IsServer() == false)
                {
                    return;
                }

                // Guarded so a malformed file can't throw out of Update; only the first reload
                // failure is ever logged under this site.
                Log.Guard("Config reload", () =>
                {
                    Config.Reload();
                    Log.Info("Config file changed on disk: reloaded");
                });
            }
        }

        private void OnDestroy()
        {
            // Disposing stops the watcher's events, so no flag is set for a destroyed plugin.
            _watcher?.Dispose();
            _harmony.UnpatchAll(_harmony.Id);
        }

        /// <summary>
        /// Watches the config file: editing it (directly or through a config manager)
        /// applies the new values without a restart.
        /// </summary>
        private void WatchConfigFile()
        {
            try
            {
                var path = Config.ConfigFilePath;
                // Watches only the config file's own name in its directory; LastWrite and Size
                // cover in-place saves, and one save can raise more than one Changed event.
                _watcher = new FileSystemWatcher(Path.GetDirectoryName(path),
                                                 Path.GetFileName(path))
                {
                    NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.Size,
                    IncludeSubdirectories = false
                };
                // Only flags the change; the file is read later on the main thread in Update,
                // keeping config access off the watcher thread.
                _watcher.Changed += (_, _) =>
                {
                    _configDirty = true;
                    _reloadAt = 0f;
                };
                _watcher.EnableRaisingEvents = true;
            }
            catch (Exception e)
            {
                // Not fatal: the plugin keeps running with the values read at startup.
                Log.Warning("Can't watch the config file " +
                            $"(edits need a restart or a config manager): {e.Message}");
            }
        }

        // Registers the staff as a mana item with ManaShield at the configured rate.
        private static void RegisterMana()
        {
            // Guarded so a ManaShield failure can't stop later PluginConfig.Changed handlers such
            // as StaffVisuals.Changed, which was subscribed after this one.
            Log.Guard("RegisterMana", () =>
            {
                ManaShieldApi.RegisterManaItem(GaldrStaff.PrefabName, PluginConfig.StaffMana.Value);
            });
        }

        private static void AddLocalization()
        {
            // A local because AddTranslation takes the language by ref.
            var english = "English";
            // Only English is supplied; keys are bare tokens, and $1, $2 and $3 in the values are
            // placeholders filled in by the code that shows the message.
            var text = new Dictionary<string, string>
            {
                { "item_dgm_galdrstaff", "Galdr Staff" },
                { "item_dgm_galdrstaff_desc",
                  "A gnarled staff crowned with the eye of a Galdr Table. Feed it Spell Runes " +
                  "to bind spells to it; each one glows on its shaft. Upgrading the staff " +
                  "strengthens every spell it knows." },
                { "item_dgm_shardashlands", "Shard of the Ashlands" },
                { "item_dgm_shardashlands_desc",
                  "A shard still smouldering with the fire of the Ashlands, torn from a " +
                  "Charred Warlock." },
                { "item_dgm_sharddeepnorth", "Shard of the Deep North" },
                { "item_dgm_sharddeepnorth_desc",
                  "A black shard veined with cold blue light, taken from a witch of the " +
                  "Deep North." },
                { "item_dgm_tt_mana", "Mana" },
                { "item_dgm_tt_damage", "Spell damage" },
                { "item_dgm_tt_healing", "Healing" },
                { "item_dgm_tt_shield", "Shield (damage per mana)" },
                { "item_dgm_tt_status", "Status strength" },
                { "item_dgm_tt_runes", "Spell runes" },
                { "item_dgm_tt_norunes", "No spell runes bound yet" },
                { "item_dgm_tt_needs", "needs level" },
                { "item_dgm_rune_fireball", "Spell Rune: Fireball" },
                { "item_dgm_rune_frost", "Spell Rune: Frost Shards" },
                { "item_dgm_rune_heal", "Spell Rune: Heal" },
                { "item_dgm_rune_light", "Spell Rune: Arcane Explosion" },
                { "item_dgm_rune_poison", "Spell Rune: Venom Bolt" },
                { "item_dgm_rune_root", "Spell Rune: Entangle" },
                { "item_dgm_rune_lightning", "Spell Rune: Chain Lightning" },
                { "item_dgm_rune_desc_ammo",
                  "A rune that is used up when its spell is cast. Put a stack (up to 10) in one " +
                  "of your Galdr Staff's spell slots; each cast uses one, and the slot empties " +
                  "with the last." },
                { "item_dgm_rune_dragon", "Spell Rune: Dragon Breath" },
                { "item_dgm_rune_manaray", "Spell Rune: Mana Ray" },
                { "item_dgm_rune_blight", "Spell Rune: Blight" },
                { "se_dgm_entangled", "Entangled" },
                { "se_dgm_entangled_desc", "Roots hold you in place." },
                { "msg_dgm_shieldslot", "Shield goes in the block slot" },
                { "msg_dgm_blockonly", "Only the Shield rune fits the block slot" },
                { "item_dgm_rune_shield", "Spell Rune: Shield" },
                { "item_dgm_rune_recall", "Spell Rune: Recall" },
                { "msg_dgm_noalt", "This spell has no alt cast" },
                { "msg_dgm_ammofull", "That spell slot is full" },
                { "msg_dgm_astral_choose", "Astral Projection: click where to send your spirit, or close the map" },
                { "msg_dgm_astral_eitr", "Not enough Eitr for Astral Projection" },
                { "msg_dgm_ritual_eitr", "Not enough Eitr to channel" },
                { "msg_dgm_astral_cooldown", "Astral Projection is ready in $1 s" },
                { "msg_dgm_astral_failed", "Astral Projection failed: that place couldn't be reached" },
                { "msg_dgm_astral_start", "You walk as a spirit. $1 returns you to your body" },
                { "msg_dgm_astral_hint", "<color=yellow>[$1]</color> End Astral Projection" },
                { "msg_dgm_noammo", "No runes left for that spell" },
                { "msg_dgm_castcancel", "Casting interrupted" },
                { "msg_dgm_recall_nomap", "TargetPortal is needed to pick a destination" },
                { "msg_dgm_recall_denied", "This Recall portal answers only its caster and their guild" },
                { "msg_dgm_recall_anchored", "A Recall spell pulls at you, but what you carry anchors you here" },
                { "msg_dgm_recall_banished", "A Recall spell sends you home" },
                { "msg_dgm_recall_home", "Recall takes you home" },
                { "dgm_hint_shield", "[$1] Shield" },
                { "item_dgm_rune_desc",
                  "Put this rune in one of your Galdr Staff's spell slots (drop it on a slot of " +
                  "the spell bar with the inventory open, or use it while holding the staff) to " +
                  "cast its spell. Take it out again by clicking the slot." },
                { "msg_dgm_equipfirst", "Equip a Galdr Staff first" },
                { "msg_dgm_knows", "Your Galdr Staff already holds $1" },
                { "msg_dgm_runesonly", "Only Spell Runes fit in spell slots" },
                { "msg_dgm_invfull", "No room in your inventory" },
                { "item_dgm_tt_slots", "Spell slots" },
                { "msg_dgm_bound", "$1 placed in your Galdr Staff" },
                { "msg_dgm_full", "No empty spell slot on your Galdr Staff" },
                { "msg_dgm_norunes", "Put a Spell Rune in a spell slot first" },
                { "msg_dgm_noselect", "No spell selected" },
                { "msg_dgm_notyet", "That spell can't be cast yet" },
                { "msg_dgm_disabled", "That spell is turned off" },
                { "msg_dgm_level", "Needs a level $1 Galdr Staff" },
                { "msg_dgm_armour", "You need magic armour to channel the Galdr Staff" },
                { "msg_dgm_cooldown", "$1: $2 s" },
                { "dgm_hint_bar", "[Wheel] Select   [$1] $2   [$3] Alt" },
                { "dgm_hint_block", "[$1] Block" },
                { "dgm_hint_nospell", "No spell" },
                { "dgm_hint_noarmour", "No magic armour" }
            };

            LocalizationManager.Instance.GetLocalization().AddTranslation(ref english, text);
        }
    }
}
