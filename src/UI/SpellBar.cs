/*
 * Builds and drives a screen-space spell bar while the local player holds a staff. Each frame
 * Update decides visibility, creates the canvas once via Ensure, and applies scroll and slot-key
 * selection through SpellBook. It then rebuilds the slot objects when the slot count or
 * StaffVisuals.Version changes, repaints them in Refresh and polls mouse clicks. Clicks made with
 * the inventory open go to Clicked, which moves runes between the drag cursor and staff slots
 * through InventoryGui's private drag fields. OwnsScroll is shared with the GameCamera patches,
 * which mute zoom while the bar uses the wheel, and the OnDropOutside patch stops drops over the
 * bar.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using GaldrMagic.Core;
using GaldrMagic.Magic;
using GaldrMagic.Staff;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace GaldrMagic.UI
{
    /// <summary>
    /// Our own combat HUD: a canvas with one slot per kept spell plus a block slot, shown while
    /// a staff is held.
    /// </summary>
    [HarmonyPatch]
    internal static class SpellBar
    {
        private const float SlotSize = 64f;
        private const float SlotSpacing = 74f;
        private static readonly Color Highlight = new Color(0.75f, 0.35f, 1f, 1f);
        /// <summary>
        /// Field references into InventoryGui's private drag state, read in Clicked to see which
        /// item, amount and source inventory are on the cursor.
        /// </summary>
        private static readonly AccessTools.FieldRef<InventoryGui, ItemDrop.ItemData> DragItem =
            AccessTools.FieldRefAccess<InventoryGui, ItemDrop.ItemData>("m_dragItem");
        private static readonly AccessTools.FieldRef<InventoryGui, int> DragAmount =
            AccessTools.FieldRefAccess<InventoryGui, int>("m_dragAmount");
        private static readonly AccessTools.FieldRef<InventoryGui, Inventory> DragInventory =
            AccessTools.FieldRefAccess<InventoryGui, Inventory>("m_dragInventory");
        /// <summary>
        /// Looked up by reflection and may be null; Clicked checks for that before invoking it.
        /// </summary>
        private static readonly System.Reflection.MethodInfo SetupDragItem =
            AccessTools.Method(typeof(InventoryGui), "SetupDragItem");
        /// <summary>
        /// Slot objects in index order, matching the spell list they were last built from; the
        /// block slot is kept apart in _block.
        /// </summary>
        private static readonly List<Slot> Slots = new List<Slot>();
        private static GameObject _canvas;
        private static RectTransform _root;
        private static Slot _block;
        /// <summary>
        /// -1 never equals a real count, so the first visible frame always builds the slots.
        /// </summary>
        private static int _builtCount = -1;
        private static int _builtVersion;
        /// <summary>
        /// Accumulates frame time so that ReturnOverflow runs about once per second rather than
        /// every frame.
        /// </summary>
        private static float _overflowTimer;
        /// <summary>
        /// Read by CameraStart; it is cleared whenever the bar is hidden or the UI is busy, so zoom
        /// works normally then.
        /// </summary>
        public static bool OwnsScroll { get; private set; }
        /// <summary>
        /// The rune last lifted off the bar onto the cursor and the slot it came from; -2 means no
        /// bar slot, which is distinct from the block slot's -1.
        /// </summary>
        private static ItemDrop.ItemData _liftedItem;
        private static int _liftedFrom = -2;
        /// <summary>
        /// -1 means no zoom sensitivity is saved; CameraEnd restores only values of 0 or more.
        /// </summary>
        private static float _zoomSens = -1f;

        /// <summary>Shows the bar while a staff is held; scroll and slot keys select spells.</summary>
        public static void Update()
        {
            Player player = Player.m_localPlayer;
            ItemDrop.ItemData staff = player != null && !player.IsDead() ? player.GetCurrentWeapon() : null;
            bool shown = GaldrStaff.Is(staff) && Hud.instance != null && !Hud.IsUserHidden()
                && !Menu.IsVisible();
            bool busy = UiBusy();
            // Set before the early return so that hiding the bar also releases the scroll wheel.
            OwnsScroll = shown && PluginConfig.ScrollSelects.Value && !busy;
            if (!shown)
            {
                if (_canvas != null && _canvas.activeSelf) { _canvas.SetActive(false); }
                return;
            }
            // Ensure must succeed before Build or Refresh, since both use _root and the canvas.
            if (!Ensure()) { return; }
            if (!_canvas.activeSelf) { _canvas.SetActive(true); }

            _overflowTimer += Time.deltaTime;
            if (_overflowTimer > 1f) { _overflowTimer = 0f; SpellRunes.ReturnOverflow(player, staff); }

            List<string> slots = SpellBook.SlotsFor(staff);
            int selected = SpellBook.SelectedSlot(staff);
            if (OwnsScroll)
            {
                float wheel = ZInput.GetMouseScrollWheel();
                if (Mathf.Abs(wheel) > 0.01f)
                {
                    // Scrolling down moves to the next slot. For example, a wheel value of -0.1
                    // with InvertScroll off gives step 1, and InvertScroll flips it to -1.
                    int step = (wheel < 0f ? 1 : -1) * (PluginConfig.InvertScroll.Value ? -1 : 1);
                    int next = Layout.Cycle(slots.Count, selected, step,
                        i => SpellBook.SlotSelectable(staff, slots, i));
                    // A negative result from Cycle, or the same slot again, leaves the selection
                    // unchanged.
                    if (next >= 0 && next != selected)
                    {
                        selected = next;
                        SpellBook.SelectSlot(staff, next);
                    }
                }
            }
            if (!busy)
            {
                // The loop is bounded by both the slot count and the number of configured keys. If
                // several keys are down in one frame, the highest index wins.
                for (int i = 0; i < slots.Count && i < PluginConfig.SlotKeys.Length; i++)
                {
                    KeyboardShortcut key = PluginConfig.SlotKeys[i].Value;
                    if (key.MainKey != KeyCode.None && key.IsDown()
                        && SpellBook.SlotSelectable(staff, slots, i))
                    {
                        selected = i;
                        SpellBook.SelectSlot(staff, i);
                    }
                }
            }
            // The rebuild happens before Refresh so that Slots matches the current list; a rebuild
            // also reapplies the offset and scale settings, which are set only in Build.
            if (slots.Count != _builtCount || _builtVersion != StaffVisuals.Version)
            {
                _builtCount = slots.Count;
                _builtVersion = StaffVisuals.Version;
                Build(slots.Count);
            }
            Refresh(player, staff, slots, selected);
            // The inventory counts as busy, so scroll and slot keys are off while it is open;
            // clicks are the only input the bar takes then.
            PollClicks();
        }

        /// <summary>Raw mouse polling for clicks on the bar while the inventory is open.</summary>
        private static void PollClicks()
        {
            if (!InventoryGui.IsVisible()) { return; }
            bool left = ZInput.GetMouseButtonDown(0);
            bool right = ZInput.GetMouseButtonDown(1);
            // When both buttons go down in the same frame, the click is treated as a right-click.
            if (!left && !right) { return; }
            Slot slot = SlotUnderPointer();
            if (slot != null) { Clicked(slot.Index, right); }
        }

        /// <summary>Slot at the current pointer position, or null.</summary>
        private static Slot SlotUnderPointer()
        {
            if (_canvas == null || !_canvas.activeSelf) { return null; }
            Vector2 p = ZInput.mousePosition;
            foreach (Slot slot in Slots)
            {
                // The null camera is what RectangleContainsScreenPoint expects for a
                // ScreenSpaceOverlay canvas. Spell slots are tested before the block slot.
                if (RectTransformUtility.RectangleContainsScreenPoint(slot.Root, p, null)) { return slot; }
            }
            if (_block != null && RectTransformUtility.RectangleContainsScreenPoint(_block.Root, p, null))
            {
                return _block;
            }
            return null;
        }

        /// <summary>A drop released over the bar must not reach vanilla's OnDropOutside, which
        /// throws the item into the world.</summary>
        [HarmonyPatch(typeof(InventoryGui), "OnDropOutside")]
        [HarmonyPrefix]
        private static bool NoDropOnBar()
        {
            bool over = false;
            // If the guarded check throws, over stays false and the vanilla drop runs as usual.
            Log.Guard("SpellBar.NoDropOnBar", () => { over = SlotUnderPointer() != null; });
            // Returning false skips the original OnDropOutside, so the item stays on the cursor.
            return !over;
        }

        /// <summary>True while a menu, text field, map, chat or free-fly camera takes the input.</summary>
        private static bool UiBusy()
        {
            return InventoryGui.IsVisible() || Console.IsVisible() || TextInput.IsVisible()
                || Minimap.IsOpen() || StoreGui.IsVisible() || Hud.InRadial() || Hud.IsPieceSelectionVisible()
                || (Chat.instance != null && Chat.instance.HasFocus())
                || GameCamera.InFreeFly();
        }

        /// <summary>
        /// Handles a click on a slot. With a rune on the cursor, left-click puts it in (magic runes
        /// only). With an empty cursor, right-click takes the rune out and left-click lifts it onto
        /// the cursor.
        /// </summary>
        private static void Clicked(int index, bool right)
        {
            Log.Guard("SpellBar.Clicked", () =>
            {
                Player player = Player.m_localPlayer;
                ItemDrop.ItemData staff = player != null ? player.GetCurrentWeapon() : null;
                InventoryGui gui = InventoryGui.instance;
                if (!GaldrStaff.Is(staff) || gui == null || !InventoryGui.IsVisible()) { return; }
                // Read live from InventoryGui's private field; a null value means an empty cursor.
                ItemDrop.ItemData held = DragItem(gui);

                if (held != null && !right)
                {
                    // Any item that SpellRunes does not map to a spell is refused with a
                    // centre-screen message and stays on the cursor.
                    if (SpellRunes.SpellOf(held) == null)
                    {
                        player.Message(MessageHud.MessageType.Center, "$msg_dgm_runesonly");
                        return;
                    }
                    Inventory from = DragInventory(gui) ?? player.GetInventory();
                    // If the held item is the same object that was lifted off the bar, its
                    // original slot index goes to PutIn; any other item is marked -2.
                    int lifted = ReferenceEquals(held, _liftedItem) ? _liftedFrom : -2;
                    if (SpellRunes.PutIn(player, staff, index, held, from, lifted, DragAmount(gui)))
                    {
                        // After a successful insert, the cursor is cleared through vanilla's own
                        // SetupDragItem, and the lift record is dropped.
                        SetupDragItem?.Invoke(gui, new object[] { null, null, 1 });
                        _liftedItem = null;
                    }
                    return;
                }
                // A right-click while holding an item does nothing.
                if (held != null) { return; }
                if (right) { SpellRunes.TakeOut(player, staff, index); return; }

                int stack;
                ItemDrop.ItemData rune = SpellRunes.TakeOutItem(player, staff, index, out stack);
                if (rune != null && SetupDragItem != null)
                {
                    // The rune goes onto the cursor as coming from the player's inventory, with an
                    // amount of at least 1 even if the stack came back as 0.
                    SetupDragItem.Invoke(gui, new object[] { rune, player.GetInventory(), Mathf.Max(1, stack) });
                    _liftedItem = rune;
                    _liftedFrom = index;
                }
            });
        }

        private static void Build(int count)
        {
            // Old slot objects are destroyed and the list is rebuilt from scratch. _block is
            // reassigned below, so its stale reference is never used.
            foreach (Slot old in Slots) { UnityEngine.Object.Destroy(old.Root.gameObject); }
            Slots.Clear();
            if (_block != null) { UnityEngine.Object.Destroy(_block.Root.gameObject); }

            _root.anchoredPosition = new Vector2(0f, PluginConfig.SpellBarOffsetY.Value);
            _root.localScale = Vector3.one * PluginConfig.SpellBarScale.Value;

            float gap = PluginConfig.BlockSlotGap.Value;
            // This centres the whole row, block included, on the root. For example, with count 3
            // and gap 20 the width is 3×74+20+74 = 316, so start = -158+37 = -121; the slots sit
            // at -121, -47 and 27, and the block at -121+222+20 = 121.
            float start = -(count * SlotSpacing + gap + SlotSpacing) * 0.5f + SlotSpacing * 0.5f;
            for (int i = 0; i < count; i++)
            {
                Slot slot = MakeSlot("dgm_slot_" + i, new Vector2(start + i * SlotSpacing, 0f));
                slot.Index = i;
                Slots.Add(slot);
            }
            _block = MakeSlot("dgm_slot_block",
                new Vector2(start + count * SlotSpacing + gap, 0f));
            // Index -1 keeps the block slot from ever matching a spell index or the selected slot.
            _block.Index = -1;
        }

        private static Slot MakeSlot(string name, Vector2 pos)
        {
            // The transparent full-size Image gives the slot a raycast area, while every child
            // image and text has raycastTarget off.
            GameObject obj = new GameObject(name, typeof(RectTransform), typeof(Image));
            obj.transform.SetParent(_root, false);
            RectTransform rect = (RectTransform)obj.transform;
            rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0f);
            rect.pivot = new Vector2(0.5f, 0f);
            rect.sizeDelta = new Vector2(SlotSize, SlotSize);
            rect.anchoredPosition = pos;
            Image hit = obj.GetComponent<Image>();
            hit.color = new Color(0f, 0f, 0f, 0f);
            hit.raycastTarget = true;

            Slot slot = new Slot { Root = rect };
            // Children draw in creation order: frame, background, icon, cooldown overlay, label,
            // then key. The frame's inset of -4 makes it stick out 4 units past the slot as a
            // border.
            slot.Frame = AddImage(rect, "frame", SpellIcons.Square(), -4f, Highlight);
            slot.Frame.type = Image.Type.Sliced;
            Image bg = AddImage(rect, "bg", SpellIcons.Square(), 0f,
                new Color(0f, 0f, 0f, 0.6f));
            bg.type = Image.Type.Sliced;
            slot.Icon = AddImage(rect, "icon", null, 5f, Color.white);
            slot.Icon.preserveAspect = true;
            slot.Cooldown = AddImage(rect, "cooldown", SpellIcons.Square(), 0f,
                new Color(0f, 0f, 0f, 0.7f));
            // A Radial360 fill with origin 2 starts at the top and runs anticlockwise; its
            // fillAmount is set from the cooldown fraction in Refresh.
            slot.Cooldown.type = Image.Type.Filled;
            slot.Cooldown.fillMethod = Image.FillMethod.Radial360;
            slot.Cooldown.fillOrigin = 2;
            slot.Cooldown.fillClockwise = false;
            slot.Label = AddText(rect, "label", 18f, Color.white);
            Stretch(slot.Label.rectTransform, 0f);
            slot.Key = AddText(rect, "key", 16f, new Color(1f, 1f, 1f, 0.9f));
            RectTransform keyRect = slot.Key.rectTransform;
            // The key hint is anchored to the slot's top edge with a bottom pivot, so it sits 6
            // units above the slot.
            keyRect.anchorMin = new Vector2(0f, 1f);
            keyRect.anchorMax = new Vector2(1f, 1f);
            keyRect.pivot = new Vector2(0.5f, 0f);
            keyRect.anchoredPosition = new Vector2(0f, 6f);
            keyRect.sizeDelta = new Vector2(40f, 22f);
            return slot;
        }

        private static void Refresh(Player player, ItemDrop.ItemData staff, List<string> slots, int selected)
        {
            bool hasArmour = SpellBook.HasArmour(player);
            bool hints = PluginConfig.ShowKeyHints.Value;
            foreach (Slot slot in Slots)
            {
                string id = SlotList.At(slots, slot.Index);
                // An empty id marks an empty slot, which shows no icon, cooldown or label, but
                // still shows its key hint.
                bool filled = id.Length > 0;
                slot.Frame.enabled = slot.Index == selected;
                slot.Root.localScale = Vector3.one * (slot.Index == selected ? 1.12f : 1f);
                slot.Icon.enabled = filled;
                KeyboardShortcut key = slot.Index < PluginConfig.SlotKeys.Length
                    ? PluginConfig.SlotKeys[slot.Index].Value : KeyboardShortcut.Empty;
                slot.Key.text = hints && key.MainKey != KeyCode.None ? KeyName(key) : "";

                if (!filled)
                {
                    slot.Cooldown.enabled = false;
                    slot.Label.text = "";
                    continue;
                }
                Sprite sprite = SpellIcons.For(id);
                if (slot.Icon.sprite != sprite) { slot.Icon.sprite = sprite; }
                SpellDef def = Spells.Get(id);
                // Block is asked about the primary action only (alt false), and the slot shows as
                // ready only when nothing blocks the cast.
                CastBlock block = SpellBook.Block(staff, id, false, player, true, true);
                bool ready = block == CastBlock.None;
                bool passive = def != null && def.Passive;
                // The icon is grey and translucent when the spell can't be cast, full white when
                // ready and the player has armour or the spell is passive, and otherwise dimmed.
                slot.Icon.color = !ready ? new Color(0.35f, 0.35f, 0.35f, 0.8f)
                    : hasArmour || passive ? Color.white : new Color(0.65f, 0.65f, 0.65f, 1f);
                // Passive spells never show a cooldown sweep.
                float fraction = passive ? 0f : SpellBook.CooldownFraction(id, false, GaldrStaff.LevelOf(staff));
                slot.Cooldown.fillAmount = fraction;
                slot.Cooldown.enabled = fraction > 0f;
                // The label follows this order: the level requirement, then a dash for a disabled
                // or unimplemented spell, then whole seconds left rounded up (2.3 shows as "3"),
                // then the ammo count for consumables, else empty.
                if (block == CastBlock.StaffLevel)
                {
                    slot.Label.text = "Lv " + PluginConfig.Spell[id].MinStaffLevel.Value;
                }
                else if (block == CastBlock.NotImplemented || block == CastBlock.Disabled)
                {
                    slot.Label.text = "-";
                }
                else
                {
                    slot.Label.text = fraction > 0f
                        ? Mathf.CeilToInt(SpellBook.CooldownLeft(id, false)).ToString()
                        : def != null && def.Consumable
                            ? GaldrStaff.Ammo(staff, id).ToString()
                            : "";
                }
            }

            if (_block != null)
            {
                // The block slot swaps to the shield icon when ShieldSpell reports it ready. Its
                // frame lights up only while the player is blocking, since it is never the
                // selected slot.
                Sprite blockSprite = SpellIcons.For(ShieldSpell.Ready(staff) ? "shield" : "block");
                if (_block.Icon.sprite != blockSprite) { _block.Icon.sprite = blockSprite; }
                _block.Icon.enabled = true;
                bool blocking = player.IsBlocking();
                _block.Frame.enabled = blocking;
                _block.Icon.color = blocking ? Color.white : new Color(0.8f, 0.8f, 0.8f, 0.9f);
                _block.Cooldown.enabled = false;
                _block.Label.text = "";
                _block.Key.text = hints ? Localization.instance.Localize("$KEY_Block") : "";
            }
        }

        /// <summary>Readable key name: "N", "F2", "Shift+V", "Mouse4".</summary>
        private static string KeyName(KeyboardShortcut key)
        {
            // Shortens Unity key names: "Alpha3" becomes "3", "Keypad5" becomes "Num5",
            // "LeftShift" becomes "Shift", and other names such as "Mouse4" pass through
            // unchanged.
            System.Func<KeyCode, string> name = k =>
            {
                string s = k.ToString();
                if (s.StartsWith("Alpha")) { return s.Substring(5); }
                if (s.StartsWith("Keypad")) { return "Num" + s.Substring(6); }
                return s.Replace("Left", "").Replace("Right", "");
            };
            List<string> parts = new List<string>();
            // Modifiers come first and the main key last, all joined with "+".
            foreach (KeyCode m in key.Modifiers) { parts.Add(name(m)); }
            parts.Add(name(key.MainKey));
            return string.Join("+", parts);
        }

        private static bool Ensure()
        {
            // The canvas is created once and reused. It waits for Hud.instance, and AddText also
            // borrows its font from the Hud.
            if (_canvas != null) { return true; }
            if (Hud.instance == null) { return false; }

            _canvas = new GameObject("GaldrSpellBar",
                typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
            // DontDestroyOnLoad keeps the canvas alive across scene loads, so it is not created
            // again.
            UnityEngine.Object.DontDestroyOnLoad(_canvas);
            Canvas canvas = _canvas.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 30;
            CanvasScaler scaler = _canvas.GetComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            // Scales against a 1920×1080 reference, with width and height weighted equally.
            scaler.matchWidthOrHeight = 0.5f;

            GameObject rootObj = new GameObject("bar", typeof(RectTransform));
            rootObj.transform.SetParent(_canvas.transform, false);
            _root = (RectTransform)rootObj.transform;
            // The root is anchored and pivoted at bottom centre, which is why slot x positions are
            // offsets from the screen centre.
            _root.anchorMin = _root.anchorMax = new Vector2(0.5f, 0f);
            _root.pivot = new Vector2(0.5f, 0f);
            _root.sizeDelta = new Vector2(10f, SlotSize);
            // Forces a Build in the same Update call, since the rebuild check runs after Ensure.
            _builtCount = -1;

            Log.Debug("Spell bar created");
            return true;
        }

        private static Image AddImage(RectTransform parent, string name, Sprite sprite, float inset, Color color)
        {
            GameObject obj = new GameObject(name, typeof(RectTransform), typeof(Image));
            obj.transform.SetParent(parent, false);
            Stretch((RectTransform)obj.transform, inset);
            Image img = obj.GetComponent<Image>();
            img.sprite = sprite;
            img.color = color;
            // Only the slot's own root Image is a raycast target, so overlays don't interfere with
            // hit-testing.
            img.raycastTarget = false;
            return img;
        }

        private static TextMeshProUGUI AddText(RectTransform parent, string name, float size, Color color)
        {
            GameObject obj = new GameObject(name, typeof(RectTransform));
            obj.SetActive(false); // awake before the classic font is borrowed
            obj.transform.SetParent(parent, false);
            TextMeshProUGUI text = obj.AddComponent<TextMeshProUGUI>();
            TMP_Text vanilla = Hud.instance != null ? Hud.instance.m_pieceDescription : null;
            // The font is taken from the Hud's piece description when one is available; otherwise
            // TextMeshPro's default font stays.
            if (vanilla != null && vanilla.font != null) { text.font = vanilla.font; }
            obj.SetActive(true);
            text.fontSize = size;
            text.color = color;
            text.fontStyle = FontStyles.Bold;
            text.alignment = TextAlignmentOptions.Center;
            text.textWrappingMode = TextWrappingModes.NoWrap;
            text.outlineWidth = 0.25f;
            text.outlineColor = new Color32(0, 0, 0, 255);
            text.raycastTarget = false;
            return text;
        }

        private static void Stretch(RectTransform rect, float inset)
        {
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            // A positive inset shrinks the rect on every side, and a negative inset grows it
            // beyond its parent.
            rect.offsetMin = new Vector2(inset, inset);
            rect.offsetMax = new Vector2(-inset, -inset);
        }

        /// <summary>While the bar owns the scroll wheel, camera zoom is switched off for the
        /// duration of UpdateCamera; the finalizer restores it.</summary>
        [HarmonyPatch(typeof(GameCamera), "UpdateCamera")]
        [HarmonyPrefix]
        private static void CameraStart(GameCamera __instance)
        {
            if (OwnsScroll)
            {
                // The real sensitivity is saved before it is zeroed, so the wheel selects a spell
                // instead of zooming.
                _zoomSens = __instance.m_zoomSens;
                __instance.m_zoomSens = 0f;
            }
        }

        [HarmonyPatch(typeof(GameCamera), "UpdateCamera")]
        [HarmonyFinalizer]
        private static void CameraEnd(GameCamera __instance)
        {
            // As a finalizer this runs even when UpdateCamera throws, so zoom is always restored.
            // The reset to -1 ensures it is restored only once.
            if (_zoomSens >= 0f)
            {
                __instance.m_zoomSens = _zoomSens;
                _zoomSens = -1f;
            }
        }

        private sealed class Slot
        {
            /// <summary>
            /// A position in the spell list, or -1 for the block slot.
            /// </summary>
            public int Index;
            public RectTransform Root;
            public Image Frame;
            public Image Icon;
            public Image Cooldown;
            public TextMeshProUGUI Label;
            public TextMeshProUGUI Key;
        }
    }
}
