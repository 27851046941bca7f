/*
 * Builds the staff item once the game's stock prefabs are loaded and holds the helpers for each
 * staff's own state. Create finds the stock staff whose shared data supplies the handling and
 * clones a model prefab, falling back to the stock staff if the model is missing. It keeps the
 * model's melee attack and damage for an empty slot, then copies in the stock shared data, renames
 * it, applies the configured stats and registers the item with Jotunn. The other static methods
 * read and write the staff's rune slots, its ammo per runestone and its block rune as text entries
 * in the item's custom data, under fixed keys. The staff's level is the item's quality, clamped to
 * 1–7, and it sets how many slots count.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using GaldrMagic.Magic;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace GaldrMagic.Staff
{
    internal static class GaldrStaff
    {
        public const string PrefabName = "GaldrStaff_OBDALIO";
        public const string NameToken = "$item_dgm_galdrstaff";
        public const string DescToken = "$item_dgm_galdrstaff_desc";

        /// <summary>
        /// Name of the stock prefab whose shared item data (attacks, animation state, skill) the
        /// staff takes over wholesale.
        /// </summary>
        private const string WieldingSource = "StaffFireball"; // Staff of Embers

        /// <summary>
        /// Alternative spellings of one model's prefab name, passed together to Tools.Prefabs.Find.
        /// </summary>
        public static readonly string[] GnarlyBase =
        {
            "Staffbase_BlackForest_TW", // the "Gnarly Staff" base mesh
            "Staffbase_Blackforest_TW",
        };

        public static readonly string[] Evergrowth =
        {
            "StaffBlackforest_TW", // Wizardry's Evergrowth Staff
        };

        /// <summary>
        /// Filled in Create from the model's own non-projectile attack; until then the skill stays
        /// Clubs and the attacks and damages are unset.
        /// </summary>
        public static Skills.SkillType MeleeSkill { get; private set; } = Skills.SkillType.Clubs;
        public static Attack   MeleeAttack    { get; private set; }
        public static Attack   MeleeSecondary { get; private set; }
        public static HitData.DamageTypes MeleeDamages { get; private set; }
        public static HitData.DamageTypes MeleeDamagesPerLevel { get; private set; }

        private static CustomItem _item;
        /// <summary>
        /// Reflection handle on object.MemberwiseClone, which CopyShared uses to shallow-copy a
        /// SharedData.
        /// </summary>
        private static readonly MethodInfo CloneMethod = AccessTools.Method(typeof(object), "MemberwiseClone");

        public static GameObject Prefab => _item?.ItemPrefab;
        public static ItemDrop ItemDrop => _item?.ItemDrop;

        public static void Register()
        {
            // Building is deferred to this event because both the stock staff and the model prefab
            // must already exist to be found and cloned.
            PrefabManager.OnVanillaPrefabsAvailable += Create;
        }

        private static void Create()
        {
            // Unsubscribes first, so the staff is built at most once even if the event fires
            // again.
            PrefabManager.OnVanillaPrefabsAvailable -= Create;

            // Any exception is logged rather than thrown into the event, and the staff then stays
            // unregistered.
            try
            {
                GameObject vanilla = Tools.Prefabs.Find(WieldingSource);
                // The null-conditionals make a missing ItemDrop or missing item data end in the
                // same error as a missing prefab.
                ItemDrop.ItemData.SharedData wielding = vanilla != null ? vanilla.GetComponent<ItemDrop>()?.m_itemData?.m_shared : null;
                if (wielding == null)
                {
                    Log.Error("'" + WieldingSource + "' not found; the Galdr Staff is unavailable.");
                    return;
                }

                // Only the Evergrowth setting uses the Evergrowth names; every other StaffModel
                // value uses the Gnarly base names.
                bool evergrowth = PluginConfig.Model.Value == StaffModel.EvergrowthWithoutSeed;
                GameObject model = Tools.Prefabs.Find(evergrowth ? Evergrowth : GnarlyBase);

                if (model == null)
                {
                    Log.Warning($"Wizardry's {(evergrowth ? "Evergrowth Staff" : "Gnarly Staff base")} wasn't found; the Galdr Staff uses the Staff of Embers' model.");
                    // Falling back to the stock staff clears the flag, so RemoveSeed never runs on
                    // that model.
                    model = vanilla;
                    evergrowth = false;
                }

                GameObject prefab = PrefabManager.Instance.CreateClonedPrefab(PrefabName, model);
                if (prefab == null)
                {
                    Log.Error($"Could not clone '{model.name}'; the Galdr Staff is unavailable.");
                    return;
                }
                if (evergrowth)
                {
                    // Runs on the clone only, so the source model prefab keeps its parts.
                    RemoveSeed(prefab);
                }

                ItemDrop drop = prefab.GetComponent<ItemDrop>();
                // The model's icons are saved before m_shared is replaced below, because the stock
                // staff's shared data would otherwise bring its own icons.
                Sprite[] icons = drop.m_itemData.m_shared.m_icons;

                ItemDrop.ItemData.SharedData bare = drop.m_itemData.m_shared;
                // Only a melee attack with an animation is kept; a projectile attack or an empty
                // animation leaves the Melee properties unchanged. A secondary without an
                // animation becomes a second clone of the primary, so each is its own object.
                if (bare.m_attack != null && !string.IsNullOrEmpty(bare.m_attack.m_attackAnimation)
                    && bare.m_attack.m_attackType != Attack.AttackType.Projectile)
                {
                    MeleeAttack    = bare.m_attack.Clone();
                    MeleeSecondary = bare.m_secondaryAttack != null
                                        && !string.IsNullOrEmpty(bare.m_secondaryAttack.m_attackAnimation)
                        ? bare.m_secondaryAttack.Clone()
                        : bare.m_attack.Clone();
                    MeleeDamages        = bare.m_damages;
                    MeleeDamagesPerLevel = bare.m_damagesPerLevel;
                    MeleeSkill           = bare.m_skillType;
                    Log.Debug($"Galdr Staff melee (empty slot) from {model.name}: '{MeleeAttack.m_attackAnimation}' / '{MeleeSecondary.m_attackAnimation}', {bare.m_damages.m_blunt:0.#} blunt, skill {MeleeSkill}");
                }

                // Setup then writes to this copy rather than to the stock item's shared data, and
                // the copy's two Attack objects are fresh clones.
                drop.m_itemData.m_shared = CopyShared(wielding);
                Setup(drop.m_itemData, icons);
                StaffVisuals.Build(prefab);

                // Only station level 1 and the level-1 cost are set here; StaffRecipe.Apply later
                // rewrites the station, the station level and every level's cost on the registered
                // recipe.
                var config = new ItemConfig
                {
                    Name = NameToken,
                    Description = DescToken,
                    CraftingStation = PluginConfig.CraftingStation.Value,
                    MinStationLevel = 1,
                };
                // LevelCosts[0] holds the level-1 cost string; the per-level amount is 0 because
                // StaffRecipe supplies the upgrade costs.
                foreach (Core.Requirement requirement in Core.Parsing.ParseRequirements(PluginConfig.LevelCosts[0].Value, null))
                {
                    config.AddRequirement(requirement.Prefab, requirement.Amount, 0);
                }

                _item = new CustomItem(prefab, false, config);
                // Rendered before AddItem; if rendering fails, the model icons restored by Setup
                // stay in place.
                RenderIcon(_item);
                ItemManager.Instance.AddItem(_item);

                Log.Debug($"Registered {PrefabName}: model from '{model.name}'{(evergrowth ? " (Ancient Seed removed)" : "")}, " +
                          $"wielding from '{WieldingSource}' (type {drop.m_itemData.m_shared.m_itemType}, " +
                          $"animation state {drop.m_itemData.m_shared.m_animationState}, skill {drop.m_itemData.m_shared.m_skillType}), " +
                          $"max level {drop.m_itemData.m_shared.m_maxQuality}.");

                Log.Debug("Galdr Staff hierarchy:\n" + Tools.Prefabs.Describe(prefab));
            }
            catch (Exception e)
            {
                Log.Error("Creating the Galdr Staff failed: " + e);
            }
        }

        /// <summary>
        /// Each name is searched repeatedly because the model may hold several children with that
        /// name. DestroyImmediate is needed because Destroy is deferred to the end of the frame, so
        /// FindDeep would keep returning the same child and the loop would never end.
        /// </summary>
        private static void RemoveSeed(GameObject prefab)
        {
            string[] names = { "model", "flames", "flames_local", "Point light" };

            foreach (string name in names)
            {
                Transform child;
                while ((child = Tools.Prefabs.FindDeep(prefab.transform, name)) != null)
                {
                    Log.Debug($"Removed '{Tools.Prefabs.PathOf(child, prefab.transform)}' from the Evergrowth model");
                    Object.DestroyImmediate(child.gameObject);
                }
            }
        }

        /// <summary>
        /// MemberwiseClone makes a shallow copy: value fields are independent, but reference fields
        /// other than the two attacks still point at the source's objects. A missing attack becomes
        /// a new Attack, so later code can clone it.
        /// </summary>
        private static ItemDrop.ItemData.SharedData CopyShared(ItemDrop.ItemData.SharedData src)
        {
            var copy = (ItemDrop.ItemData.SharedData)CloneMethod.Invoke(src, null);
            copy.m_attack          = src.m_attack != null ? src.m_attack.Clone() : new Attack();
            copy.m_secondaryAttack = src.m_secondaryAttack != null ? src.m_secondaryAttack.Clone() : new Attack();

            return copy;
        }

        /// <summary>
        /// Turns the copied stock data into the staff's: its own name, description and icons, a
        /// stack size of 1, teleportable and worth nothing, the model's melee damages, no status
        /// effects, repairable durability and the configured stats. It then starts the item at full
        /// durability and level 1.
        /// </summary>
        private static void Setup(ItemDrop.ItemData data, Sprite[] icons)
        {
            ItemDrop.ItemData.SharedData shared = data.m_shared;

            shared.m_name        = NameToken;
            shared.m_description = DescToken;
            if (icons != null && icons.Length > 0)
            {
                shared.m_icons = icons;
            }

            shared.m_maxStackSize = 1;
            shared.m_teleportable = true;
            shared.m_questItem    = false;
            shared.m_dlc          = "";
            shared.m_value        = 0;

            // The damage comes from the model's own weapon; the status effects of the source are dropped.
            shared.m_damages         = MeleeDamages;
            shared.m_damagesPerLevel = MeleeDamagesPerLevel;
            shared.m_attackStatusEffect  = null;
            shared.m_equipStatusEffect   = null;
            shared.m_consumeStatusEffect = null;
            // An empty secondary animation counts as no secondary; cloning the primary keeps the
            // secondary a separate object.
            if (string.IsNullOrEmpty(shared.m_secondaryAttack?.m_attackAnimation))
            {
                shared.m_secondaryAttack = shared.m_attack.Clone();
            }

            shared.m_useDurability = true;
            shared.m_canBeReparied = true;
            shared.m_destroyBroken = false;
            ApplyStats(shared);

            // Must follow ApplyStats, so that the starting durability equals the configured
            // maximum.
            data.m_durability = shared.m_maxDurability;
            data.m_quality    = 1;
        }

        /// The stats the player tunes from the config, applied to the item.
        public static void ApplyStats(ItemDrop.ItemData.SharedData shared)
        {
            // Null is ignored, so callers can pass chained null-conditional lookups directly.
            if (shared == null)
            {
                return;
            }
            shared.m_maxQuality          = PluginConfig.MaxStaffLevel.Value;
            shared.m_blockPower          = PluginConfig.BlockPower.Value;
            shared.m_blockPowerPerLevel  = PluginConfig.BlockPowerPerLevel.Value;
            shared.m_maxDurability       = PluginConfig.Durability.Value;
            shared.m_durabilityPerLevel  = PluginConfig.DurabilityPerLevel.Value;
            shared.m_weight              = PluginConfig.Weight.Value;
        }

        /// Re-reads the staff-level settings onto the prefab and the registered item prefab.
        public static void ApplyConfig()
        {
            Log.Guard("GaldrStaff.ApplyConfig", () =>
            {
                // Updates the prefab made in Create; before Create succeeds ItemDrop is null and
                // this does nothing.
                ApplyStats(ItemDrop?.m_itemData?.m_shared);

                // The prefab registered in the ObjectDB may be a different instance.
                GameObject live = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(PrefabName) : null;
                // The reference check keeps the stats from being applied twice to the same
                // instance.
                if (live != null && live != Prefab)
                {
                    ApplyStats(live.GetComponent<ItemDrop>()?.m_itemData?.m_shared);
                }
            });
        }

        private static void RenderIcon(CustomItem item)
        {
            try
            {
                Sprite icon = RenderManager.Instance.Render(item.ItemPrefab, RenderManager.IsometricRotation);
                if (icon != null)
                {
                    // Replaces the whole icon array with the single rendered sprite.
                    item.ItemDrop.m_itemData.m_shared.m_icons = new[] { icon };
                }
            }
            catch (Exception e)
            {
                Log.Warning("Could not render the Galdr Staff icon; keeping the model's own: " + e.Message);
            }
        }

        /// <summary>
        /// Identifies the staff by its name token rather than by its prefab, so any ItemData that
        /// carries this item's shared name matches.
        /// </summary>
        public static bool Is(ItemDrop.ItemData item) => item?.m_shared != null && item.m_shared.m_name == NameToken;

        // --- staff level and rune slots (the item's level is its quality) --------------------

        public static int LevelOf(ItemDrop.ItemData item) => item == null ? 1 : Mathf.Clamp(item.m_quality, 1, PluginConfig.MaxLevels);

        /// <summary>
        /// A null item counts as level 1 and a quality above 7 counts as 7; for example, quality 9
        /// gives SlotsAt(7).
        /// </summary>
        public static int SlotCount(ItemDrop.ItemData item) => PluginConfig.SlotsAt(LevelOf(item));

        /// <summary>
        /// Custom-data key whose value is the slot list text written by Core.SlotList.Format.
        /// </summary>
        public const string SlotsKey = "ValvoVex.GaldrMagic.slots";

        /// <summary>
        /// A missing item, dictionary or key gives a new empty list, never null.
        /// </summary>
        public static List<string> Slots(ItemDrop.ItemData item)
        {
            return item?.m_customData != null && item.m_customData.TryGetValue(SlotsKey, out string value)
                ? Core.SlotList.Parse(value)
                : new List<string>();
        }

        /// <summary>
        /// Does nothing when the item or its custom data is null.
        /// </summary>
        public static void SetSlots(ItemDrop.ItemData item, IList<string> slots)
        {
            if (item?.m_customData != null)
            {
                item.m_customData[SlotsKey] = Core.SlotList.Format(slots);
            }
        }

        /// The ammo count stored per runestone — an item's custom data holds
        /// text, so each runestone gets its own key.
        public const string AmmoPrefix = "ValvoVex.GaldrMagic.ammo.";

        /// <summary>
        /// A missing key, non-numeric text or a negative number all read as 0; for example, "-3"
        /// gives 0 and "12" gives 12.
        /// </summary>
        public static int Ammo(ItemDrop.ItemData item, string id)
        {
            return item?.m_customData != null
                   && item.m_customData.TryGetValue(AmmoPrefix + id, out string value)
                   && int.TryParse(value, out int count)
                ? Mathf.Max(0, count)
                : 0;
        }

        /// <summary>
        /// A count of zero or less removes the key instead of storing it; Ammo reads the missing
        /// key back as 0.
        /// </summary>
        public static void SetAmmo(ItemDrop.ItemData item, string id, int count)
        {
            if (item?.m_customData == null)
            {
                return;
            }
            if (count > 0)
            {
                item.m_customData[AmmoPrefix + id] = count.ToString();
            }
            else
            {
                item.m_customData.Remove(AmmoPrefix + id);
            }
        }

        /// The runes worn: a runestone's ammo, or 1 for a reusable rune.
        public static int RunesIn(ItemDrop.ItemData item, string id)
        {
            // A consumable runestone counts as at least 1 even with no ammo left (ammo 0 gives 1,
            // ammo 5 gives 5); an unknown id or a reusable rune gives 1.
            return Core.Spells.Get(id)?.Consumable == true ? Mathf.Max(1, Ammo(item, id)) : 1;
        }

        /// The rune the staff carries as its block: the rune's id, "shield"
        /// for the built-in shield, or "" for none.
        public const string BlockKey = "ValvoVex.GaldrMagic.blockslot";

        /// <summary>
        /// A stored null value reads as "", the same as a missing key.
        /// </summary>
        public static string BlockRune(ItemDrop.ItemData item)
        {
            return item?.m_customData != null && item.m_customData.TryGetValue(BlockKey, out string value)
                ? value ?? ""
                : "";
        }

        public static void SetBlockRune(ItemDrop.ItemData item, string id)
        {
            if (item?.m_customData != null)
            {
                // A null id is stored as "", which BlockRune reads as no block rune.
                item.m_customData[BlockKey] = id ?? "";
            }
        }

        /// Everything the rune display shows on the staff: the spell runes, then the rune
        /// of the built-in shield.
        public static List<string> ShownRunes(ItemDrop.ItemData item)
        {
            var runes = SpellsOf(item);
            // Only the built-in shield is appended here; a block rune holding a spell id adds
            // nothing to the display.
            if (BlockRune(item) == "shield")
            {
                runes.Add("shield");
            }
            return runes;
        }

        /// The runes a worn staff shows, in available-slot order.
        public static List<string> SpellsOf(ItemDrop.ItemData item)
        {
            // Passes the stored slots together with the slot count for the staff's current level
            // to SlotList.Active.
            return Core.SlotList.Active(Slots(item), SlotCount(item));
        }

        public static void SetSpells(ItemDrop.ItemData item, IEnumerable<string> spells)
        {
            // Copies the sequence into a list first, so any enumerable can be passed.
            SetSlots(item, new List<string>(spells));
        }

        // The current weapon, or else the hidden right-hand item, if it is the staff.
        public static ItemDrop.ItemData Wielded(Humanoid h)
        {
            if (h == null)
            {
                return null;
            }

            // The current weapon is checked first; the hidden right-hand item is used only when
            // the current weapon isn't the staff.
            ItemDrop.ItemData current = h.GetCurrentWeapon();
            if (Is(current))
            {
                return current;
            }

            ItemDrop.ItemData hidden = HiddenRight(h);

            return Is(hidden) ? hidden : null;
        }

        /// <summary>
        /// Harmony's FieldRefAccess builds a direct accessor to the non-public field once, so each
        /// call skips reflection.
        /// </summary>
        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData>
            HiddenRightRef =
                AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_hiddenRightItem");

        private static ItemDrop.ItemData HiddenRight(Humanoid h) => HiddenRightRef(h);
    }
}
