// Stand-in for Jotunn.Managers: the managers a plug-in hands its prefabs, items, recipes, status
// effects, commands and translations to, doing their work into the game stand-in (ZNetScene, ObjectDB,
// Terminal, Localization); their events, raised by the host through the Raise* methods in the game's
// order (RaiseVanillaPrefabsAvailable, RaiseItemsRegistered, RaisePrefabsRegistered); config
// synchronisation; and icon rendering.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace Jotunn.Managers
{
    /// <summary>Cloned and added prefabs, kept under an inactive container so they never run.</summary>
    public class PrefabManager
    {
        private static PrefabManager _instance;
        private GameObject _container;
        private bool _registered;

        public static PrefabManager Instance => _instance ??= new PrefabManager();

        /// <summary>Raised once the game's own prefabs can be looked up and cloned (before items and prefabs are registered).</summary>
        public static event Action OnVanillaPrefabsAvailable;

        /// <summary>Raised after the added prefabs went into the game's network scene.</summary>
        public static event Action OnPrefabsRegistered;

        /// <summary>Added prefabs by name.</summary>
        public Dictionary<string, CustomPrefab> Prefabs { get; } = new Dictionary<string, CustomPrefab>();

        /// <summary>An extra place to find game prefabs by name (after ZNetScene and ObjectDB); optional, for a host.</summary>
        public static Func<string, GameObject> VanillaLookup { get; set; }

        /// <summary>The inactive object clones are kept under.</summary>
        public GameObject PrefabContainer
        {
            get
            {
                if (_container == null)
                {
                    _container = new GameObject("Prefabs");
                    _container.transform.SetParent(Main.RootObject.transform);
                    _container.SetActive(false);
                }
                return _container;
            }
        }

        /// <summary>A copy of the base object's whole hierarchy, renamed, kept inactive. Not added yet.</summary>
        public GameObject CreateClonedPrefab(string name, GameObject baseObject)
        {
            if (string.IsNullOrEmpty(name)) throw new ArgumentException("A cloned prefab needs a name", nameof(name));
            if (baseObject == null) throw new ArgumentNullException(nameof(baseObject));
            var clone = UnityEngine.Object.Instantiate(baseObject, PrefabContainer.transform);
            clone.name = name;
            return clone;
        }

        /// <summary>Like CreateClonedPrefab, finding the base object by name; null when there is none.</summary>
        public GameObject CreateClonedPrefab(string name, string baseName)
        {
            var source = GetPrefab(baseName);
            if (source == null)
            {
                JotunnLog.Warning($"Failed to clone {baseName} as {name}: no such prefab");
                return null;
            }
            return CreateClonedPrefab(name, source);
        }

        public void AddPrefab(GameObject prefab) => AddPrefab(new CustomPrefab(prefab, false));

        public void AddPrefab(CustomPrefab customPrefab)
        {
            if (customPrefab == null || !customPrefab.IsValid())
            {
                JotunnLog.Warning($"Custom prefab {customPrefab} is not valid");
                return;
            }
            var name = customPrefab.Prefab.name;
            if (Prefabs.ContainsKey(name))
            {
                JotunnLog.Warning($"Custom prefab {name} already added");
                return;
            }
            if (customPrefab.Prefab.transform.parent == null)
            {
                customPrefab.Prefab.transform.SetParent(PrefabContainer.transform);
            }
            Prefabs[name] = customPrefab;
            // Added after the scene took the others: it goes in at once.
            if (_registered && ZNetScene.instance != null)
            {
                RegisterToZNetScene(ZNetScene.instance);
            }
        }

        /// <summary>An added prefab, or the game's, or null.</summary>
        public GameObject GetPrefab(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (Prefabs.TryGetValue(name, out var custom)) return custom.Prefab;
            return Cache.GetPrefab<GameObject>(name);
        }

        /// <summary>Raises OnVanillaPrefabsAvailable (each handler on its own).</summary>
        public static void RaiseVanillaPrefabsAvailable() =>
            JotunnLog.SafeInvoke(OnVanillaPrefabsAvailable, nameof(OnVanillaPrefabsAvailable));

        /// <summary>
        /// What Jotunn does when the game's ZNetScene wakes: puts every added prefab into it (networked
        /// ones in m_prefabs, the others in m_nonNetViewPrefabs, both by name hash), then raises
        /// OnPrefabsRegistered (each handler on its own). Without a ZNetScene only the event is raised.
        /// </summary>
        public static void RaisePrefabsRegistered()
        {
            Instance._registered = ZNetScene.instance != null;
            Instance.RegisterToZNetScene(ZNetScene.instance);
            JotunnLog.SafeInvoke(OnPrefabsRegistered, nameof(OnPrefabsRegistered));
        }

        /// <summary>Puts the added prefabs into a ZNetScene; returns how many were new to it.</summary>
        public int RegisterToZNetScene(ZNetScene scene)
        {
            if (scene == null) return 0;
            var added = 0;
            foreach (var custom in Prefabs.Values)
            {
                var prefab = custom.Prefab;
                if (prefab == null) continue;
                var hash = prefab.name.GetStableHashCode();
                if (scene.m_namedPrefabs.TryGetValue(hash, out var existing) && existing != null && existing != prefab)
                {
                    JotunnLog.Warning($"Prefab {prefab.name} already exists in ZNetScene; not replaced");
                    continue;
                }
                var list = prefab.GetComponent<ZNetView>() != null ? scene.m_prefabs : scene.m_nonNetViewPrefabs;
                if (!list.Contains(prefab))
                {
                    list.Add(prefab);
                    added++;
                }
                scene.m_namedPrefabs[hash] = prefab;
            }
            return added;
        }

        /// <summary>Forgets everything added (a fresh world for a host that starts again).</summary>
        public void Clear()
        {
            Prefabs.Clear();
            _registered = false;
        }

        /// <summary>The game's own prefabs by name.</summary>
        public static class Cache
        {
            public static T GetPrefab<T>(string name) where T : UnityEngine.Object
            {
                if (string.IsNullOrEmpty(name)) return null;
                GameObject go = null;
                if (ZNetScene.instance != null) go = ZNetScene.instance.GetPrefab(name);
                if (go == null && ObjectDB.instance != null) go = ObjectDB.instance.GetItemPrefab(name);
                if (go == null && VanillaLookup != null) go = VanillaLookup(name);
                if (go == null) return null;
                if (go is T t) return t;
                return typeof(Component).IsAssignableFrom(typeof(T)) ? go.GetComponent<T>() : null;
            }
        }
    }

    /// <summary>Items, recipes and status effects a mod adds, for the game's item database.</summary>
    public class ItemManager
    {
        private static ItemManager _instance;
        private bool _registered;
        private readonly HashSet<CustomRecipe> _filled = new HashSet<CustomRecipe>();

        public static ItemManager Instance => _instance ??= new ItemManager();

        /// <summary>Raised after the added items, recipes and status effects went into the game's item database.</summary>
        public static event Action OnItemsRegistered;

        public List<CustomItem> Items { get; } = new List<CustomItem>();
        public List<CustomRecipe> Recipes { get; } = new List<CustomRecipe>();
        public List<CustomStatusEffect> StatusEffects { get; } = new List<CustomStatusEffect>();

        public bool AddItem(CustomItem customItem)
        {
            if (customItem == null || !customItem.IsValid())
            {
                JotunnLog.Warning($"Custom item {customItem} is not valid");
                return false;
            }
            if (Items.Any(i => i.ItemPrefab != null && i.ItemPrefab.name == customItem.ItemPrefab.name))
            {
                JotunnLog.Warning($"Custom item {customItem} already added");
                return false;
            }
            Items.Add(customItem);
            PrefabManager.Instance.AddPrefab(new CustomPrefab(customItem.ItemPrefab, customItem.FixReference));
            if (customItem.Recipe != null)
            {
                AddRecipe(customItem.Recipe);
            }
            RegisterLate();
            return true;
        }

        public CustomItem GetItem(string itemName) =>
            Items.FirstOrDefault(i => i.ItemPrefab != null && i.ItemPrefab.name == itemName);

        public void RemoveItem(string itemName)
        {
            var item = GetItem(itemName);
            if (item == null) return;
            Items.Remove(item);
            if (item.Recipe != null) Recipes.Remove(item.Recipe);
        }

        public bool AddRecipe(CustomRecipe customRecipe)
        {
            if (customRecipe == null || customRecipe.Recipe == null)
            {
                JotunnLog.Warning($"Custom recipe {customRecipe} is not valid");
                return false;
            }
            if (Recipes.Contains(customRecipe) || Recipes.Any(r => r.Recipe != null && r.Recipe.name == customRecipe.Recipe.name))
            {
                JotunnLog.Warning($"Custom recipe {customRecipe} already added");
                return false;
            }
            Recipes.Add(customRecipe);
            RegisterLate();
            return true;
        }

        public bool AddStatusEffect(CustomStatusEffect customStatusEffect)
        {
            if (customStatusEffect == null || !customStatusEffect.IsValid())
            {
                JotunnLog.Warning($"Custom status effect {customStatusEffect} is not valid");
                return false;
            }
            if (StatusEffects.Any(s => s.StatusEffect.name == customStatusEffect.StatusEffect.name))
            {
                JotunnLog.Warning($"Custom status effect {customStatusEffect} already added");
                return false;
            }
            StatusEffects.Add(customStatusEffect);
            RegisterLate();
            return true;
        }

        /// <summary>
        /// What Jotunn does when the game's ObjectDB wakes: puts the added items, recipes (station,
        /// level and ingredients resolved by name) and status effects into it, then raises
        /// OnItemsRegistered (each handler on its own). Without an ObjectDB only the event is raised.
        /// </summary>
        public static void RaiseItemsRegistered()
        {
            Instance._registered = ObjectDB.instance != null;
            Instance.RegisterToObjectDB(ObjectDB.instance);
            JotunnLog.SafeInvoke(OnItemsRegistered, nameof(OnItemsRegistered));
        }

        // Added after the item database took the others: it goes in at once.
        private void RegisterLate()
        {
            if (_registered && ObjectDB.instance != null) RegisterToObjectDB(ObjectDB.instance);
        }

        /// <summary>Puts the added items, recipes and status effects into an ObjectDB (those already there are left as they are).</summary>
        public void RegisterToObjectDB(ObjectDB db)
        {
            if (db == null) return;
            foreach (var item in Items)
            {
                if (item.ItemPrefab == null) continue;
                var existing = db.GetItemPrefab(item.ItemPrefab.name);
                if (existing != null && existing != item.ItemPrefab)
                {
                    JotunnLog.Warning($"Item {item} already exists in ObjectDB; not replaced");
                    continue;
                }
                if (!db.m_items.Contains(item.ItemPrefab)) db.m_items.Add(item.ItemPrefab);
            }
            db.UpdateItemHashes();
            foreach (var custom in Recipes)
            {
                var recipe = custom.Recipe;
                if (recipe == null) continue;
                if (custom.ItemConfig != null && _filled.Add(custom)) FillRecipe(custom);
                if (!db.m_recipes.Contains(recipe)) db.m_recipes.Add(recipe);
            }
            foreach (var custom in StatusEffects)
            {
                var effect = custom.StatusEffect;
                if (effect != null && !db.m_StatusEffects.Contains(effect)) db.m_StatusEffects.Add(effect);
            }
        }

        // Jotunn's reference fixing: the names in the item config become the game's objects.
        private static void FillRecipe(CustomRecipe custom)
        {
            var recipe = custom.Recipe;
            var config = custom.ItemConfig;
            var item = custom.ItemName != null ? Instance.GetItem(custom.ItemName) : null;
            if (recipe.m_item == null && item != null) recipe.m_item = item.ItemDrop;
            recipe.m_amount = config.Amount;
            recipe.m_enabled = config.Enabled;
            recipe.m_minStationLevel = config.MinStationLevel;
            if (recipe.m_craftingStation == null) recipe.m_craftingStation = Station(config.CraftingStation, custom);
            if (recipe.m_repairStation == null) recipe.m_repairStation = Station(config.RepairStation ?? config.CraftingStation, custom);
            if (recipe.m_resources == null || recipe.m_resources.Length == 0)
            {
                var resources = new List<Piece.Requirement>();
                foreach (var requirement in config.Requirements)
                {
                    if (!requirement.IsValid()) continue;
                    var prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(requirement.Item) : null;
                    var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                    if (drop == null)
                    {
                        JotunnLog.Warning($"Recipe {recipe.name}: requirement '{requirement.Item}' is not an item");
                        continue;
                    }
                    resources.Add(new Piece.Requirement
                    {
                        m_resItem = drop,
                        m_amount = requirement.Amount,
                        m_amountPerLevel = requirement.AmountPerLevel,
                        m_recover = requirement.Recover,
                    });
                }
                recipe.m_resources = resources.ToArray();
            }
        }

        private static CraftingStation Station(string name, CustomRecipe custom)
        {
            if (string.IsNullOrEmpty(name)) return null;
            var prefab = PrefabManager.Instance.GetPrefab(name);
            var station = prefab != null ? prefab.GetComponent<CraftingStation>() : null;
            if (station == null) JotunnLog.Warning($"Recipe {custom.Recipe.name}: crafting station '{name}' not found");
            return station;
        }

        public void Clear()
        {
            Items.Clear();
            Recipes.Clear();
            StatusEffects.Clear();
            _filled.Clear();
            _registered = false;
        }
    }

    /// <summary>Console commands mods add, put into the game's console (Terminal.commands) as they are added.</summary>
    public class CommandManager
    {
        private static CommandManager _instance;
        private readonly List<ConsoleCommand> _commands = new List<ConsoleCommand>();

        public static CommandManager Instance => _instance ??= new CommandManager();

        public void AddConsoleCommand(ConsoleCommand cmd)
        {
            if (cmd == null || string.IsNullOrEmpty(cmd.Name))
            {
                JotunnLog.Warning("Console command is not valid");
                return;
            }
            if (cmd.Name.Any(char.IsWhiteSpace))
            {
                JotunnLog.Warning($"Console command '{cmd.Name}' has whitespace in its name");
                return;
            }
            if (_commands.Any(c => string.Equals(c.Name, cmd.Name, StringComparison.OrdinalIgnoreCase)))
            {
                JotunnLog.Warning($"Console command '{cmd.Name}' already added");
                return;
            }
            _commands.Add(cmd);
            AddToTerminal(cmd);
        }

        // As Jotunn does: a game console command whose action runs ours with the words after its name.
        private static void AddToTerminal(ConsoleCommand cmd)
        {
            new Terminal.ConsoleCommand(cmd.Name, cmd.Help, args => cmd.Run(args.Args.Skip(1).ToArray()),
                cmd.IsCheat, cmd.IsNetwork, cmd.OnlyServer, cmd.IsSecret, cmd.AllowInDevBuild,
                () => cmd.CommandOptionList() ?? new List<string>());
        }

        public void Clear()
        {
            foreach (var cmd in _commands) Terminal.commands.Remove(cmd.Name.ToLowerInvariant());
            _commands.Clear();
        }
    }

    /// <summary>Translations mods add, per language; those of the game's language (English filling gaps) go into Localization.instance.</summary>
    public class LocalizationManager
    {
        private static LocalizationManager _instance;
        private readonly CustomLocalization _jotunn = new CustomLocalization();
        private readonly List<CustomLocalization> _localizations = new List<CustomLocalization>();

        public static LocalizationManager Instance => _instance ??= new LocalizationManager();

        /// <summary>Raised after any translations were added (and put into the game's localisation).</summary>
        public static event Action OnLocalizationAdded;

        public const string DefaultLanguage = "English";

        private LocalizationManager()
        {
            Register(_jotunn);
        }

        /// <summary>The shared localization mods add their translations to.</summary>
        public CustomLocalization GetLocalization() => _jotunn;

        public void AddLocalization(CustomLocalization customLocalization)
        {
            if (customLocalization != null && !_localizations.Contains(customLocalization)) Register(customLocalization);
        }

        /// <summary>The translation of a token ("$item_x" or "item_x") in a language, falling back to English.</summary>
        public bool TryTranslate(string token, out string translation, string language = DefaultLanguage)
        {
            foreach (var localization in _localizations)
            {
                if (localization.TryTranslate(language, token, out translation)) return true;
            }
            if (!string.Equals(language, DefaultLanguage, StringComparison.OrdinalIgnoreCase))
            {
                foreach (var localization in _localizations)
                {
                    if (localization.TryTranslate(DefaultLanguage, token, out translation)) return true;
                }
            }
            translation = null;
            return false;
        }

        /// <summary>The translation of a token, or the token itself.</summary>
        public string TryTranslate(string token) => TryTranslate(token, out var text) ? text : token;

        /// <summary>Every token of a language (English filling the gaps), tokens without "$".</summary>
        public Dictionary<string, string> GetTranslations(string language = DefaultLanguage)
        {
            var all = new Dictionary<string, string>();
            foreach (var localization in _localizations)
            {
                foreach (var pair in localization.GetTranslations(DefaultLanguage)) all[pair.Key] = pair.Value;
            }
            if (!string.Equals(language, DefaultLanguage, StringComparison.OrdinalIgnoreCase))
            {
                foreach (var localization in _localizations)
                {
                    foreach (var pair in localization.GetTranslations(language)) all[pair.Key] = pair.Value;
                }
            }
            return all;
        }

        /// <summary>Puts every translation of the game's selected language (English filling gaps) into Localization.instance.</summary>
        public void ApplyToGame()
        {
            var game = Localization.instance;
            if (game == null) return;
            foreach (var pair in GetTranslations(game.GetSelectedLanguage())) game.AddWord(pair.Key, pair.Value);
        }

        private void Register(CustomLocalization localization)
        {
            _localizations.Add(localization);
            localization.TranslationsAdded += _ =>
            {
                ApplyToGame();
                JotunnLog.SafeInvoke(OnLocalizationAdded, nameof(OnLocalizationAdded));
            };
        }
    }

    /// <summary>Arguments of OnConfigurationSynchronized.</summary>
    public class ConfigurationSynchronizationEventArgs : EventArgs
    {
        /// <summary>The first synchronisation after connecting (later ones are updates).</summary>
        public bool InitialSynchronization { get; set; }

        /// <summary>GUIDs of the plug-ins whose settings were changed.</summary>
        public HashSet<string> UpdatedPluginGUIDs { get; set; } = new HashSet<string>();
    }

    /// <summary>
    /// The server's values of admin-only (synced) settings. There is no network: the host plays the
    /// server with Synchronize, which sets the synced entries of a config file and raises the event.
    /// </summary>
    public class SynchronizationManager
    {
        private static SynchronizationManager _instance;
        private bool _playerIsAdmin = true;

        public static SynchronizationManager Instance => _instance ??= new SynchronizationManager();

        /// <summary>Raised after the server's values were applied.</summary>
        public static event EventHandler<ConfigurationSynchronizationEventArgs> OnConfigurationSynchronized;

        /// <summary>Raised when the local player's admin status changes.</summary>
        public static event Action OnAdminStatusChanged;

        /// <summary>Whether the local player is an admin on the server (in single player: yes). Set by the host.</summary>
        public bool PlayerIsAdmin
        {
            get => _playerIsAdmin;
            set
            {
                if (_playerIsAdmin == value) return;
                _playerIsAdmin = value;
                JotunnLog.SafeInvoke(OnAdminStatusChanged, nameof(OnAdminStatusChanged));
            }
        }

        /// <summary>Whether an entry is synced from the server (bound with IsAdminOnly).</summary>
        public static bool IsSynced(ConfigEntryBase entry) =>
            entry?.Description?.Tags != null &&
            entry.Description.Tags.OfType<ConfigurationManagerAttributes>().Any(a => a.IsAdminOnly);

        /// <summary>
        /// Applies server values (text form, as in the file) to the synced entries of a config file;
        /// values for local entries are ignored. Then raises OnConfigurationSynchronized. Returns the
        /// entries that changed.
        /// </summary>
        public List<ConfigEntryBase> Synchronize(ConfigFile config, IDictionary<ConfigDefinition, string> serverValues, bool initial, string pluginGuid = null)
        {
            var changed = new List<ConfigEntryBase>();
            var wasSaveOnConfigSet = config.SaveOnConfigSet;
            config.SaveOnConfigSet = false;
            try
            {
                foreach (var pair in serverValues ?? new Dictionary<ConfigDefinition, string>())
                {
                    if (!config.ContainsKey(pair.Key)) continue;
                    var entry = config[pair.Key];
                    if (!IsSynced(entry)) continue;
                    var before = entry.GetSerializedValue();
                    entry.SetSerializedValue(pair.Value);
                    if (entry.GetSerializedValue() != before) changed.Add(entry);
                }
            }
            finally
            {
                config.SaveOnConfigSet = wasSaveOnConfigSet;
            }
            var args = new ConfigurationSynchronizationEventArgs { InitialSynchronization = initial };
            if (pluginGuid != null) args.UpdatedPluginGUIDs.Add(pluginGuid);
            RaiseConfigurationSynchronized(args);
            return changed;
        }

        /// <summary>Raises OnConfigurationSynchronized (each handler on its own).</summary>
        public static void RaiseConfigurationSynchronized(ConfigurationSynchronizationEventArgs args) =>
            JotunnLog.SafeInvoke(OnConfigurationSynchronized, nameof(OnConfigurationSynchronized), Instance, args);

        public static void RaiseConfigurationSynchronized(bool initial) =>
            RaiseConfigurationSynchronized(new ConfigurationSynchronizationEventArgs { InitialSynchronization = initial });
    }

    /// <summary>Renders item icons. Nothing is drawn here: each render is a named sprite.</summary>
    public class RenderManager
    {
        private static RenderManager _instance;

        public static RenderManager Instance => _instance ??= new RenderManager();

        /// <summary>The rotation Jotunn renders item icons at.</summary>
        public static readonly Quaternion IsometricRotation = Quaternion.Euler(23f, 51f, 25.8f);

        /// <summary>Width and height of a rendered icon.</summary>
        public const int IconSize = 128;

        /// <summary>Sprites rendered so far, by target name.</summary>
        public Dictionary<string, Sprite> Rendered { get; } = new Dictionary<string, Sprite>();

        public Sprite Render(GameObject target) => Render(target, Quaternion.identity);

        public Sprite Render(GameObject target, Quaternion rotation)
        {
            if (target == null) throw new ArgumentNullException(nameof(target));
            var sprite = Sprite.Create(new Texture2D(IconSize, IconSize), new Rect(0f, 0f, IconSize, IconSize), new Vector2(0.5f, 0.5f));
            sprite.name = target.name + "_icon";
            Rendered[target.name] = sprite;
            return sprite;
        }
    }
}
