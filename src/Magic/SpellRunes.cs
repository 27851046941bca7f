/*
 * Builds one scroll item per implemented spell once the game's prefabs exist, tints it to the
 * spell's colour, and stores each created item by spell id. Each rune's ingredients are applied
 * again from the config whenever items register or settings change. Harmony patches hide
 * admin-only rune recipes from non-admins and turn using a rune into binding it to the held staff.
 * PutIn, TakeOut, GiveBack, ReturnOverflow and UseAmmo move runes between the inventory and the
 * staff's slot list, block rune and ammo counts, keeping the staff's contents in step with what is
 * removed from or added to the inventory.
 */
using System;
using System.Collections.Generic;
using GaldrMagic.Core;
using GaldrMagic.Staff;
using GaldrMagic.Tools;
using GaldrMagic.UI;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace GaldrMagic.Magic;

/// <summary>
/// The Spell Runes: one item per spell, which goes into a slot of the staff. The model is a scroll
/// tinted to the spell's colour; the recipe is the spell's in the config, crafted at the arcane anvil.
/// Using a rune with a staff in hand binds its spell to the staff; the Shield rune goes into the
/// staff's block slot.
/// </summary>
[HarmonyLib.HarmonyPatch]
internal static class SpellRunes
{
    /// <summary>
    /// Station prefab name, used both in each rune's item config and when ApplyRecipes looks up the
    /// station's CraftingStation in the scene.
    /// </summary>
    private const string Station = "ArcaneAnvil_TW";

    /// <summary>The model: the first of these that is found.</summary>
    private static readonly string[] ModelSources =
    [
        "ArcaneScroll_BlackForest_TW", "ShardElder_TW",
    ];

    /// <summary>The slot that stands for the staff's block rune (the Shield).</summary>
    public const int BlockSlot = -1;

    /// <summary>id -> the rune made for it (how <see cref="ApplyRecipes"/> finds the recipes).</summary>
    private static readonly Dictionary<string, CustomItem> Items = [];

    /// <summary>
    /// The spell id's first letter is upper-cased, so the id "shield" gives SpellRune_Shield_DGM.
    /// The id must have at least one character, since id[0] is read.
    /// </summary>
    public static string PrefabFor(string id) => $"SpellRune_{char.ToUpperInvariant(id[0])}{id[1..]}_DGM";

    /// <summary>
    /// Creation waits for the vanilla prefabs. Recipes are refreshed both when items register and
    /// on every config change, so edited recipe strings reach the already registered recipes.
    /// </summary>
    public static void Register()
    {
        PrefabManager.OnVanillaPrefabsAvailable += Create;
        ItemManager.OnItemsRegistered += ApplyRecipes;
        PluginConfig.Changed += ApplyRecipes;
    }

    private static void Create()
    {
        // Unsubscribes first, so the runes are built only once even if the event fires again.
        PrefabManager.OnVanillaPrefabsAvailable -= Create;
        // Every rune clones the same model. Without one, no rune is created at all.
        var source = Prefabs.Find(ModelSources);
        if (source == null)
        {
            Log.Error("No model for the Spell Runes (Wizardry's Arcane scroll); they are unavailable.");
            return;
        }
        foreach (var id in SpellBook.Implemented)
        {
            // Each spell has its own try, so one failing spell still leaves the other spells'
            // runes registered.
            try
            {
                var spell = Spells.Get(id);
                var prefab = PrefabManager.Instance.CreateClonedPrefab(PrefabFor(id), source);
                var item = prefab.GetComponent<ItemDrop>().m_itemData.m_shared;
                item.m_name = "$item_dgm_rune_" + id;
                item.m_description = spell.Consumable ? "$item_dgm_rune_desc_ammo" : "$item_dgm_rune_desc";
                item.m_itemType = ItemDrop.ItemData.ItemType.Consumable;
                // Ammunition runes stack to ten, matching the ten-per-slot cap in PutIn. Other
                // runes never stack.
                item.m_maxStackSize = spell.Consumable ? 10 : 1;
                ColourScroll(prefab, SpellIcons.ColourOf(id));
                item.m_weight = 0.2f;
                item.m_teleportable = true;
                // The cloned scroll loses any consume effect and food values, so using it applies
                // neither.
                item.m_consumeStatusEffect = null;
                item.m_food = item.m_foodStamina = item.m_foodEitr = 0;
                item.m_icons = [SpellIcons.For(id)];
                var config = new ItemConfig { Name = item.m_name, Description = item.m_description, CraftingStation = Station, MinStationLevel = 1, Icons = [SpellIcons.For(id)] };
                // First recipe from the config string. ApplyRecipes later resolves the same string
                // against ObjectDB.
                foreach (var r in Parsing.ParseRequirements(PluginConfig.Spell[id].RuneRecipe.Value, null))
                    config.AddRequirement(r.Prefab, r.Amount, 0);
                var custom = new CustomItem(prefab, false, config);
                ItemManager.Instance.AddItem(custom);
                // Kept by id so ApplyRecipes can reach this rune's recipe and its config entry
                // together.
                Items[id] = custom;
                Log.Debug($"Registered {prefab.name} ({spell.Name}, clone of {source.name})");
            }
            catch (Exception e) { Log.Error($"Creating the {id} rune failed: {e}"); }
        }
    }

