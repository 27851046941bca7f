// Stand-in for the game's items: ItemDrop with its item data and shared data, inventories,
// containers, recipes, pieces with their requirements, crafting stations, and the ObjectDB that
// holds the item prefabs, recipes and status effects by name and hash.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;
using UnityEngine;

/// <summary>An item lying in the world, and the data of every item (ItemData, SharedData).</summary>
public partial class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        // A copy starts with its own custom data (the engine shares non-serialized objects).
        m_itemData.m_customData = new Dictionary<string, string>(m_itemData.m_customData ?? new Dictionary<string, string>());
        // The item's drop prefab is the registered prefab of this object's name.
        var prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(Utils.GetPrefabName(gameObject)) : null;
        if (prefab != null)
        {
            m_itemData.m_dropPrefab = prefab;
        }
    }

    /// <summary>Spawns an item into the world from its drop prefab, with a copy of its data.</summary>
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        if (item == null || item.m_dropPrefab == null)
        {
            return null;
        }
        var go = Instantiate(item.m_dropPrefab, position, rotation);
        var drop = go.GetComponent<ItemDrop>();
        if (drop == null)
        {
            return null;
        }
        drop.m_itemData = item.Clone();
        drop.m_itemData.m_equipped = false;
        if (amount > 0)
        {
            drop.m_itemData.m_stack = amount;
        }
        var zdo = drop.m_nview != null ? drop.m_nview.GetZDO() : null;
        if (zdo != null)
        {
            zdo.Set(ZDOVars.s_stack, drop.m_itemData.m_stack);
            zdo.Set(ZDOVars.s_quality, drop.m_itemData.m_quality);
            zdo.Set(ZDOVars.s_durability, drop.m_itemData.m_durability);
        }
        return drop;
    }

    [Serializable]
    public partial class ItemData
    {
        public enum ItemType
        {
            None = 0, Material = 1, Consumable = 2, OneHandedWeapon = 3, Bow = 4, Shield = 5, Helmet = 6,
            Chest = 7, Ammo = 9, Customization = 10, Legs = 11, Hands = 12, Trophy = 13, TwoHandedWeapon = 14,
            Torch = 15, Misc = 16, Shoulder = 17, Utility = 18, Tool = 19, Attach_Atgeir = 20, Fish = 21,
            TwoHandedWeaponLeft = 22, AmmoNonEquipable = 23, Trinket = 24
        }

        public enum AnimationState
        {
            Unarmed, OneHanded, TwoHandedClub, Bow, Shield, Torch, LeftTorch, Atgeir, TwoHandedAxe,
            FishingRod, Crossbow, Knives, Staves, Greatsword, MagicItem, DualAxes
        }

        public int m_stack = 1;
        public float m_durability = 100f;
        public int m_quality = 1;
        public int m_variant;
        public int m_worldLevel;
        public bool m_pickedUp;
        public SharedData m_shared = new SharedData();
        public GameObject m_dropPrefab;
        public bool m_equipped;
        public Vector2i m_gridPos;
        public GameObject m_lastProjectile;
        public long m_crafterID;
        public string m_crafterName = "";
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();

        /// <summary>A copy sharing the shared data, with its own custom data.</summary>
        public ItemData Clone()
        {
            var copy = (ItemData)MemberwiseClone();
            copy.m_customData = new Dictionary<string, string>(m_customData ?? new Dictionary<string, string>());
            return copy;
        }

        public bool IsEquipable()
        {
            switch (m_shared.m_itemType)
            {
                case ItemType.Tool:
                case ItemType.OneHandedWeapon:
                case ItemType.TwoHandedWeapon:
                case ItemType.TwoHandedWeaponLeft:
                case ItemType.Bow:
                case ItemType.Shield:
                case ItemType.Helmet:
                case ItemType.Chest:
                case ItemType.Legs:
                case ItemType.Shoulder:
                case ItemType.Ammo:
                case ItemType.Torch:
                case ItemType.Utility:
                case ItemType.Trinket:
                    return true;
                default:
                    return false;
            }
        }

        public bool IsWeapon()
        {
            switch (m_shared.m_itemType)
            {
                case ItemType.OneHandedWeapon:
                case ItemType.Bow:
                case ItemType.TwoHandedWeapon:
                case ItemType.TwoHandedWeaponLeft:
                case ItemType.Torch:
                    return true;
                default:
                    return false;
            }
        }

        public bool IsTwoHanded() =>
            m_shared.m_itemType == ItemType.TwoHandedWeapon || m_shared.m_itemType == ItemType.TwoHandedWeaponLeft
            || m_shared.m_itemType == ItemType.Bow;

        public float GetWeight() => GetWeight(-1);
        public float GetWeight(int stackOverride)
        {
            int stack = stackOverride >= 0 ? stackOverride : m_stack;
            float weight = m_shared.m_weight * stack;
            if (m_shared.m_scaleWeightByQuality != 0f && m_quality != 1)
            {
                weight += weight * (m_quality - 1) * m_shared.m_scaleWeightByQuality;
            }
            return weight;
        }

        public int GetValue() => m_shared.m_value * m_stack;

        public float GetMaxDurability() => GetMaxDurability(m_quality);
        public float GetMaxDurability(int quality) => m_shared.m_maxDurability + Mathf.Max(0, quality - 1) * m_shared.m_durabilityPerLevel;

        public float GetArmor() => GetArmor(m_quality, m_worldLevel);
        /// <summary>
        /// worldLevel is ignored here, so armor is only the base armor plus the per-level armor for
        /// each quality above 1. The game also adds armor for the world level. With base 10, 1 per
        /// level and quality 3, this stub gives 12 at any world level.
        /// </summary>
        public float GetArmor(int quality, float worldLevel) => m_shared.m_armor + Mathf.Max(0, quality - 1) * m_shared.m_armorPerLevel;

        public float GetBaseBlockPower() => GetBaseBlockPower(m_quality);
        public float GetBaseBlockPower(int quality) => m_shared.m_blockPower + Mathf.Max(0, quality - 1) * m_shared.m_blockPowerPerLevel;
        public float GetBlockPower(float skillFactor) => GetBlockPower(m_quality, skillFactor);
        public float GetBlockPower(int quality, float skillFactor)
        {
            float b = GetBaseBlockPower(quality);
            return b + b * skillFactor * 0.5f;
        }

        public float GetDeflectionForce() => GetDeflectionForce(m_quality);
        public float GetDeflectionForce(int quality) => m_shared.m_deflectionForce + Mathf.Max(0, quality - 1) * m_shared.m_deflectionForcePerLevel;

        public HitData.DamageTypes GetDamage() => GetDamage(m_quality, m_worldLevel);

        /// <summary>The item's damage at a quality: the base damage plus the per-level damage for each level above 1.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public HitData.DamageTypes GetDamage(int quality, float worldLevel)
        {
            // worldLevel has no effect in this stub, while the game also raises gear damage by the
            // world level. Only quality changes the result here: quality 3 adds the per-level
            // damages twice onto the base damages.
            HitData.DamageTypes damages = m_shared.m_damages;
            if (quality > 1)
            {
                damages.Add(m_shared.m_damagesPerLevel, quality - 1);
            }
            return damages;
        }

        public string GetTooltip(int stackOverride = -1) => GetTooltip(this, m_quality, false, m_worldLevel, stackOverride);

        /// <summary>The inventory tooltip, with $tokens left for the UI to translate.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string GetTooltip(ItemData item, int qualityLevel, bool crafting, float worldLevel, int stackOverride = -1, bool useSets = true)
        {
            var sb = new StringBuilder(256);
            var s = item.m_shared;
            sb.Append(s.m_description);
            sb.Append('\n');
            if (!string.IsNullOrEmpty(s.m_dlc))
            {
                sb.Append("\n<color=#00FFFF>$item_dlc</color>");
            }
            if (item.m_crafterID != 0L)
            {
                sb.Append("\n$item_crafter: <color=orange>").Append(item.m_crafterName).Append("</color>");
            }
            if (!s.m_teleportable)
            {
                sb.Append("\n<color=orange>$item_noteleport</color>");
            }
            if (s.m_value > 0)
            {
                sb.Append("\n$item_value: <color=orange>").Append(item.GetValue()).Append("</color>");
            }
            if (s.m_maxQuality > 1 && !crafting)
            {
                sb.Append("\n$item_quality: <color=orange>").Append(qualityLevel).Append("</color>");
            }
            if (s.m_useDurability)
            {
                float max = item.GetMaxDurability(qualityLevel);
                float cur = crafting ? max : item.m_durability;
                sb.Append("\n$item_durability: <color=orange>")
                  .Append(Mathf.CeilToInt(max <= 0f ? 100f : cur / max * 100f)).Append("%</color> <color=yellow>(")
                  .Append(Mathf.CeilToInt(cur)).Append('/').Append(Mathf.CeilToInt(max)).Append(")</color>");
            }
            sb.Append("\n$item_weight: <color=orange>")
              .Append(item.GetWeight(stackOverride).ToString("0.0", CultureInfo.InvariantCulture)).Append("</color>");
            if (item.IsWeapon())
            {
                float total = item.GetDamage(qualityLevel, worldLevel).GetTotalDamage();
                if (total > 0f)
                {
                    sb.Append("\n$inventory_damage: <color=orange>")
                      .Append(total.ToString("0.#", CultureInfo.InvariantCulture)).Append("</color>");
                }
            }
            if (s.m_blockPower > 0f)
            {
                sb.Append("\n$item_blockpower: <color=orange>")
                  .Append(item.GetBaseBlockPower(qualityLevel).ToString("0.#", CultureInfo.InvariantCulture)).Append("</color>");
            }
            if (s.m_armor > 0f)
            {
                sb.Append("\n$item_armor: <color=orange>")
                  .Append(item.GetArmor(qualityLevel, worldLevel).ToString("0.#", CultureInfo.InvariantCulture)).Append("</color>");
            }
            return sb.ToString();
        }

        public override string ToString() => $"{m_shared?.m_name} x{m_stack} (q{m_quality})";

        /// <summary>The data every item of one kind shares: name, type, stats, attacks and effects.</summary>
        [Serializable]
        public partial class SharedData
        {
            public string m_name = "";
            public string m_dlc = "";
            public ItemType m_itemType = ItemType.Misc;
            public Sprite[] m_icons = new Sprite[0];
            public string m_description = "";
            public int m_maxStackSize = 1;
            public int m_maxQuality = 1;
            public float m_weight = 1f;
            public float m_scaleWeightByQuality;
            public int m_value;
            public bool m_teleportable = true;
            public bool m_questItem;
            public StatusEffect m_equipStatusEffect;

            public float m_food;
            public float m_foodStamina;
            public float m_foodEitr;

            public float m_armor = 10f;
            public float m_armorPerLevel = 1f;

            public float m_blockPower = 10f;
            public float m_blockPowerPerLevel;
            public float m_deflectionForce;
            public float m_deflectionForcePerLevel;

            public AnimationState m_animationState = AnimationState.OneHanded;
            public Skills.SkillType m_skillType;
            public int m_toolTier;
            public HitData.DamageTypes m_damages;
            public HitData.DamageTypes m_damagesPerLevel;
            public float m_attackForce = 30f;
            public float m_backstabBonus = 4f;
            public bool m_dodgeable;
            public bool m_blockable;
            public StatusEffect m_attackStatusEffect;
            public GameObject m_spawnOnHit;
            public GameObject m_spawnOnHitTerrain;

            public bool m_useDurability;
            public bool m_destroyBroken = true;
            public bool m_canBeReparied = true;
            public float m_maxDurability = 100f;
            public float m_durabilityPerLevel = 50f;

            public Attack m_attack = new Attack();
            public Attack m_secondaryAttack = new Attack();
            public StatusEffect m_consumeStatusEffect;

            public EffectList m_hitEffect = new EffectList();
            public EffectList m_hitTerrainEffect = new EffectList();
            public EffectList m_startEffect = new EffectList();
            public EffectList m_triggerEffect = new EffectList();
            public EffectList m_trailStartEffect = new EffectList();

            public override string ToString() => m_name;
        }
    }
}

