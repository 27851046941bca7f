/*
 * Lights the rune slots on a staff model, reading every 0.15 s which runes to show. Awake collects
 * up to ten slot children under the runes root, along with all their renderers. Read finds its
 * source once: the owning player's ZDO written by RuneSync, or a dropped item's custom data. Show
 * maps the rune list onto slot faces only when the rune text changes. A change of selected spell
 * starts a one-second spin of the slots, and a change of StaffVisuals.Version reapplies the layout
 * and forces a redraw.
 */
using System;
using System.Collections.Generic;
using GaldrMagic.Core;
using UnityEngine;
using Rune = GaldrMagic.Core.Rune;
using Spells = GaldrMagic.Core.Spells;

namespace GaldrMagic.Staff
{
    /// Lights up the staff's runes: the rune slots of the model swap to the spell's
    /// rune material, and the bodies are hidden for the unfilled slots.
    public class RuneView : MonoBehaviour
    {
        private const float Interval = 0.15f;

        private readonly List<GameObject> _slots = new List<GameObject>();
        private readonly List<Renderer[]> _renderers = new List<Renderer[]>();

        /// <summary>
        /// The last rune text applied; null forces the next poll to redraw.
        /// </summary>
        private string _shown;
        /// <summary>
        /// Starts at Interval, so the first Update that has slots polls at once instead of waiting
        /// 0.15 s.
        /// </summary>
        private float _timer = Interval;
        private Player _player;
        private ItemDrop _drop;
        /// <summary>
        /// Set by the first Read, so the parent lookups run only once; the source isn't looked up
        /// again if the object is later reparented.
        /// </summary>
        private bool _resolved;

        /// <summary>
        /// Incremented in Awake and decremented in OnDestroy, so it counts instances currently
        /// alive.
        /// </summary>
        public static int Live;

        // --- the spin: each newly picked spell turns the slots before settling ----------

        private const float SpinSeconds = 1f;

        /// <summary>
        /// Elapsed spin time in seconds; a negative value means no spin is running.
        /// </summary>
        private float _spin = -1f;
        /// <summary>
        /// Per-slot start and end angles in degrees about StaffVisuals.Up; _angleTo also holds each
        /// slot's rest angle between spins.
        /// </summary>
        private float[] _angleFrom = new float[0];
        private float[] _angleTo = new float[0];

        private System.Random _rng;

        /// Spin every slot one full round plus a random number of faces, even slots one way
        /// and odd slots the other.
        private void StartSpin()
        {
            EnsureAngles();
            // With 3 faces each slot turns 360 degrees plus 0, 120 or 240, ending on a random
            // face; with 1 face the extra turn is always 0.
            int faces = Mathf.Clamp(PluginConfig.RuneFaces.Value, 1, 3);
            if (_rng == null)
            {
                // Seeding with the instance id XOR the tick count gives staffs created in the same
                // tick different sequences.
                _rng = new System.Random(GetInstanceID() ^ Environment.TickCount);
            }
            for (int index = 0; index < _slots.Count; index++)
            {
                float direction = index % 2 == 0 ? -1f : 1f;
                // Repeat brings the previous target back into 0–360, so angles don't grow with
                // every spin; for example, 600 becomes 240.
                float from = Mathf.Repeat(_angleTo[index], 360f); // current rest angle, normalized
                _angleFrom[index] = from;
                _angleTo[index] = from + direction * (360f + _rng.Next(0, faces) * 360f / faces);
            }
            _spin = 0f;
        }

        private void EnsureAngles()
        {
            // Reallocates only when the slot count differs, which also resets every rest angle to
            // 0.
            if (_angleTo.Length != _slots.Count)
            {
                _angleFrom = new float[_slots.Count];
                _angleTo = new float[_slots.Count];
            }
        }

        private void Spin()
        {
            if (_spin < 0f)
            {
                return;
            }
            _spin += Time.deltaTime;
            // SmoothStep eases in and out; t reaches 1 after SpinSeconds, and the spin then ends
            // with each slot at its _angleTo.
            float t = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(_spin / SpinSeconds));
            for (int index = 0; index < _slots.Count; index++)
            {
                _slots[index].transform.localRotation =
                    Quaternion.AngleAxis(Mathf.Lerp(_angleFrom[index], _angleTo[index], t), StaffVisuals.Up);
            }
            if (t >= 1f)
            {
                _spin = -1f;
            }
        }

