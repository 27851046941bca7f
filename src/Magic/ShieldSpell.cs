/*
 * Runs the shield spell: a ManaShield bubble raised while the local player blocks with a
 * shield-rune staff, and the hits it absorbs. ShieldSpell.Update, called each frame, watches the
 * block for a rising edge, allows one bubble per press, keeps its height current, notices when it
 * collapses, and stops it on release or death. The bubble's ZDOID lives in static _bubble, which
 * ShieldWard reads through Up and Bubble. ShieldWard's prefix on Character.RPC_Damage hands hits
 * on the blocking caster to that bubble and cancels the hit when the bubble takes it.
 * ShieldNoBurst skips ManaShield's Appear for bubbles whose ZDO carries a mode and empties their
 * generator's stop effect.
 */
using GaldrMagic.Core;
using GaldrMagic.Staff;
using HarmonyLib;
using UnityEngine;

namespace GaldrMagic.Magic
{
    /// <summary>
    /// Holding block with a shield in the staff raises a ManaShield bubble
    /// around the caster: it follows the caster when mobile is on, and goes
    /// down when it collapses or the block is let go.
    /// </summary>
    internal static class ShieldSpell
    {
        /// <summary>
        /// ZDOID.None whenever no bubble of ours is up; only Update and Stop change it.
        /// </summary>
        static ZDOID _bubble = ZDOID.None;
        /// <summary>
        /// Last frame's holding state, used to spot the frame a block starts.
        /// </summary>
        static bool _wasBlocking;
        /// <summary>Set once a block has summoned a bubble. Letting the
        /// bubble collapse while still holding block must not summon another
        /// one; releasing block does.</summary>
        static bool _spentThisBlock;

        /// <summary>Local caster, once a frame.</summary>
        public static void Update()
        {
            var player = Player.m_localPlayer;
            if (player == null || player.IsDead())
            {
                Stop("no player");
                // Resetting this after death makes the first block after respawn count as a fresh
                // press.
                _wasBlocking = false;
                return;
            }
            var staff = player.GetCurrentWeapon();
            // Holding is false as soon as any part fails, including a staff that no longer passes
            // Knows, and that is handled like a release.
            bool holding = GaldrStaff.Is(staff) && player.IsBlocking() && Knows(staff);
            // Rising edge: false last frame and true now frees one bubble for this press.
            if (holding && !_wasBlocking) _spentThisBlock = false;
            _wasBlocking = holding;

            if (!holding)
            {
                Stop("block released");
                return;
            }
            if (_bubble != ZDOID.None)
            {
                // Height is reapplied each frame so a changed setting reaches a bubble that is
                // already up.
                ManaShield.ManaShieldApi.SetBubbleHeight(_bubble,
                                                         PluginConfig.ShieldHeight.Value);
                // When the API's local bubble differs from ours, ours collapsed or was replaced;
                // the id is dropped without StopBubble and the press counts as spent.
                if (ManaShield.ManaShieldApi.LocalBubble != _bubble)
                {
                    Log.Debug("Shield bubble collapsed or replaced; " +
                              "waiting for the next block");
                    _bubble = ZDOID.None;
                    _spentThisBlock = true;
                }
                return;
            }
            // One bubble per block, and only while holding block.
            if (_spentThisBlock || ManaShield.ManaShieldApi.HasBubble(player))
                return;
            // Set before StartBubble, so a start returning ZDOID.None also uses up the press
            // instead of being retried every frame.
            _spentThisBlock = true;
            float ratio = PluginConfig.ShieldDamagePerMana.Value;
            _bubble = ManaShield.ManaShieldApi.StartBubble(
                player, PluginConfig.ShieldDiameter.Value,
                PluginConfig.ShieldMobile.Value, ratio,
                PluginConfig.ShieldHeight.Value);
            if (_bubble != ZDOID.None)
                Log.Debug($"Shield bubble {_bubble} up: " +
                          $"{PluginConfig.ShieldDiameter.Value:0.#} m, " +
                          $"mobile {PluginConfig.ShieldMobile.Value}, " +
                          $"{ratio:0} damage per mana");
        }

