/*
 * Builds visual children under a staff prefab's "attach" transform, then moves and recolours them
 * as settings and spells change. Build takes the mesh with the most vertices as the shaft, picks a
 * tip (the Evergrowth Staff's seed centre if found, else a shaft end) and stores Tip, Bottom and
 * Up. It then creates the copied eye, its plain twin, hidden spell accents and orbs, and ten
 * inactive rune holders. ApplyLayout and ApplyEye find these pieces by name and place, size and
 * show them. Both do nothing for pieces that are missing, so Build must run first.
 */
using System.Collections.Generic;
using GaldrMagic.Core;
using GaldrMagic.Magic;
using GaldrMagic.Tools;
using UnityEngine;
using GCore = GaldrMagic.Core;
using Prefabs = GaldrMagic.Tools.Prefabs;

namespace GaldrMagic.Staff
{
    /// <summary>
    /// Visual pieces of The Galdr Staff, all under the copied "attach" transform:
    /// the glowing eye on the tip of the shaft, the spell accents around it, and the
    /// spell-slot runes along the shaft.
    /// </summary>
    internal static class StaffVisuals
    {
        /// <summary>
        /// Child names that ApplyLayout and ApplyEye look up with Find, so the names set in Build
        /// must stay in step with these.
        /// </summary>
        public const string EyeName = "dgm_eye";
        public const string PlainEyeName = "dgm_eye_plain";
        public const string EyeLightName = "dgm_eyelight";
        public const string RunesName = "dgm_runes";
        /// <summary>
        /// Rune holders are named this prefix plus the slot index, as in "dgm_rune_0"; glyph
        /// textures and materials reuse it followed by the rune's name.
        /// </summary>
        public const string SlotPrefix = "dgm_rune_";

        private static readonly Color Purple = new Color(0.62f, 0.22f, 1f, 1f);

        /// <summary>Bumped by Changed() whenever the slots or masteries change.</summary>
        public static int Version { get; private set; } = 1;

        // Where the eye and the runes along the shaft are aimed, set by Build() from the shaft
        // mesh -- in 'attach' space, since that's what they're parented under.
        // Defaults are only used if there is no mesh to measure.
        public static Vector3 Tip { get; private set; } = new Vector3(0f, 0f, 0.8f);
        /// <summary>
        /// Stays at the origin until Build measures a shaft.
        /// </summary>
        public static Vector3 Bottom { get; private set; } = Vector3.zero;
        /// <summary>
        /// With the default Tip this puts the eye 0.8 along +Z; Build replaces it with the
        /// normalized bottom-to-top shaft direction.
        /// </summary>
        public static Vector3 Up { get; private set; } = Vector3.forward;

        /// <summary>
        /// Called when slots, masteries or rune brightness change: bumps Version and pushes the
        /// current brightness into the shared glyph materials, so every rune quad is recoloured at
        /// once.
        /// </summary>
        public static void Changed()
        {
            Version++;
            UpdateGlyphColours();
        }

        // X/Y/Z offsets in the staff tuner move the eye too
        private static Vector3 EyePosition()
        {
            // The X and Y offsets move along attach's own axes, while Z slides along the shaft,
            // e.g. Up (0,0,1) with offsets (0.01, 0, 0.05) moves the eye to Tip + (0.01, 0, 0.05).
            return Tip
                 + new Vector3(PluginConfig.EyeOffsetX.Value, PluginConfig.EyeOffsetY.Value, 0f)
                 + Up * PluginConfig.EyeOffsetZ.Value;
        }

        /// <summary>
        /// How big the eye/halo is drawn for a staff holding this many slots: scaled between
        /// the minimum and full size by where the slot count sits among all staff levels.
        /// </summary>
        public static float EyeScaleFor(int slots)
        {
            // Starts at int.MaxValue so the first level's slot count always replaces it.
            var smallest = int.MaxValue;
            var biggest = 0;
            // The Max(1, …) keeps at least level 1 in the loop, so smallest and biggest are always
            // set even if the level setting is zero or negative.
            for (var level = 1; level <= Mathf.Max(1, PluginConfig.MaxStaffLevel.Value); level++)
            {
                var n = PluginConfig.SlotsAt(level);
                smallest = Mathf.Min(smallest, n);
                biggest = Mathf.Max(biggest, n);
            }
            // Where the slot count sits between the fewest and most slots, e.g. levels with 1, 3
            // and 5 slots and slots = 3 give 0.5. With EyeMinScale 0.5 and EyeScale 1, the eye
            // comes out at Lerp(0.5, 1, 0.5) = 0.75. Counts outside the range clamp to 0 or 1, and
            // if every level has the same count the eye is full size.
            var head = biggest > smallest
                ? Mathf.Clamp01((slots - smallest) / (float)(biggest - smallest))
                : 1f;
            return PluginConfig.EyeScale.Value * Mathf.Lerp(PluginConfig.EyeMinScale.Value, 1f, head);
        }