    /// <summary>The scroll's ink, in the spell's colour: the emission of its "Scroll_" materials is
    /// replaced, and its particles and lights are repainted too.</summary>
    private static void ColourScroll(GameObject prefab, Color colour)
    {
        // Inactive children are included. Particle renderers are skipped here because the particle
        // systems are recoloured further down.
        foreach (var renderer in prefab.GetComponentsInChildren<Renderer>(true))
        {
            if (renderer is ParticleSystemRenderer) continue;
            var shared = renderer.sharedMaterials;
            var painted = false;
            for (var i = 0; i < shared.Length; i++)
            {
                var material = shared[i];
                if (material == null || !material.HasProperty("_EmissionColor") || !material.name.StartsWith("Scroll_")) continue;
                var old = material.GetColor("_EmissionColor");
                // The old emission's strength is its largest channel. The new colour is multiplied
                // by that strength, but never by less than 1. A dim ink of (0.3, 0.2, 0.1) gives
                // colour × 1, and a bright one of (2, 1, 0.5) gives colour × 2.
                var strength = Mathf.Max(old.r, Mathf.Max(old.g, old.b));
                // A copy of the material is made, so the material shared with the source prefab
                // keeps its own colour.
                shared[i] = new Material(material) { name = material.name + "_" + prefab.name };
                var emission = colour * Mathf.Max(strength, 1f);
                emission.a = old.a;
                shared[i].SetColor("_EmissionColor", emission);
                painted = true;
            }
            // Renderer.sharedMaterials hands back a copy of the array, so the edited array must be
            // assigned back for the new materials to show.
            if (painted) renderer.sharedMaterials = shared;
        }
        foreach (var particles in prefab.GetComponentsInChildren<ParticleSystem>(true))
        {
            // A particle system on the prefab's root object is left as it is.
            if (particles.transform == prefab.transform) continue;
            var main = particles.main;
            // The original alpha is kept only when the start colour is a single colour. With
            // gradients or other modes, alpha becomes 1.
            var alpha = main.startColor.mode == ParticleSystemGradientMode.Color ? main.startColor.color.a : 1f;
            main.startColor = new Color(colour.r, colour.g, colour.b, alpha);
        }
        foreach (var light in prefab.GetComponentsInChildren<Light>(true)) light.color = colour;
    }