/// <summary>A grid of items: adding with stacking, room checks, removing and counting.</summary>
public partial class Inventory
{
    public Action m_onChanged;

    private string m_name = "";
    private Sprite m_bkg;
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    private int m_width = 4;
    private int m_height = 4;

    public Inventory(string name, Sprite bkg, int w, int h)
    {
        m_name = name;
        m_bkg = bkg;
        m_width = w;
        m_height = h;
    }

    public string GetName() => m_name;
    public void SetSize(int w, int h)
    {
        m_width = w;
        m_height = h;
    }

    /// <summary>Every item (the live list).</summary>
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;

    public void GetAllItems(string name, List<ItemDrop.ItemData> items)
    {
        foreach (var item in m_inventory)
        {
            if (item.m_shared.m_name == name)
            {
                items.Add(item);
            }
        }
    }

    public List<ItemDrop.ItemData> GetEquippedItems() => m_inventory.FindAll(i => i.m_equipped);

    public int GetEmptySlots() => m_width * m_height - m_inventory.Count;
    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);
    public bool IsTeleportable() => m_inventory.TrueForAll(i => i.m_shared.m_teleportable);

    public ItemDrop.ItemData GetItemAt(int x, int y) => m_inventory.Find(i => i.m_gridPos.x == x && i.m_gridPos.y == y);

    public ItemDrop.ItemData GetItem(string name, int quality = -1, bool isPrefabName = false)
    {
        foreach (var item in m_inventory)
        {
            bool match = isPrefabName
                ? item.m_dropPrefab != null && item.m_dropPrefab.name == name
                : item.m_shared.m_name == name;
            if (match && (quality < 0 || item.m_quality == quality))
            {
                return item;
            }
        }
        return null;
    }

    public ItemDrop.ItemData GetItem(int index) => index >= 0 && index < m_inventory.Count ? m_inventory[index] : null;

    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true)
    {
        int n = 0;
        foreach (var item in m_inventory)
        {
            if ((name == null || item.m_shared.m_name == name) && (quality < 0 || item.m_quality == quality))
            {
                n += item.m_stack;
            }
        }
        return n;
    }

    public Vector2i FindEmptySlot(bool topFirst)
    {
        if (topFirst)
        {
            for (int y = 0; y < m_height; y++)
            {
                for (int x = 0; x < m_width; x++)
                {
                    if (GetItemAt(x, y) == null)
                    {
                        return new Vector2i(x, y);
                    }
                }
            }
        }
        else
        {
            for (int y = m_height - 1; y >= 0; y--)
            {
                for (int x = 0; x < m_width; x++)
                {
                    if (GetItemAt(x, y) == null)
                    {
                        return new Vector2i(x, y);
                    }
                }
            }
        }
        return new Vector2i(-1, -1);
    }

    /// <summary>Free room in the existing stacks of an item.</summary>
    public int FindFreeStackSpace(string name, float worldLevel = 0f)
    {
        int n = 0;
        foreach (var item in m_inventory)
        {
            if (item.m_shared.m_name == name && item.m_stack < item.m_shared.m_maxStackSize)
            {
                n += item.m_shared.m_maxStackSize - item.m_stack;
            }
        }
        return n;
    }

    public bool CanAddItem(GameObject prefab, int stack = -1)
    {
        var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        return drop != null && CanAddItem(drop.m_itemData, stack);
    }

    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1)
    {
        if (item == null)
        {
            return false;
        }
        if (stack <= 0)
        {
            stack = item.m_stack;
        }
        int max = Mathf.Max(1, item.m_shared.m_maxStackSize);
        return FindFreeStackSpace(item.m_shared.m_name) + GetEmptySlots() * max >= stack;
    }

    /// <summary>Adds an item: first onto unfilled stacks of the same item, then into empty slots.
    /// False when not all of it fits (what fit stays added).</summary>
    public bool AddItem(ItemDrop.ItemData item)
    {
        if (item == null || item.m_stack <= 0)
        {
            return false;
        }
        int max = Mathf.Max(1, item.m_shared.m_maxStackSize);
        if (max > 1)
        {
            foreach (var other in m_inventory)
            {
                if (item.m_stack <= 0)
                {
                    break;
                }
                if (other != item && other.m_shared.m_name == item.m_shared.m_name && other.m_quality == item.m_quality
                    && other.m_stack < max)
                {
                    int moved = Mathf.Min(max - other.m_stack, item.m_stack);
                    other.m_stack += moved;
                    item.m_stack -= moved;
                }
            }
            if (item.m_stack <= 0)
            {
                Changed();
                return true;
            }
        }
        bool topFirst = item.IsEquipable();
        while (item.m_stack > 0)
        {
            var slot = FindEmptySlot(topFirst);
            if (slot.x < 0)
            {
                Changed();
                return false;
            }
            if (item.m_stack > max)
            {
                var part = item.Clone();
                part.m_stack = max;
                part.m_gridPos = slot;
                item.m_stack -= max;
                m_inventory.Add(part);
                continue;
            }
            item.m_gridPos = slot;
            m_inventory.Add(item);
            break;
        }
        Changed();
        return true;
    }

    /// <summary>Adds an item at a grid position (stacking onto the same item there).</summary>
    public bool AddItem(ItemDrop.ItemData item, int amount, int x, int y)
    {
        amount = Mathf.Min(amount, item.m_stack);
        if (x < 0 || y < 0 || x >= m_width || y >= m_height)
        {
            return false;
        }
        var at = GetItemAt(x, y);
        if (at != null)
        {
            if (at.m_shared.m_name != item.m_shared.m_name || at.m_quality != item.m_quality)
            {
                return false;
            }
            int moved = Mathf.Min(at.m_shared.m_maxStackSize - at.m_stack, amount);
            if (moved <= 0)
            {
                return false;
            }
            at.m_stack += moved;
        }
        else
        {
            var copy = item.Clone();
            copy.m_stack = amount;
            copy.m_gridPos = new Vector2i(x, y);
            m_inventory.Add(copy);
        }
        Changed();
        return true;
    }

    /// <summary>Adds a new item made from a prefab's item data; null when it doesn't fit.</summary>
    public ItemDrop.ItemData AddItem(GameObject prefab, int amount)
    {
        var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null || amount <= 0)
        {
            return null;
        }
        var item = drop.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = amount;
        item.m_equipped = false;
        item.m_worldLevel = Game.m_worldLevel;
        return AddItem(item) ? item : null;
    }

    /// <summary>Adds a new item by prefab name from the ObjectDB.</summary>
    public ItemDrop.ItemData AddItem(string name, int stack, int quality, int variant, long crafterID, string crafterName, bool pickedUp = false, int worldLevel = 0)
    {
        var prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null;
        var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null)
        {
            return null;
        }
        var item = drop.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = stack;
        item.m_quality = quality;
        item.m_variant = variant;
        item.m_durability = item.GetMaxDurability(quality);
        item.m_crafterID = crafterID;
        item.m_crafterName = crafterName ?? "";
        item.m_pickedUp = pickedUp;
        item.m_worldLevel = worldLevel;
        item.m_equipped = false;
        return AddItem(item) ? item : null;
    }

    public bool RemoveItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Remove(item))
        {
            return false;
        }
        Changed();
        return true;
    }

    public bool RemoveOneItem(ItemDrop.ItemData item) => RemoveItem(item, 1);

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (item == null || !m_inventory.Contains(item))
        {
            return false;
        }
        item.m_stack -= Mathf.Min(item.m_stack, amount);
        if (item.m_stack <= 0)
        {
            m_inventory.Remove(item);
        }
        Changed();
        return true;
    }

    /// <summary>Removes an amount of an item by its name, from as many stacks as needed.</summary>
    public void RemoveItem(string name, int amount, int itemQuality = -1, bool worldLevelBased = true)
    {
        foreach (var item in m_inventory.ToArray())
        {
            if (amount <= 0)
            {
                break;
            }
            if (item.m_shared.m_name != name || (itemQuality >= 0 && item.m_quality != itemQuality))
            {
                continue;
            }
            int n = Mathf.Min(item.m_stack, amount);
            item.m_stack -= n;
            amount -= n;
            if (item.m_stack <= 0)
            {
                m_inventory.Remove(item);
            }
        }
        Changed();
    }

    public void RemoveAll()
    {
        m_inventory.Clear();
        Changed();
    }

    public void Changed() => m_onChanged?.Invoke();
}

