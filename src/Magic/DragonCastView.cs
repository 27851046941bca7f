/*
 * A Harmony postfix on Player.Awake gives every player this view. The view polls its player's ZDO.
 * A nonzero "DGM_cast" start time that differs from the one shown makes Begin build a fresh ring
 * of eight glyph quads and a hex, starting from however far the cast has already run. Phase 2
 * fades the runes, and a zero start fades the whole view until Clear destroys its objects and
 * material clones. Tick animates scale, rotation and colour each frame from _elapsed. Textures and
 * the quad mesh are static and shared by all views, while materials belong to each cast.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using GaldrMagic.Core;
using GaldrMagic.Staff;

namespace GaldrMagic.Magic;

/// <summary>A cast, seen from the outside: eight staff glyphs appear in turn on a circle that slowly turns, a hex grows
/// and brightens with the charge, and when the charge ends the runes and then the whole view fade out, while the spell's
/// sound plays from the caster. The glyph textures come from <see cref="StaffVisuals"/>; the hex is drawn procedurally.
/// Driven by the cast's synced start time on the player's ZDO.</summary>
[HarmonyPatch]
public class DragonCastView : MonoBehaviour
{
    /// <summary>
    /// Besides the glyph count, this divides the cast length into the moments the runes appear.
    /// </summary>
    private const int RuneCount = 8;
    private const float FadeOut = 0.6f;                                // seconds between "charging" ending and the last light going out
    /// <summary>
    /// The glyph for each ring position; it is indexed modulo its length, so more positions would
    /// repeat glyphs.
    /// </summary>
    private static readonly Rune[] Order = { Rune.Tiwaz, Rune.Isa, Rune.Hagalaz, Rune.Algiz, Rune.Thurisaz, Rune.Eihwaz,
        Rune.Kenaz, Rune.Sowilo };
    /// <summary>
    /// Shared across all views and casts, so each glyph texture is built once.
    /// </summary>
    private static readonly Dictionary<Rune, Texture2D> GlyphTextures = new();
    private static Mesh _quad;
    private static Texture2D _hexTexture;

    private ZNetView _nview;
    /// <summary>
    /// The ZDO start value of the cast on display; a different nonzero value means a new cast.
    /// </summary>
    private long _shownStart;
    private float _elapsed, _castLength = 5f;
    /// <summary>
    /// -1 means not fading; zero or more counts the seconds since the fade began. _runeFade follows
    /// the same rule.
    /// </summary>
    private float _fade = -1f;
    private readonly List<Transform> _runes = new();
    private readonly List<Material> _materials = new();
    private GameObject _root;
    private Transform _ring, _hex;
    private AudioSource _audio;
    private Color _colour = DragonCast.Frost;
    private Material _hexMaterial;                                     // the hex stays lit while the runes fade
    private float _runeFade = -1f;
    /// <summary>
    /// Accumulates time between polls while nothing is shown.
    /// </summary>
    private float _idle;

    [HarmonyPatch(typeof(Player), "Awake")]
    [HarmonyPostfix]
    private static void AddView(Player __instance)
    {
        // Keeps one view per player even if the postfix runs again on the same object.
        if (__instance.GetComponent<DragonCastView>() == null)
            __instance.gameObject.AddComponent<DragonCastView>();
    }

    private void Awake() => _nview = GetComponent<ZNetView>();

    private void Update()
    {
        if (_root == null)                                             // standing and watching nothing: look again only once in a while
        {
            _idle += Time.deltaTime;
            // While idle, Tick runs at most every 0.1 s; once a cast is shown, it runs every
            // frame.
            if (_idle < 0.1f) return;
            _idle = 0f;
        }
        // An exception is logged instead of escaping Update, so the next frame tries again.
        try { Tick(); }
        catch (System.Exception ex) { Log.Once("DragonCastView", ex); }
    }

    private void Tick()
    {
        // A missing or invalid network view reads as "no cast", which fades out anything on
        // display.
        var zdo = _nview != null && _nview.IsValid() ? _nview.GetZDO() : null;
        long start = zdo != null ? zdo.GetLong("DGM_cast", 0L) : 0;
        int phase = zdo != null ? zdo.GetInt("DGM_castphase", 0) : 0;
        // A changed start value always rebuilds from scratch, even in the middle of another cast's
        // fade.
        if (start != 0 && start != _shownStart) Begin(start, zdo.GetFloat("DGM_castlen", 5f), zdo.GetString("DGM_castspell", "dragon"));
        else if (start == 0 && _root != null && _fade < 0f) _fade = 0f;        // missed the ending: wind down locally

        if (_root == null) return;

        float dt = Time.deltaTime;
        _elapsed += dt;
        float volume = 1f;
        // With FadeOut at 0.6, 0.3 s into the fade the sound and the colour are both at half.
        if (_fade >= 0f)
        {
            _fade += dt;
            float t = Mathf.Clamp01(1f - _fade / FadeOut);
            volume = t;
            if (_audio != null) _audio.volume = t;
            // Clear puts _root back to null, so the next Update goes back to idle polling.
            if (_fade >= FadeOut) { Clear(); return; }
        }

        // With a 5 s cast, 2 s in gives a charge of 0.4.
        float charge = Mathf.Clamp01(_elapsed / _castLength);
        // _runeFade stays at zero or above until Clear, so this starts the rune fade only once per
        // cast.
        if (phase == 2 && _runeFade < 0f) _runeFade = 0f;                                 // the charge is over: the runes go out first...
        float runeAlpha = 1f;
        if (_runeFade >= 0f)
        {
            _runeFade += dt;
            runeAlpha = Mathf.Clamp01(1f - _runeFade / FadeOut);
        }

        _ring.localRotation = Quaternion.Euler(0f, _elapsed * 45f, 0f);                   // one turn every eight seconds
        var cam = Utils.GetMainCamera();                                               // each rune turns with the camera
        for (int i = 0; i < _runes.Count; i++)
        {
            // With a 5 s cast, rune i starts at i × 0.625 s and grows to full size over the next
            // 0.3 s.
            float from = i * _castLength / RuneCount;                                    // ...appearing around the circle in order
            float k = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((_elapsed - from) / 0.3f));
            var rune = _runes[i];
            rune.localScale = Vector3.one * 0.32f * k;
            // Each rune faces directly away from the camera, so its glyph is always seen square
            // on.
            if (cam != null) rune.rotation = Quaternion.LookRotation(rune.position - cam.transform.position, Vector3.up);
        }

        // FadeOut is reused here as a fraction of the cast. With 5 s the hex spreads over 3 s,
        // with its scale running from 0.2 to 1.4.
        float spread = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(_elapsed / (_castLength * FadeOut)));     // ...then the hex
        _hex.localScale = Vector3.one * (0.2f + 1.2f * spread);
        // The two hex quads spin in opposite directions; the second is also turned 180° about Y,
        // so it faces the other way.
        _hex.GetChild(0).localRotation = Quaternion.Euler(0f, 0f, _elapsed * 30f);
        _hex.GetChild(1).localRotation = Quaternion.Euler(0f, 180f, -_elapsed * 30f);

        // Before any fade, alpha runs from 0.6 at the start of the charge to 1.0 when full, with a
        // ±0.15 pulse. The volume term dims it together with the sound during the final fade.
        float alpha = volume * (FadeOut + 0.4f * charge + 0.15f * Mathf.Sin(_elapsed * 6f));            // the ramp and the steady breathing
        // Brightness is carried in the RGB values; alpha is forced to 1 on every colour that is
        // set.
        var brightened = _colour * alpha;
        brightened.a = 1f;
        foreach (var m in _materials)
        {
            // The hex material skips runeAlpha, so it stays lit while the runes go out.
            var rgb = m == _hexMaterial ? brightened : brightened * runeAlpha;
            rgb.a = 1f;
            // Whichever of the two colour properties the shader has is set; a shader with neither
            // keeps its colour.
            foreach (var name in new[] { "_TintColor", "_Color" })
                if (m.HasProperty(name)) m.SetColor(name, rgb);
        }
    }

    private void Begin(long start, float length, string spell)
    {
        // This is set before anything is built, because Material() takes _colour when it creates
        // each clone.
        _colour = DragonCast.ColourFor(spell);
        Clear();
        _shownStart = start;
        // The floor keeps every division by _castLength positive and finite.
        _castLength = Mathf.Max(0.5f, length);
        // Network time minus the synced start, in seconds: a player who comes into view 2 s after
        // the cast began sees it 2 s in, capped at the cast length.
        double offset = ZNet.instance != null ? (ZNet.instance.GetTime().Ticks - start) / (double)System.TimeSpan.TicksPerSecond : 0;   // wherever the cast is by now
        _elapsed = Mathf.Clamp((float)offset, 0f, _castLength);
        _fade = -1f;

        _root = new GameObject("dgm_dragoncast");
        _root.transform.SetParent(transform, false);

        var ring = new GameObject("ring");
        ring.transform.SetParent(_root.transform, false);
        ring.transform.localPosition = new Vector3(0f, 1.1f, 0f);
        _ring = ring.transform;
        for (int i = 0; i < RuneCount; i++)
        {
            float angle = i * 360f / RuneCount;
            var pivot = new GameObject("rune" + i);
            pivot.transform.SetParent(_ring, false);
            // The runes sit 1.15 m from the ring's centre, with a small height offset of up to
            // ±0.12 m from sin(i × 1.7) so the circle isn't flat.
            pivot.transform.localPosition = Quaternion.Euler(0f, angle, 0f) * Vector3.forward * 1.15f + Vector3.up * (0.12f * Mathf.Sin(i * 1.7f));
            Quad(pivot.transform, Material(GlyphTexture(Order[i % Order.Length])));
            pivot.transform.localScale = Vector3.zero;       // it appears; it does not pop
            _runes.Add(pivot.transform);
        }

        var hexPivot = new GameObject("hex");
        hexPivot.transform.SetParent(_root.transform, false);
        hexPivot.transform.localPosition = DragonCast.HexLocal;
        _hex = hexPivot.transform;
        // Both hex quads share this one material, which lets Tick recognise it.
        var hexMaterial = Material(HexTexture());
        _hexMaterial = hexMaterial;
        Quad(_hex, hexMaterial);                             // two quads, turned against each other
        Quad(_hex, hexMaterial);

        var clip = DragonCast.ClipFor(spell);
        if (clip != null && _elapsed < 1f)                   // only when the cast is seen from near its start
        {
            _audio = _root.AddComponent<AudioSource>();
            _audio.clip = clip;
            // The pitch stretches the clip to fit the cast: a 3 s sound over a 6 s cast plays at
            // 0.5, within the 0.05..3 clamp.
            _audio.pitch = Mathf.Clamp(DragonCast.SoundSecondsFor(spell) / _castLength, 0.05f, 3f);
            // Fully positional sound, with a linear fall-off between 3 m and 40 m.
            _audio.spatialBlend = 1f;
            _audio.minDistance = 3f;
            _audio.maxDistance = 40f;
            _audio.rolloffMode = AudioRolloffMode.Linear;
            _audio.volume = 1f;
            _audio.Play();
        }
    }

    private void Clear()
    {
        // Destroying the root removes every child quad and the AudioSource; the materials are
        // separate objects and need their own Destroy.
        if (_root != null) Destroy(_root);
        foreach (var m in _materials) Destroy(m);            // never leak the clones
        _root = null; _ring = null; _hex = null; _audio = null;
        _runes.Clear(); _materials.Clear();
        _hexMaterial = null;
        _runeFade = -1f;
        _fade = -1f;
    }

    private void OnDestroy() => Clear();

    /// <summary>
    /// Makes a per-cast copy of the material returned for this texture, tinted with the current
    /// colour, and registers it for Clear.
    /// </summary>
    private Material Material(Texture2D tex)
    {
        var m = new Material(Tools.Prefabs.Additive("dgm_dragoncast_" + tex.name, tex, _colour, alphaBlend: true));
        _materials.Add(m);                                   // every cast brightens its own clones
        return m;
    }

    /// <summary>A two-triangle quad: the shared one-metre quad mesh, with the material taking the colour.</summary>
    private static void Quad(Transform parent, Material m)
    {
        var go = new GameObject("q", typeof(MeshFilter), typeof(MeshRenderer));
        go.transform.SetParent(parent, false);
        // Every quad uses the one shared mesh; no per-quad mesh is created.
        go.GetComponent<MeshFilter>().sharedMesh = QuadMesh();
        var r = go.GetComponent<MeshRenderer>();
        r.sharedMaterial = m;
        r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        r.receiveShadows = false;
    }

    /// <summary>
    /// Built once, lazily: a one-metre square centred on its pivot, with UVs covering the whole
    /// texture.
    /// </summary>
    private static Mesh QuadMesh()
    {
        if (_quad != null) return _quad;
        _quad = new Mesh { name = "dgm_castquad" };
        _quad.vertices = new[] { new Vector3(-0.5f, -0.5f, 0), new Vector3(0.5f, -0.5f, 0), new Vector3(-0.5f, 0.5f, 0), new Vector3(0.5f, 0.5f, 0) };
        _quad.uv = new[] { new Vector2(0, 0), new Vector2(1, 0), new Vector2(0, 1), new Vector2(1, 1) };
        _quad.triangles = new[] { 0, 2, 1, 2, 3, 1 };
        _quad.RecalculateNormals();
        _quad.RecalculateBounds();
        return _quad;
    }

    private static Texture2D GlyphTexture(Rune rune)
    {
        // cached per rune
        if (!GlyphTextures.TryGetValue(rune, out var t) || t == null)
        {
            // A destroyed texture compares equal to null in Unity, so it is rebuilt here rather
            // than returned.
            t = StaffVisuals.GlyphTexture(rune, 64);
            GlyphTextures[rune] = t;
        }
        return t;
    }

    /// <summary>The hex, scaled to the unit circle: a hexagram of two triangles, a few rings, a twenty-four-ray burst
    /// and a glowing hub.</summary>
    private static Texture2D HexTexture()
    {
        // Built once and shared; Clear never destroys it.
        if (_hexTexture != null) return _hexTexture;
        var lines = new List<Vector4>();
        for (int star = 0; star < 2; star++)
            for (int triangle = 0; triangle < 3; triangle++)
            {
                // Each triangle's corners lie 120° apart on a circle of radius 0.8; the second
                // triangle is turned 60°, which together form the hexagram.
                float a0 = Mathf.Deg2Rad * (90f + star * 60f + triangle * 120f);
                float a1 = Mathf.Deg2Rad * (90f + star * 60f + (triangle + 1) * 120f);
                lines.Add(new Vector4(Mathf.Cos(a0) * 0.8f, Mathf.Sin(a0) * 0.8f, Mathf.Cos(a1) * 0.8f, Mathf.Sin(a1) * 0.8f));
            }
        for (int i = 0; i < 24; i++)         // the burst near the rim: long rays and short
        {
            float angle = Mathf.Deg2Rad * (i * 15f);
            // Even rays start at 0.84 and odd ones at 0.88, all ending at 0.94, which alternates
            // long and short rays.
            float reach = i % 2 == 0 ? 0.84f : 0.88f;
            lines.Add(new Vector4(Mathf.Cos(angle) * reach, Mathf.Sin(angle) * reach, Mathf.Cos(angle) * 0.94f, Mathf.Sin(angle) * 0.94f));
        }
        var pixels = new Color32[256 * 256];
        for (int y = 0; y < 256; y++)
        for (int x = 0; x < 256; x++)
        {
            // Maps each pixel centre into -1..1; pixel 0 lands at -0.996 and pixel 255 at 0.996.
            var p = new Vector2((x + 0.5f) / 256f * 2f - 1f, (y + 0.5f) / 256f * 2f - 1f);
            float r = p.magnitude;
            float v = 0f;
            v = Mathf.Max(v, Line(Mathf.Abs(r - 0.96f), 0.018f));      // the outer ring...
            v = Mathf.Max(v, Line(Mathf.Abs(r - 0.82f), 0.012f));      // ...a ring within it...
            v = Mathf.Max(v, Line(Mathf.Abs(r - 0.42f), 0.012f));      // ...the hub ring...
            v = Mathf.Max(v, Line(Mathf.Abs(r - 0.36f), 0.006f) * 0.7f); // ...and the inner echo of it
            foreach (var l in lines) v = Mathf.Max(v, Line(SegmentDistance(p, new Vector2(l.x, l.y), new Vector2(l.z, l.w)), 0.011f));
            v = Mathf.Max(v, Mathf.Clamp01(1f - r / 0.30f) * 0.35f);   // ...and a warm little hub
            // The corners outside the unit circle are cleared, so the square texture shows a disc.
            if (r > 1f) v = 0f;
            byte c = (byte)Mathf.RoundToInt(Mathf.Clamp01(v) * 255f);
            // Brightness goes into all four channels, so transparent pixels are also black.
            pixels[y * 256 + x] = new Color32(c, c, c, c);
        }
        _hexTexture = new Texture2D(256, 256, TextureFormat.RGBA32, mipChain: true) { name = "dgm_hex", wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
        _hexTexture.SetPixels32(pixels);
        // The texture is made unreadable after upload, so its pixels can't be changed again.
        _hexTexture.Apply(updateMipmaps: true, makeNoLongerReadable: true);
        return _hexTexture;
    }

    /// <summary>A 0..1 glow for a point d units from the centre line of a width-w line.</summary>
    private static float Line(float d, float width) => Mathf.Clamp01(1f - d / width);

    private static float SegmentDistance(Vector2 p, Vector2 a, Vector2 b)
    {
        var ab = b - a;
        // The projection onto the segment is clamped to its ends; the floor on the denominator
        // handles a segment of zero length.
        float t = Mathf.Clamp01(Vector2.Dot(p - a, ab) / Mathf.Max(1e-6f, ab.sqrMagnitude));
        return (p - (a + ab * t)).magnitude;
    }
}
