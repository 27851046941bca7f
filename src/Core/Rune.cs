/*
 * The twelve runes that Glyphs draws; Isa is its fallback shape.
 */
namespace GaldrMagic.Core
{
    public enum Rune
    {
        Fehu,
        Thurisaz,
        Ansuz,
        Raidho,
        Kenaz,
        Hagalaz,
        Isa,
        Eihwaz,
        Algiz,
        Sowilo,
        Tiwaz,
        Berkano
    }
}