        /// <summary>
        /// Snaps every slot to its rest angle; used right after a layout is applied.
        /// </summary>
        private void ApplyRestingAngles()
        {
            EnsureAngles();
            for (int index = 0; index < _slots.Count; index++)
            {
                _slots[index].transform.localRotation = Quaternion.AngleAxis(_angleTo[index], StaffVisuals.Up);
            }
        }

        private void Awake()
        {
            Live++;

            Transform root = transform.Find(StaffVisuals.RunesName);
            // Without the runes root no slots are kept, and Update returns before ever polling.
            if (root == null)
            {
                return;
            }

            // Slot names must run from 0 without gaps; the first missing index ends the search,
            // and at most ten slots are taken.
            for (int index = 0; index < Spells.MaxRuneSlots; index++)
            {
                Transform slot = root.Find(StaffVisuals.SlotPrefix + index);
                if (slot == null)
                {
                    break;
                }
                _slots.Add(slot.gameObject);
                // Inactive children are included because Show deactivates unfilled slots; the
                // renderer order gives the face index that Show uses.
                _renderers.Add(slot.GetComponentsInChildren<Renderer>(true));
            }
        }

        private void OnDestroy() => Live--;

        /// <summary>
        /// Starts at 0, so a non-zero StaffVisuals.Version applies the layout on the first Update.
        /// </summary>
        private int _layoutVersion;

        private void Update()
        {
            // Spin runs every frame, outside the polling interval, so the motion stays smooth.
            Spin();

            // A layout change repositions the slots this object has cached.
            if (_layoutVersion != StaffVisuals.Version)
            {
                _layoutVersion = StaffVisuals.Version;
                try
                {
                    StaffVisuals.ApplyLayout(transform);
                    ApplyRestingAngles();
                    _shown = null; // re-apply the (repositioned) slot glyphs below
                }
                catch (Exception e)
                {
                    Log.Once("RuneView.ApplyLayout", e);
                }
            }

            _timer += Time.deltaTime;
            if (_timer < Interval || _slots.Count == 0)
            {
                return;
            }
            _timer = 0f;

            try
            {
                // Show runs only when the rune text changes, so the materials aren't reassigned on
                // every poll.
                string value = Read(out int slots, out string selected);
                if (value != _shown)
                {
                    _shown = value;
                    Show(Spells.GlyphsFor(Parsing.ParseSpells(value)));
                }

                // _eyeSpell is "?" only before the first poll, so the first selection doesn't
                // spin; every later change, including to or from no selection, starts a spin.
                if (selected != _eyeSpell && _eyeSpell != "?")
                {
                    StartSpin();
                }
                // The eye is reapplied whenever the slot count, the selection or the layout
                // version changes.
                if (slots != _eyeSlots || selected != _eyeSpell || _eyeVersion != StaffVisuals.Version)
                {
                    _eyeSlots = slots;
                    _eyeSpell = selected;
                    _eyeVersion = StaffVisuals.Version;
                    StaffVisuals.ApplyEye(transform, slots, selected, _eyeOriginal);
                }
            }
            catch (Exception e)
            {
                Log.Once("RuneView.Update", e);
            }
        }

        private int _eyeSlots = -1;
        private string _eyeSpell = "?";
        private int _eyeVersion;
        /// <summary>
        /// Owned by this component and passed to every ApplyEye call, so its contents last between
        /// calls.
        /// </summary>
        private readonly Dictionary<ParticleSystem, ParticleSystem.MinMaxGradient> _eyeOriginal =
            new Dictionary<ParticleSystem, ParticleSystem.MinMaxGradient>();

