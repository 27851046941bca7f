/*
 * Reads, edits and writes spell-slot lists in which an entry's position is its slot. Parse and
 * Format convert between the comma text and a list of lower-case ids, and Set grows the list as
 * needed. The read helpers treat any position past the end as empty, so callers can ask about
 * slots the list does not hold yet.
 */
using System;
using System.Collections.Generic;

namespace GaldrMagic.Core
{
    /// <summary>
    /// Positional spell-slot lists ("fireball,,dragon"). Empty entries are positions, not
    /// gaps to close up — setting a spell must not move the ones already placed. Trailing
    /// empty entries are dropped.
    /// </summary>
    public static class SlotList
    {
        public static List<string> Parse(string text)
        {
            var result = new List<string>();
            if (string.IsNullOrEmpty(text))
            {
                return result;
            }
            // Only commas separate here, unlike SplitList, and empty pieces are kept as empty
            // slots. Example: 'Fireball,,dragon,' gives fireball, an empty slot, dragon.
            foreach (string piece in text.Split(','))
            {
                result.Add(piece.Trim().ToLowerInvariant());
            }
            while (result.Count > 0 && result[result.Count - 1].Length == 0)
            {
                result.RemoveAt(result.Count - 1);
            }
            return result;
        }

        public static string Format(IList<string> slots)
        {
            // A copy is trimmed, so the caller's list is left unchanged; null entries count as
            // empty.
            var trimmed = new List<string>(slots ?? (IList<string>)Array.Empty<string>());
            while (trimmed.Count > 0 && string.IsNullOrEmpty(trimmed[trimmed.Count - 1]))
            {
                trimmed.RemoveAt(trimmed.Count - 1);
            }
            return string.Join(",", trimmed);
        }

        public static string At(IList<string> slots, int i) =>
            slots != null && i >= 0 && i < slots.Count ? (slots[i] ?? "") : "";

        public static void Set(List<string> slots, int i, string id)
        {
            // Pads with empty slots up to i so earlier spells stay where they are; a null id
            // clears the slot.
            while (slots.Count <= i)
            {
                slots.Add("");
            }
            slots[i] = id ?? "";
        }

        /// <summary>Non-empty spells among the leading slots, in order.</summary>
        public static List<string> Active(IList<string> slots, int count)
        {
            var result = new List<string>();
            for (int i = 0; i < count; i++)
            {
                string id = At(slots, i);
                if (id.Length > 0)
                {
                    result.Add(id);
                }
            }
            return result;
        }

        /// <summary>First empty position among the leading slots, or -1.</summary>
        public static int FirstEmpty(IList<string> slots, int count)
        {
            for (int i = 0; i < count; i++)
            {
                // Positions past the end count as empty: for slots 'a' and count 3 this returns 1.
                if (At(slots, i).Length == 0) return i;
            }
            return -1;
        }

        public static int IndexOf(IList<string> slots, string id)
        {
            for (int i = 0; slots != null && i < slots.Count; i++)
            {
                if (string.Equals(slots[i], id, StringComparison.OrdinalIgnoreCase)) return i;
            }
            return -1;
        }

        /// <summary>Positions past <paramref name="count"/> that hold something.</summary>
        public static List<int> Overflow(IList<string> slots, int count)
        {
            var result = new List<int>();
            for (int i = count; slots != null && i < slots.Count; i++)
            {
                if (At(slots, i).Length > 0) result.Add(i);
            }
            return result;
        }
    }
}