/// <summary>A chest: an inventory in the world.</summary>
public partial class Container : MonoBehaviour
{
    public string m_name = "Container";
    public int m_width = 3;
    public int m_height = 2;

    private Inventory m_inventory;

    /// <summary>
    /// The inventory starts empty and is never loaded from or written to the object's ZDO. The
    /// game's container restores and saves its items through its network data, so contents here
    /// last only as long as this object.
    /// </summary>
    private void Awake() => m_inventory = new Inventory(m_name, null, m_width, m_height);

    public Inventory GetInventory() => m_inventory ??= new Inventory(m_name, null, m_width, m_height);
}

/// <summary>How to make an item: what it takes, where, and at which station level.</summary>
public partial class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public CraftingStation m_craftingStation;
    public CraftingStation m_repairStation;
    public int m_minStationLevel = 1;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];

    /// <summary>The station level a quality needs: the recipe's base level, one more per quality above 1.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public int GetRequiredStationLevel(int quality) => Mathf.Max(1, m_minStationLevel) + (quality - 1);

    public CraftingStation GetRequiredStation(int quality)
    {
        if (m_craftingStation != null)
        {
            return m_craftingStation;
        }
        return quality > 1 ? m_repairStation : null;
    }

    /// <summary>What making the item at a quality uses up, per requirement.</summary>
    public List<(ItemDrop item, int amount)> GetCost(int quality)
    {
        var cost = new List<(ItemDrop, int)>();
        foreach (var r in m_resources)
        {
            if (r?.m_resItem == null)
            {
                continue;
            }
            int n = r.GetAmount(quality);
            if (n > 0)
            {
                cost.Add((r.m_resItem, n));
            }
        }
        return cost;
    }

    /// <summary>Whether an inventory holds everything a quality of the item takes.</summary>
    public bool HaveResources(Inventory inventory, int quality)
    {
        foreach (var (item, amount) in GetCost(quality))
        {
            if (inventory.CountItems(item.m_itemData.m_shared.m_name) < amount)
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>Crafts (quality 1) or upgrades (quality above 1) from an inventory's resources at a
    /// station: false when the recipe's station isn't the one used or is below the level
    /// GetRequiredStationLevel asks, when something is missing, when the recipe is off, or when the
    /// result doesn't fit. An upgrade raises <paramref name="upgrade"/>'s quality in place.</summary>
    public bool Craft(Inventory inventory, CraftingStation at, int quality, ItemDrop.ItemData upgrade = null, long crafterID = 0L, string crafterName = "")
    {
        var needed = GetRequiredStation(quality);
        if (needed != null && (at == null || at.m_name != needed.m_name || at.GetLevel() < GetRequiredStationLevel(quality)))
        {
            return false;
        }
        if (!m_enabled || m_item == null || inventory == null || !HaveResources(inventory, quality))
        {
            return false;
        }
        if (upgrade == null && !inventory.CanAddItem(m_item.gameObject, m_amount))
        {
            return false;
        }
        foreach (var (item, amount) in GetCost(quality))
        {
            inventory.RemoveItem(item.m_itemData.m_shared.m_name, amount);
        }
        if (upgrade != null)
        {
            upgrade.m_quality = quality;
            upgrade.m_durability = upgrade.GetMaxDurability();
            inventory.Changed();
            return true;
        }
        var made = inventory.AddItem(m_item.gameObject, m_amount);
        if (made != null)
        {
            made.m_quality = quality;
            made.m_durability = made.GetMaxDurability();
            made.m_crafterID = crafterID;
            made.m_crafterName = crafterName ?? "";
        }
        return made != null;
    }

    public override string ToString() => name;
}

/// <summary>A buildable piece; its Requirement is also what recipes list.</summary>
public partial class Piece : MonoBehaviour
{
    public enum PieceCategory { Misc = 0, Crafting = 1, BuildingWorkbench = 2, BuildingStonecutter = 3, Furniture = 4, All = 100 }

    public string m_name = "";
    public string m_description = "";
    public Sprite m_icon;
    public bool m_enabled = true;
    public PieceCategory m_category;
    public bool m_canBeRemoved = true;
    public CraftingStation m_craftingStation;
    public Requirement[] m_resources = new Requirement[0];

    [Serializable]
    public partial class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public bool m_recover = true;

        /// <summary>The amount at a quality: the base amount at 1, the per-level amount for each level above.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public int GetAmount(int qualityLevel)
        {
            if (qualityLevel <= 1)
            {
                return m_amount;
            }
            return (qualityLevel - 1) * m_amountPerLevel;
        }
    }
}