    /// <summary>
    /// The runes' ingredients and crafting station, from the config, on the registered recipes.
    /// </summary>
    private static void ApplyRecipes() => Log.Guard("SpellRunes.ApplyRecipes", () =>
    {
        // Does nothing until ObjectDB exists, since every requirement has to resolve to an item
        // prefab there.
        if (!ObjectDB.instance) return;
        var prefab = ZNetScene.instance ? ZNetScene.instance.GetPrefab(Station) : null;
        // If the station isn't found in the scene, the recipes keep their current station and only
        // the ingredients change.
        var table = prefab ? prefab.GetComponent<CraftingStation>() : null;
        foreach (var pair in Items)
        {
            // Runes that have no built recipe yet are skipped.
            var recipe = pair.Value.Recipe?.Recipe;
            if (!recipe) continue;
            var reqs = new List<Piece.Requirement>();
            foreach (var r in Parsing.ParseRequirements(PluginConfig.Spell[pair.Key].RuneRecipe.Value, null))
            {
                var item = ObjectDB.instance.GetItemPrefab(r.Prefab);
                var drop = item ? item.GetComponent<ItemDrop>() : null;
                // A name that isn't an item is logged and left out, and the rest of the
                // requirements still apply.
                if (drop == null) { Log.Warning($"{pair.Key} rune recipe: '{r.Prefab}' is not an item"); continue; }
                reqs.Add(new Piece.Requirement { m_resItem = drop, m_amount = r.Amount, m_recover = true });
            }
            // An empty or wholly invalid recipe string keeps the previous ingredients, instead of
            // making the rune free.
            if (reqs.Count > 0) recipe.m_resources = reqs.ToArray();
            if (table) recipe.m_craftingStation = table;
        }
    });

    /// <summary>The spell ID of a rune, or null if it is not one.</summary>
    public static string? SpellOf(ItemDrop.ItemData? item)
    {
        var name = item?.m_shared?.m_name;
        // A rune is recognised by its shared-name prefix, and the rest of the name is the spell
        // id: "$item_dgm_rune_shield" gives "shield". The exact "…desc" key is excluded, so it is
        // never read as a spell called desc.
        return name != null && name.StartsWith(NamePrefix) && name != RuneDescription ? name[NamePrefix.Length..] : null;
    }
    private const string NamePrefix = "$item_dgm_rune_", RuneDescription = NamePrefix + "desc";

    /// <summary>Hides, from players who are not admins, the recipes of runes that are set admin-only.</summary>
    [HarmonyLib.HarmonyPatch(typeof(Player), nameof(Player.GetAvailableRecipes))]
    [HarmonyLib.HarmonyPostfix]
    private static void HideAdminRunes(ref List<Recipe> available)
    {
        // Admins, and a null list, get the list unchanged.
        if (available == null || SynchronizationManager.Instance.PlayerIsAdmin) return;
        // Removes only recipes that make a rune whose spell has AdminOnlyRune set. Runes of spells
        // missing from the config stay.
        available.RemoveAll(r => SpellOf(r.m_item ? r.m_item.m_itemData : null) is { } id
            && PluginConfig.Spell.TryGetValue(id, out var s) && s.AdminOnlyRune?.Value == true);
    }

