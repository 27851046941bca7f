/*
 * Holds the fixed table of castable spells and the slot limits, with lookups over the table. Get
 * searches All by id, ignoring case. GlyphsFor maps a list of ids to their glyphs through Get, and
 * Layout.BarSpells also uses Get to keep unknown and passive ids off the bar.
 */
using System.Collections.Generic;

namespace GaldrMagic.Core
{
    /// <summary>
    /// One castable entry: its id, display name, minimum level, glyph, and whether it is
    /// passive (kept off the bar) or consumable.
    /// </summary>
    public sealed class SpellDef
    {
        /// <summary>
        /// Id is the key Get matches case-insensitively; the slot and bar lists store it
        /// lower-cased.
        /// </summary>
        public string Id;
        public string Name;
        public int MinLevel;
        public Rune Glyph;
        public bool Passive;
        public bool Consumable;

        /// <summary>
        /// Passive and consumable default to false; the table sets them by name only where they
        /// apply.
        /// </summary>
        public SpellDef(string id, string name, int minLevel, Rune glyph, bool passive = false, bool consumable = false)
        {
            Id = id;
            Name = name;
            MinLevel = minLevel;
            Glyph = glyph;
            Passive = passive;
            Consumable = consumable;
        }
    }

    public static class Spells
    {
        /// <summary>Rune slots, 1-10.</summary>
        public const int MaxRuneSlots = 10;

        /// <summary>Spell slots, 1-16.</summary>
        public const int MaxSpellSlots = 16;

        /// <summary>Ammunition slots, 1-10.</summary>
        public const int MaxAmmo = 10;

        public static SpellDef Get(string id)
        {
            if (string.IsNullOrEmpty(id))
            {
                return null;
            }
            // A linear search that returns the first entry with a matching id; null or empty ids
            // give null without searching.
            foreach (SpellDef def in All)
            {
                if (string.Equals(def.Id, id, System.StringComparison.OrdinalIgnoreCase))
                {
                    return def;
                }
            }
            return null;
        }

        /// <summary>Glyphs for the given spells, in order, skipping ids that aren't in the table; at most 30.</summary>
        public static List<Rune> GlyphsFor(IEnumerable<string> spells)
        {
            var result = new List<Rune>();
            if (spells == null)
            {
                return result;
            }
            foreach (string id in spells)
            {
                SpellDef def = Get(id);
                // Ids past the thirtieth known one are still looked up but no longer added.
                if (def != null && result.Count < 30)
                {
                    result.Add(def.Glyph);
                }
            }
            return result;
        }

        /// <summary>Every castable entry, in registration order.</summary>
        public static readonly IReadOnlyList<SpellDef> All = new[]
        {
            new SpellDef("fireball", "Fireball", 1, Rune.Kenaz),
            new SpellDef("frost", "Frost Shards", 1, Rune.Isa),
            new SpellDef("heal", "Heal", 1, Rune.Berkano),
            new SpellDef("light", "Arcane Explosion", 1, Rune.Sowilo),
            new SpellDef("shield", "Shield", 2, Rune.Algiz, passive: true),
            new SpellDef("poison", "Venom Bolt", 2, Rune.Thurisaz),
            new SpellDef("recall", "Recall", 2, Rune.Raidho),
            new SpellDef("root", "Entangle", 3, Rune.Eihwaz),
            new SpellDef("lightning", "Chain Lightning", 4, Rune.Hagalaz),
            new SpellDef("dragon", "Dragon Breath", 4, Rune.Tiwaz, consumable: true),
            new SpellDef("manaray", "Mana Ray", 5, Rune.Ansuz, consumable: true),
            new SpellDef("blight", "Blight", 3, Rune.Fehu, consumable: true),
        };
    }
}
