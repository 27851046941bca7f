/*
 * Holds the config entries for one spell and turns them into numbers for a given staff level. Each
 * getter picks the normal or the alt entry and passes it to Parsing, which gets the parsed value
 * list, the level and a fallback; a missing entry yields the fallback.
 */
using BepInEx.Configuration;
using GaldrMagic.Core;
using UnityEngine;

namespace GaldrMagic
{
    /// <summary>Per-spell configuration entries.</summary>
    internal sealed class SpellSettings
    {
        public string Id;
        public ConfigEntry<bool> Enabled;
        public ConfigEntry<int> MinStaffLevel;
        public ConfigEntry<string> EitrCost;
        public ConfigEntry<string> Cooldown;
        public ConfigEntry<string> Power;            //!< Spell-specific number.
        public ConfigEntry<string> AltEitrCost;      //!< Null when a spell has no alt action.
        public ConfigEntry<string> AltCooldown;
        public ConfigEntry<string> AltPower;
        public ConfigEntry<string> RuneRecipe;
        public ConfigEntry<bool> AdminOnlyRune;
        public ConfigEntry<string> Size;
        public ConfigEntry<string> AltSize;

        /// <summary>True when the spell defines an alt action.</summary>
        public bool HasAlt
        {
            // Only AltEitrCost decides this; the other alt entries are not checked.
            get { return AltEitrCost != null; }
        }

        /// <summary>Effect size, with the 5 cm floor applied. No config falls back to 1.0.</summary>
        public float SizeAt(bool alt, int level)
        {
            // The floor is applied after the level lookup, so a configured 0.01 still comes back
            // as 0.05.
            const float min = 0.05f;
            float fallback = 1f;
            // An alt lookup without its own AltSize reuses Size, so alt and normal actions then
            // share one size.
            ConfigEntry<string> entry = alt ? (AltSize ?? Size) : Size;
            return Mathf.Max(min, At(entry, level, fallback));
        }

        private static float At(ConfigEntry<string> e, int level, float fallback)
        {
            // Unlike SizeAt, the cost, cooldown and power getters pass 0 here, so a spell without
            // alt entries reports 0 for its alt values.
            if (e == null) { return fallback; }
            return Parsing.ForLevel(Parsing.ParseFloats(e.Value, null), level, fallback);
        }

        public float Eitr(bool alt, int level)
        {
            return At(alt ? AltEitrCost : EitrCost, level, 0f);
        }

        public float CooldownFor(bool alt, int level)
        {
            return At(alt ? AltCooldown : Cooldown, level, 0f);
        }

        public float PowerAt(bool alt, int level)
        {
            return At(alt ? AltPower : Power, level, 0f);
        }
    }
}
