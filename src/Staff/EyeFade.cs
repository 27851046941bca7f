/*
 * Recolours an eye effect between its captured original colours and a target tint. SetTarget
 * captures the originals once, then either snaps on its first call or starts a timed fade. Update
 * advances the time and interpolates _tint and _weight. Apply always derives the particle,
 * material and light colours from the stored originals, so repeated fades never compound, and a
 * weight of 0 restores the originals exactly.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace GaldrMagic.Staff
{
    /// Tints everything in the eye except the black-hole centre toward the selection's colour, or back toward
    /// the original colours, over one second; the eyelight follows the colour outright. Snaps on the first
    /// update.
    public class EyeFade : MonoBehaviour
    {
        private const float FadeSeconds = 1f;
        private const string Centre = "dgm_Blackhole";
        /// <summary>
        /// Each of these properties that a material has is captured and recoloured as a separate
        /// entry.
        /// </summary>
        private static readonly string[] ColourProps = {"_TintColor", "_Color", "_EmissionColor"};

        /// <summary>
        /// Part stores each system's original start colour and, if colour-over-lifetime was
        /// enabled, its original lifetime colour. A null Lifetime means that module is left
        /// untouched.
        /// </summary>
        private sealed class Part { public ParticleSystem Ps; public ParticleSystem.MinMaxGradient Start; public ParticleSystem.MinMaxGradient? Lifetime; }
        private sealed class MatColour { public Material Mat; public string Prop; public Color Original; }
        private readonly List<Part> _parts = new List<Part>();
        private readonly List<MatColour> _mats = new List<MatColour>();
        private Light _light;
        private Color _lightOriginal;
        /// <summary>
        /// Originals are read only once. Systems or materials added under the eye after the first
        /// SetTarget are not tracked.
        /// </summary>
        private bool _captured;

        private Color _tint = Color.white;
        private float _weight;
        /// <summary>
        /// A negative _t means no fade is running.
        /// </summary>
        private float _t = -1f;
        private bool _first = true;
        private Color _tintFrom, _tintTo;
        private float _weightFrom, _weightTo;

        public void SetTarget(Color? colour)
        {
            Capture();
            // With a null colour the tint keeps its current value while the weight falls to 0, so
            // fading back to the originals does not also shift the hue.
            _tintTo = colour ?? _tint;
            _weightTo = colour.HasValue ? 1f : 0f;
            if (_first)
            {
                _first = false;
                _tint = _tintTo;
                _weight = _weightTo;
                _t = -1f;
                Apply();  // snap
            }
            else
            {
                // The fade starts from the current interpolated state, so retargeting mid-fade
                // continues without a jump.
                _tintFrom = _tint;
                _weightFrom = _weight;
                _t = 0f;
            }
        }

        private void Update()
        {
            if (_t < 0f)
                return;
            _t += Time.deltaTime;
            // For example, _t = 0.25 gives k = 0.15625 and _t = 0.5 gives k = 0.5. From _t = 1
            // onward k is 1 and the fade ends.
            float k = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(_t / FadeSeconds));
            _tint = Color.Lerp(_tintFrom, _tintTo, k);
            _weight = Mathf.Lerp(_weightFrom, _weightTo, k);
            Apply();
            if (k >= 1f)
                _t = -1f;
        }

        private void Capture()
        {
            if (_captured)
                return;
            _captured = true;
            foreach (var ps in GetComponentsInChildren<ParticleSystem>(true))
            {
                // The black-hole subtree is skipped, so it keeps its own colours.
                if (IsCentre(ps.transform))
                    continue;
                var col = ps.colorOverLifetime;
                _parts.Add(new Part { Ps = ps, Start = ps.main.startColor,
                    Lifetime = col.enabled ? col.color : (ParticleSystem.MinMaxGradient?)null });
                var ren = ps.GetComponent<ParticleSystemRenderer>();
                if (ren == null)
                    continue;
                // Reading materials gives this renderer its own material instances, so recolouring
                // them does not affect other renderers.
                foreach (var mat in ren.materials)
                {
                    foreach (var prop in ColourProps)
                    {
                        if (mat != null && mat.HasProperty(prop))
                            _mats.Add(new MatColour { Mat = mat, Prop = prop, Original = mat.GetColor(prop) });
                    }
                }
            }
            // transform.Find with a plain name looks only among direct children.
            var light = transform.Find(StaffVisuals.EyeLightName);
            _light = light != null ? light.GetComponent<Light>() : null;
            _lightOriginal = _light != null ? _light.color : StaffVisuals.DefaultEyeColour;
        }

        private bool IsCentre(Transform t)
        {
            // The walk stops at this component's transform, so only names inside the eye's own
            // hierarchy count.
            for (; t != null && t != transform; t = t.parent)
            {
                if (t.name == Centre)
                    return true;
            }
            return false;
        }

        private Color Blend(Color o, float minBright = 0f)
        {
            // Brightness is the largest channel, raised to minBright, and the tint is scaled by
            // it, so the original's intensity is kept with the new hue. For example, o = (0.2,
            // 0.6, 0.4, 0.8) with a red tint and weight 1 gives (0.6, 0, 0, 0.8).
            float lum = Mathf.Max(minBright, Mathf.Max(o.r, Mathf.Max(o.g, o.b)));
            Color t = _tint * lum;
            t.a = o.a;
            return Color.Lerp(o, t, _weight);
        }

        private Color Grey(Color o)
        {
            float lum = Mathf.Max(o.r, Mathf.Max(o.g, o.b));
            // Lifetime colours are only desaturated to their brightest channel. Unity multiplies
            // them with the start colour, which carries the tint.
            return Color.Lerp(o, new Color(lum, lum, lum, o.a), _weight);
        }

        private Gradient Map(Gradient g, Func<Color, Color> f)
        {
            if (g == null)
                return null;
            // A new Gradient is built from the mapped colour keys, keeping the source's alpha keys
            // and mode. The captured original gradient is therefore left as it was.
            var keys = g.colorKeys;
            for (int i = 0; i < keys.Length; i++)
                keys[i].color = f(keys[i].color);
            var m = new Gradient { mode = g.mode };
            m.SetKeys(keys, g.alphaKeys);
            return m;
        }

        private ParticleSystem.MinMaxGradient Map(ParticleSystem.MinMaxGradient g, Func<Color, Color> f)
        {
            switch (g.mode)
            {
                case ParticleSystemGradientMode.Color:
                    return new ParticleSystem.MinMaxGradient(f(g.color));
                case ParticleSystemGradientMode.TwoColors:
                    return new ParticleSystem.MinMaxGradient(f(g.colorMin), f(g.colorMax));
                case ParticleSystemGradientMode.Gradient:
                    return new ParticleSystem.MinMaxGradient(Map(g.gradient, f));
                case ParticleSystemGradientMode.TwoGradients:
                    return new ParticleSystem.MinMaxGradient(Map(g.gradientMin, f), Map(g.gradientMax, f));
                default:
                    // Any other mode is passed through unrecoloured.
                    return g;
            }
        }

        private void Apply()
        {
            foreach (var p in _parts)
            {
                if (p.Ps == null)
                    continue;
                var main = p.Ps.main;
                // At weight 0 the captured original is written back as it is, instead of a blended
                // copy.
                main.startColor = _weight <= 0f ? p.Start : Map(p.Start, c => Blend(c));
                if (p.Lifetime.HasValue)
                {
                    var col = p.Ps.colorOverLifetime;
                    col.color = _weight <= 0f ? p.Lifetime.Value : Map(p.Lifetime.Value, Grey);
                }
            }
            foreach (var m in _mats)
            {
                if (m.Mat != null)
                    m.Mat.SetColor(m.Prop, _weight <= 0f ? m.Original
                        : Blend(m.Original, m.Prop == "_EmissionColor" ? 0f : .5f)); // non-emission colours keep a brightness floor
            }
            if (_light != null)
                _light.color = Color.Lerp(_lightOriginal, _tint, _weight);
        }
    }
}