        /// <summary>The staff's block rune is the shield and the spell may be
        /// cast, cooldown and armour aside.</summary>
        static bool Knows(ItemDrop.ItemData staff)
        {
            // Passing ignoreCooldown and ignoreArmour leaves only the implemented, enabled and
            // staff-level checks, so the null player is never used.
            return GaldrStaff.BlockRune(staff) == "shield"
                && SpellBook.Block(staff, "shield", false, null, true, true) == CastBlock.None;
        }

        /// <summary>A magic staff with the shield known and ready.
        /// Blocking bare-handed is unaffected.</summary>
        public static bool Ready(ItemDrop.ItemData staff)
        {
            return GaldrStaff.Is(staff) && Knows(staff);
        }

        /// <summary>Whether our bubble is up.</summary>
        public static bool Up { get { return _bubble != ZDOID.None; } }

        /// <summary>Our bubble, for ShieldWard.</summary>
        public static ZDOID Bubble { get { return _bubble; } }

        /// <summary>
        /// Does nothing when no bubble is up, so the per-frame call while not blocking costs only
        /// this check.
        /// </summary>
        static void Stop(string why)
        {
            if (_bubble == ZDOID.None) return;
            ManaShield.ManaShieldApi.StopBubble(_bubble);
            Log.Debug($"Shield bubble {_bubble} down: {why}");
            _bubble = ZDOID.None;
        }
    }

    /// <summary>
    /// Bubbles marked with a mode skip ManaShield's own Appear; their
    /// generator's stop effect is cleared instead.
    /// </summary>
    [HarmonyPatch]
    static class ShieldNoBurst
    {
        /// <summary>
        /// ZDO key; a non-zero int under it marks a bubble as quiet.
        /// </summary>
        const string ModeKey = "ValvoVex.ManaShield.mode";

        static bool QuietBubble(ManaShield.Shield.ManaShieldBubble bubble)
        {
            var znet = bubble.GetComponent<ZNetView>();
            var zdo = znet != null && znet.IsValid() ? znet.GetZDO() : null;
            return zdo != null && zdo.GetInt(ModeKey, 0) != 0;
        }

        [HarmonyPatch(typeof(ManaShield.Shield.ManaShieldBubble), "Appear")]
        [HarmonyPrefix]
        static bool Appear(ManaShield.Shield.ManaShieldBubble __instance)
        {
            // Returning true lets ManaShield's own Appear run for ordinary bubbles.
            if (!QuietBubble(__instance)) return true;
            var gen = __instance.GetComponent<ShieldGenerator>();
            // The empty EffectList leaves the generator no stop effect to play; returning false
            // skips Appear.
            if (gen != null) gen.m_shieldStop = new EffectList();
            return false;
        }
    }

    /// <summary>
    /// While the bubble is up and the caster blocks, hits on the caster go to
    /// the bubble instead; if it can't take them, the hit goes through as it
    /// was. Falls are left alone, and so is a caster who is burning or poisoned.
    /// </summary>
    [HarmonyPatch]
    static class ShieldWard
    {
        [HarmonyPatch(typeof(Character), "RPC_Damage")]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.First)]
        static bool Ward(Character __instance, HitData __1)
        {
            // Priority.First runs this before other prefixes; __1 binds RPC_Damage's second
            // argument by position. Falls always go through unwarded.
            if (__instance != Player.m_localPlayer || !ShieldSpell.Up ||
                __1 == null || __1.m_hitType == HitData.HitType.Fall)
                return true;
            // The cast holds because __instance was just matched to the local player.
            var player = (Player)__instance;
            if (!player.IsBlocking() || HasDot(player)) return true;
            // The whole hit goes to the bubble as one total, at the point where it landed.
            float damage = __1.GetTotalDamage();
            // When the bubble cannot take the hit the original RPC_Damage runs unchanged; when it
            // does, returning false skips it and the caster takes nothing.
            if (!ManaShield.ManaShieldApi.AbsorbDamage(
                    ShieldSpell.Bubble, damage, __1.m_point)) return true;
            Log.Debug($"Shield: the bubble took {damage:0.#} damage");
            return false;
        }

        /// <summary>Whether the caster is burning or poisoned.</summary>
        static bool HasDot(Player player)
        {
            // Any burning or poisoned effect alone turns warding off.
            foreach (var status in player.GetSEMan().GetStatusEffects())
                if (status is SE_Burning || status is SE_Poison) return true;
            return false;
        }
    }
}
