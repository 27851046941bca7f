// Stand-in for Jotunn.Configs: what an item, its recipe and its requirements are made from, and the
// ConfigurationManager attributes Jotunn's BindConfig puts on a setting (IsAdminOnly marks a synced one).
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;

namespace Jotunn.Configs
{
    /// <summary>One ingredient: item prefab name, amount for the first quality and per quality above it.</summary>
    public class RequirementConfig
    {
        public RequirementConfig() { }

        public RequirementConfig(string item, int amount = 1, int amountPerLevel = 0, bool recover = false)
        {
            Item = item;
            Amount = amount;
            AmountPerLevel = amountPerLevel;
            Recover = recover;
        }

        public string Item { get; set; } = string.Empty;
        public int Amount { get; set; } = 1;
        public int AmountPerLevel { get; set; }
        public bool Recover { get; set; } = true;

        /// <summary>Ingredients of a requirement of neither amount are dropped.</summary>
        public bool IsValid() => !string.IsNullOrEmpty(Item) && (Amount > 0 || AmountPerLevel > 0);

        public override string ToString() => $"{Item}:{Amount}+{AmountPerLevel}";
    }

    /// <summary>An item's text, icons and recipe (station, level, ingredients) as Jotunn takes them.</summary>
    public class ItemConfig
    {
        private readonly List<RequirementConfig> _requirements = new List<RequirementConfig>();

        public string Name { get; set; }
        public string Description { get; set; }
        public bool Enabled { get; set; } = true;
        public int Amount { get; set; } = 1;
        public string CraftingStation { get; set; } = string.Empty;
        public string RepairStation { get; set; }
        public int MinStationLevel { get; set; } = 1;
        public int? StackSize { get; set; }
        public int? MaxQuality { get; set; }
        public float? Weight { get; set; }
        public int? Value { get; set; }
        public Sprite[] Icons { get; set; }

        public RequirementConfig[] Requirements
        {
            get => _requirements.ToArray();
            set
            {
                _requirements.Clear();
                if (value != null) _requirements.AddRange(value.Where(r => r != null));
            }
        }

        public void AddRequirement(RequirementConfig requirementConfig)
        {
            if (requirementConfig != null) _requirements.Add(requirementConfig);
        }

        public void AddRequirement(string item, int amount, int amountPerLevel = 0) =>
            AddRequirement(new RequirementConfig(item, amount, amountPerLevel, true));

        /// <summary>Puts the name, description, icons and the set numbers on the prefab's item data (what Jotunn does).</summary>
        public void Apply(GameObject prefab)
        {
            var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            var shared = drop?.m_itemData?.m_shared;
            if (shared == null) return;
            if (!string.IsNullOrEmpty(Name)) shared.m_name = Name;
            if (!string.IsNullOrEmpty(Description)) shared.m_description = Description;
            if (Icons != null && Icons.Length > 0) shared.m_icons = Icons;
            if (StackSize.HasValue) shared.m_maxStackSize = StackSize.Value;
            if (MaxQuality.HasValue) shared.m_maxQuality = MaxQuality.Value;
            if (Weight.HasValue) shared.m_weight = Weight.Value;
            if (Value.HasValue) shared.m_value = Value.Value;
        }

        /// <summary>Only items with at least one valid ingredient get a recipe.</summary>
        public bool HasRecipe => _requirements.Any(r => r.IsValid());
    }

    /// <summary>What ConfigurationManager shows of a setting; Jotunn's sync reads IsAdminOnly.</summary>
    public class ConfigurationManagerAttributes
    {
        public Action<ConfigEntryBase> CustomDrawer;
        public object DefaultValue;
        public string Description;
        public int? Order;

        /// <summary>Synced from the server, and only admins may change it there.</summary>
        public bool IsAdminOnly { get; set; }

    }
}
