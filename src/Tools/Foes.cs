/*
 * Decides whether one character may harm another and lets area spells hit players. IsFoe combines
 * the AI's enemy test with AtWar for player pairs, and AtWar consults GuildBridge. Spell code
 * calls Mark on a blast, and the ShouldHit postfix then widens that blast's targets to players.
 */
using System;
using GaldrMagic.Core;
using HarmonyLib;
using UnityEngine;
namespace GaldrMagic.Tools;

// The one place "is that player our enemy" is answered. PvP is opt-in
// both ways - a spell reaches another player only when both of you have
// flipped PvP on - and even then Guilds is final: same guild means a
// friend, so a storm aimed at a crowd skips your own guild mates.
[HarmonyPatch]
internal static class Foes
{
	// Tags an area spell's blast so it may reach players; with All set it
	// reaches every player, its caster too.
	public class Marker : MonoBehaviour
	{
		public bool All;
	}

	/// <summary>
	/// Reads Aoe's private m_owner field, which the postfix uses to find the caster.
	/// </summary>
	private static readonly AccessTools.FieldRef<Aoe, Character> AoeOwner =
		AccessTools.FieldRefAccess<Aoe, Character>("m_owner");

	// The character `attacker` counts as our enemy: one the AI sees as an
	// enemy, or another player while both flipped PVP (minus guild mates).
	public static bool IsFoe(Character attacker, Character victim)
	{
		if ((attacker == null) || (victim == null) || (attacker == victim))
		{
			return false;
		}
		// Checked before the player pair test, so AI enemies count as foes without any PvP or
		// guild rule.
		if (BaseAI.IsEnemy(attacker, victim))
		{
			return true;
		}
		if (attacker is Player attack && victim is Player target)
		{
			return AtWar(attack, target);
		}
		return false;
	}

	public static bool AtWar(Player a, Player b)
	{
		// Only the victim's death is checked; a dead caster can still be at war.
		if (a == null || b == null || a == b || b.IsDead() || !a.IsPVPEnabled() || !b.IsPVPEnabled())
		{
			return false;
		}
		if (GuildBridge.Available)
		{
			// A guildless caster, or a missing Guilds mod, leaves everyone at war with them.
			int? guild = GuildBridge.GuildIdOf(a);
			if (guild.HasValue)
			{
				if (GuildBridge.GuildIdOf(b) == guild)
				{
					return false;
				}
			}
		}
		return true;
	}

	// Let an area spell reach another player who is at war with its caster.
	[HarmonyPatch(typeof(Aoe), "ShouldHit")]
	[HarmonyPostfix]
	private static void PlayerTargets(Aoe __instance, Collider __0, ref bool __result)
	{
		Marker marker = __instance.GetComponent<Marker>();
		// The postfix only ever turns a miss into a hit; it ignores unmarked blasts, blasts that
		// don't hit characters and blasts whose owner is not a player.
		if (__result || __0 == null || !__instance.m_hitCharacters || marker == null || !(AoeOwner(__instance) is Player owner))
		{
			return;
		}
		GameObject hit = Projectile.FindHitObject(__0);
		// The caster is hit only when All is set, and a dodge-invincible victim is spared when the
		// blast is dodgeable.
		if (hit == null || !(hit.GetComponent<Character>() is Player victim) || (victim == owner && !marker.All) || (__instance.m_dodgeable && victim.IsDodgeInvincible()))
		{
			return;
		}
		// All skips the war test, so such a blast hits every player, guild mates included.
		__result = marker.All || AtWar(owner, victim);
	}

	public static GameObject Mark(GameObject blast, bool all = false)
	{
		if (blast != null)
		{
			Marker marker = blast.GetComponent<Marker>() ?? blast.AddComponent<Marker>();
			// Marking twice reuses the existing Marker, and All stays set once set. The blast is
			// returned, including null, so calls can be chained.
			marker.All = marker.All || all;
		}
		return blast;
	}
}
