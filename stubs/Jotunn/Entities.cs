// Stand-in for Jotunn.Entities: the wrappers a plug-in hands to Jotunn's managers (items, recipes,
// status effects, prefabs, console commands, translations).
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Configs;
using UnityEngine;

namespace Jotunn.Entities
{
    /// <summary>Base of everything a mod adds through Jotunn.</summary>
    public abstract class CustomEntity
    {
    }

    /// <summary>A prefab a mod adds; the game's network scene gets it when prefabs are registered.</summary>
    public class CustomPrefab : CustomEntity
    {
        public CustomPrefab(GameObject prefab, bool fixReference)
        {
            Prefab = prefab;
            FixReference = fixReference;
        }

        public GameObject Prefab { get; }
        public bool FixReference { get; set; }

        public bool IsValid() => Prefab != null && !string.IsNullOrEmpty(Prefab.name);

        public override string ToString() => Prefab != null ? Prefab.name : "(no prefab)";
    }

    /// <summary>
    /// An item: its prefab (with an ItemDrop) and, when the config names ingredients, its recipe. The
    /// config's text and icons go on the item data at once; its station and ingredients go on the
    /// recipe when the items are registered (ItemManager.RaiseItemsRegistered).
    /// </summary>
    public class CustomItem : CustomEntity
    {
        public CustomItem(GameObject itemPrefab, bool fixReference)
        {
            ItemPrefab = itemPrefab;
            ItemDrop = itemPrefab != null ? itemPrefab.GetComponent<ItemDrop>() : null;
            FixReference = fixReference;
        }

        public CustomItem(GameObject itemPrefab, bool fixReference, ItemConfig itemConfig) : this(itemPrefab, fixReference)
        {
            ItemConfig = itemConfig;
            itemConfig?.Apply(itemPrefab);
            if (itemConfig != null && itemConfig.HasRecipe)
            {
                var recipe = ScriptableObject.CreateInstance<Recipe>();
                recipe.name = "Recipe_" + (itemPrefab != null ? itemPrefab.name : "unnamed");
                Recipe = new CustomRecipe(recipe, true, true) { ItemConfig = itemConfig, ItemName = itemPrefab != null ? itemPrefab.name : null };
            }
        }

        public GameObject ItemPrefab { get; }
        public ItemDrop ItemDrop { get; }
        public CustomRecipe Recipe { get; set; }
        public bool FixReference { get; set; }

        /// <summary>The config the item was made with (null for none).</summary>
        public ItemConfig ItemConfig { get; }

        public bool IsValid() => ItemPrefab != null && ItemDrop != null;

        public override string ToString() => ItemPrefab != null ? ItemPrefab.name : "(no prefab)";
    }

    /// <summary>A recipe; Jotunn fills it from the item config and adds it to the game's item database.</summary>
    public class CustomRecipe : CustomEntity
    {
        public CustomRecipe(Recipe recipe, bool fixReference, bool fixRequirementReferences)
        {
            Recipe = recipe;
            FixReference = fixReference;
            FixRequirementReferences = fixRequirementReferences;
        }

        public Recipe Recipe { get; }
        public bool FixReference { get; set; }
        public bool FixRequirementReferences { get; set; }

        /// <summary>Station, level and ingredients by name, resolved against the game when registered.</summary>
        public ItemConfig ItemConfig { get; internal set; }

        /// <summary>The prefab name of the item it makes.</summary>
        public string ItemName { get; internal set; }

        public override string ToString() => Recipe != null ? Recipe.name : "(no recipe)";
    }

    /// <summary>A status effect a mod adds; the game's item database gets it when items are registered.</summary>
    public class CustomStatusEffect : CustomEntity
    {
        public CustomStatusEffect(StatusEffect statusEffect, bool fixReference)
        {
            StatusEffect = statusEffect;
            FixReference = fixReference;
        }

        public StatusEffect StatusEffect { get; }
        public bool FixReference { get; set; }

        public bool IsValid() => StatusEffect != null && !string.IsNullOrEmpty(StatusEffect.name);

        public override string ToString() => StatusEffect != null ? StatusEffect.name : "(no status effect)";
    }

    /// <summary>A console command: its name, help, options for completion and what it does.</summary>
    public abstract class ConsoleCommand : CustomEntity
    {
        public abstract string Name { get; }
        public abstract string Help { get; }
        public virtual bool IsCheat => false;
        public virtual bool IsNetwork => false;
        public virtual bool OnlyServer => false;
        public virtual bool IsSecret => false;
        public virtual bool AllowInDevBuild => false;

        /// <summary>Runs the command with the words typed after its name.</summary>
        public abstract void Run(string[] args);

        /// <summary>Completions for the first argument (null for none).</summary>
        public virtual List<string> CommandOptionList() => null;

        public override string ToString() => Name;
    }

    /// <summary>Translations of a mod, by language and token (tokens without their "$").</summary>
    public class CustomLocalization : CustomEntity
    {
        private readonly Dictionary<string, Dictionary<string, string>> _map =
            new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Raised with the language after translations were added.</summary>
        public event Action<string> TranslationsAdded;

        public void AddTranslation(ref string language, Dictionary<string, string> tokenValue)
        {
            if (string.IsNullOrEmpty(language)) throw new ArgumentNullException(nameof(language));
            if (tokenValue == null) throw new ArgumentNullException(nameof(tokenValue));
            var words = Words(language);
            foreach (var pair in tokenValue)
            {
                words[Strip(pair.Key)] = pair.Value;
            }
            TranslationsAdded?.Invoke(language);
        }

        public void AddTranslation(ref string language, ref string token, ref string translation) =>
            AddTranslation(ref language, new Dictionary<string, string> { { token, translation } });

        public void AddTranslation(string language, Dictionary<string, string> tokenValue) => AddTranslation(ref language, tokenValue);

        public void AddTranslation(string language, string token, string translation) =>
            AddTranslation(ref language, new Dictionary<string, string> { { token, translation } });

        public bool TryTranslate(string language, string token, out string translation)
        {
            translation = null;
            return _map.TryGetValue(language, out var words) && words.TryGetValue(Strip(token), out translation);
        }

        public IEnumerable<string> GetLanguages() => _map.Keys.ToArray();

        /// <summary>A copy of one language's translations (empty when none).</summary>
        public Dictionary<string, string> GetTranslations(string language) =>
            _map.TryGetValue(language, out var words) ? new Dictionary<string, string>(words) : new Dictionary<string, string>();

        public bool Contains(string language, string token) => _map.TryGetValue(language, out var words) && words.ContainsKey(Strip(token));

        private Dictionary<string, string> Words(string language)
        {
            if (!_map.TryGetValue(language, out var words))
            {
                words = new Dictionary<string, string>();
                _map[language] = words;
            }
            return words;
        }

        private static string Strip(string token) => token != null && token.StartsWith("$") ? token.Substring(1) : token;
    }
}