    /// <summary>Using a rune binds it to the held staff instead of the game's own use.</summary>
    [HarmonyLib.HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UseItem))]
    [HarmonyLib.HarmonyPrefix]
    private static bool Use(Humanoid __instance, Inventory? inventory, ItemDrop.ItemData item)
    {
        var id = SpellOf(item);
        // Anything that isn't a rune keeps the game's normal use.
        if (id == null) return true;
        // For any character other than the local player, the use is cancelled and nothing is
        // bound.
        if (__instance != Player.m_localPlayer) return false;
        // Falls back to the character's own inventory when the call passes none.
        Log.Guard("SpellRunes.Use", () => Bind((Player)__instance, inventory ?? __instance.GetInventory(), item, id));
        return false;
    }

    /// <summary>Binds the rune's spell to the held staff: the Shield rune into the block slot, a
    /// consumable onto its own slot if it has one, otherwise into the first free slot. Without a
    /// staff in hand, or with no free slot, the player is told so.</summary>
    private static void Bind(Player player, Inventory inventory, ItemDrop.ItemData rune, string id)
    {
        var staff = player.GetCurrentWeapon();
        // Checked first, because every path below needs a staff in hand.
        if (!GaldrStaff.Is(staff)) { player.Message(MessageHud.MessageType.Center, "$msg_dgm_equipfirst"); return; }
        if (id == "shield")
        {
            // A staff that already holds a block rune refuses another one until that rune is taken
            // out.
            if (GaldrStaff.BlockRune(staff).Length > 0) { player.Message(MessageHud.MessageType.Center, Localization.instance.Localize("$msg_dgm_knows", Spells.Get(id).Name)); return; }
            PutIn(player, staff, BlockSlot, rune, inventory);
            return;
        }
        var slots = GaldrStaff.Slots(staff);
        //A consumable's slot holds it: putting one down again adds to it.
        var slot = SlotList.IndexOf(slots, id);
        // A consumable spell already on the staff reuses its slot, so its stack grows. Anything
        // else takes the first empty slot within SlotCount. A non-consumable already on the staff
        // then gets the "knows" message from PutIn, because the slot chosen differs from its own.
        if (slot < 0 || Spells.Get(id)?.Consumable != true) slot = SlotList.FirstEmpty(slots, GaldrStaff.SlotCount(staff));
        // A negative result from FirstEmpty means every slot is taken.
        if (slot < 0) { player.Message(MessageHud.MessageType.Center, "$msg_dgm_full"); return; }
        //The whole stack is offered; PutIn takes as many as fit.
        PutIn(player, staff, slot, rune, inventory, amount: rune.m_stack);
    }

    /// <summary>
    /// Puts the rune of the spell in a slot of the staff. The slot's own rune moves to
    /// <paramref name="swapTo"/> when that slot is valid and empty, otherwise it goes back to the
    /// inventory. With -1, the Shield rune goes in the staff's block slot. Consumables gather up
    /// to ten in a slot; putting the same rune down again adds to it.
    /// Returns false when nothing could be put in.
    /// </summary>
    public static bool PutIn(Player player, ItemDrop.ItemData staff, int slot, ItemDrop.ItemData rune, Inventory inventory, int swapTo = -2, int amount = 1)
    {
        var id = SpellOf(rune);
        // Refuses anything that isn't a known spell's rune, or a missing inventory, with the
        // runes-only message.
        if (id == null || Spells.Get(id) is not { } spell || inventory == null) { player.Message(MessageHud.MessageType.Center, "$msg_dgm_runesonly"); return false; }
        // The Shield rune and the block slot only go together. The Shield aimed at any other slot,
        // or another rune aimed at the block slot, is refused with a matching message.
        if (id == "shield" != (slot == BlockSlot)) { player.Message(MessageHud.MessageType.Center, id == "shield" ? "$msg_dgm_shieldslot" : "$msg_dgm_blockonly"); return false; }
        if (slot == BlockSlot)
        {
            // Fails silently when the Shield is already there or the rune can't be removed. The
            // rune leaves the inventory before the staff is changed.
            if (GaldrStaff.BlockRune(staff) == id || !inventory.RemoveItem(rune, 1)) return false;
            GaldrStaff.SetBlockRune(staff, id);
            player.Message(MessageHud.MessageType.Center, Localization.instance.Localize("$msg_dgm_bound", spell.Name));
            Fx.Play("fx_DvergerMage_Support_start", player.transform.position);
            return true;
        }
        // Consumables take between 1 and 10, and no more than the stack holds. Offering 15 from a
        // stack of 12 gives 10, and offering 0 gives 1. Any other rune moves one.
        amount = spell.Consumable ? Mathf.Clamp(Mathf.Min(amount, rune.m_stack), 1, 10) : 1;
        var slots = GaldrStaff.Slots(staff);
        var existing = SlotList.IndexOf(slots, id);
        // A spell sits in at most one slot, so placing it in a second slot is refused.
        if (existing >= 0 && existing != slot)
        {
            player.Message(MessageHud.MessageType.Center, Localization.instance.Localize("$msg_dgm_knows", spell.Name));
            return false;
        }
        var current = SlotList.At(slots, slot);
        if (current == id)                                     // its own slot: only a consumable has more than one in it
        {
            if (!spell.Consumable) return false;
            var held = GaldrStaff.Ammo(staff, id);
            // Fills up to ten. With 7 held and 5 offered, 3 go in and the slot holds 10. With 10
            // held, room is 0 and the ammo-full message shows.
            var room = Mathf.Min(amount, 10 - held);
            if (room <= 0 || !inventory.RemoveItem(rune, room)) { player.Message(MessageHud.MessageType.Center, "$msg_dgm_ammofull"); return false; }
            GaldrStaff.SetAmmo(staff, id, held + room);
            Log.Debug($"{spell.Name}: {room} more rune(s) in slot {slot + 1} ({held + room})");
        }
        else
        {
            // The new rune leaves the inventory before the old one is handed back, which can free
            // the space the old one needs.
            if (!inventory.RemoveItem(rune, amount)) return false;
            // A swap needs a different, empty target slot from 0 up to SlotCount. The default
            // swapTo of -2 never qualifies, so the old rune goes to the inventory instead.
            if (current.Length > 0 && swapTo >= 0 && swapTo != slot && swapTo < GaldrStaff.SlotCount(staff) && SlotList.At(slots, swapTo).Length == 0)
                SlotList.Set(slots, swapTo, current);              //the old rune moves to the empty slot
            else if (current.Length > 0)
            {
                if (!GiveBack(player, current, GaldrStaff.RunesIn(staff, current)))   //the old rune back to the inventory
                {
                    inventory.AddItem(ObjectDB.instance.GetItemPrefab(PrefabFor(id)), amount);   //no room: the new rune goes back too
                    return false;
                }
                // The replaced consumable's ammo is zeroed only after its runes are back in the
                // inventory.
                GaldrStaff.SetAmmo(staff, current, 0);
            }
            // The slot list is written back to the staff once, after both the new rune and any
            // swap are in it.
            SlotList.Set(slots, slot, id);
            GaldrStaff.SetSlots(staff, slots);
            if (spell.Consumable) GaldrStaff.SetAmmo(staff, id, amount);
            // The slot becomes selected when nothing was selected or when it replaced a rune.
            // Filling an empty slot while another is selected keeps that selection.
            if (SpellBook.SelectedSlot(staff) < 0 || current.Length > 0) SpellBook.SelectSlot(staff, slot);
            player.Message(MessageHud.MessageType.Center, Localization.instance.Localize("$msg_dgm_bound", spell.Name));
            Fx.Play("fx_DvergerMage_Support_start", player.transform.position);
            Log.Debug($"{spell.Name} put in slot {slot + 1}{(spell.Consumable ? $" x{amount}" : "")} (slots now {SlotList.Format(slots)})");
        }
        return true;
    }

    /// <summary>The staff's rune, out into the inventory (see the overload with the count).</summary>
    public static bool TakeOut(Player player, ItemDrop.ItemData staff, int slot) => TakeOut(player, staff, slot, out _);

    /// <summary>
    /// The staff's rune, out into the inventory: <paramref name="slot"/> empties (with -1, the
    /// Shield rune) and its rune goes back to the player. A consumable takes all its ammo with it;
    /// how many came out is told back in <paramref name="count"/>.
    /// </summary>
    public static bool TakeOut(Player player, ItemDrop.ItemData staff, int slot, out int count)
    {
        count = 0;
        // The block slot holds a single rune, so count is 1.
        if (slot == BlockSlot)
        {
            var block = GaldrStaff.BlockRune(staff);
            if (block.Length == 0 || !GiveBack(player, block)) return false;
            GaldrStaff.SetBlockRune(staff, "");
            count = 1;
            return true;
        }
        var slots = GaldrStaff.Slots(staff);
        var id = SlotList.At(slots, slot);
        var has = id.Length > 0 ? GaldrStaff.RunesIn(staff, id) : 0;    //the ammo for a consumable, 1 otherwise
        // The staff is changed only once the inventory has accepted the runes.
        if (id.Length == 0 || !GiveBack(player, id, has)) return false;
        SlotList.Set(slots, slot, "");
        GaldrStaff.SetSlots(staff, slots);
        // The slot is emptied and its ammo zeroed together, so a consumable put back later starts
        // from the amount put in.
        GaldrStaff.SetAmmo(staff, id, 0);
        count = has;
        Log.Debug($"{id} taken out of slot {slot + 1}{(has > 1 ? $" x{has}" : "")} (slots now {SlotList.Format(slots)})");
        return true;
    }

    /// <summary>The same, returning the rune's item in the inventory (the stack with the most in
    /// it), or null when nothing came out. The staff is emptied as by
    /// <see cref="TakeOut(Player, ItemDrop.ItemData, int, out int)"/>; <paramref name="count"/> is
    /// how many came out, at most the stack's size.</summary>
    public static ItemDrop.ItemData? TakeOutItem(Player player, ItemDrop.ItemData staff, int slot, out int count)
    {
        count = 0;
        // The id is read before TakeOut empties the slot, because it is needed to find the
        // returned stack.
        var id = slot == BlockSlot ? GaldrStaff.BlockRune(staff) : SlotList.At(GaldrStaff.Slots(staff), slot);
        if (id.Length == 0 || !TakeOut(player, staff, slot, out count)) return null;
        var name = NamePrefix + id;
        ItemDrop.ItemData? best = null;
        // Picks the fullest stack with the rune's name: with stacks of 3 and 10 it returns the 10.
        // That stack may have been in the inventory before.
        foreach (var item in player.GetInventory().GetAllItems())
            if (item?.m_shared != null && item.m_shared.m_name == name && (best == null || item.m_stack > best.m_stack)) best = item;
        // count is clamped to that stack's size. If 7 came out but the chosen stack holds 4, count
        // reports 4.
        if (best != null) count = Mathf.Clamp(count, 1, best.m_stack);
        return best;
    }

    /// <summary>The rune, if there is room for it in the inventory; true also when the rune has no item.</summary>
    public static bool GiveBack(Player player, string id, int count = 1)
    {
        // A missing ObjectDB or rune prefab counts as success, so callers still clear the slot
        // although nothing is added.
        var item = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(PrefabFor(id)) : null;
        var inventory = player.GetInventory();
        if (item == null) return true;
        // At least one is given, so a count of 0 still returns one rune.
        count = Mathf.Max(1, count);
        // Room is checked for the whole count first, so a part of the stack is never added on its
        // own.
        if (!inventory.CanAddItem(item, count)) { player.Message(MessageHud.MessageType.Center, "$msg_dgm_invfull"); return false; }
        inventory.AddItem(item, count);
        return true;
    }

    /// <summary>Puts back, in the player's inventory, the rune of every slot a shrunk staff no longer
    /// has; a rune that doesn't fit in the inventory stays in its slot.</summary>
    public static void ReturnOverflow(Player player, ItemDrop.ItemData staff)
    {
        var slots = GaldrStaff.Slots(staff);
        // Slots beyond the staff's current SlotCount, as SlotList.Overflow reports them. With
        // none, the slots aren't rewritten.
        var overflow = SlotList.Overflow(slots, GaldrStaff.SlotCount(staff));
        if (overflow.Count == 0) return;
        foreach (var slot in overflow)
        {
            var id = slots[slot];
            var had = GaldrStaff.RunesIn(staff, id);
            var item = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(PrefabFor(id)) : null;
            // A rune without a prefab is cleared and nothing is given. One that doesn't fit keeps
            // its slot and ammo, so a later call can try again.
            if (item == null || player.GetInventory().CanAddItem(item, had)) { if (item != null) player.GetInventory().AddItem(item, had); slots[slot] = ""; GaldrStaff.SetAmmo(staff, id, 0); Log.Debug($"{id} rune returned to the inventory: the staff has only {GaldrStaff.SlotCount(staff)} slots"); }
        }
        // Written back once after the loop, even when no slot could be emptied.
        GaldrStaff.SetSlots(staff, slots);
    }

    /// <summary>One use gone from a consumable slot: when the last is, the slot is empty again.</summary>
    public static void UseAmmo(ItemDrop.ItemData staff, string id)
    {
        // With 1 left, the count becomes 0 and the slot holding the spell is cleared. With more
        // left, only the count drops.
        var left = GaldrStaff.Ammo(staff, id) - 1;
        GaldrStaff.SetAmmo(staff, id, left);
        if (left <= 0)
        {
            var slots = GaldrStaff.Slots(staff);
            var slot = SlotList.IndexOf(slots, id);
            if (slot >= 0) { SlotList.Set(slots, slot, ""); GaldrStaff.SetSlots(staff, slots); }
        }
        Log.Debug($"{id}: rune used, {Mathf.Max(0, left)} left");
    }
}
