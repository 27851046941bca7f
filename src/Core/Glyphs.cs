/*
 * Turns each rune into a square grid of brightness values (0..1) for drawing. A table stores each
 * rune's shape as line segments, four floats each (start x, start y, end x, end y), in a unit
 * square. Rasterize measures, for every pixel centre, the distance to the nearest segment using
 * DistanceToSegment. That distance becomes a feathered stroke plus a faint halo, and the brighter
 * of the two is kept.
 */
using System;
using System.Collections.Generic;

namespace GaldrMagic.Core
{
    /// <summary>
    /// The twelve rune strokes, each a set of line segments in unit coordinates. Pure (no Unity).
    /// </summary>
    public static class Glyphs
    {
        private static readonly Dictionary<Rune, float[]> Strokes = new Dictionary<Rune, float[]>
        {
            [Rune.Fehu] = new[] { .38f,.1f,.38f,.9f, .38f,.62f,.68f,.80f, .38f,.82f,.66f,.98f },
            [Rune.Thurisaz] = new[] { .38f,.1f,.38f,.9f, .38f,.72f,.66f,.50f, .66f,.50f,.38f,.28f },
            [Rune.Ansuz] = new[] { .38f,.1f,.38f,.9f, .38f,.9f,.66f,.7f, .38f,.68f,.66f,.48f },
            [Rune.Raidho] = new[] { .36f,.1f,.36f,.9f, .36f,.9f,.66f,.7f, .66f,.7f,.36f,.5f, .36f,.5f,.66f,.1f },
            [Rune.Kenaz] = new[] { .64f,.85f,.36f,.5f, .36f,.5f,.64f,.15f },
            [Rune.Hagalaz] = new[] { .30f,.1f,.30f,.9f, .70f,.1f,.70f,.9f, .30f,.62f,.70f,.38f },
            [Rune.Isa] = new[] { .5f,.1f,.5f,.9f },
            [Rune.Eihwaz] = new[] { .5f,.1f,.5f,.9f, .5f,.9f,.72f,.74f, .5f,.1f,.28f,.26f },
            [Rune.Algiz] = new[] { .5f,.1f,.5f,.9f, .5f,.55f,.24f,.86f, .5f,.55f,.76f,.86f },
            [Rune.Sowilo] = new[] { .62f,.9f,.36f,.62f, .36f,.62f,.64f,.38f, .64f,.38f,.38f,.1f },
            [Rune.Tiwaz] = new[] { .5f,.1f,.5f,.9f, .5f,.9f,.24f,.64f, .5f,.9f,.76f,.64f },
            [Rune.Berkano] = new[] { .36f,.1f,.36f,.9f, .36f,.9f,.64f,.7f, .64f,.7f,.36f,.5f, .36f,.5f,.64f,.3f, .64f,.3f,.36f,.1f },
        };

        public static float[] SegmentsOf(Rune rune)
        {
            // A rune with no table entry is drawn as Isa's single vertical line.
            return Strokes.TryGetValue(rune, out var segments) ? segments : Strokes[Rune.Isa];
        }

        /// <summary>
        /// The rune's intensity (0..1) at each pixel of a square grid: a crisp stroke plus a subtle halo.
        /// </summary>
        public static float[] Rasterize(Rune rune, int size, float halfWidth = .055f, float glow = .16f)
        {
            var segments = SegmentsOf(rune);
            var alpha = new float[size * size];
            // The feather is 1.5 pixels in unit coordinates; for size 64 it is about 0.023.
            var feather = 1.5f / size;

            for (var y = 0; y < size; y++)
                for (var x = 0; x < size; x++)
                {
                    var px = (x + .5f) / size;
                    var py = (y + .5f) / size;
                    var dist = float.MaxValue;
                    // The i + 3 bound ignores any incomplete group of fewer than four floats at
                    // the end.
                    for (var i = 0; i + 3 < segments.Length; i += 4)
                        dist = Math.Min(dist, DistanceToSegment(px, py, segments[i], segments[i + 1], segments[i + 2], segments[i + 3]));

                    // The stroke fades linearly from 1 at halfWidth minus feather to 0 at
                    // halfWidth plus feather; for size 64 and halfWidth .055, a pixel at distance
                    // .055 gets 0.5.
                    var stroke = Clamp01((halfWidth + feather - dist) / (2 * feather));
                    // The halo fades from .35 at the stroke edge to 0 at distance glow, and is off
                    // when glow is not beyond halfWidth.
                    var halo = glow > halfWidth ? .35f * Clamp01(1 - (dist - halfWidth) / (glow - halfWidth)) : 0f;
                    // Squaring the halo caps it at about .12 and softens its tail; the grid is
                    // stored row by row.
                    alpha[y * size + x] = Math.Max(stroke, halo * halo);
                }
            return alpha;
        }

        public static float DistanceToSegment(float px, float py, float ax, float ay, float bx, float by)
        {
            var dx = bx - ax;
            var dy = by - ay;
            var lengthSqr = dx * dx + dy * dy;
            // t is the projection onto the segment, clamped to its ends; a zero-length segment is
            // measured from its start point.
            var t = lengthSqr > 0 ? Clamp01(((px - ax) * dx + (py - ay) * dy) / lengthSqr) : 0f;
            var closeX = ax + t * dx - px;
            var closeY = ay + t * dy - py;
            return (float)Math.Sqrt(closeX * closeX + closeY * closeY);
        }

        private static float Clamp01(float v) => v < 0 ? 0 : v > 1 ? 1 : v;
    }
}
