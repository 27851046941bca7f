/*
 * Draws a ring of rune glyphs on the ground where an aimed Arcane Explosion would land, for the
 * local player only. Each frame Update decides whether the ring may show, then finds the centre
 * with the same camera raycast that ArcaneNova.Cast uses. It works out the ring's radius from
 * config and the staff's level, grows the shared pool of glyph quads through Ensure, and places
 * each glyph around the centre, snapped to the ground. The root object, the pool and the quad mesh
 * are all static and built lazily. Glyphs that are no longer needed are switched off, never
 * destroyed.
 */
using System.Collections.Generic;
using GaldrMagic.Core;
using GaldrMagic.Staff;
using UnityEngine;

namespace GaldrMagic.Magic
{
    /// <summary>
    /// Arcane Explosion's ring of floating rune glyphs around the aim point. Cosmetic glyphs:
    /// no colliders, no handlers, hidden during astral projection.
    /// </summary>
    internal static class ArcanePreview
    {
        /// <summary>
        /// Spacing is the target arc length in metres between neighbouring glyphs, and sets how
        /// many of them fill the ring's circumference.
        /// </summary>
        private const float Spacing = 1.1f;
        private const float RuneSize = 0.42f;
        /// <summary>
        /// This is the tangential speed of the glyphs along the rim. Update divides it by the
        /// radius, so small and large rings move equally fast on the ground.
        /// </summary>
        private const float MetresPerSecond = 0.8f;

        /// <summary>
        /// These layers match the aim mask in ArcaneNova.Cast, so the ring centres on the same
        /// point the blast will use, characters included.
        /// </summary>
        private static readonly int AimMask = LayerMask.GetMask("Default", "static_solid", "terrain", "piece",
            "character", "character_net");
        /// <summary>
        /// The ground snap leaves out the character layers, so glyphs rest on terrain and pieces
        /// rather than on creatures standing in the ring.
        /// </summary>
        private static readonly int GroundMask = LayerMask.GetMask("Default", "static_solid", "terrain", "piece");
        /// <summary>
        /// Glyph index i takes the enum value at i modulo the enum's length, so a ring larger than
        /// the enum cycles the runes in order.
        /// </summary>
        private static readonly Rune[] Glyphs = (Rune[])System.Enum.GetValues(typeof(Rune));
        /// <summary>
        /// This pool only grows. Its first count entries are active each frame and the rest are
        /// disabled.
        /// </summary>
        private static readonly List<Transform> Runes = new List<Transform>();

        private static GameObject _root;
        private static Mesh _quad;
        /// <summary>
        /// The shared ring angle in radians. It decreases every frame, so the ring turns in the
        /// negative angle direction.
        /// </summary>
        private static float _turn;