        /// <summary>
        /// Sets the eye to the spell's colour (or the idle colour), swaps between the plain
        /// and the active eye, and shows only the accents that belong to the spell.
        /// </summary>
        public static void ApplyEye(Transform attach, int slots, string spell,
            Dictionary<ParticleSystem, ParticleSystem.MinMaxGradient> original)
        {
            var eye = attach.Find(EyeName);
            var plain = attach.Find(PlainEyeName);
            // Nothing is done without the eye; the plain eye may be missing and is passed on as
            // null.
            if (eye == null) return;

            var colour = spell != null ? GaldrMagic.UI.SpellIcons.ColourOf(spell) : DefaultEyeColour;
            // The fade target changes only when a spell is given; with no spell the fade component
            // keeps its previous target and EyeSwap is told the spell is inactive.
            if (spell != null)
            {
                var fade = eye.GetComponent<EyeFade>();
                if (fade == null) fade = eye.gameObject.AddComponent<EyeFade>();
                fade.SetTarget(colour);
            }
            var swap = attach.GetComponent<EyeSwap>();
            if (swap == null) swap = attach.gameObject.AddComponent<EyeSwap>();
            // Both components are added on first use and reused afterwards, so repeated calls keep
            // one of each.
            swap.Set(eye, plain, EyeScaleFor(slots), spell != null);

            var accents = attach.Find(AccentsName);
            if (accents != null)
            {
                // An accent is shown only when it belongs to the current spell
                foreach (Transform child in accents)
                {
                    var orb = child.GetComponent<OrbSpin>();
                    // Accents built by AddAccent match by their name suffix, and orbs from AddOrb
                    // match by the OrbSpin's Spell. So both "light" orbs show together for the
                    // light spell, and with no spell everything hides.
                    var show = spell != null && (child.name == $"{AccentPrefix}{spell}"
                                                 || orb != null && orb.Spell == spell);
                    // Orbs scale alongside the eye on small staffs
                    var size = child.localScale;
                    // The division cancels the global EyeScale from EyeScaleFor, so orbs follow
                    // only the slot-based shrink times their own size and factor. For example,
                    // OrbSize 0.2, Factor 5 and head scale 0.75 give 0.75. The 0.01 floor avoids
                    // dividing by zero.
                    if (orb != null)
                        size = Vector3.one * PluginConfig.OrbSize(orb.Spell) * orb.Factor * EyeScaleFor(slots)
                             / Mathf.Max(0.01f, PluginConfig.EyeScale.Value);
                    else if (child.name.StartsWith(AccentPrefix))
                    {
                        // Accents have no OrbSpin, so their spell comes from the name; a size
                        // setting at its default gives 1, the accent's built scale.
                        var spellName = child.name.Substring(AccentPrefix.Length);
                        size = Vector3.one * PluginConfig.OrbSize(spellName) / PluginConfig.OrbSizeDefault(spellName);
                    }
                    var accentFade = child.GetComponent<AccentFade>();
                    if (accentFade == null) accentFade = child.gameObject.AddComponent<AccentFade>();
                    accentFade.SetSize(size); // applied on hide OR show, so the tuner shows the new size
                    if (show) accentFade.Show();
                    else accentFade.Hide();
                }
            }
        }

        // ------------------ eye ------------------

        private static Mesh _quad;
        // One glyph material per rune, shared by everything that draws runes
        private static Material[] _glyphMaterials;

        public static readonly Color DefaultEyeColour = new Color(1f, 0.19f, 0.86f);
        /// <summary>Colour of the empty-state halo, kept next to the other eye colours.</summary>
        public static readonly Color EmptyEyeColour = new Color(0.62f, 0.22f, 1f);

        private static readonly string[] EyeParts = { "Blackhole", "Blackhole edge", "Blackhole edge (1)" };

