/*
 * Draws other players' view of a blood ritual from values replicated on the caster's ZDO, rebuilt
 * every LateUpdate. A Harmony postfix attaches one view to each player, and Tick then reads the
 * phase, aim, lock time, target, copy, state and lift keys to drive the four visuals. An arc runs
 * from the staff to the aim point and reaches for the target or its copy once locked. Lightning
 * plays on the caster and on whoever is hit, and a ring of runes orbits the caster. Parts are
 * created lazily on first use, hidden or destroyed when their key drops to zero, and the meshes
 * and materials are cached statically for all players.
 */
using System.Collections.Generic;
using GaldrMagic.Core;
using GaldrMagic.Staff;
using GaldrMagic.Tools;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace GaldrMagic.Magic
{
    /// <summary>
    /// Shows a player's ritual to everyone, driven by the replicated ZDO:
    /// the arc from the staff to the aim point or target, lightning on the
    /// caster and on whoever is being hit, and red runes around the caster
    /// while he casts.
    /// </summary>
    [HarmonyPatch]
    public class RitualView : MonoBehaviour
    {
        [HarmonyPatch(typeof(Player), "Awake")]
        [HarmonyPostfix]
        private static void AddView(Player __instance)
        {
            // The guard keeps a second view off a player who already has one, so the visuals are
            // never drawn twice.
            if (__instance.GetComponent<RitualView>() == null)
                __instance.gameObject.AddComponent<RitualView>();
        }

        private void Awake()
        {
            _player = GetComponent<Player>();
            _nview = GetComponent<ZNetView>();
        }

        /// <summary>
        /// Objects created here are torn down explicitly: the rune ring is a scene root, not a
        /// child of the player, and the hit lightning may sit on a copy that outlives this player.
        /// </summary>
        private void OnDestroy()
        {
            if (_sparks != null) Destroy(_sparks);
            if (_casterSparks != null) Destroy(_casterSparks);
            if (_ring != null) Destroy(_ring);
        }

        /// <summary>
        /// Runs after the frame's updates so the arc and runes use final positions. An exception is
        /// logged instead of escaping, and the next frame tries again.
        /// </summary>
        private void LateUpdate()
        {
            try { Tick(); }
            catch (System.Exception e) { Log.Once("RitualView", e); }
        }

        private void Tick()
        {
            var z = _nview != null && _nview.IsValid() ? _nview.GetZDO() : null;
            // Without a valid ZDO nothing is updated, so the visuals keep whatever state they had
            // on the last good frame.
            if (z == null) return;

            var phase = z.GetInt("DGM_rit_phase", 0);

            CasterSparks(phase != 0);

            // the arc, from the staff to the aim point while the ritual runs
            if (phase == 0)
            {
                if (_arc != null && _arc.enabled) _arc.enabled = false;
            }
            else
            {
                // With no aim stored, the arc points 5 m straight ahead of the player.
                var aim = z.GetVec3("DGM_rit_aim", transform.position + transform.forward * 5f);
                var colour = Blue;
                if (phase == 2)
                {
                    // locked on: the arc reaches for the target, or for its copy
                    // when the target is gone, and turns red over the first second
                    var t = BloodRitual.Find(z.GetZDOID("DGM_rit_target"));
                    var tz = t != null ? t.GetComponent<ZNetView>()?.GetZDO() : null;
                    var copy = tz != null && tz.GetInt("DGM_rit_state", 0) == 2 ? BloodRitual.Find(tz.GetZDOID("DGM_rit_copy")) : null;
                    var focus = copy != null ? copy : t;
                    if (focus != null) aim = focus.GetCenterPoint();

                    // The gap is in 100 ns ticks, so 10,000,000 is one second: locked 0.5 s ago
                    // gives 5,000,000, a factor of 0.5 and a colour halfway from blue to red. With
                    // no ZNet the arc goes straight to full red.
                    var lockTicks = ZNet.instance != null ? ZNet.instance.GetTime().Ticks - z.GetLong("DGM_rit_locked", 0L) : 10000000L;
                    colour = Color.Lerp(Blue, Red, Mathf.Clamp01((float)(lockTicks / 10000000.0)));
                }
                DrawArc(StaffTip(), aim, colour);
            }

            // the bolt: lightning on whoever is being hit, or on the copy
            int state = z.GetInt("DGM_rit_state", 0);
            Transform hit = null;
            // State 1 puts the bolt on this player; state 2 moves it to the copy, or clears it if
            // the copy can't be found.
            if (state == 1) hit = transform;
            else if (state == 2)
            {
                var copy = BloodRitual.Find(z.GetZDOID("DGM_rit_copy"));
                hit = copy != null ? copy.transform : null;
            }
            Sparks(hit);

            // Any value below zero hides the runes, so they only show in state 1, lit by the
            // replicated lift.
            Runes(state == 1 ? z.GetFloat("DGM_rit_lift", 0f) : -1f);
        }

        private Vector3 StaffTip()
        {
            // Fixed offset from the player's root, about where the staff tip sits, not read from
            // any bone.
            return transform.position + Vector3.up * 1.4f + transform.forward * 0.7f + transform.right * 0.25f;
        }

        private void DrawArc(Vector3 from, Vector3 to, Color colour)
        {
            if (_arc == null)
            {
                var holder = new GameObject("dgm_ritual_arc");
                holder.transform.SetParent(transform, false);
                _arc = holder.AddComponent<LineRenderer>();
                _arc.useWorldSpace = true;
                _arc.widthMultiplier = 0.07f;
                _arc.positionCount = ArcPoints;
                _arc.shadowCastingMode = ShadowCastingMode.Off;
                _arc.receiveShadows = false;
                _arc.sharedMaterial = ArcMaterial();
            }
            _arc.enabled = true;

            // re-roll the bend on a timer, not every frame -- a strobing arc
            _jitter -= Time.deltaTime;
            // _jitter starts at 0, so the first call rolls a shape at once; after that a new bend
            // comes every 0.05 s, about twenty times a second.
            if (_jitter <= 0f)
            {
                _jitter = 0.05f;
                var dir = to - from;
                var side = Vector3.Cross(dir.normalized, Vector3.up);
                // When the arc runs nearly straight up or down, the cross product with up shrinks
                // toward zero (squared length below 0.01 means under about 6 degrees), so a fixed
                // sideways axis is used instead.
                if (side.sqrMagnitude < 0.01f) side = Vector3.right;
                var up = Vector3.Cross(side, dir.normalized);
                for (var i = 0; i < ArcPoints; i++)
                {
                    var t = i / (float)(ArcPoints - 1);
                    // The sway follows a sine over the arc: zero at both ends and at most 0.25 m
                    // in the middle. The second point of 14 (t about 0.077) gets only about 0.06
                    // m.
                    var force = (i == 0 || i == ArcPoints - 1) ? 0f : 0.25f * Mathf.Sin(t * Mathf.PI);
                    _points[i] = from + dir * t + side * Random.Range(-force, force) + up * Random.Range(-force, force);
                }
            }
            // The ends are pinned every frame, even between re-rolls, so the arc stays attached
            // while the caster and target move; only the bend in between is stale for up to 0.05
            // s.
            _points[0] = from;
            _points[ArcPoints - 1] = to;
            _arc.SetPositions(_points);

            // The brightness flickers between 80 and 100 percent every frame. Multiplying a Color
            // also scales its alpha, so the alpha is reset to 1.
            var c = colour * (0.8f + 0.2f * Random.value);
            c.a = 1f;
            _arc.startColor = _arc.endColor = c;
        }

        private static Material ArcMaterial()
        {
            // white additive material; the line's vertex colour gives the tint
            if (_arcMaterial == null) _arcMaterial = Prefabs.Additive("dgm_ritual_arc", Texture2D.whiteTexture, Color.white, true);
            return _arcMaterial;
        }

        /// <summary>
        /// Lightning riding a transform: the VFX layer of SwordGold_BloodLightning,
        /// looped, with its scripts and sounds stripped.
        /// </summary>
        private void Sparks(Transform on)
        {
            if (on == null)
            {
                if (_sparks != null) { Destroy(_sparks); _sparks = null; _sparksOn = null; }
                return;
            }
            // A new lightning object is built only when the hit transform changes. If building
            // fails, _sparksOn stays null and the next frame tries again.
            if (_sparks != null && _sparksOn == on) return;

            if (_sparks != null) Destroy(_sparks);
            _sparks = Lightning(on, "dgm_ritual_sparks", 1.6f);
            _sparksOn = _sparks != null ? on : null;
        }

        /// <summary>the same lightning, about the caster.</summary>
        private void CasterSparks(bool on)
        {
            if (!on)
            {
                if (_casterSparks != null) { Destroy(_casterSparks); _casterSparks = null; }
                return;
            }
            // A null result from Lightning leaves the field null, so the effect is retried every
            // frame the ritual runs.
            if (_casterSparks == null) _casterSparks = Lightning(transform, "dgm_ritual_caster_sparks", 1.2f);
        }

        private static GameObject Lightning(Transform on, string name, float scale)
        {
            var staff = Prefabs.Find("SwordGold_BloodLightning");
            var effect = staff != null ? Prefabs.FindDeep(staff.transform, "VFX") : null;
            // Returns null when the prefab or its VFX child is missing; both callers treat null as
            // "no lightning" and retry later.
            if (effect == null) return null;

            // hierarchy scaling, so the scale set here carries to the particles
            var go = Object.Instantiate(effect.gameObject, on, false);
            go.name = name;
            go.transform.localPosition = Vector3.up * 1f;
            // Raised 1 m and turned so the effect's local forward points up.
            go.transform.localRotation = Quaternion.Euler(-90f, 0f, 0f);
            go.transform.localScale = new Vector3(scale, scale, scale);
            // Only the visual part is kept: Destroy takes effect at the end of the frame and
            // removes every script and sound source, including those on inactive children.
            foreach (var m in go.GetComponentsInChildren<MonoBehaviour>(true)) Destroy(m);
            foreach (var a in go.GetComponentsInChildren<AudioSource>(true)) Destroy(a);
            foreach (var ps in go.GetComponentsInChildren<ParticleSystem>(true))
            {
                var main = ps.main;
                main.loop = true;
                main.scalingMode = ParticleSystemScalingMode.Hierarchy;
            }
            go.SetActive(true);
            return go;
        }

        /// <summary>
        /// The cast runes in red, orbiting the caster's head. More of them
        /// show as the cast progresses; the cards always face the camera.
        /// </summary>
        private void Runes(float progress)
        {
            // The ring is only deactivated, never destroyed here, so the ten cards are built once
            // and reused for every cast.
            if (progress < 0f)
            {
                if (_ring != null && _ring.activeSelf) _ring.SetActive(false);
                return;
            }

            const int n = 10;
            if (_ring == null)
            {
                _ring = new GameObject("dgm_ritual_runes");
                for (var i = 0; i < n; i++)
                {
                    var go = new GameObject("r" + i, typeof(MeshFilter), typeof(MeshRenderer));
                    go.transform.SetParent(_ring.transform, false);
                    go.GetComponent<MeshFilter>().sharedMesh = Quad();
                    var mr = go.GetComponent<MeshRenderer>();
                    mr.sharedMaterial = RedGlyph(i);
                    mr.shadowCastingMode = ShadowCastingMode.Off;
                    _runes.Add(go.transform);
                }
            }
            if (!_ring.activeSelf) _ring.SetActive(true);

            var cam = Utils.GetMainCamera();
            // Every card copies the camera's rotation, so all cards stay parallel to the view with
            // the quad's front (its -Z side) toward it.
            var face = cam != null ? cam.transform.rotation : Quaternion.identity;

            var head = transform.position + Vector3.up * 1.1f;
            // The count rounds up: a lift of 0.25 lights ceil(2.5) = 3 of the 10 cards. A lift of
            // exactly 0 lights none, although the ring itself is active.
            var show = Mathf.CeilToInt(progress * _runes.Count);
            for (var i = 0; i < _runes.Count; i++)
            {
                var lit = i < show;
                if (_runes[i].gameObject.activeSelf != lit) _runes[i].gameObject.SetActive(lit);
                var a = Time.time * 1.2f + Mathf.PI * 2f * i / _runes.Count;
                // The cards sit evenly spaced at 36 degrees on a 1.3 m circle, orbiting at 1.2
                // rad/s. Each one bobs by up to 0.3 m with its own phase, so they don't move in
                // lockstep.
                _runes[i].position = head + new Vector3(Mathf.Cos(a) * 1.3f, Mathf.Sin(Time.time * 2f + i) * 0.3f, Mathf.Sin(a) * 1.3f);
                _runes[i].rotation = face;
                _runes[i].localScale = new Vector3(0.32f, 0.4f, 1f);
            }
        }

        private static Material RedGlyph(int i)
        {
            if (_redGlyphs == null)
                {
                    // one material per glyph, so each card carries its own picture
                    var runes = (Rune[])System.Enum.GetValues(typeof(Rune));
                    // Built once for all views, with one material per Rune value; the card index
                    // wraps modulo that count, so with fewer glyphs than cards the glyphs repeat
                    // around the ring.
                    _redGlyphs = new Material[runes.Length];
                    for (var r = 0; r < runes.Length; r++)
                        _redGlyphs[r] = Prefabs.Additive("dgm_ritual_rune_" + runes[r], StaffVisuals.GlyphTexture(runes[r], 64), new Color(1f, 0.15f, 0.1f) * 1.5f, true);
                }
                return _redGlyphs[i % _redGlyphs.Length];
        }

        private static Mesh Quad()
        {
            if (_quad != null) return _quad;
            // A unit quad centred on its origin, shared by every rune card. The per-card
            // localScale of 0.32 by 0.4 sets each card's real size.
            _quad = new Mesh { name = "dgm_ritual_quad" };
            _quad.vertices = new[]
            {
                new Vector3(-0.5f, -0.5f, 0f), new Vector3(0.5f, -0.5f, 0f),
                new Vector3(-0.5f, 0.5f, 0f), new Vector3(0.5f, 0.5f, 0f)
            };
            _quad.uv = new[] { new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(0f, 1f), new Vector2(1f, 1f) };
            _quad.triangles = new[] { 0, 2, 1, 2, 3, 1 };
            _quad.RecalculateNormals(); _quad.RecalculateBounds();
            return _quad;
        }

        private Player _player;
        private ZNetView _nview;

        private LineRenderer _arc;
        private GameObject _sparks, _casterSparks;
        private Transform _sparksOn;
        private GameObject _ring;
        private float _jitter;
        private readonly List<Transform> _runes = new List<Transform>();
        /// <summary>
        /// Reused every frame, so only the points kept from the last re-roll survive between calls.
        /// </summary>
        private readonly Vector3[] _points = new Vector3[ArcPoints];

        /// <summary>
        /// Sizes both _points and the LineRenderer. The interior points are the ones that get
        /// jittered; the first and last are pinned to the ends.
        /// </summary>
        private const int ArcPoints = 14;
        private static readonly Color Blue = new Color(0.45f, 0.75f, 1f);
        private static readonly Color Red = new Color(1f, 0.15f, 0.12f);
        /// <summary>
        /// These caches are static, so they are shared by every player's view and are never
        /// destroyed here.
        /// </summary>
        private static Material _arcMaterial;
        private static Material[] _redGlyphs;
        private static Mesh _quad;
    }
}
