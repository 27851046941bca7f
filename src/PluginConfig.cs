/*
 * Declares every setting of the staff add-on as a static BepInEx config entry, and gives the rest
 * of the code static properties and a few helpers that turn those entries into numbers. Bind must
 * run once, before anything reads an entry. It fills the properties, the per-spell SpellSettings
 * table and the orb-size table, drops stored keys that no entry claimed, saves the file once and
 * hooks change notifications. Entries bound without synced: false are pushed from the server
 * through Jotunn. Local edits and server syncs both end in the Changed event, which RaiseChanged
 * guards against failing handlers. Level-indexed settings stay as comma-separated strings for
 * callers or Parsing to read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using GaldrMagic.Core;
using HarmonyLib;
using Jotunn.Extensions;
using Jotunn.Managers;
using UnityEngine;

namespace GaldrMagic
{
  /// <summary>
  /// Holds only static state, so there is one set of entries per process. Every entry property
  /// stays null until Bind assigns it, and reading its Value before then throws.
  /// </summary>
  internal static class PluginConfig
  {
    /// <summary>
    /// BepInEx writes the file in section-name order, so the numeric prefixes fix the order of the
    /// sections. The spell sections, written inline as "6 - Spell: ...", and "7 - Astral
    /// Projection" sort among these.
    /// </summary>
    const string StaffSection = "1 - Staff";
    const string StatsSection = "2 - Staff stats";
    const string WizardrySection = "3 - Wizardry";
    const string ShardSection = "4 - Shards";
    const string ArmourSection = "5 - Magic armour";
    const string BarSection = "7 - Spell bar";
    const string VisualSection = "8 - Visuals";
    const string DebugSection = "9 - Debug";

    /// Most levels a staff can have; LevelCosts has one entry per level.
    public const int MaxLevels = 7;

    /// Biome tier of each staff level, used in the level cost descriptions.
    readonly static string[] TierNames = { "Black Forest", "Swamp", "Mountain", "Plains", "Mistlands", "Ashlands", "Deep North" };

    /// One cost per staff level, Black Forest through Deep North; Level1Cost is the recipe.
    public readonly static string[] DefaultLevelCosts =
    {
      "FineWood:10,ShardElder_TW:4,SurtlingCore:2,Bronze:4",
      "ShardBonemass_TW:6,Iron:8,Staffcore_Swamp_TW:1",
      "ShardModer_TW:6,Silver:8,Staffcore_Mountain_TW:1",
      "ShardYagluth_TW:6,BlackMetal:8,Staffcore_Plains_TW:1",
      "ShardQueen_TW:6,Eitr:10,Staffcore_Mistlands_TW:1",
      "ShardAshlands_DGM:6,FlametalNew:8,CelestialFeather:3",
      "ShardDeepNorth_DGM:6,BarkaBranch:1,NornThread:2",
    };

    /// <summary>
    /// Staff, stats, compatibility, shard and model entries. Each is assigned once in Bind and read
    /// through .Value, so local edits and server syncs show up without binding again.
    /// </summary>
    public static ConfigEntry<string> CraftingStation { get; private set; }
    public static ConfigEntry<int> MaxStaffLevel { get; private set; }
    public static ConfigEntry<string> StationLevels { get; private set; }
    /// <summary>
    /// The array exists from type load, but its slots stay null until the loop in Bind fills them.
    /// Slot i holds the cost of staff level i + 1, so slot 0 is the crafting recipe.
    /// </summary>
    public static ConfigEntry<string>[] LevelCosts { get; } = new ConfigEntry<string>[MaxLevels];
    public static ConfigEntry<float> StaffMana { get; private set; }
    public static ConfigEntry<float> BlockPower { get; private set; }
    public static ConfigEntry<float> BlockPowerPerLevel { get; private set; }
    public static ConfigEntry<float> Durability { get; private set; }
    public static ConfigEntry<float> DurabilityPerLevel { get; private set; }
    public static ConfigEntry<float> Weight { get; private set; }
    public static ConfigEntry<string> StatusMultiplier { get; private set; }
    public static ConfigEntry<bool> DisableWizardryStaffs { get; private set; }
    public static ConfigEntry<string> WizardryStaffPrefabs { get; private set; }
    public static ConfigEntry<bool> DisableWizardryScrolls { get; private set; }
    public static ConfigEntry<string> WizardryScrollPrefabs { get; private set; }
    public static ConfigEntry<string> AshlandsShardDrops { get; private set; }
    public static ConfigEntry<string> DeepNorthShardDrops { get; private set; }
    public static ConfigEntry<StaffModel> Model { get; private set; }
    public static ConfigEntry<float> EyeScale { get; private set; }
    public static ConfigEntry<float> EyeMinScale { get; private set; }

    /// Size of a spell's orb in the eye when it's selected, from its own OrbSize* entry (0.25 if that's missing).
    public static float OrbSize(string spell) => OrbSizes.TryGetValue(spell, out var entry) ? entry.Value : 0.25f;

    /// Default orb size for a spell.
    public static float OrbSizeDefault(string spell) => OrbSizeNew(spell);

    /// Removes settings the config file holds that this version no longer uses (BepInEx keeps them as orphaned entries).
    static void RemoveUnusedSettings(ConfigFile config)
    {
      // Reflection failures only log a warning, so binding still finishes and the file is still
      // saved.
      try
      {
        // Reads the non-public OrphanedEntries property through Harmony's AccessTools. If the
        // property isn't found, or isn't this dictionary type, the result is null and the method
        // returns without doing anything.
        var orphaned = AccessTools.Property(typeof(ConfigFile), "OrphanedEntries")?.GetValue(config) as Dictionary<ConfigDefinition, string>;
        if (orphaned == null || orphaned.Count == 0) return;

        var removed = new List<string>();
        // The "[Section] Key" names are collected before the clear, since the clear empties the
        // source.
        foreach (var definition in orphaned.Keys) removed.Add("[" + definition.Section + "] " + definition.Key);

        // Clearing the dictionary means the Save that follows in Bind writes none of these keys
        // back to the file.
        orphaned.Clear();
        Log.Info("Removed settings this version no longer uses: " + string.Join(", ", removed));
      }
      catch (Exception e)
      {
        Log.Warning("Could not remove unused settings: " + e.Message);
      }
    }

    /// <summary>
    /// Supplies the default of each OrbSize* entry bound in Bind. Any id not listed here, fireball
    /// and frost among them, starts at 0.25.
    /// </summary>
    static float OrbSizeNew(string spell)
    {
      switch (spell)
      {
        case "heal": return 0.5f;
        case "light": return 0.1f;
        case "poison": return 0.05f;
        case "recall": return 0.5f;
        case "lightning": return 0.3f;
        default: return 0.25f;
      }
    }

    /// Each spell's orb size in the eye, bound from the OrbSize* entries.
    public static readonly Dictionary<string, ConfigEntry<float>> OrbSizes = new Dictionary<string, ConfigEntry<float>>();
    /// <summary>
    /// Eye and rune placement entries. All of them are bound with synced: false, so each player
    /// keeps their own values and a server sync never changes them.
    /// </summary>
    public static ConfigEntry<float> EyeOffsetX { get; private set; }
    public static ConfigEntry<float> EyeOffsetY { get; private set; }
    public static ConfigEntry<float> EyeOffsetZ { get; private set; }
    public static ConfigEntry<float> EyeLightRange { get; private set; }
    public static ConfigEntry<float> RuneSize { get; private set; }
    public static ConfigEntry<float> RuneSpacing { get; private set; }
    public static ConfigEntry<float> RuneStart { get; private set; }
    public static ConfigEntry<float> HandGapFrom { get; private set; }
    public static ConfigEntry<float> HandGapTo { get; private set; }
    public static ConfigEntry<float> RuneOffsetX { get; private set; }
    public static ConfigEntry<float> RuneOffsetY { get; private set; }
    public static ConfigEntry<float> RuneRadius { get; private set; }
    public static ConfigEntry<float> RuneAngle { get; private set; }
    public static ConfigEntry<int> RuneFaces { get; private set; }
    public static ConfigEntry<float> RuneBrightness { get; private set; }
    /// <summary>
    /// Armour entries, all server-synced, so every player casts under the same armour rule.
    /// MinArmourPieces is held to 0..6 by its acceptable range.
    /// </summary>
    public static ConfigEntry<bool> RequireMagicArmour { get; private set; }
    public static ConfigEntry<int> MinArmourPieces { get; private set; }
    public static ConfigEntry<string> MagicArmourPrefabs { get; private set; }
    public static ConfigEntry<float> BonusPerExtraPiece { get; private set; }
    /// How many spell slots a staff can have at most.
    public static ConfigEntry<int> SpellSlots { get; private set; }
    /// Whether a staff gains slots per level.
    public static ConfigEntry<bool> SlotsGrowWithLevel { get; private set; }
    /// Spell slots of a level 1 staff when growing with level.
    public static ConfigEntry<int> StartingSlots { get; private set; }
    /// Spell slots gained per level when growing with level.
    public static ConfigEntry<int> SlotsPerLevel { get; private set; }
    /// 0.11.0: how many slots a staff of this level has, from those two entries and SpellSlots (the top).
    public static int SlotsAt(int level)
    {
      // Clamping keeps the top between 1 and 16 whatever the entry holds, which matches the 16
      // items of SlotKeys.
      int max = Mathf.Clamp(SpellSlots.Value, 1, Spells.MaxSpellSlots);
      // Levels below 1 count as level 1, so level 0 still yields StartingSlots. With the defaults
      // (StartingSlots 2, SlotsPerLevel 2, SpellSlots 16), level 1 gives 2, level 4 gives 2 + 3 ×
      // 2 = 8 and level 7 gives 14. With SpellSlots at 10, level 7's 14 would be clamped to 10.
      // With growth off, every level gets the clamped SpellSlots.
      return !SlotsGrowWithLevel.Value ? max : Mathf.Clamp(StartingSlots.Value + (Mathf.Max(1, level) - 1) * SlotsPerLevel.Value, 1, max);
    }
    /// <summary>
    /// Spell bar entries. They are all local, so each player sizes and binds their own bar.
    /// </summary>
    public static ConfigEntry<float> SpellBarScale { get; private set; }
    public static ConfigEntry<float> SpellBarOffsetY { get; private set; }
    public static ConfigEntry<float> BlockSlotGap { get; private set; }
    public static ConfigEntry<bool> ShowKeyHints { get; private set; }
    /// Keys that select the spell slots directly.
    public readonly static ConfigEntry<KeyboardShortcut>[] SlotKeys = new ConfigEntry<KeyboardShortcut>[Spells.MaxSpellSlots];
    public static ConfigEntry<bool> ScrollSelects { get; private set; }
    public static ConfigEntry<bool> InvertScroll { get; private set; }
    public static ConfigEntry<bool> DebugLogging { get; private set; }

    /// <summary>
    /// Per-spell settings keyed by spell id ("fireball", "shield" and so on). The comparer ignores
    /// case, so "Fireball" finds the same item. BindSpell and BindShield add one item per spell,
    /// and the indexer assignment means binding an id again replaces the earlier item instead of
    /// throwing.
    /// </summary>
    public readonly static Dictionary<string, SpellSettings> Spell = new Dictionary<string, SpellSettings>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Spell-specific entries that SpellSettings has no member for. Bind binds each one right after
    /// its spell, into that spell's section.
    /// </summary>
    public static ConfigEntry<float> ArcaneRadius { get; private set; }
    public static ConfigEntry<float> FireballRadius { get; private set; }
    public static ConfigEntry<float> FireballAltRadius { get; private set; }
    public static ConfigEntry<float> HealRadius { get; private set; }
    public static ConfigEntry<string> HealCleanses { get; private set; }
    public static ConfigEntry<float> VenomBlastRadius { get; private set; }
    public static ConfigEntry<float> VenomCloudRadius { get; private set; }

    /// <summary>
    /// Shared help text for the radius entries, with only the subject changing. It tells users the
    /// radius is scaled by the spell's size entry.
    /// </summary>
    static string RadiusHelp(string what) =>
      "Radius of " + what + ", in metres: the real damage/effect radius, and the effect is drawn to match. Multiplied by the size setting (SizePerLevel / AltSizePerLevel) when that isn't 1.";
    public static ConfigEntry<float> EntangleRadius { get; private set; }
    /// <summary>
    /// Chain Lightning's jump count, jump reach and per-jump damage fraction, bound in Bind under
    /// the spell's own section.
    /// </summary>
    public static ConfigEntry<int> ChainJumps { get; private set; }
    public static ConfigEntry<float> ChainJumpRange { get; private set; }
    public static ConfigEntry<float> ChainJumpDamage { get; private set; }

    public static ConfigEntry<float> ArcaneAltRadius { get; private set; }
    /// 0.12.7: how far the main (left mouse) blast can be aimed.
    public static ConfigEntry<float> ArcaneRange { get; private set; }
    /// 0.12.7: seconds the purple swirl marks the aimed blast before it hits.
    public static ConfigEntry<float> ArcaneMarkerSeconds { get; private set; }
    /// 0.14.2: the turning rune circle that previews the main blast's aim; off hides it.
    public static ConfigEntry<bool> ArcaneShowPreview { get; private set; }

    /// <summary>
    /// Effect prefab names for the Venom Bolt landing, kept as one comma-separated string.
    /// </summary>
    public static ConfigEntry<string> VenomHitEffect { get; private set; }

    /// <summary>
    /// Binds the common entries of one spell into its own section and stores them as a
    /// SpellSettings under id. Per-level values arrive as comma-separated strings and are stored
    /// unparsed. A null powerKey skips the Power entry. A null altEitr skips all four alt entries,
    /// so AltEitrCost, AltCooldown, AltPower and AltSize are never assigned for heal, lightning,
    /// dragon, blight, manaray and recall.
    /// </summary>
    static void BindSpell(ConfigFile config, string id, string name, int minLevel, string eitr, string cooldown, string power, string altEitr, string altCooldown, string altPower, string recipe, string powerKey, string what, string altWhat, int order)
    {
      // BepInEx rejects apostrophes in section names, so they are stripped from the display name.
      // The result must also equal the literal section strings Bind uses for each spell's extra
      // entries, or those entries land in a separate section.
      var section = "6 - Spell: " + name.Replace("'", "");
      var s = new SpellSettings { Id = id };
      // Enabled takes order 20 and AdminOnlyRune order 0, so within a section the switches frame
      // the numeric entries.
      s.Enabled = config.BindConfig(section, "Enabled", true, name + " can be cast (its rune can still be slotted when off).", order: 20);
      s.MinStaffLevel = config.BindConfig(section, "MinStaffLevel", minLevel, "Staff level needed to cast it (its rune can be slotted earlier).", acceptableValues: new AcceptableValueRange<int>(1, MaxLevels), order: 19);
      s.EitrCost = config.BindConfig(section, "EitrPerLevel", eitr, "Eitr per cast. Per staff level, comma-separated (1, 2, 3...); past the end, the last value is used.", order: 18);
      s.Cooldown = config.BindConfig(section, "CooldownPerLevel", cooldown, "Seconds before it can be cast again (0 = none). Per staff level, comma-separated (1, 2, 3...); past the end, the last value is used.", order: 17);
      // The help text is the caller's description followed by the shared per-level sentence, so
      // each what argument ends with a full stop.
      if (powerKey != null) s.Power = config.BindConfig(section, powerKey, power, what + " Per staff level, comma-separated (1, 2, 3...); past the end, the last value is used.", order: 16);
      if (altEitr != null)
      {
        s.AltEitrCost = config.BindConfig(section, "AltEitrPerLevel", altEitr, "Eitr per alt cast (middle mouse). Per staff level, comma-separated (1, 2, 3...); past the end, the last value is used.", order: 15);
        s.AltCooldown = config.BindConfig(section, "AltCooldownPerLevel", altCooldown, "Seconds before the alt cast can be used again. Per staff level, comma-separated (1, 2, 3...); past the end, the last value is used.", order: 14);
        // The alt power key is powerKey with an "Alt" prefix, so DamagePerLevel becomes
        // AltDamagePerLevel and DurationPerLevel becomes AltDurationPerLevel.
        s.AltPower = config.BindConfig(section, "Alt" + powerKey, altPower, altWhat + " Per staff level, comma-separated (1, 2, 3...); past the end, the last value is used.", order: 13);
      }
      // Size is bound for every spell with the default "1", so a spell keeps its normal size until
      // the entry is edited. AltSize exists only for spells with an alt cast.
      s.Size = config.BindConfig(section, "SizePerLevel", "1", SizeHelp(id, alt: false) + " Per staff level, comma-separated (1, 2, 3...); past the end, the last value is used.", order: 12);
      if (altEitr != null) s.AltSize = config.BindConfig(section, "AltSizePerLevel", "1", SizeHelp(id, alt: true) + " Per staff level, comma-separated (1, 2, 3...); past the end, the last value is used.", order: 11);
      s.RuneRecipe = config.BindConfig(section, "RuneRecipe", recipe, "Materials for its Spell Rune at Wizardry's Arcane Anvil, as Prefab:amount.", order: 1);
      s.AdminOnlyRune = config.BindConfig(section, "AdminOnlyRune", false, "0.8.0: only admins can craft this spell's rune.", order: 0);
      Spell[id] = s;
    }

    /// Description of a spell's size setting.
    static string SizeHelp(string id, bool alt)
    {
      // Picks the help text by spell id. Ids whose casts share one description return the same
      // text whatever alt says, and an unknown id gets the generic line.
      switch (id)
      {
        case "fireball": return alt ? "Size multiplier for the big fireball and its blast radius." : "Size multiplier for the fireball and its blast radius.";
        case "frost": return alt ? "Size multiplier for the ice lance." : "Size multiplier for the ice shards.";
        case "heal": return "Size multiplier for the health cloud and the heal radius.";
        case "light": return alt ? "Size multiplier for the blast around you: its look and its damage radius (AltRadius x this)." : "Size multiplier for the aimed blast: its look, its marker and its damage radius (Radius x this).";
        case "poison": return alt ? "Size multiplier for the bolt and the poison cloud (look and radius)." : "Size multiplier for the bolt and its landing effect.";
        case "recall": return "Size multiplier for the Recall bolt.";
        case "root": return alt ? "Size multiplier for the roots' look (the alt holds one enemy)." : "Size multiplier for the roots: their look and radius (Radius x this).";
        case "lightning": return "Size multiplier for the bolt.";
        default: return "Size multiplier.";
      }
    }

    /// <summary>
    /// Astral projection entries, all in "7 - Astral Projection". Only EndKey and the camera
    /// placement entries are local; the cost, cooldown, ghost and table-top rules are
    /// server-synced.
    /// </summary>
    public static ConfigEntry<bool> AstralEnabled { get; private set; }
    public static ConfigEntry<float> AstralEitr { get; private set; }
    public static ConfigEntry<float> AstralCooldown { get; private set; }
    public static ConfigEntry<string> AstralGhost { get; private set; }
    public static ConfigEntry<KeyboardShortcut> AstralEndKey { get; private set; }
    public static ConfigEntry<float> AstralCameraDistance { get; private set; }
    /// 0.12.1: how far above the ghost the camera looks from (0 = at its head).
    public static ConfigEntry<float> AstralCameraHeight { get; private set; }
    /// 0.12.1: how far from the Galdr Table's centre you can stand and still count as on its top (the horns don't count).
    public static ConfigEntry<float> AstralTopRadius { get; private set; }
    /// 0.12.1: how high above the Galdr Table's base you must stand to count as on its top.
    public static ConfigEntry<float> AstralTopHeight { get; private set; }
    /// <summary>
    /// Blood ritual entries for the Chain Lightning alt cast. They are bound into that spell's
    /// section with orders -10 to -18, so they follow its jump entries.
    /// </summary>
    public static ConfigEntry<float> RitualEitr { get; private set; }
    public static ConfigEntry<float> RitualCooldown { get; private set; }
    public static ConfigEntry<float> RitualRange { get; private set; }
    public static ConfigEntry<float> RitualEnemyDamage { get; private set; }
    public static ConfigEntry<float> RitualLiftSeconds { get; private set; }
    public static ConfigEntry<float> RitualFlyRadius { get; private set; }
    public static ConfigEntry<float> RitualWeatherRadius { get; private set; }
    public static ConfigEntry<float> RitualThunderCooldown { get; private set; }
    public static ConfigEntry<string> RitualThunderDamage { get; private set; }
    /// <summary>
    /// Timing and shape entries for the channelled spells Dragon Breath, Blight and Mana Ray, each
    /// bound under its spell's section right after its BindSpell call.
    /// </summary>
    public static ConfigEntry<float> DragonCastSeconds { get; private set; }
    public static ConfigEntry<float> DragonBreathSeconds { get; private set; }
    public static ConfigEntry<float> DragonHitInterval { get; private set; }
    public static ConfigEntry<float> DragonRange { get; private set; }
    public static ConfigEntry<float> DragonAngle { get; private set; }
    public static ConfigEntry<float> DragonWidth { get; private set; }
    public static ConfigEntry<float> DragonStartOffset { get; private set; }
    public static ConfigEntry<bool> DragonBuildings { get; private set; }
    public static ConfigEntry<float> DragonSelfFrost { get; private set; }
    public static ConfigEntry<float> DragonSoundSeconds { get; private set; }
    public static ConfigEntry<float> BlightCastSeconds { get; private set; }
    public static ConfigEntry<float> BlightSoundSeconds { get; private set; }
    public static ConfigEntry<int> BlightBlobs { get; private set; }
    public static ConfigEntry<float> BlightRadius { get; private set; }
    public static ConfigEntry<float> ManaCastSeconds { get; private set; }
    public static ConfigEntry<float> ManaBeamSeconds { get; private set; }
    public static ConfigEntry<float> ManaSoundSeconds { get; private set; }
    public static ConfigEntry<float> ManaStartOffset { get; private set; }
    /// <summary>
    /// Shield bubble entries. They are static properties because BindShield builds the shield's
    /// SpellSettings without power or size members.
    /// </summary>
    public static ConfigEntry<float> ShieldDiameter { get; private set; }
    public static ConfigEntry<bool> ShieldMobile { get; private set; }
    public static ConfigEntry<float> ShieldHeight { get; private set; }
    public static ConfigEntry<float> RecallPortalSeconds { get; private set; }
    public static ConfigEntry<string> RecallPortalPrefab { get; private set; }
    public static ConfigEntry<float> RecallProjectileSpeed { get; private set; }

    /// <summary>
    /// Builds the shield's SpellSettings by hand. It gets Enabled, MinStaffLevel, RuneRecipe and
    /// AdminOnlyRune, but no Eitr, cooldown, power or size entries; its bubble settings go to the
    /// static Shield* properties instead. It runs inside Bind because those properties are assigned
    /// only here.
    /// </summary>
    static void BindShield(ConfigFile config)
    {
      var s = new SpellSettings { Id = "shield" };
      s.Enabled = config.BindConfig("6 - Spell: Shield", "Enabled", true, "Blocking with the Shield rune in the block slot raises a Mana Shield bubble.", order: 9);
      s.MinStaffLevel = config.BindConfig("6 - Spell: Shield", "MinStaffLevel", 2, "Staff level needed (it can be learned earlier).", acceptableValues: new AcceptableValueRange<int>(1, MaxLevels), order: 8);
      // The diameter range of 1 to 50 metres is clamped by BepInEx when the entry is set, so
      // readers never see a bubble smaller than 1 m.
      ShieldDiameter = config.BindConfig("6 - Spell: Shield", "ShieldDiameter", 5f, "Diameter of the bubble in metres (Mana Shield's own size settings don't apply).", acceptableValues: new AcceptableValueRange<float>(1f, 50f), order: 7);
      ShieldMobile = config.BindConfig("6 - Spell: Shield", "ShieldMobile", true, "The bubble follows you (whatever Mana Shield's ShieldMode says); off = it stays where you started blocking.", order: 6);
      ShieldHeight = config.BindConfig("6 - Spell: Shield", "ShieldHeight", 0.9f, "Height of the bubble's centre above your feet, in metres. Applies live, also to a bubble that is up.", acceptableValues: new AcceptableValueRange<float>(-5f, 5f), order: 5);
      // A flat figure: with the default of 100, a shield holding 8 Mana absorbs 800 damage at any
      // staff level, per its help text.
      ShieldDamagePerMana = config.BindConfig("6 - Spell: Shield", "ShieldDamagePerMana", 100f, "Damage the bubble absorbs per point of Mana. Flat: the same at every staff level.", acceptableValues: new AcceptableValueRange<float>(1f, 100000f), order: 4);
      s.RuneRecipe = config.BindConfig("6 - Spell: Shield", "RuneRecipe", "ShardBonemass_TW:4,WitheredBone:4", "Materials for its Spell Rune at Wizardry's Arcane Anvil, as Prefab:amount.", order: 1);
      s.AdminOnlyRune = config.BindConfig("6 - Spell: Shield", "AdminOnlyRune", false, "0.8.0: only admins can craft this spell's rune.", order: 0);
      Spell["shield"] = s;
    }

    public static ConfigEntry<float> ShieldDamagePerMana { get; private set; }

    /// <summary>
    /// Returns a new list of the current level cost strings on every call. Index 0 is the crafting
    /// recipe and index i is the cost of reaching level i + 1. Values include any server sync, and
    /// changing the list changes nothing in the config. Bind must have run first, otherwise an
    /// entry is null and reading its Value throws.
    /// </summary>
    public static IList<string> LevelCostStrings()
    {
      var all = new List<string>();
      foreach (var entry in LevelCosts) all.Add(entry.Value);
      return all;
    }

    /// Smallest station level that covers a staff level (every level past the list uses the last value).
    public static int StationLevelFor(int staffLevel) => Math.Max(1, Parsing.ForLevel(Parsing.ParseInts(StationLevels.Value), staffLevel, staffLevel));

    /// <summary>
    /// Builds a one-line summary of the staff-wide settings for the log; per-spell entries are left
    /// out. The format "0.#" shows at most one decimal, so 20 prints as 20 and 2.5 as 2.5, while
    /// "0" shows durability as a whole number.
    /// </summary>
    public static string Describe()
    {
      return string.Format("station={0}, maxLevel={1}, stationLevels={2}, mana={3:0.#}, block={4:0.#}+{5:0.#}/level, ",
          CraftingStation.Value, MaxStaffLevel.Value, StationLevels.Value, StaffMana.Value, BlockPower.Value, BlockPowerPerLevel.Value) +
        string.Format("durability={0:0}+{1:0}/level, weight={2:0.#}, disableStaffs={3}, disableScrolls={4}, ",
          Durability.Value, DurabilityPerLevel.Value, Weight.Value, DisableWizardryStaffs.Value, DisableWizardryScrolls.Value) +
        string.Format("ashShards='{0}', northShards='{1}', model={2}, debug={3}",
          AshlandsShardDrops.Value, DeepNorthShardDrops.Value, Model.Value, DebugLogging.Value);
    }

    /// <summary>
    /// An exception from a handler is logged instead of escaping into BepInEx's SettingChanged
    /// dispatch or Jotunn's sync callback. A multicast delegate stops at the first handler that
    /// throws, so later handlers miss that one change.
    /// </summary>
    static void RaiseChanged()
    {
      try { Changed?.Invoke(); }
      catch (Exception e) { Log.Error("Config change handler failed: " + e); }
    }
    /// <summary>
    /// Raised with no arguments after any setting in the file changes and after every server sync;
    /// subscribers re-read whatever entries they use. Subscribing before Bind is harmless, since
    /// only the handlers Bind adds raise it.
    /// </summary>
    public static event Action Changed;

    /// <summary>
    /// Binds every entry, removes orphaned keys, saves once and then hooks change events, in that
    /// order. It must run before any other member is read. Calling it again would add a second pair
    /// of SettingChanged and sync handlers, so each change would raise Changed twice.
    /// </summary>
    public static void Bind(ConfigFile config)
    {
      // Saving is switched off while binding, so BepInEx doesn't rewrite the file after each of
      // the many Bind calls. The single Save at the end writes everything, and the caller's flag
      // is put back afterwards.
      bool wasSaveOnConfigSet = config.SaveOnConfigSet;
      config.SaveOnConfigSet = false;

      // BindConfig is Jotunn's extension. Entries bound without synced: false are marked for
      // server synchronization, so in multiplayer the server's values replace local ones.
      CraftingStation = config.BindConfig(StaffSection, "CraftingStation", "WizardTable_TW", "Station that crafts, upgrades and repairs the Galdr Staff (a station prefab name; Wizardry's Wizard Table by default).", order: 20);
      // The range 1..7 matches MaxLevels and the seven LevelCost entries.
      MaxStaffLevel = config.BindConfig(StaffSection, "MaxStaffLevel", 7, "Highest staff level (1-7).", acceptableValues: new AcceptableValueRange<int>(1, MaxLevels), order: 19);
      // One entry per level, Level1Cost to Level7Cost. DefaultLevelCosts and TierNames are indexed
      // by the same counter, so both need MaxLevels items or the loop throws.
      for (int level = 0; level < MaxLevels; level++)
      {
        // Order 18 - level lists the costs from Level1Cost (18) down to Level7Cost (12), between
        // MaxStaffLevel (19) and StationLevels (10).
        LevelCosts[level] = config.BindConfig(StaffSection, "Level" + (level + 1) + "Cost",
          DefaultLevelCosts[level], (level == 0 ? "Materials to craft the staff" : "Materials to upgrade the staff to level " + (level + 1)) + " (" + TierNames[level] + " tier), as Prefab:amount, comma-separated.",
          order: 18 - level);
      }
      // Seven values by default, one per staff level. StationLevelFor reads this entry and never
      // returns less than 1.
      StationLevels = config.BindConfig(StaffSection, "StationLevels", "1,2,3,4,5,6,7", "Station level needed for each staff level (craft, then each upgrade), comma-separated. Past the end, the last value is used.", order: 10);
      // The acceptable range makes BepInEx clamp out-of-range values when the entry is set, so
      // readers can rely on 0..1000 here and on the ranges below.
      StaffMana = config.BindConfig(StaffSection, "StaffMana", 8f, "Flat max Mana (Mana Shield) the Galdr Staff gives while carried, at every level. Adds to the Mana Shield staff's.", acceptableValues: new AcceptableValueRange<float>(0f, 1000f), order: 9);
      BlockPower = config.BindConfig(StaffSection, "BlockPower", 20f, "Block power at level 1.", acceptableValues: new AcceptableValueRange<float>(0f, 1000f), order: 8);
      BlockPowerPerLevel = config.BindConfig(StaffSection, "BlockPowerPerLevel", 5f, "Extra block power per level above 1.", acceptableValues: new AcceptableValueRange<float>(0f, 1000f), order: 7);
      Durability = config.BindConfig(StaffSection, "Durability", 200f, "Durability at level 1.", acceptableValues: new AcceptableValueRange<float>(1f, 100000f), order: 6);
      DurabilityPerLevel = config.BindConfig(StaffSection, "DurabilityPerLevel", 50f, "Extra durability per level above 1.", acceptableValues: new AcceptableValueRange<float>(0f, 100000f), order: 5);
      Weight = config.BindConfig(StaffSection, "Weight", 2f, "Weight.", acceptableValues: new AcceptableValueRange<float>(0f, 1000f), order: 4);

      // Seven multipliers, one per staff level, rising by 0.15: level 1 gives ×1, level 4 ×1.45
      // and level 7 ×1.9.
      StatusMultiplier = config.BindConfig(StatsSection, "StatusMultiplier", "1,1.15,1.3,1.45,1.6,1.75,1.9", "Strength multiplier for Burning, Frost, Poison and roots, per staff level.", order: 1);

      // Each disable switch has its own prefab list entry, so the set of recipes it turns off can
      // be widened or narrowed without code changes.
      DisableWizardryStaffs = config.BindConfig(WizardrySection, "DisableWizardryStaffs", true, "Turn off the recipes of Wizardry's staffs and staff bases (copies players already have are kept).", order: 4);
      WizardryStaffPrefabs = config.BindConfig(WizardrySection, "WizardryStaffPrefabs", "StaffBlackforest_TW,StaffSwamp_TW,StaffMountain_TW,StaffPlains_TW,StaffMistlands_TW,Staffbase_BlackForest_TW,Staffbase_Swamp_TW,Staffbase_Mountain_TW,Staffbase_Plains_TW,Staffbase_Mistlands_TW",
        "The staffs and staff bases DisableWizardryStaffs turns off.", order: 3);
      DisableWizardryScrolls = config.BindConfig(WizardrySection, "DisableWizardryScrolls", true, "Turn off the recipes of Wizardry's Arcane scrolls (copies players already have are kept).", order: 2);
      WizardryScrollPrefabs = config.BindConfig(WizardrySection, "WizardryScrollPrefabs", "ArcaneScroll_BlackForest_TW,ArcaneScroll_Swamp_TW,ArcaneScroll_Mountain_TW,ArcaneScroll_Plains_TW,ArcaneScroll_Mistlands_TW,ArcaneScroll_DamageBuff_TW,ArcaneScroll_JumpBuff_TW,ArcaneScroll_SlowfallBuff_TW,ArcaneScroll_SpeedBuff_TW",
        "The scrolls DisableWizardryScrolls turns off.", order: 1);

      // Format is Creature:min-max:chance%; the default gives one creature 1 to 2 shards at a 100
      // % chance. Its help text says the drops are read when the world loads, so edits need a
      // restart.
      AshlandsShardDrops = config.BindConfig(ShardSection, "AshlandsShardDrops", "Charred_Mage:1-2:100%",
        "Creatures that drop the Shard of the Ashlands, as Creature:min-max:chance%, comma-separated. Higher-level creatures drop more. Applied when the world loads (restart to change).", order: 2);
      DeepNorthShardDrops = config.BindConfig(ShardSection, "DeepNorthShardDrops", "JotunWitch:1-2:100%",
        "Creatures that drop the Shard of the Deep North, same format. Applied when the world loads (restart to change).", order: 1);

      // Local, and per its help text only read at startup, so changing it has no effect until the
      // game restarts.
      Model = config.BindConfig(VisualSection, "StaffModel", StaffModel.GnarlyBase,
        "GnarlyBase: Wizardry's Gnarly Staff base. EvergrowthWithoutSeed: Wizardry's Evergrowth Staff with its Ancient Seed removed. Both get the Galdr Table's eye at the tip. Local; restart to change.",
        synced: false, order: 6);
      EyeScale = config.BindConfig(VisualSection, "EyeScale", 0.25f, "Size of the Galdr Table eye on the staff's tip, relative to the table's own. Local, live.", synced: false, order: 16);
      // With the defaults, the eye is 0.4 × 0.25 = 0.1 of the table's size at the fewest slots and
      // 0.25 at the most, per the help text.
      EyeMinScale = config.BindConfig(VisualSection, "EyeMinScale", 0.4f, "0.4.2: the eye grows with the staff's spell slots: with the fewest slots it is this fraction of EyeScale, with the most it is the full EyeScale. Local, live.", synced: false, order: 16);
      // Parallel arrays: orbSpells[i] is the key in OrbSizes and the id passed to OrbSizeNew, and
      // orbNames[i] is the suffix of the entry's key. They must stay the same length and in step.
      // Only these seven ids get an entry; OrbSize returns 0.25 for any other.
      var orbSpells = new[] { "fireball", "frost", "heal", "light", "poison", "root", "lightning" };
      var orbNames = new[] { "Fireball", "Frost", "Heal", "ArcaneExplosion", "Venom", "Entangle", "ChainLightning" };
      for (int i = 0; i < orbSpells.Length; i++)
      {
        // For example, i = 3 binds "light" under the key OrbSizeArcaneExplosion with OrbSizeNew's
        // default of 0.1.
        OrbSizes[orbSpells[i]] = config.BindConfig(VisualSection, "OrbSize" + orbNames[i], OrbSizeNew(orbSpells[i]), "Size of the " + orbNames[i] + " orb swirling in the eye while that spell is selected (grows with the eye); the spell's other eye effects (frost mist, flames, spores) scale with it too. Local, live.", synced: false, order: 16);
      }
      EyeOffsetX = config.BindConfig(VisualSection, "EyeOffsetX", 0.05f, "Moves the eye sideways (metres, the staff's own X). Local, live.", synced: false, order: 15);
      EyeOffsetY = config.BindConfig(VisualSection, "EyeOffsetY", 0f, "Moves the eye sideways (metres, the staff's own Y). Local, live.", synced: false, order: 14);
      EyeOffsetZ = config.BindConfig(VisualSection, "EyeOffsetZ", 0f, "Moves the eye along the staff (metres, + = towards the tip). Local, live.", synced: false, order: 13);
      EyeLightRange = config.BindConfig(VisualSection, "EyeLightRange", 2.5f, "Range of the eye's purple light, in metres (0 = off). Local, live.", synced: false, order: 12);
      RuneSize = config.BindConfig(VisualSection, "RuneSize", 0.1f, "Height of each rune symbol on the shaft, in metres. Local, live.", synced: false, order: 11);
      RuneSpacing = config.BindConfig(VisualSection, "RuneSpacing", 0.1f, "Distance between rune slots along the shaft, in metres. Local, live.", synced: false, order: 10);
      // The property is RuneStart but the key in the file is HighestRune, so code reads RuneStart
      // while users edit HighestRune.
      RuneStart = config.BindConfig(VisualSection, "HighestRune", 0.3f, "0.11.3: distance of the top rune row below the tip of the staff, in metres; the rows go down from there, skipping the hand (replaces LowestRune). Local, live.", synced: false, order: 9);
      // With the defaults, a slot that would fall between 0.7 m and 0.95 m below the tip moves
      // above 0.7 m, per the help text. HandGapTo at 0 removes the gap.
      HandGapFrom = config.BindConfig(VisualSection, "HandGapFrom", 0.7f, "Start of the hand's gap, in metres below the tip: slots that would fall between HandGapFrom and HandGapTo skip above it. Local, live.", synced: false, order: 8);
      HandGapTo = config.BindConfig(VisualSection, "HandGapTo", 0.95f, "End of the hand's gap, in metres below the tip (0 = no gap). Local, live.", synced: false, order: 7);
      RuneOffsetX = config.BindConfig(VisualSection, "RuneOffsetX", -0.08f, "Moves the rune column sideways to centre it on the shaft (metres, the staff's own X). Local, live.", synced: false, order: 6);
      RuneOffsetY = config.BindConfig(VisualSection, "RuneOffsetY", 0.01f, "Moves the rune column sideways to centre it on the shaft (metres, the staff's own Y). Local, live.", synced: false, order: 5);
      RuneRadius = config.BindConfig(VisualSection, "RuneRadius", 0.05f, "How far the symbols sit from the rune column's centre line, in metres (the shaft's radius). Local, live.", synced: false, order: 4);
      RuneAngle = config.BindConfig(VisualSection, "RuneAngle", 180f, "Turns the symbols around the shaft, in degrees. Local, live.", synced: false, order: 3);
      // RuneFaces is held to 1..3 by its acceptable range.
      RuneFaces = config.BindConfig(VisualSection, "RuneFaces", 3, "How many copies of each symbol go around the shaft (1-3). Local, live.", acceptableValues: new AcceptableValueRange<int>(1, 3), synced: false, order: 2);
      RuneBrightness = config.BindConfig(VisualSection, "RuneBrightness", 1.5f, "Glow strength of the purple rune symbols. Local, live.", synced: false, order: 1);

      RequireMagicArmour = config.BindConfig(ArmourSection, "RequireMagicArmour", true, "Casting needs magic armour (blocking doesn't).", order: 4);
      // The default of 2 means two matching pieces are needed to cast. A value of 0 lets casting
      // pass without armour even with RequireMagicArmour on, per the setting's wording.
      MinArmourPieces = config.BindConfig(ArmourSection, "MinArmourPieces", 2, "Magic armour pieces you must wear to cast.", acceptableValues: new AcceptableValueRange<int>(0, 6), order: 3);
      // Per the help text, * matches any text in its place, so HelmetSpellslinger_* covers every
      // name that starts that way. The readers of this entry do the matching.
      MagicArmourPrefabs = config.BindConfig(ArmourSection, "MagicArmourPrefabs", "HelmetSpellslinger_*,ArmorSpellSlingerChest_*,ArmorSpellslingerLegs_*,CapeSpellslinger_*,HelmetCirclet*_TW,HelmetMage,ArmorMageChest,ArmorMageLegs,HelmetMage_Ashlands,ArmorMageChest_Ashlands,ArmorMageLegs_Ashlands",
        "Armour that counts as magic armour: prefab names, comma-separated; * matches anything (Wizardry's mage sets and circlets, and the vanilla Eitr-weave and Embla sets by default).", order: 2);
      // For example, 10 with MinArmourPieces 2 and four pieces worn gives 2 extra pieces × 10 = 20
      // % more spell power, per the help text.
      BonusPerExtraPiece = config.BindConfig(ArmourSection, "BonusPerExtraPiece", 0f, "Extra spell power, in percent, for each magic armour piece above MinArmourPieces.", acceptableValues: new AcceptableValueRange<float>(0f, 100f), order: 1);

      // Arguments in order: id, display name, MinStaffLevel, Eitr, cooldown and power, then alt
      // Eitr, alt cooldown and alt power, rune recipe, power key and the two help texts.
      // Fireball's alt damage is double the main at every level (12 → 24, 111 → 222).
      BindSpell(config, "fireball", "Fireball", 1, "20", "0", "12,21,33,48,66,87,111", "40", "4", "24,42,66,96,132,174,222",
        "ShardElder_TW:3,SurtlingCore:3,Resin:10", "DamagePerLevel", "Fire damage of the fireball (it also sets targets burning).",
        "Fire damage of the alt cast's bigger, slower fireball with a wider blast.", order: 50);
      // Extra entries use the literal section string, which must match BindSpell's "6 - Spell: " +
      // name.
      FireballRadius = config.BindConfig("6 - Spell: Fireball", "BlastRadius", 3f, RadiusHelp("the fireball's blast"), order: 0);
      FireballAltRadius = config.BindConfig("6 - Spell: Fireball", "AltBlastRadius", 6f, RadiusHelp("the big fireball's blast"), order: -1);
      BindSpell(config, "frost", "Frost Shards", 1, "15", "0", "5,9,14,20,28,36,46", "20", "2", "16,28,44,64,88,116,148",
        "ShardElder_TW:3,FreezeGland:3", "DamagePerLevel", "Frost damage of each of the 3 shards (frost slows).",
        "Frost damage of the alt cast's single fast ice lance.", order: 49);
      // Heal passes null for every alt argument, so it gets no alt entries and no AltSize, only
      // its main Healing, Eitr, cooldown and size.
      BindSpell(config, "heal", "Heal", 1, "30", "30", "30,50,75,105,140,180,225", null, null, null,
        "ShardElder_TW:4,Dandelion:10,Raspberry:10", "HealingPerLevel", "Health restored to you and the players near you (guild mates only with the Guilds mod) over 5 s (x0.75-1.25 by Blood Magic); it also clears their CleansedEffects. 0.15.0: no alt cast.",
        null, order: 48);
      // The names are matched as prefixes, per the help text, so one entry can cover several
      // effects that start the same way.
      HealCleanses = config.BindConfig("6 - Spell: Heal", "CleansedEffects", "Poison,Burning,Frost,Lightning,Spirit,Smoked,Wet,Tared,Puke,Slimed,SE_GaldrEntangled", "0.15.0: status effects Heal removes from everyone it heals (names as the game knows them; a name also matches effects that start with it).", order: 0);
      // Radius, CleansedEffects and AdminOnlyRune all take order 0.
      HealRadius = config.BindConfig("6 - Spell: Heal", "Radius", 8f, RadiusHelp("the heal around you (guild mates inside it are healed)"), order: 0);
      BindSpell(config, "light", "Arcane Explosion", 1, "25", "6", "16,28,44,64,88,116,148", "30", "8", "16,28,44,64,88,116,148",
        "ShardElder_TW:1,Resin:5", "DamagePerLevel", "Damage of the aimed blast (Yagluth's nova and its damage types, no ground fire). It hurts everyone in it, you and friends too, and breaks buildings, trees and rocks.",
        "Damage of the alt cast's blast around you (it hurts you too).", order: 47);
      // Both radii default to 8 m. Per RadiusHelp, a SizePerLevel of 1.5 would make the main blast
      // 12 m.
      ArcaneRadius = config.BindConfig("6 - Spell: Arcane Explosion", "Radius", 8f, RadiusHelp("the main cast's aimed blast (0.12.7: left mouse)"), order: 0);
      ArcaneAltRadius = config.BindConfig("6 - Spell: Arcane Explosion", "AltRadius", 8f, RadiusHelp("the alt cast's blast around you (0.12.7: middle mouse)"), order: -1);
      ArcaneRange = config.BindConfig("6 - Spell: Arcane Explosion", "Range", 25f, "0.12.7: how far the (main, left mouse) blast can be aimed, in metres.", order: -2);
      ArcaneMarkerSeconds = config.BindConfig("6 - Spell: Arcane Explosion", "MarkerSeconds", 1.5f, "0.12.7: seconds the purple swirl marks the aimed blast before it goes off (0 = at once, no swirl).", acceptableValues: new AcceptableValueRange<float>(0f, 10f), order: -3);
      ArcaneShowPreview = config.BindConfig("6 - Spell: Arcane Explosion", "ShowAimPreview", true, "0.14.2: while Arcane Explosion is selected, a turning circle of purple runes (like the workbench range circle) shows where the main (left mouse) blast would land and how wide it is. Local, live.", synced: false, order: -4);
      // Venom Bolt's main power is one value, "30", which per its help text covers every level. It
      // needs staff level 2.
      BindSpell(config, "poison", "Venom Bolt", 2, "20", "0", "30", "35", "10", "20,35,55,80,110,145,185",
        "ShardBonemass_TW:3,Ooze:6", "BlastDamagePerLevel", "0.14.1: total damage the Writhan blast does to creatures where the bolt lands (its own mix of blunt and poison, scaled to this; its chop and pickaxe damage stay).",
        "Poison damage of the alt cast's poison cloud (a blob's) where the bolt lands.", order: 45);
      // 0 stands for the blast's own built-in radius, per the help text, not for no blast.
      VenomBlastRadius = config.BindConfig("6 - Spell: Venom Bolt", "BlastRadius", 0f, RadiusHelp("the Writhan blast where the bolt lands") + " 0 = the Writhan's own (its value is in the load log).", order: -3);
      VenomCloudRadius = config.BindConfig("6 - Spell: Venom Bolt", "AltCloudRadius", 4f, RadiusHelp("the alt cast's poison cloud"), order: -4);
      VenomHitEffect = config.BindConfig("6 - Spell: Venom Bolt", "LandingEffect", "fx_writhan_explosion,vfx_BombBlob_explode_poison", "Effect prefab(s) played where the bolt lands (the Writhan's death explosion by default); the first one found is used.", order: -1);
      // Its entries go into "6 - Spell: Shield" wherever this call sits, so its position only
      // decides when they are bound.
      BindShield(config);
      // Entangle's power is a duration in seconds, and the alt list is twice the main one at every
      // level (3 → 6, 5.7 → 11.4).
      BindSpell(config, "root", "Entangle", 3, "35", "25", "3,3.45,3.9,4.35,4.8,5.25,5.7", "25", "15", "6,6.9,7.8,8.7,9.6,10.5,11.4",
        "ShardModer_TW:3,Root:6", "DurationPerLevel", "Seconds the roots hold every enemy in the area.",
        "Seconds the alt cast holds the one enemy nearest where you aim.", order: 44);
      EntangleRadius = config.BindConfig("6 - Spell: Entangle", "Radius", 4f, RadiusHelp("the roots (the alt holds only the nearest enemy inside it)"), order: 0);
      // Chain Lightning has no alt arguments; its alt cast is set up through the Ritual* entries
      // bound next.
      BindSpell(config, "lightning", "Chain Lightning", 4, "30", "0", "14,25,39,56,77,102,130", null, null, null,
        "ShardYagluth_TW:4,Needle:6", "DamagePerLevel", "Lightning damage of the bolt's hit (each jump deals JumpDamage of it).",
        null, order: 43);
      // Each ritual entry carries its own acceptable range. For example, RitualRange stays between
      // 2 and 100 metres and RitualLiftSeconds between 1 and 120.
      RitualEitr = config.BindConfig("6 - Spell: Chain Lightning", "RitualEitrPerSecond", 1f, "Alt (blood ritual): Eitr per second while channelling.", acceptableValues: new AcceptableValueRange<float>(0f, 100f), order: -10);
      RitualCooldown = config.BindConfig("6 - Spell: Chain Lightning", "RitualCooldown", 5f, "Alt: seconds after a channel stops before the next.", acceptableValues: new AcceptableValueRange<float>(0f, 3600f), order: -11);
      RitualRange = config.BindConfig("6 - Spell: Chain Lightning", "RitualRange", 20f, "Alt: how far the arc reaches, in metres.", acceptableValues: new AcceptableValueRange<float>(2f, 100f), order: -12);
      RitualEnemyDamage = config.BindConfig("6 - Spell: Chain Lightning", "RitualEnemyDamagePerSecond", 1f, "Alt: lightning damage a second to an enemy in the arc.", acceptableValues: new AcceptableValueRange<float>(0f, 1000f), order: -13);
      RitualLiftSeconds = config.BindConfig("6 - Spell: Chain Lightning", "RitualLiftSeconds", 10f, "Alt: seconds two locked casters must hold a friendly player before they take flight.", acceptableValues: new AcceptableValueRange<float>(1f, 120f), order: -14);
      RitualFlyRadius = config.BindConfig("6 - Spell: Chain Lightning", "RitualLeashRadius", 80f, "Alt: how far from the ritual the flying player can go, in metres. At the edge they are held back (a leash), the ritual carries on.", acceptableValues: new AcceptableValueRange<float>(5f, 500f), order: -15);
      RitualWeatherRadius = config.BindConfig("6 - Spell: Chain Lightning", "RitualWeatherRadius", 60f, "Alt: players this close to the ritual get its red thunderstorm, in metres.", acceptableValues: new AcceptableValueRange<float>(0f, 500f), order: -16);
      RitualThunderCooldown = config.BindConfig("6 - Spell: Chain Lightning", "RitualThunderCooldown", 5f, "Alt: seconds between the flying player's Thunder Blood attacks.", acceptableValues: new AcceptableValueRange<float>(0f, 600f), order: -17);
      // A per-level string like the spell entries, with the default "1" meaning the same multiple
      // at every level, per its help text.
      RitualThunderDamage = config.BindConfig("6 - Spell: Chain Lightning", "RitualThunderDamagePerLevel", "1", "Alt: the flying player's Thunder Blood attack damage, as a multiple of the Thunder Blood staff's level 1 damage, per Galdr Staff level (comma-separated; past the end the last value is used).", order: -18);
      // With the defaults, a level 1 hit of 14 leaps to 2 more enemies within 6 m, each taking 0.7
      // × 14 = 9.8, per the help texts.
      ChainJumps = config.BindConfig("6 - Spell: Chain Lightning", "Jumps", 2, "Enemies the lightning leaps to after the first.", order: 0);
      ChainJumpRange = config.BindConfig("6 - Spell: Chain Lightning", "JumpRange", 6f, "How far each leap reaches, in metres.", order: -1);
      ChainJumpDamage = config.BindConfig("6 - Spell: Chain Lightning", "JumpDamage", 0.7f, "Damage of each leap, as a fraction of the bolt's hit.", order: -2);
      // Astral entries live in their own section rather than a spell section, since no rune or
      // staff level gates them.
      AstralEnabled = config.BindConfig("7 - Astral Projection", "Enabled", true, "Standing on the top of a Galdr Table opens the map; clicking a spot leaves a purple copy of you on the table and sends you there as a ghost.", order: 9);
      AstralEitr = config.BindConfig("7 - Astral Projection", "EitrCost", 20f, "Eitr it costs, checked and taken when you click the map.", acceptableValues: new AcceptableValueRange<float>(0f, 1000f), order: 8);
      AstralCooldown = config.BindConfig("7 - Astral Projection", "CooldownSeconds", 0f, "Seconds after a projection ends before the next can start (0 = none).", acceptableValues: new AcceptableValueRange<float>(0f, 86400f), order: 7);
      AstralGhost = config.BindConfig("7 - Astral Projection", "GhostPrefab", "Ghost_old", "The creature you control while projecting (restart to change).", order: 6);
      // A KeyboardShortcut with only Z and no modifiers. It is local, so each player keeps their
      // own key.
      AstralEndKey = config.BindConfig("7 - Astral Projection", "EndKey", new KeyboardShortcut(KeyCode.Z), "Key that ends the projection (shown on screen while projecting). Local.", synced: false, order: 4);
      AstralCameraHeight = config.BindConfig("7 - Astral Projection", "CameraHeight", 1.8f, "0.12.1: how far above the ghost the camera looks from, in metres. Local, live.", acceptableValues: new AcceptableValueRange<float>(0f, 20f), synced: false, order: 2);
      AstralTopRadius = config.BindConfig("7 - Astral Projection", "TableTopRadius", 0.9f, "0.12.1: how far from the Galdr Table's centre you can stand and still be on its top (the horns round the rim don't count), in metres.", acceptableValues: new AcceptableValueRange<float>(0.1f, 5f), order: 1);
      AstralTopHeight = config.BindConfig("7 - Astral Projection", "TableTopHeight", 0.5f, "0.12.1: how high above the Galdr Table's base you must stand to be on its top, in metres.", acceptableValues: new AcceptableValueRange<float>(0f, 5f), order: 0);
      // Bound last among the astral entries, but order 3 places it between EndKey (4) and
      // CameraHeight (2).
      AstralCameraDistance = config.BindConfig("7 - Astral Projection", "CameraDistance", 4f, "How far behind the ghost the camera sits, in metres. Local, live.", acceptableValues: new AcceptableValueRange<float>(1f, 20f), synced: false, order: 3);
      // The power "1" is a multiplier, so the default leaves the breath's own damage unchanged.
      // Eitr and cooldown are "0", and the spell needs staff level 4.
      BindSpell(config, "dragon", "Dragon Breath", 4, "0", "0", "1", null, null, null,
        "TrophyDragonQueen:1", "DamageMultiplierPerLevel", "Multiplier on Moder's own breath damage, per hit.", null, order: 44);
      DragonCastSeconds = config.BindConfig("6 - Spell: Dragon Breath", "CastSeconds", 5f, "Seconds of casting before the breath goes off. Moving or being staggered cancels it (the rune isn't used).", acceptableValues: new AcceptableValueRange<float>(0.5f, 30f), order: 0);
      DragonBreathSeconds = config.BindConfig("6 - Spell: Dragon Breath", "BreathSeconds", 4f, "How long the breath lasts.", acceptableValues: new AcceptableValueRange<float>(0.5f, 30f), order: -1);
      DragonHitInterval = config.BindConfig("6 - Spell: Dragon Breath", "HitInterval", 1f, "Seconds between hits on each target inside the breath (each hit does Moder's damage x DamageMultiplier).", acceptableValues: new AcceptableValueRange<float>(0.1f, 10f), order: -2);
      DragonRange = config.BindConfig("6 - Spell: Dragon Breath", "BreathRange", 30f, "How far the breath reaches, in metres (Moder's own attack: 30).", acceptableValues: new AcceptableValueRange<float>(1f, 100f), order: -3);
      DragonAngle = config.BindConfig("6 - Spell: Dragon Breath", "BreathAngle", 20f, "How much the breath widens with distance, in degrees (the cone's full angle).", acceptableValues: new AcceptableValueRange<float>(1f, 120f), order: -4);
      DragonWidth = config.BindConfig("6 - Spell: Dragon Breath", "BreathWidth", 2f, "Half-width of the breath where it starts, in metres (it widens from there; Moder's own attack: 2).", acceptableValues: new AcceptableValueRange<float>(0f, 10f), order: -5);
      // One of the few non-visual spell entries kept local, so each player can place the effect's
      // start to suit their view.
      DragonStartOffset = config.BindConfig("6 - Spell: Dragon Breath", "BreathStartOffset", 2f, "How far in front of the hex the breath's effect starts, in metres (its clouds are wide, so starting it at the hex puts them behind you).", acceptableValues: new AcceptableValueRange<float>(-5f, 10f), synced: false, order: -6);
      DragonBuildings = config.BindConfig("6 - Spell: Dragon Breath", "DamageBuildings", true, "The breath damages building pieces too, like Moder's (trees, rocks and ore always take its chop and pickaxe damage).", order: -7);
      DragonSelfFrost = config.BindConfig("6 - Spell: Dragon Breath", "SelfFrostSeconds", 4f, "Seconds of Frost on the caster when the breath goes off (0 = none).", acceptableValues: new AcceptableValueRange<float>(0f, 60f), order: -8);
      DragonSoundSeconds = config.BindConfig("6 - Spell: Dragon Breath", "CastSoundSeconds", 4.2f, "0.10.6: how long the Dead Raiser's cast sound is heard at normal speed; it's slowed so that part lasts the whole cast. Raise it if the sound ends early, lower it if it runs past the cast. Local, live.", acceptableValues: new AcceptableValueRange<float>(0.5f, 30f), synced: false, order: -9);
      // Blight passes null for power and power key, so it gets only Enabled, MinStaffLevel, Eitr,
      // cooldown, Size and the rune entries.
      BindSpell(config, "blight", "Blight", 3, "0", "0", null, null, null, null,
        "TrophyBonemass:1", null, null, null, order: 46);
      BlightCastSeconds = config.BindConfig("6 - Spell: Blight", "CastSeconds", 5f, "Seconds of casting before the throw. Moving or being staggered cancels it (the rune isn't used).", acceptableValues: new AcceptableValueRange<float>(0.5f, 30f), order: 0);
      BlightBlobs = config.BindConfig("6 - Spell: Blight", "Blobs", 2, "Blobs that appear where it lands.", acceptableValues: new AcceptableValueRange<int>(0, 10), order: -1);
      BlightRadius = config.BindConfig("6 - Spell: Blight", "CloudRadius", 5f, "Radius of the cloud that makes players \"Feeling sick\" while they're in it, in metres (x the spell's size).", acceptableValues: new AcceptableValueRange<float>(0.5f, 30f), order: -2);
      BlightSoundSeconds = config.BindConfig("6 - Spell: Blight", "CastSoundSeconds", 4.2f, "How long the cast sound (the Dead Raiser's) is heard at normal speed; it's slowed so that part lasts the whole cast. Local, live.", acceptableValues: new AcceptableValueRange<float>(0.5f, 30f), synced: false, order: -3);
      // Mana Ray needs staff level 5, and its "1" multiplier leaves the beam's own damage
      // unchanged.
      BindSpell(config, "manaray", "Mana Ray", 5, "0", "0", "1", null, null, null,
        "TrophyGoblinKing:1", "DamageMultiplierPerLevel", "Multiplier on Yagluth's own beam damage, per bolt.", null, order: 45);
      ManaCastSeconds = config.BindConfig("6 - Spell: Mana Ray", "CastSeconds", 5f, "Seconds of casting before the beam fires. Moving or being staggered cancels it (the rune isn't used).", acceptableValues: new AcceptableValueRange<float>(0.5f, 30f), order: 0);
      ManaBeamSeconds = config.BindConfig("6 - Spell: Mana Ray", "BeamSeconds", 4f, "How long the beam fires (it streams Yagluth's beam bolts at his rate).", acceptableValues: new AcceptableValueRange<float>(0.5f, 30f), order: -1);
      ManaSoundSeconds = config.BindConfig("6 - Spell: Mana Ray", "CastSoundSeconds", 0f, "Stretch for Yagluth's taunt during the cast: how long the taunt is heard at normal speed; it's slowed (or sped up) so that part lasts the whole cast. 0 = the whole clip (its length is in the log). Local, live.", acceptableValues: new AcceptableValueRange<float>(0f, 30f), synced: false, order: -2);
      ManaStartOffset = config.BindConfig("6 - Spell: Mana Ray", "BeamStartOffset", 0.5f, "How far in front of the hex the beam starts, in metres. Local, live.", acceptableValues: new AcceptableValueRange<float>(-5f, 10f), synced: false, order: -3);
      // Recall's extra entries are bound before its BindSpell call. They share the "6 - Spell:
      // Recall" section string, so they end up in one section either way.
      RecallPortalSeconds = config.BindConfig("6 - Spell: Recall", "RecallPortalSeconds", 30f, "Seconds the Recall portal stays open.", order: 0);
      RecallPortalPrefab = config.BindConfig("6 - Spell: Recall", "RecallPortalPrefab", "portal_wood", "Portal whose swirl the Recall portal uses (restart to change).", order: -1);
      // Bound in the Recall section, but its help text says it also sets the Venom bolt's speed.
      RecallProjectileSpeed = config.BindConfig("6 - Spell: Recall", "RecallProjectileSpeed", 0.6f, "Speed of the Recall and Venom bolts, relative to a Staff of Embers fireball.", order: -2);
      // A 1800 s cooldown at every level, and no power entry.
      BindSpell(config, "recall", "Recall", 2, "50", "1800", null, null, null, null,
        "ShardBonemass_TW:3,GreydwarfEye:10,SurtlingCore:2", null, null, null, order: 46);
      // These four slot entries go to StaffSection although they are bound late, and all share
      // order 3. SlotsAt reads them together.
      SpellSlots = config.BindConfig(StaffSection, "SpellSlots", 16, "Most spell slots a staff can have (1-16). With SlotsGrowWithLevel off, every staff has this many. Spell Runes go in the slots; only spells in a slot can be cast.", acceptableValues: new AcceptableValueRange<int>(1, Spells.MaxSpellSlots), order: 3);
      SlotsGrowWithLevel = config.BindConfig(StaffSection, "SlotsGrowWithLevel", true, "Does the staff gain spell slots per level? On: StartingSlots at level 1, plus SlotsPerLevel each level, up to SpellSlots. Off: always SpellSlots.", order: 3);
      StartingSlots = config.BindConfig(StaffSection, "StartingSlots", 2, "Spell slots of a level 1 staff (when SlotsGrowWithLevel is on).", acceptableValues: new AcceptableValueRange<int>(1, Spells.MaxSpellSlots), order: 3);
      SlotsPerLevel = config.BindConfig(StaffSection, "SlotsPerLevel", 2, "Spell slots gained per staff level (when SlotsGrowWithLevel is on).", acceptableValues: new AcceptableValueRange<int>(0, Spells.MaxSpellSlots), order: 3);
      // One key entry per slot, matching the array's 16 items and the top of SpellSlots. Order -1
      // - slot lists SlotKey1 (-1) down to SlotKey16 (-16), below the bar's other entries.
      for (int slot = 0; slot < SlotKeys.Length; slot++)
      {
        // KeyCode.None means no key is bound, so a slot is only reachable by the mouse wheel until
        // a key is set.
        SlotKeys[slot] = config.BindConfig(BarSection, "SlotKey" + (slot + 1), new KeyboardShortcut(KeyCode.None), "Key that selects spell slot " + (slot + 1) + " (none by default; its name shows above the slot when set). Local, live.", synced: false, order: -1 - slot);
      }
      // The 0.3..3 range keeps the bar from shrinking away or filling the screen.
      SpellBarScale = config.BindConfig(BarSection, "SpellBarScale", 1f, "Size of the spell bar. Local, live.", acceptableValues: new AcceptableValueRange<float>(0.3f, 3f), synced: false, order: 6);
      SpellBarOffsetY = config.BindConfig(BarSection, "SpellBarOffsetY", 24f, "Pixels from the bottom of the screen to the spell bar (at 1080p). Local, live.", acceptableValues: new AcceptableValueRange<float>(0f, 1000f), synced: false, order: 5);
      BlockSlotGap = config.BindConfig(BarSection, "BlockSlotGap", 36f, "Space between the spell slots and the block slot, in pixels. Local, live.", acceptableValues: new AcceptableValueRange<float>(0f, 500f), synced: false, order: 4);
      ShowKeyHints = config.BindConfig(BarSection, "ShowKeyHints", true, "Key hints above the slots: each slot's key if one is bound, and the block key. Local, live.", synced: false, order: 3);
      ScrollSelects = config.BindConfig(BarSection, "ScrollSelects", true, "The mouse wheel picks the spell while the Galdr Staff is in your hands (it doesn't zoom the camera then). Local, live.", synced: false, order: 2);
      InvertScroll = config.BindConfig(BarSection, "InvertScroll", false, "Reverse the mouse wheel's direction on the spell bar. Local, live.", synced: false, order: 1);

      // Bound without an order, and local, so each player chooses their own logging.
      DebugLogging = config.BindConfig(DebugSection, "DebugLogging", false, "Verbose logging for testing. Local only.", synced: false);

      // Runs after the last Bind, so every key still orphaned has no entry. Run earlier, it would
      // drop the stored values of settings bound after it.
      RemoveUnusedSettings(config);
      // One write of the whole file, now with every entry and without the removed keys.
      config.Save();
      config.SaveOnConfigSet = wasSaveOnConfigSet;

      // A lambda, so the check reads the entry on every log call and debug logging follows edits
      // at once. The null test covers any call made before the entry exists.
      Log.DebugEnabled = () => DebugLogging != null && DebugLogging.Value;
      // Fires for any entry in this file, local or synced. The arguments are ignored because
      // handlers re-read what they need.
      config.SettingChanged += (_, __) => RaiseChanged();
      // Jotunn raises this after the server's values have been applied. InitialSynchronization
      // marks the first sync after connecting; later ones are updates.
      SynchronizationManager.OnConfigurationSynchronized += (_, args) =>
      {
        // Describe runs after the sync, so the log shows the values the server set.
        Log.Info(args.InitialSynchronization ? "Received server config: " + Describe() : "Server config updated: " + Describe());
        RaiseChanged();
      };
    }
  }
}