        private static void BuildEye(Transform attach)
        {
            // The eye root is centred on Tip and turned so its local up runs along the shaft;
            // ApplyLayout later moves it to EyePosition.
            var root = new GameObject(EyeName);
            root.transform.SetParent(attach, false);
            root.transform.localPosition = Tip;
            root.transform.localRotation = Quaternion.FromToRotation(Vector3.up, Up);

            // Copied from the Galdr Table's effects: the glow sphere and its two rings,
            // placed relative to the sphere. The drips are left out.
            var tableEffects = Prefabs.Find("piece_magetable");
            // Each lookup falls back to null, so a missing table, Effects child or Blackhole
            // sphere leads to the warning branch rather than an exception.
            var effects = tableEffects != null ? tableEffects.transform.Find("Effects") : null;
            var source = effects != null ? effects.Find("Blackhole") : null;
            var copied = new List<string>();
            if (source != null)
            {
                foreach (var part in EyeParts)
                {
                    var auraPart = effects.Find(part);
                    if (auraPart == null) continue;
                    // Each part is a sibling under the table's Effects. Subtracting the sphere's
                    // position puts the sphere at the eye root's origin and keeps the rings where
                    // they sat relative to it on the table.
                    var instance = Object.Instantiate(auraPart.gameObject, root.transform, false);
                    instance.name = "dgm_" + auraPart.name;
                    instance.SetActive(true);
                    instance.transform.localPosition = auraPart.localPosition - source.localPosition;
                    instance.transform.localRotation = auraPart.localRotation;
                    instance.transform.localScale = auraPart.localScale;
                    foreach (var ps in instance.GetComponentsInChildren<ParticleSystem>(true))
                    {
                        var main = ps.main;
                        // Hierarchy scaling lets the eye's transform scale the particles, and
                        // local simulation keeps emitted particles moving with the staff instead
                        // of trailing in world space.
                        main.scalingMode = ParticleSystemScalingMode.Hierarchy;
                        main.simulationSpace = ParticleSystemSimulationSpace.Local;
                    }
                    // The table's hum stays on the table
                    foreach (var audio in instance.GetComponentsInChildren<AudioSource>(true))
                        Object.DestroyImmediate(audio);
                    copied.Add(auraPart.name);
                }
            }
            else
                Log.Warning("Galdr Staff: the Galdr Table's eye (piece_magetable/Effects/Blackhole) wasn't found; the tip only gets a purple light.");

            // The light is created even when nothing was copied, so the tip still glows;
            // ApplyLayout sets its range and can disable it.
            var light = new GameObject(EyeLightName);
            light.transform.SetParent(root.transform, false);
            var pointLight = light.AddComponent<Light>();
            pointLight.type = LightType.Point;
            pointLight.color = DefaultEyeColour;
            pointLight.intensity = 1.5f;
            pointLight.shadows = LightShadows.None;

            Log.Debug($"Galdr Staff eye: copied {(copied.Count > 0 ? string.Join(", ", copied) : "nothing")} from piece_magetable/Effects (no drips), plus a purple point light");
        }

        // ------------------ accents: spell orbs at the tip ------------------

        public const string AccentsName = "dgm_accents";
        public const string AccentPrefix = "dgm_accent_";

