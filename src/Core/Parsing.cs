/*
 * Turns the free-text list settings into typed values. SplitList breaks text on commas, semicolons
 * and newlines, and the other parsers build on it for recipe requirements, numbers, drop lines and
 * spell ids. Bad pieces never throw: they are skipped and, when the caller passes a list,
 * described in it, so one typo leaves the rest usable. LevelCosts sums per-level requirement lines
 * into deltas, and ForLevel picks a value for a level from a per-level list.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace GaldrMagic.Core
{
    /// <summary>Recipe requirement lines: "PrefabName:amount", comma or semicolon separated.</summary>
    public struct Requirement
    {
        public string Prefab;
        public int Amount;

        public Requirement(string prefab, int amount)
        {
            Prefab = prefab;
            Amount = amount;
        }

        public override string ToString() => string.Format("{0}:{1}", Prefab, Amount);
    }

    /// <summary>One per-level entry of a recipe: the prefab and the delta into that level.</summary>
    public struct LevelRequirement
    {
        public int Level;
        public string Prefab;
        public int Amount;

        public override string ToString() =>
            string.Format("L{0} {1}:{2}", Level, Prefab, Amount);
    }

    /// <summary>
    /// Per-level recipe costs as deltas: each level's entries are what reaching that level adds.
    /// </summary>
    public static class LevelCosts
    {
        /// <summary>
        /// The deltas up to <paramref name="maxLevel"/>. Within a level, repeated prefabs are
        /// summed and kept in order of first appearance.
        /// </summary>
        public static List<LevelRequirement> Build(IList<string> perLevel, int maxLevel,
            List<string> errors = null)
        {
            var costs = new List<LevelRequirement>();
            if (perLevel == null)
            {
                return costs;
            }

            // Levels past the end of perLevel get no entries; unlike ForLevel, the last line is
            // not repeated for higher levels.
            for (int level = 1; level <= maxLevel && level <= perLevel.Count; level++)
            {
                var problems = new List<string>();
                // Prefab names are matched case-insensitively, and the spelling seen first is
                // kept. Example: 'Wood:2, wood:3, Stone:1' gives Wood 5, then Stone 1.
                var amounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                var order = new List<string>();
                foreach (Requirement r in Parsing.ParseRequirements(perLevel[level - 1], problems))
                {
                    if (!amounts.ContainsKey(r.Prefab))
                    {
                        amounts[r.Prefab] = 0;
                        order.Add(r.Prefab);
                    }
                    amounts[r.Prefab] += r.Amount;
                }
                foreach (string problem in problems)
                {
                    // Each problem is prefixed with its level; without an errors list, problems
                    // are dropped.
                    errors?.Add($"level {level}: {problem}");
                }
                foreach (string prefab in order)
                {
                    costs.Add(new LevelRequirement { Level = level, Prefab = prefab, Amount = amounts[prefab] });
                }
            }
            return costs;
        }

        /// <summary>What reaching <paramref name="quality"/> adds for one prefab; zero otherwise.</summary>
        public static int AmountAt(LevelRequirement req, int quality) => quality == req.Level ? req.Amount : 0;
    }

    /// <summary>One creature's chance to drop an item: "Creature:min-max:chance%".</summary>
    public struct DropSpec
    {
        public string Creature;
        public int Min;
        public int Max;
        public float Chance;   // 0..1

        public override string ToString() => string.Format(
            "{0}:{1}-{2}:{3:0.##}%", Creature, Min, Max, Chance * 100f);
    }

    /// <summary>
    /// Parsers for the list settings: each is a comma, semicolon or newline separated list.
    /// For per-level values the last entry stands in for any level above it (so a single
    /// value still applies at every level).
    /// </summary>
    public static class Parsing
    {
        /// <summary>
        /// The iterator is lazy, so the text is read only when the caller enumerates. Null or
        /// whitespace-only text yields nothing. Trim removes a trailing carriage return from
        /// Windows line endings, and empty pieces are dropped.
        /// </summary>
        public static IEnumerable<string> SplitList(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                yield break;
            }
            foreach (string piece in text.Split(new[] { ',', ';', '\n' }))
            {
                string t = piece.Trim();
                if (t.Length > 0)
                {
                    yield return t;
                }
            }
        }

        public static List<Requirement> ParseRequirements(string text, List<string> errors = null)
        {
            var result = new List<Requirement>();
            foreach (string piece in SplitList(text))
            {
                // The last colon splits the name from the amount, so anything before it stays in
                // the name. Without a colon the amount is 1: 'Wood' gives Wood:1, while 'Wood:0'
                // and 'Wood:x' are rejected.
                int colon = piece.LastIndexOf(':');
                string name = colon >= 0 ? piece.Substring(0, colon).Trim() : piece.Trim();
                int amount = 1;
                if (colon >= 0 && !int.TryParse(piece.Substring(colon + 1).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out amount))
                {
                    errors?.Add($"'{piece}': amount isn't a whole number");
                    continue;
                }
                if (name.Length == 0 || amount <= 0)
                {
                    errors?.Add($"'{piece}': needs a prefab name and an amount above 0");
                    continue;
                }
                result.Add(new Requirement(name, amount));
            }
            return result;
        }

        public static List<float> ParseFloats(string text, List<string> errors = null)
        {
            var result = new List<float>();
            foreach (string piece in SplitList(text))
            {
                // InvariantCulture makes '1.5' parse the same under every system locale.
                // Unparsable pieces are skipped, so the result can be shorter than the list.
                if (float.TryParse(piece, NumberStyles.Float, CultureInfo.InvariantCulture, out float value))
                {
                    result.Add(value);
                }
                else
                {
                    errors?.Add($"'{piece}' isn't a number");
                }
            }
            return result;
        }

        public static List<int> ParseInts(string text, List<string> errors = null)
        {
            var result = new List<int>();
            foreach (string piece in SplitList(text))
            {
                if (int.TryParse(piece, NumberStyles.Integer, CultureInfo.InvariantCulture, out int value))
                {
                    result.Add(value);
                }
                else
                {
                    errors?.Add($"'{piece}' isn't a whole number");
                }
            }
            return result;
        }

        public static float ForLevel(IList<float> values, int level, float fallback = 0f)
        {
            if (values == null || values.Count == 0) return fallback;
            // Levels below 1 read the first value and levels past the end read the last. Example:
            // values 10, 20, 30 give 10 at level 0, 20 at level 2 and 30 at level 5.
            int i = Math.Max(1, level) - 1;
            return values[Math.Min(i, values.Count - 1)];
        }

        public static int ForLevel(IList<int> values, int level, int fallback = 1)
        {
            // A null or empty list gives the fallback, which defaults to 1 here and to 0 for
            // floats.
            if (values == null || values.Count == 0) return fallback;
            int i = Math.Max(1, level) - 1;
            return values[Math.Min(i, values.Count - 1)];
        }

        /// <summary>
        /// Parse a drops list: comma or semicolon separated "Creature:min-max:chance%"
        /// entries. Amounts may be one number or a min-max range; the amount and the chance
        /// are optional (an entry without a chance always drops) and the chance may be
        /// written with or without the percent sign.
        /// </summary>
        public static List<DropSpec> ParseDrops(string text, List<string> errors = null)
        {
            var result = new List<DropSpec>();
            foreach (string piece in SplitList(text))
            {
                // Parts after the third colon-separated part are ignored.
                string[] parts = piece.Split(':');
                if (parts.Length < 1 || parts[0].Trim().Length == 0)
                {
                    errors?.Add($"'{piece}': no creature prefab");
                    continue;
                }
                var spec = new DropSpec { Creature = parts[0].Trim(), Min = 1, Max = 1, Chance = 1f };

                if (parts.Length >= 2)
                {
                    string amount = parts[1].Trim();
                    // Only a dash after the first character marks a range; '-1' is parsed as a
                    // single negative number and then rejected.
                    int dash = amount.IndexOf('-');
                    bool ok;
                    if (dash > 0)
                    {
                        ok = int.TryParse(amount.Substring(0, dash).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out spec.Min)
                          && int.TryParse(amount.Substring(dash + 1).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out spec.Max);
                    }
                    else
                    {
                        ok = int.TryParse(amount, NumberStyles.Integer, CultureInfo.InvariantCulture, out spec.Min);
                        spec.Max = spec.Min;
                    }
                    // Min must be at least 0, Max at least Min and Max above 0, so '0-2' is
                    // accepted but '0' is not. An empty amount, as in 'Troll::50', fails to parse
                    // and rejects the whole line.
                    if (!ok || spec.Min < 0 || spec.Max < spec.Min || spec.Max == 0)
                    {
                        errors?.Add($"'{piece}': amounts should look like 1-2");
                        continue;
                    }
                }

                if (parts.Length >= 3)
                {
                    // The percent sign is optional. The chance must be above 0 and is capped at 1,
                    // so '25%' gives 0.25 and '150%' gives 1.
                    string chance = parts[2].Trim().TrimEnd('%').Trim();
                    if (!float.TryParse(chance, NumberStyles.Float, CultureInfo.InvariantCulture, out float pct) || pct <= 0f)
                    {
                        errors?.Add($"'{piece}': chance should look like 100%");
                        continue;
                    }
                    spec.Chance = Math.Min(1f, pct / 100f);
                }

                result.Add(spec);
            }
            return result;
        }

        public static List<string> ParseSpells(string text)
        {
            var result = new List<string>();
            foreach (string piece in SplitList(text))
            {
                // Ids are lower-cased and duplicates dropped, keeping the first position.
                string id = piece.ToLowerInvariant();
                if (!result.Contains(id))
                {
                    result.Add(id);
                }
            }
            return result;
        }

        public static string FormatSpells(IEnumerable<string> spells)
        {
            // Joined with bare commas and no spaces; null gives an empty string.
            return spells == null ? "" : string.Join(",", spells);
        }
    }
}