        /// Where the worn runes live: the player ZDO when held by a player, otherwise the
        /// item's own custom data.
        private string Read(out int slots, out string selected)
        {
            // Every early return gives 0 slots and no selection.
            slots = 0;
            selected = null;
            if (!_resolved)
            {
                _resolved = true;
                _player = GetComponentInParent<Player>();
                // A dropped item is looked for only when no player is a parent, so a held staff
                // always reads the player's ZDO.
                _drop = _player == null ? GetComponentInParent<ItemDrop>() : null;
            }

            if (_player != null)
            {
                ZNetView netView = _player.GetComponent<ZNetView>();
                if (netView == null || !netView.IsValid())
                {
                    return "";
                }
                ZDO zdo = netView.GetZDO();
                slots = zdo.GetInt(RuneSync.SlotsKey, 0);
                selected = zdo.GetString(RuneSync.SelectedKey, "");
                // RuneSync stores "" for no selection; it turns back into null here, matching the
                // null that SpellBook.Selected can return for a dropped staff.
                selected = selected.Length > 0 ? selected : null;
                return zdo.GetString(RuneSync.ZdoKey, "");
            }

            if (_drop != null && _drop.m_itemData?.m_customData != null)
            {
                slots = GaldrStaff.SlotCount(_drop.m_itemData);
                selected = Magic.SpellBook.Selected(_drop.m_itemData);
                // Formats the same rune list that RuneSync writes, so held and dropped staffs show
                // their runes alike.
                return Parsing.FormatSpells(GaldrStaff.ShownRunes(_drop.m_itemData));
            }

            return "";
        }

        /// <summary>
        /// Slots whose row height is below the lower hand-gap bound are filled first, lowest first,
        /// then the rest; within each group every slot takes face 0 before any slot takes face 1.
        /// </summary>
        private void Show(List<Rune> glyphs)
        {
            int faces = Mathf.Clamp(PluginConfig.RuneFaces.Value, 1, 3);

            List<float> heights = Layout.RuneRowsFromTop(_slots.Count, PluginConfig.RuneStart.Value,
                                                          PluginConfig.RuneSpacing.Value,
                                                          PluginConfig.HandGapFrom.Value,
                                                          PluginConfig.HandGapTo.Value);
            float weaponMax = Mathf.Min(PluginConfig.HandGapFrom.Value, PluginConfig.HandGapTo.Value);

            var weapon = new List<int>();
            var loose = new List<int>();
            // Slots without a computed height join neither group and are never lit.
            for (int index = 0; index < _slots.Count && index < heights.Count; index++)
            {
                (heights[index] < weaponMax ? weapon : loose).Add(index);
            }
            weapon.Sort((a, b) => heights[a].CompareTo(heights[b]));
            loose.Sort((a, b) => heights[a].CompareTo(heights[b]));

            // Example with weapon slots 0 and 1, loose slots 2 and 3, two faces and heights rising
            // with the index: the cells are (0,0),(1,0),(0,1),(1,1),(2,0),(3,0),(2,1),(3,1), and
            // three glyphs light the first three.
            var cells = new List<KeyValuePair<int, int>>(); // (slot, face) in fill order
            foreach (List<int> group in new[] { weapon, loose })
            {
                for (int face = 0; face < faces; face++)
                {
                    foreach (int slot in group)
                    {
                        cells.Add(new KeyValuePair<int, int>(slot, face));
                    }
                }
            }

            // The fixed width of 3 matches the clamp on faces.
            var lit = new bool[_slots.Count, 3];
            // Glyphs beyond the available cells are not shown.
            for (int index = 0; index < glyphs.Count && index < cells.Count; index++)
            {
                int slot = cells[index].Key;
                int face = cells[index].Value;
                lit[slot, face] = true;

                Renderer[] renderers = _renderers[slot];
                if (face < renderers.Length)
                {
                    // Renderer.sharedMaterial, so no material copies are instantiated.
                    renderers[face].sharedMaterial = StaffVisuals.GlyphMaterial(glyphs[index]);
                }
            }

            for (int index = 0; index < _slots.Count; index++)
            {
                bool any = false;
                Renderer[] renderers = _renderers[index];
                // Renderers past the third are left as they are.
                for (int face = 0; face < renderers.Length && face < 3; face++)
                {
                    renderers[face].enabled = lit[index, face];
                    any |= lit[index, face];
                }
                // A slot with no lit face is deactivated; the check skips redundant SetActive
                // calls.
                if (_slots[index].activeSelf != any)
                {
                    _slots[index].SetActive(any);
                }
            }

            Log.Debug($"Runes on '{name}' ({(_player != null ? _player.GetPlayerName() : _drop != null ? "dropped" : "?")}): {glyphs.Count} lit");
        }
    }
}