        /// <summary>
        /// Each spell's particle effects from the game, at the eye, built once and hidden
        /// until ApplyEye shows the ones for the current spell.
        /// </summary>
        private static void BuildAccents(Transform attach)
        {
            // All accents and orbs share this parent, which ApplyLayout moves to EyePosition, so
            // their own local positions stay around the eye.
            var accents = new GameObject(AccentsName);
            accents.transform.SetParent(attach, false);
            accents.transform.localPosition = Tip;

            var made = new List<string>();
            // Each accent copies named effect children of an item prefab by path; paths that
            // aren't found are skipped, and a spell with none found gets no accent.
            AddAccent(accents.transform, "frost", "MaceSilver",
                new[] { "attach/effects/soft cloud", "attach/effects/vfx_BloodHit 1" }, made);
            AddAccent(accents.transform, "fireball", "StaffFireball",
                new[] { "attach/equiped/flames", "attach/equiped/embers" }, made);
            AddAccent(accents.transform, "heal", "StaffGreenRoots",
                new[] { "attach/default/glow/Spores" }, made, new Color(1f, 0.85f, 0.35f), whiten: true);

            // The fireball orb uses only the prefab's "attach" child; the lightning orb falls back
            // to the Thunderblood projectile's absence by using the lightning staff's projectile.
            AddOrb(accents.transform, "fireball", Prefabs.Find("MemorialCoal"), null, made, childPath: "attach", spins: true);
            AddOrb(accents.transform, "frost", ProjectileOf("StaffIceShards"), null, made, spins: true);
            var bolt = Prefabs.Find("staff_thunderblood_projectile");
            AddOrb(accents.transform, "lightning", bolt != null ? bolt : ProjectileOf("StaffLightning"), null, made, spins: true);
            AddOrb(accents.transform, "root", Prefabs.Find("fx_RootAshlands"), null, made, loop: true);
            AddOrb(accents.transform, "poison", Prefabs.Find("oozebomb_explosion"), null, made, loop: true);
            AddOrb(accents.transform, "heal", ProjectileOf("StaffGreenRoots"),
                new Color(1f, 0.85f, 0.35f), made, whiten: true);
            AddOrb(accents.transform, "light", Prefabs.Find("aoe_nova"),
                new Color(0.7f, 0.25f, 1f), made, loop: true); // purple, like the eye
            // A second "light" orb made from the fireball projectile, with its flame children
            // stripped, tinted purple and drawn five times the light spell's orb size. The "~ball"
            // suffix keeps its name apart from the nova orb.
            AddOrb(accents.transform, "light", ProjectileOf("StaffFireball"), new Color(0.7f, 0.25f, 1f), made,
                factor: 5f, strip: new[] { "flames", "flames_world" }, part: "ball");
            Log.Debug("Galdr Staff eye accents: " + (made.Count > 0 ? string.Join("; ", made) : "none found"));
        }

        /// <summary>
        /// A staff's projectile prefab, taken from the attack of the staff item.
        /// </summary>
        private static GameObject ProjectileOf(string staff)
        {
            // Returns null if the item prefab is missing, has no ItemDrop, or any link down to the
            // attack's projectile is null.
            var item = Prefabs.Find(staff);
            if (item == null) return null;
            var drop = item.GetComponent<ItemDrop>();
            return drop?.m_itemData?.m_shared?.m_attack?.m_attackProjectile;
        }

        /// <summary>
        /// A prefab's whole visual as an orb: mechanics stripped, the effects' own palette kept
        /// unless tinted; 'childPath' selects one child instead of the whole prefab.
        /// </summary>
        private static void AddOrb(Transform root, string spell, GameObject source, Color? tint,
            List<string> made, bool loop = false, string childPath = null, float factor = 1f,
            string[] strip = null, string part = null, bool whiten = false, Quaternion? rotation = null,
            bool spins = true)
        {
            // With childPath set, only that child is copied; if it isn't there, source becomes
            // null and no orb is made.
            if (source != null && childPath != null)
            {
                var child = source.transform.Find(childPath);
                source = child != null ? child.gameObject : null;
            }

            if (source == null) return;

            // Named "dgm_orb_<spell>", plus "~<part>" when a part is given, e.g.
            // "dgm_orb_light~ball".
            var orb = new GameObject($"dgm_orb_{spell}{(part != null ? "~" + part : "")}");
            orb.transform.SetParent(root, false);

            // The copy is reset to the orb's origin at unit scale with the optional rotation, so
            // its size comes only from what ApplyEye sets on the orb holder.
            var copy = Object.Instantiate(source, orb.transform, false);
            copy.name = source.name;
            copy.transform.localPosition = Vector3.zero;
            copy.transform.localRotation = rotation ?? Quaternion.identity;
            copy.transform.localScale = Vector3.one;
            // Activated so inactive prefab children render once the orb holder itself is shown.
            copy.SetActive(true);
            // 'strip' removes child objects of the copy by name
            foreach (var path in strip ?? new string[0])
            {
                // DestroyImmediate removes each child at once, so the component sweeps below no
                // longer see anything under it.
                var child = copy.transform.Find(path);
                if (child != null) Object.DestroyImmediate(child.gameObject);
            }

            // AoePoison's dripping-pool part
            var pool = copy.transform.Find("splash spawner");
            if (pool != null) Object.DestroyImmediate(pool.gameObject);

            // Only the visuals stay: no scripts, physics, sound or lights
            foreach (var mb in copy.GetComponentsInChildren<MonoBehaviour>(true))
                Object.DestroyImmediate(mb);
            foreach (var rb in copy.GetComponentsInChildren<Rigidbody>(true))
                Object.DestroyImmediate(rb);
            foreach (var col in copy.GetComponentsInChildren<Collider>(true))
                Object.DestroyImmediate(col);
            foreach (var audio in copy.GetComponentsInChildren<AudioSource>(true))
                Object.DestroyImmediate(audio);
            foreach (var light in copy.GetComponentsInChildren<Light>(true))
                Object.DestroyImmediate(light);

            foreach (var ps in copy.GetComponentsInChildren<ParticleSystem>(true))
            {
                var main = ps.main;
                main.scalingMode = ParticleSystemScalingMode.Hierarchy;
                main.simulationSpace = ParticleSystemSimulationSpace.Local;
                // Looping and prewarm keep one-shot effects, such as the nova and explosions,
                // playing and already filled when the orb first appears.
                if (loop) { main.loop = true; main.prewarm = true; }
            }

            if (tint != null && whiten) ArcaneNova.TintFully(copy, tint.Value);
            else if (tint != null) ArcaneNova.Tint(copy, tint.Value);

            // ApplyEye reads Spell to match the orb and Factor to size it.
            var spin = orb.AddComponent<OrbSpin>();
            spin.Spell = spell;
            spin.Factor = factor;
            spin.Spins = spins;
            // Orbs start hidden; ApplyEye's AccentFade decides when they show.
            orb.SetActive(false);
            made.Add($"{spell} orb from {source.name}{(strip != null ? " without " + string.Join("/", strip) : "")}");
        }

