/*
 * Unit tests of the plugin's pure rules, run outside the world fixture: level costs, list parsers,
 * drop lines, positional slot lists, rune and bar layout, wildcard matching, and the spell table
 * with its rune glyphs.
 */
using System.Collections.Generic;
using System.Linq;
using GaldrMagic.Core;
using Xunit;

namespace GaldrMagic.Tests
{
    public class CoreRulesTests
    {
        [Fact]
        public void LevelCostsSumRepeatsPerLevelAndReportBadPieces()
        {
            var errors = new List<string>();
            // Only two levels are built, so the third string ("Gold:9") is dropped with no error;
            // Wood:2 and wood:3 merge to Wood:5 under the first spelling; the bad Iron:x piece is
            // reported and Iron:4 is kept.
            var costs = LevelCosts.Build(new[] { "Wood:2, wood:3, Stone:1", "Iron:x; Iron:4", "Gold:9" }, 2, errors);
            Assert.Equal(new[] { "L1 Wood:5", "L1 Stone:1", "L2 Iron:4" }, costs.Select(c => c.ToString()));
            Assert.Equal(new[] { "level 2: 'Iron:x': amount isn't a whole number" }, errors);
            // A cost is only counted at its own level: Iron gives 4 at level 2 and 0 at level 3.
            Assert.Equal(4, LevelCosts.AmountAt(costs[2], 2));
            Assert.Equal(0, LevelCosts.AmountAt(costs[2], 3));
        }

        [Fact]
        public void ListParsersSkipBadPiecesAndPerLevelValuesRepeatTheLast()
        {
            // A piece with no amount counts as 1, a zero amount is dropped, and ";", "," and a
            // trailing newline all separate pieces.
            Assert.Equal(new[] { "Wood:1", "Stone:3" }, Parsing.ParseRequirements("Wood; Stone:3, Bad:0\n").Select(r => r.ToString()));
            var errors = new List<string>();
            Assert.Equal(new[] { 1.5f, 2f }, Parsing.ParseFloats("1.5, x, 2", errors));
            Assert.Single(errors);
            // The level picks from the list but stays inside it: level 5 of a 3-item list gives
            // the last value, level 0 the first, and an empty int list gives 1.
            Assert.Equal(30f, Parsing.ForLevel(new List<float> { 10, 20, 30 }, 5));
            Assert.Equal(10f, Parsing.ForLevel(new List<float> { 10, 20, 30 }, 0));
            Assert.Equal(1, Parsing.ForLevel(new List<int>(), 3));
            // Spell names are lowercased and repeats dropped, keeping the first order.
            Assert.Equal(new[] { "fireball", "frost" }, Parsing.ParseSpells("Fireball, frost, FIREBALL"));
        }

        [Fact]
        public void DropLinesTakeRangesAndPercentages()
        {
            var errors = new List<string>();
            // Troll, with an empty amount, is the one error; a missing amount and chance default
            // to 1-1 and 100%, and 150% comes out as 100%.
            var drops = Parsing.ParseDrops("Charred_Mage:1-2:25%; JotunWitch; Troll::50; Wolf:3:150", errors);
            Assert.Equal(new[] { "Charred_Mage:1-2:25%", "JotunWitch:1-1:100%", "Wolf:3-3:100%" }, drops.Select(d => d.ToString()));
            Assert.Single(errors);
        }

        [Fact]
        public void SlotListsKeepPositions()
        {
            // Blank slots keep their positions, and the trailing empty slot is dropped.
            var slots = SlotList.Parse("Fireball,,dragon,");
            Assert.Equal(new[] { "fireball", "", "dragon" }, slots);
            // FirstEmpty looks only at the first 3 slots and returns -1 when all of them are
            // filled.
            Assert.Equal(1, SlotList.FirstEmpty(slots, 3));
            // Setting slot 5 pads the list with blanks up to it.
            SlotList.Set(slots, 5, "heal");
            Assert.Equal("fireball,,dragon,,,heal", SlotList.Format(slots));
            // Of the first 4 slots only the filled ones are active; filled slots at index 4 or
            // above are reported as overflow.
            Assert.Equal(new[] { "fireball", "dragon" }, SlotList.Active(slots, 4));
            Assert.Equal(new[] { 5 }, SlotList.Overflow(slots, 4));
            Assert.Equal(2, SlotList.IndexOf(slots, "DRAGON"));
            Assert.Equal(-1, SlotList.FirstEmpty(new[] { "a", "b" }, 2));
        }

        [Fact]
        public void RuneRowsSkipTheHandGapUnlessItIsTurnedOff()
        {
            // Rows step by 10 from 0, and a row that would fall inside the hand gap from 15 to 25
            // moves past it, giving 0, 10, 30 and 40; a gap of zero width moves nothing.
            Assert.Equal(new[] { 0f, 10f, 30f, 40f }, Layout.RuneRowsFromTop(4, 0, 10, 15, 25));
            Assert.Equal(new[] { 0.3f, 0.4f, 0.5f, 0.6f, 0.7f }, Layout.RuneRowsFromTop(5, 0.3f, 0.1f, 0.7f, 0f).Select(y => (float)System.Math.Round(y, 3)));
            Assert.Equal(new[] { 100f, 80f, 30f, 10f }, Layout.RuneSlots(4, 100, 20, 40, 60));
        }

        [Fact]
        public void BarSpellsFollowTheOrderAndCycleSkipsEmptySlots()
        {
            Assert.Equal(new[] { "fireball", "heal" }, Layout.BarSpells(new[] { "heal", "fireball", "shield", "nope" }, new[] { "fireball" }, 2));
            // Cycle wraps round: from 0 going back it reaches 3, and it returns -1 when no slot
            // qualifies.
            Assert.Equal(3, Layout.Cycle(4, 0, -1, i => i != 2));
            Assert.Equal(3, Layout.Cycle(4, 1, 1, i => i == 3));
            Assert.Equal(-1, Layout.Cycle(3, 0, 1, _ => false));
            // Matching ignores case.
            Assert.True(Layout.Matches("StaffFireball_TW", "staff*_tw"));
            Assert.False(Layout.Matches("Staff.Fire", "Staff?Fire"));
            Assert.True(Layout.MatchesAny("ArcaneScroll_Swamp_TW", new[] { "x", "ArcaneScroll_*" }));
        }

        [Fact]
        public void SpellsAndGlyphs()
        {
            Assert.Equal(12, Spells.All.Count);
            Assert.Equal(Rune.Algiz, Spells.Get("SHIELD").Glyph);
            Assert.Null(Spells.Get(""));
            Assert.Equal(new[] { Rune.Kenaz, Rune.Isa }, Spells.GlyphsFor(new[] { "fireball", "nope", "frost" }));
            // A 64 by 64 raster holds 4096 ink values; Isa's upright stroke inks the centre cell
            // and leaves a cell 2 px from the left edge blank.
            var ink = Glyphs.Rasterize(Rune.Isa, 64);
            Assert.Equal(4096, ink.Length);
            Assert.True(ink[32 * 64 + 32] > 0.9f);
            Assert.True(ink[32 * 64 + 2] < 0.01f);
            // The point (0.5, 0.5) is 0.5 from the segment running from (0, 0) to (0, 1).
            Assert.Equal(0.5f, Glyphs.DistanceToSegment(0.5f, 0.5f, 0, 0, 0, 1), 4);
        }
    }
}