        public static void Update()
        {
            Player player = Player.m_localPlayer;
            ItemDrop.ItemData weapon = player != null ? player.GetCurrentWeapon() : null;
            // The ring needs every condition to hold: the preview is enabled, a live local player
            // is holding a staff with the "light" spell selected, and no projection, inventory,
            // map or menu is open.
            bool show = PluginConfig.ArcaneShowPreview.Value && player != null && !player.IsDead()
                && GaldrStaff.Is(weapon) && SpellBook.Selected(weapon) == "light"
                && !AstralProjection.Active && !InventoryGui.IsVisible() && !Minimap.IsOpen() && !Menu.IsVisible();
            if (!show)
            {
                // When the ring is hidden, the root is deactivated and kept with its pool, so
                // showing it again costs no allocation.
                if (_root != null && _root.activeSelf)
                {
                    _root.SetActive(false);
                }
                return;
            }

            if (_root == null)
            {
                _root = new GameObject("dgm_arcane_preview");
                // The root survives scene loads, so the pooled glyphs and their materials are
                // built once per session.
                Object.DontDestroyOnLoad(_root);
            }

            Camera cam = Utils.GetMainCamera();
            Vector3 eye = cam != null ? cam.transform.position : player.GetEyePoint();
            Vector3 dir = cam != null ? cam.transform.forward : player.transform.forward;
            float range = PluginConfig.ArcaneRange.Value;
            // The ray reaches 5 m past the configured range. If it hits nothing, the centre is the
            // point exactly range metres along the view.
            Vector3 centre = Physics.Raycast(eye, dir, out RaycastHit hit, range + 5f, AimMask)
                ? hit.point
                : eye + dir * range;

            int level = GaldrStaff.LevelOf(weapon);
            float radius = Mathf.Max(0.5f, PluginConfig.ArcaneRadius.Value
                * PluginConfig.Spell["light"].SizeAt(false, level));
            // This is the circumference divided by the spacing, clamped to 6–96. A 5 m radius
            // gives 31.4/1.1 ≈ 28.6, rounded to 29 glyphs. A 0.5 m ring still gets 6.
            int count = Mathf.Clamp(Mathf.RoundToInt((2f * Mathf.PI * radius) / Spacing), 6, 96);
            // Ensure parents new quads to _root, so it must run after the root is created above.
            Ensure(count);

            // This is angular speed ω = v / r times the frame time. A 4 m ring turns 0.8/4 = 0.2
            // rad per second.
            _turn -= MetresPerSecond / radius * Time.deltaTime;
            // All glyphs share one rotation derived from the camera each frame, so they stay
            // turned toward the view as it moves. The fallback is the identity rotation when there
            // is no camera.
            Quaternion face = cam != null ? cam.transform.rotation : Quaternion.identity;
            for (int i = 0; i < Runes.Count; i++)
            {
                Transform rune = Runes[i];
                bool on = i < count;
                if (rune.gameObject.activeSelf != on)
                {
                    rune.gameObject.SetActive(on);
                }
                if (!on)
                {
                    continue;
                }
                // Glyphs are spaced evenly by index over a full turn and offset by the shared
                // angle, so the whole ring rotates as one.
                float angle = _turn + (2f * Mathf.PI) * i / count;
                Vector3 p = centre + new Vector3(Mathf.Cos(angle) * radius, 0f, Mathf.Sin(angle) * radius);
                // The probe starts 6 m above the ring point and reaches 14 m down, so it finds
                // ground from 6 m above to 8 m below. If it misses, the glyph keeps the centre's
                // height.
                if (Physics.Raycast(p + Vector3.up * 6f, Vector3.down, out RaycastHit ground, 14f, GroundMask))
                {
                    p.y = ground.point.y;
                }
                // The 0.26 m lift keeps each glyph floating above the surface instead of cutting
                // into it.
                rune.position = p + Vector3.up * 0.26f;
                rune.rotation = face;
            }
            if (!_root.activeSelf)
            {
                _root.SetActive(true);
            }
        }

        private static void Ensure(int count)
        {
            while (Runes.Count < count)
            {
                // A new glyph's rune is picked by its pool index, so every slot keeps the same
                // rune for the whole session.
                Rune rune = Glyphs[Runes.Count % Glyphs.Length];
                GameObject quad = new GameObject("rune" + Runes.Count,
                    typeof(MeshFilter), typeof(MeshRenderer));
                quad.transform.SetParent(_root.transform, false);
                // The width is 0.8 of RuneSize (0.336 / 0.42), so each glyph is a fixed upright
                // rectangle.
                quad.transform.localScale = new Vector3(0.336f, RuneSize, 1f);
                quad.GetComponent<MeshFilter>().sharedMesh = Quad();
                MeshRenderer renderer = quad.GetComponent<MeshRenderer>();
                renderer.sharedMaterial = StaffVisuals.GlyphMaterial(rune);
                // These decorative quads neither cast nor receive shadows.
                renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                renderer.receiveShadows = false;
                Runes.Add(quad.transform);
            }
        }

        private static Mesh Quad()
        {
            // All glyphs share one lazily built mesh.
            if (_quad != null)
            {
                return _quad;
            }
            _quad = new Mesh { name = "dgm_preview_quad" };
            _quad.vertices = new[]
            {
                new Vector3(-0.5f, -0.5f, 0f), new Vector3(0.5f, -0.5f, 0f),
                new Vector3(-0.5f, 0.5f, 0f), new Vector3(0.5f, 0.5f, 0f)
            };
            _quad.uv = new[] { new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(0f, 1f), new Vector2(1f, 1f) };
            _quad.triangles = new[] { 0, 2, 1, 2, 3, 1 };
            _quad.RecalculateNormals();
            _quad.RecalculateBounds();
            return _quad;
        }
    }
}