        private static void AddAccent(Transform root, string spell, string prefab, string[] paths,
            List<string> made, Color? tint = null, bool whiten = false)
        {
            var source = Prefabs.Find(prefab);
            // The source's "attach" child is the frame the pieces are measured in; without it no
            // accent is made.
            var attach = source != null ? source.transform.Find("attach") : null;
            if (attach == null) return;

            var pieces = new List<Transform>();
            var centre = Vector3.zero;
            foreach (var path in paths)
            {
                var piece = source.transform.Find(path);
                if (piece == null) continue;
                pieces.Add(piece);
                // Sums each found piece's position in attach space; divided by the count below,
                // this gives their average.
                centre += attach.InverseTransformPoint(piece.position);
            }
            if (pieces.Count == 0) return;
            // For example, pieces at (0,0,1) and (0,0,1.2) average to (0,0,1.1), so their copies
            // sit at −0.1 and +0.1 around the eye.
            centre /= pieces.Count;

            var accent = new GameObject($"{AccentPrefix}{spell}");
            accent.transform.SetParent(root, false);
            foreach (var piece in pieces)
            {
                var copy = Object.Instantiate(piece.gameObject, accent.transform, false);
                copy.name = piece.name;
                copy.SetActive(true); // copies of an inactive piece arrive inactive

                // Placed as in the source prefab, relative to its 'attach' and the pieces' centre
                copy.transform.localPosition = attach.InverseTransformPoint(piece.position) - centre;
                // Rotation and world scale are carried over from the source, so the copy keeps its
                // look even though its new parent chain differs.
                copy.transform.localRotation = Quaternion.Inverse(attach.rotation) * piece.rotation;
                copy.transform.localScale = piece.lossyScale;

                foreach (var audio in copy.GetComponentsInChildren<AudioSource>(true))
                    Object.DestroyImmediate(audio);
                foreach (var light in copy.GetComponentsInChildren<Light>(true))
                    Object.DestroyImmediate(light);
            }

            if (tint != null && whiten) ArcaneNova.TintFully(accent, tint.Value);
            else if (tint != null) ArcaneNova.Tint(accent, tint.Value);

            // Accents also start hidden until ApplyEye shows the one for the current spell.
            accent.SetActive(false);
            made.Add($"{spell} from {prefab} ({pieces.Count} part(s))");
        }

        // ------------------ runes: shaft slots ------------------

        private static void BuildRunes(Transform attach)
        {
            var root = new GameObject(RunesName);
            root.transform.SetParent(attach, false);

            // One rune holder per slot, dgm_rune_0 the topmost, each with three quads around the shaft
            for (var slot = 0; slot < Spells.MaxRuneSlots; slot++)
            {
                var holder = new GameObject(SlotPrefix + slot);
                holder.transform.SetParent(root.transform, false);
                for (var k = 0; k < 3; k++)
                {
                    var quad = new GameObject("q" + k);
                    quad.transform.SetParent(holder.transform, false);
                    // All quads share one mesh and share materials, so changing a glyph material
                    // recolours every rune using it.
                    quad.AddComponent<MeshFilter>().sharedMesh = Quad();
                    var r = quad.AddComponent<MeshRenderer>();
                    r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    r.receiveShadows = false;
                    r.sharedMaterial = GlyphMaterial(GCore.Rune.Isa);
                }
                holder.SetActive(false);
            }
        }