/// <summary>A crafting station in the world: its name, level and ranges.</summary>
public partial class CraftingStation : MonoBehaviour
{
    private static readonly List<CraftingStation> m_allStations = new List<CraftingStation>();

    public string m_name = "";
    public Sprite m_icon;

    /// <summary>Stand-in: the station's level (its upgrades' count plus one).</summary>
    public int m_level = 1;

    private void Awake()
    {
        if (!m_allStations.Contains(this))
        {
            m_allStations.Add(this);
        }
    }

    private void OnDestroy() => m_allStations.Remove(this);

    /// <summary>
    /// checkExtensions is ignored, and the level is just m_level held to at least 1. The game
    /// counts a station's level from the extensions built near it, so here the level changes only
    /// when m_level is set.
    /// </summary>
    public int GetLevel(bool checkExtensions = true) => Mathf.Max(1, m_level);
    public string GetHoverName() => m_name;

}

/// <summary>The game's item, recipe and status-effect registry.</summary>
public partial class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;

    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();

    private readonly Dictionary<int, GameObject> m_itemByHash = new Dictionary<int, GameObject>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        UpdateRegisters();
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    public void UpdateRegisters() => UpdateItemHashes();

    public void UpdateItemHashes()
    {
        m_itemByHash.Clear();
        foreach (var item in m_items)
        {
            if (item != null)
            {
                m_itemByHash[item.name.GetStableHashCode()] = item;
            }
        }
    }

    public GameObject GetItemPrefab(string name)
    {
        if (string.IsNullOrEmpty(name))
        {
            return null;
        }
        var found = GetItemPrefab(name.GetStableHashCode());
        if (found != null)
        {
            return found;
        }
        foreach (var item in m_items)
        {
            if (item != null && item.name == name)
            {
                m_itemByHash[name.GetStableHashCode()] = item;
                return item;
            }
        }
        return null;
    }

    public GameObject GetItemPrefab(int hash) => m_itemByHash.TryGetValue(hash, out var item) && item != null ? item : null;

    /// <summary>The status effect whose name hashes to <paramref name="nameHash"/>.</summary>
    public StatusEffect GetStatusEffect(int nameHash)
    {
        foreach (var se in m_StatusEffects)
        {
            if (se != null && se.name.GetStableHashCode() == nameHash)
            {
                return se;
            }
        }
        return null;
    }

    public List<ItemDrop> GetAllItems(ItemDrop.ItemData.ItemType type, string startWith)
    {
        var list = new List<ItemDrop>();
        foreach (var item in m_items)
        {
            var drop = item != null ? item.GetComponent<ItemDrop>() : null;
            if (drop != null && drop.m_itemData.m_shared.m_itemType == type && item.name.StartsWith(startWith ?? ""))
            {
                list.Add(drop);
            }
        }
        return list;
    }
}
