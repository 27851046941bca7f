/*
 * Pure arithmetic for placing rune rows and spell-bar slots, choosing which spells fill the bar,
 * stepping a selection around a ring of slots and matching names against star patterns. Nothing
 * here touches game state. Spells.Get is the only outside lookup, used by BarSpells to drop
 * unknown and passive spells.
 */
using System;
using System.Collections.Generic;

namespace GaldrMagic.Core
{
    /// <summary>Pure layout maths for the runecircle picker and the spell bar.</summary>
    public static class Layout
    {
        /// <summary>
        /// Y per row, first row at <paramref name="top"/>, stepping by
        /// <paramref name="spacing"/>; a row that would land between
        /// <paramref name="gapFrom"/> and <paramref name="gapTo"/> is moved past the gap,
        /// when the two differ and <paramref name="gapTo"/> is not zero.
        /// </summary>
        public static List<float> RuneRowsFromTop(int count, float top, float spacing, float gapFrom, float gapTo)
        {
            var ys = new List<float>();
            float lo = Math.Min(gapFrom, gapTo), hi = Math.Max(gapFrom, gapTo);
            // Gaps narrower than 1e-4 count as no gap, and the same tolerance makes a row sitting
            // exactly on either edge count as inside. Example: top 0, spacing 10 and a gap from 15
            // to 25 give 0 and 10; the next row, 20, is inside, so it becomes 30, and then 40
            // follows.
            bool gap = Math.Abs(gapTo) > 1e-4f && hi - lo > 1e-4f;
            float y = top;
            for (int i = 0; i < count; i++)
            {
                if (gap && y >= lo - 1e-4f && y <= hi + 1e-4f) y = hi + spacing * 0.5f;
                ys.Add(y);
                y += spacing;
            }
            return ys;
        }

        /// <summary>
        /// X per slot, walking left from <paramref name="start"/> by
        /// <paramref name="spacing"/>; a slot that would land between
        /// <paramref name="gapFrom"/> and <paramref name="gapTo"/> is moved past the gap,
        /// when the two differ and the upper one is above zero.
        /// </summary>
        public static List<float> RuneSlots(int count, float start, float spacing, float gapFrom, float gapTo)
        {
            var xs = new List<float>();
            float lo = Math.Min(gapFrom, gapTo), hi = Math.Max(gapFrom, gapTo);
            // A gap whose upper bound is zero or below is ignored. Example: start 100, spacing 20
            // and a gap from 40 to 60 give 100 and 80; the next slot, 60, is on the edge, so it
            // becomes 30, and then 10 and -10 follow.
            bool gap = hi - lo > 1e-4f && hi > 0f;
            float x = start;
            for (int i = 0; i < count; i++)
            {
                if (gap && x <= hi + 1e-4f && x >= lo - 1e-4f) x = lo - spacing * 0.5f;
                xs.Add(x);
                x -= spacing;
            }
            return xs;
        }

        /// <summary>
        /// Bar slot contents: the known spells in <paramref name="order"/> first, followed by
        /// every other known spell, dropping unknown ids and passives, capped at the slot count.
        /// </summary>
        public static List<string> BarSpells(IList<string> known, IList<string> order, int max)
        {
            var slots = new List<string>();
            if (known == null) return slots;
            if (order != null)
            {
                // Ids are compared case-insensitively and stored lower-case, so an id repeated in
                // another case is kept once.
                foreach (string id in order)
                    if (Contains(known, id) && !Contains(slots, id)) slots.Add(id.ToLowerInvariant());
            }
            foreach (string id in known)
                if (!Contains(slots, id)) slots.Add(id.ToLowerInvariant());
            // Unknown and passive ids are removed before the cap, so max counts only usable
            // spells. Example: known heal, fireball and shield, order fireball and max 2 give
            // fireball, heal.
            slots.RemoveAll(id =>
            {
                var def = Spells.Get(id);
                return def == null || def.Passive;
            });
            if (slots.Count > max) slots.RemoveRange(max, slots.Count - max);
            return slots;
        }

        /// <summary>
        /// Next index from <paramref name="current"/> in direction <paramref name="step"/>,
        /// wrapping, skipping empty slots; -1 when nothing in the cycle is selectable.
        /// </summary>
        public static int Cycle(int count, int current, int step, Func<int, bool> selectable)
        {
            if (count <= 0) return -1;
            int dir = step >= 0 ? 1 : -1;
            // An out-of-range current starts just outside the range, so the first step lands on 0
            // going forward or on count - 1 going back.
            int from = current < 0 || current >= count ? (dir > 0 ? -1 : count) : current;
            for (int n = 0; n < count; n++)
            {
                // The double modulo keeps the index non-negative: stepping back from 0 with count
                // 4 gives 3. After count steps the loop has also tried current itself.
                from = ((from + dir) % count + count) % count;
                if (selectable(from)) return from;
            }
            return current >= 0 && current < count && selectable(current) ? current : -1;
        }

        /// <summary>
        /// Case-insensitive glob matching where only * matters (any run, including empty);
        /// everything else is literal, so '.' in prefab names is itself.
        /// </summary>
        public static bool Matches(string name, string pattern)
        {
            if (name == null || string.IsNullOrEmpty(pattern)) return false;
            // Only the pattern is trimmed; the name is used as given.
            return Match(name.ToLowerInvariant(), 0, pattern.Trim().ToLowerInvariant(), 0);
        }

        /// <summary>True if any pattern matches.</summary>
        public static bool MatchesAny(string name, IEnumerable<string> patterns)
        {
            foreach (string pattern in patterns)
                if (Matches(name, pattern)) return true;
            return false;
        }

        private static bool Match(string s, int si, string p, int pi)
        {
            while (pi < p.Length)
            {
                if (p[pi] == '*')
                {
                    // A star tries every split point from here to the end, including matching
                    // nothing, and backtracks when the rest fails.
                    for (int k = si; k <= s.Length; k++)
                        if (Match(s, k, p, pi + 1)) return true;
                    return false;
                }
                if (si >= s.Length || s[si] != p[pi]) return false;
                si++; pi++;
            }
            return si == s.Length;
        }

        private static bool Contains(IList<string> list, string id)
        {
            foreach (string item in list)
                if (string.Equals(item, id, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }
    }
}