        public static void ApplyLayout(Transform attach)
        {
            foreach (var name in new[] { EyeName, PlainEyeName })
            {
                // The eye and its plain twin are placed the same way, so swapping between them
                // doesn't move the tip.
                var tipPiece = attach.Find(name);
                if (tipPiece == null) continue;
                tipPiece.localPosition = EyePosition();
                // The eye's own light; a range of 0 turns it off
                var light = tipPiece.Find(EyeLightName);
                var pointLight = light != null ? light.GetComponent<Light>() : null;
                if (pointLight != null)
                {
                    var range = PluginConfig.EyeLightRange.Value;
                    // Ranges up to 0.01 switch the light off but still set a range of at least
                    // 0.01.
                    pointLight.enabled = range > 0.01f;
                    pointLight.range = Mathf.Max(0.01f, range);
                }
            }

            var accents = attach.Find(AccentsName);
            if (accents != null) accents.localPosition = EyePosition();

            var holders = attach.Find(RunesName);
            if (holders == null) return;

            // Distances from the tip for each of the ten rows, from the start, spacing and
            // hand-gap settings; only as many holders as there are rows get placed.
            var rows = Layout.RuneRowsFromTop(Spells.MaxRuneSlots, PluginConfig.RuneStart.Value,
                PluginConfig.RuneSpacing.Value, PluginConfig.HandGapFrom.Value, PluginConfig.HandGapTo.Value);

            // A direction across the shaft: world right flattened onto the plane square to Up, or
            // forward if Up runs almost along right. It is then turned about the shaft by
            // RuneAngle.
            var across = Vector3.ProjectOnPlane(Vector3.right, Up);
            if (across.sqrMagnitude < 0.0001f) across = Vector3.ProjectOnPlane(Vector3.forward, Up);
            across = Quaternion.AngleAxis(PluginConfig.RuneAngle.Value, Up) * across.normalized;

            var centreOffset = new Vector3(PluginConfig.RuneOffsetX.Value, PluginConfig.RuneOffsetY.Value, 0f);
            var size = PluginConfig.RuneSize.Value;
            var radius = PluginConfig.RuneRadius.Value;
            // Only 1 to 3 faces are used, since each holder has three quads; extra quads are
            // hidden, not removed.
            var faces = Mathf.Clamp(PluginConfig.RuneFaces.Value, 1, 3);

            for (var slot = 0; slot < holders.childCount && slot < rows.Count; slot++)
            {
                var holder = holders.GetChild(slot);
                // Rows are measured down the shaft from the tip, e.g. a row of 0.1 puts the holder
                // 0.1 below Tip along Up, then shifted by the X/Y offset.
                holder.localPosition = Tip - Up * rows[slot] + centreOffset;
                holder.localRotation = Quaternion.identity;
                for (var k = 0; k < holder.childCount; k++)
                {
                    var face = holder.GetChild(k);
                    var on = k < faces;
                    if (face.gameObject.activeSelf != on) face.gameObject.SetActive(on);

                    // Faces spread evenly around the shaft, e.g. three faces at 0°, 120° and 240°
                    // from the across direction.
                    var direction = Quaternion.AngleAxis(360f / faces * k, Up) * across;
                    face.localPosition = direction * (radius + 0.004f); // the staff's radius, out to the rim
                    // Each quad's local Z points back at the shaft axis and its up follows the
                    // shaft; it is 0.8 of the rune size wide and a full size tall.
                    face.localRotation = Quaternion.LookRotation(-direction, Up);
                    face.localScale = new Vector3(size * 0.8f, size, 1f);
                }
            }
        }

        // ------------------ mesh ------------------

