/*
 * Two small enums: staff models, and the reasons a cast may be blocked.
 */
namespace GaldrMagic
{
    public enum StaffModel
    {
        GnarlyBase,
        EvergrowthWithoutSeed
    }
}

namespace GaldrMagic.Magic
{
    internal enum CastBlock
    {
        None,
        NotImplemented,
        Disabled,
        StaffLevel,
        Armour,
        Cooldown
    }
}