        // Measures the staff's shaft under its "attach" transform and builds the eye,
        // accents and runes along it.
        public static void Build(GameObject prefab)
        {
            // Falls back to the prefab root when there is no "attach" child.
            var attach = prefab.transform.Find("attach") ?? prefab.transform;
            var shaft = ShaftOf(attach);
            // Without a shaft mesh nothing is built and Tip, Bottom and Up keep their previous
            // values.
            if (shaft == null || shaft.sharedMesh == null)
            {
                Log.Warning("Galdr Staff: no shaft mesh under 'attach'; no eye or runes.");
                return;
            }

            Axis(attach, shaft, out var bottom, out var top);

            // The eye goes where the Evergrowth Staff's seed sits, if it can be measured
            var seed = SeedPoint(out var source);
            var tip = seed ?? top;
            source ??= "the top of the shaft mesh";
            // The tip must end up nearer top than bottom, so the ends are swapped when it isn't.
            // That makes Up always point from the handle end toward the eye.
            if ((bottom - tip).sqrMagnitude < (top - tip).sqrMagnitude)
            { var swap = top; top = bottom; bottom = swap; } // whichever end the tip is nearer is the top
            Tip = tip;
            Bottom = bottom;
            Up = (top - bottom).normalized;

            Log.Debug($"Galdr Staff shape (in 'attach' space): shaft '{shaft.name}' mesh '{shaft.sharedMesh.name}' ({shaft.sharedMesh.vertexCount} verts), " +
                $"from {bottom.ToString("F3")} to {top.ToString("F3")} (axis {Up.ToString("F2")}, {(top - bottom).magnitude:0.00} m); eye at {tip.ToString("F3")} from {source}");

            // BuildEye and the rune layout read the Tip and Up just stored, so those assignments
            // must come before it.
            BuildEye(attach);

            // The plain copy of the same eye; the original starts hidden
            var tipEye = attach.Find(EyeName);
            if (tipEye != null)
            {
                // The plain eye is cloned from the finished eye, light included, and shown, while
                // the original eye is hidden until EyeSwap changes it.
                var plain = Object.Instantiate(tipEye.gameObject, attach, false);
                plain.name = PlainEyeName;
                plain.transform.localPosition = tipEye.localPosition;
                plain.transform.localRotation = tipEye.localRotation;
                plain.transform.localScale = tipEye.localScale;
                tipEye.gameObject.SetActive(false);
            }

            BuildAccents(attach);
            BuildRunes(attach);
            // Added last, after the runes it will find under 'attach' already exist.
            attach.gameObject.AddComponent<RuneView>();
        }

        // The mesh with the most vertices under 'attach' is taken as the shaft.
        private static MeshFilter ShaftOf(Transform attach)
        {
            MeshFilter biggest = null;
            foreach (var f in attach.GetComponentsInChildren<MeshFilter>(true))
            {
                if (f.sharedMesh == null) continue;
                // Meshless filters are skipped; on equal vertex counts the first one found is
                // kept.
                if (biggest == null || f.sharedMesh.vertexCount > biggest.sharedMesh.vertexCount) biggest = f;
            }
            return biggest;
        }

        // Endpoints of the shaft's major axis, in 'attach' coordinates: the shaft runs
        // along its longest bounding-box dimension.
        private static void Axis(Transform attach, MeshFilter shaft, out Vector3 from, out Vector3 to)
        {
            var bounds = shaft.sharedMesh.bounds;
            var ext = bounds.extents;
            // Picks the largest extent, preferring x then y on ties, e.g. extents (0.02, 0.02,
            // 0.6) give the z axis from centre − (0,0,0.6) to centre + (0,0,0.6).
            var local = ext.x >= ext.y && ext.x >= ext.z ? new Vector3(ext.x, 0, 0)
                      : ext.y >= ext.z ? new Vector3(0, ext.y, 0)
                      : new Vector3(0, 0, ext.z);
            var c = shaft.transform;
            // Bounds are in the shaft's own mesh space, so both ends go through its transform into
            // world space and then back into attach space.
            from = attach.InverseTransformPoint(c.TransformPoint(bounds.center - local));
            to = attach.InverseTransformPoint(c.TransformPoint(bounds.center + local));
        }

        // Centre of the Evergrowth Staff's seed model, in that staff's 'attach' space.
        private static Vector3? SeedPoint(out string source)
        {
            source = null;
            var evergrowth = Prefabs.Find(GaldrStaff.Evergrowth);
            var attach = evergrowth != null ? evergrowth.transform.Find("attach") : null;
            // The seed is the first child named "model" found under the Evergrowth Staff's attach.
            // The returned point is used unchanged as a position in this staff's attach space.
            var seed = attach != null ? Prefabs.FindDeep(attach, "model") : null;
            var piece = seed != null ? seed.GetComponent<MeshFilter>() : null;
            if (piece == null || piece.sharedMesh == null) return null;
            source = $"the Evergrowth Staff's Ancient Seed ('{Prefabs.PathOf(seed, evergrowth.transform)}')";
            return attach.InverseTransformPoint(seed.TransformPoint(piece.sharedMesh.bounds.center));
        }

        private static Mesh Quad()
        {
            // Built once and cached; every rune quad shares this mesh.
            if (_quad != null) return _quad;

            _quad = new Mesh { name = "dgm_runequad" };
            // A unit quad centred on its origin in the XY plane, with UVs covering the whole glyph
            // texture.
            _quad.vertices = new[]
            {
                new Vector3(-0.5f, -0.5f, 0), new Vector3(0.5f, -0.5f, 0),
                new Vector3(-0.5f, 0.5f, 0),  new Vector3(0.5f, 0.5f, 0),
            };
            _quad.uv = new[]
            {
                new Vector2(0, 0), new Vector2(1, 0),
                new Vector2(0, 1), new Vector2(1, 1),
            };
            _quad.triangles = new[] { 0, 2, 1, 2, 3, 1 };
            _quad.RecalculateNormals();
            _quad.RecalculateBounds();
            return _quad;
        }

        // The runes' colour: purple scaled by the brightness setting, fully opaque.
        private static Color GlyphColour() { var c = Purple * PluginConfig.RuneBrightness.Value; c.a = 1f; return c; }

        /// <summary>Recolour the shared glyph materials after the runes' brightness setting changes.</summary>
        private static void UpdateGlyphColours()
        {
            // Nothing to recolour before the materials are first built; once built, they pick up
            // the brightness at that moment.
            if (_glyphMaterials == null) return;
            var colour = GlyphColour();
            foreach (var m in _glyphMaterials)
            {
                if (m == null) continue;
                // Whichever of these colour properties the shader has is set, so it works with
                // different particle shaders.
                foreach (var prop in new[] { "_Color", "_TintColor", "_BaseColor" })
                    if (m.HasProperty(prop)) m.SetColor(prop, colour);
            }
        }

        /// <summary>
        /// One rune's glyph as an RGBA texture, with the glyph's coverage in every channel.
        /// </summary>
        public static Texture2D GlyphTexture(GCore.Rune rune, int size = 64)
        {
            var glyph = GCore.Glyphs.Rasterize(rune, size, 0.055f, 0.16f);
            var tex = new Texture2D(size, size, TextureFormat.RGBA32, mipChain: true)
            {
                name = SlotPrefix + rune,
            };
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;
            var pixels = new Color32[glyph.Length];
            for (var i = 0; i < glyph.Length; i++)
            {
                // Coverage becomes a byte, e.g. 1 gives 255 and 0.25 gives 64, written to all four
                // channels so transparent pixels are also black.
                var a = (byte)Mathf.RoundToInt(Mathf.Clamp01(glyph[i]) * 255f);
                pixels[i] = new Color32(a, a, a, a);
            }
            tex.SetPixels32(pixels);
            // Mipmaps are built from the pixels, then the CPU copy is released; the pixels can't
            // be read back afterwards.
            tex.Apply(updateMipmaps: true, makeNoLongerReadable: true);
            return tex;
        }

        /// <summary>
        /// The glyph material for a rune. Built lazily on first use, then shared.
        /// </summary>
        public static Material GlyphMaterial(GCore.Rune rune)
        {
            EnsureGlyphMaterials();
            var i = (int)rune;
            // Returns null when materials couldn't be built or the rune's number is outside the
            // array.
            return _glyphMaterials != null && i >= 0 && i < _glyphMaterials.Length ? _glyphMaterials[i] : null;
        }

        private static void EnsureGlyphMaterials()
        {
            if (_glyphMaterials != null) return;

            // Each material is stored at the rune's integer value, so this expects rune values
            // from zero up without gaps.
            var runes = (GCore.Rune[])System.Enum.GetValues(typeof(GCore.Rune));
            _glyphMaterials = new Material[runes.Length];
            var brightness = GlyphColour();
            foreach (var rune in runes)
                _glyphMaterials[(int)rune] = Prefabs.Additive(SlotPrefix + rune, GlyphTexture(rune, 64), brightness, true);
            // The first material shows whether a shader was found.
            var witness = _glyphMaterials[0];
            Log.Debug(witness != null
                ? $"Rune glyphs: {runes.Length} materials on shader '{witness.shader.name}', colour {brightness}"
                : "Rune glyphs: no material (no particle shader found)");
        }
    }
}
