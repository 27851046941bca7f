/*
 * Adds a cheat console command that replaces the spell list on the staff the local player is
 * holding. The command reads its arguments, turns them into spell ids and passes them to
 * GaldrStaff.SetSpells. It then prints what was set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GaldrMagic.Core;
using GaldrMagic.Staff;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
namespace GaldrMagic.Tools;

internal static class Commands
{
	/// <summary>
	/// Must run once for the command to exist in the console.
	/// </summary>
	public static void Register()
	{
		CommandManager.Instance.AddConsoleCommand(new RunesCommand());
	}
}

internal sealed class RunesCommand : ConsoleCommand
{
	public override string Name => "galdr_runes";

	public override string Help =>
		"Galdr Magic (cheat): set the spells on the Galdr Staff in your hands: a comma list of " + string.Join(", ", Spells.All.Select((SpellDef s) => s.Id)) + ", or all, or clear";

	public override bool IsCheat => true;

	public override List<string> CommandOptionList()
	{
		// Offers every spell id plus the two keywords as completions.
		return Spells.All.Select((SpellDef s) => s.Id).Concat(new string[2] { "all", "clear" })
			.ToList();
	}

	public override void Run(string[] args)
	{
		Player localPlayer = Player.m_localPlayer;
		ItemDrop.ItemData currentWeapon = ((localPlayer != null) ? localPlayer.GetCurrentWeapon() : null);
		// With no local player there is no weapon, and the command stops here too.
		if (!GaldrStaff.Is(currentWeapon))
		{
			Console.instance?.Print("Hold a Galdr Staff first.");
			return;
		}
		// Arguments are joined with commas, so "fireball frost" and "fireball,frost" give the same
		// input; "all frost" becomes "all,frost", which does not equal "all" and is parsed as a
		// list.
		string input = string.Join(",", args ?? new string[0]).Trim();
		List<string> spells;
		if (input.Equals("all", StringComparison.OrdinalIgnoreCase))
		{
			spells = Spells.All.Select((SpellDef s) => s.Id).ToList();
		}
		else if (input.Length == 0 || input.Equals("clear", StringComparison.OrdinalIgnoreCase))
		{
			spells = new List<string>();
		}
		else
		{
			// Ids that Spells does not know are dropped silently, so input made only of unknown
			// ids sets an empty list.
			spells = Parsing.ParseSpells(input).Where((string id) => Spells.Get(id) != null).ToList();
		}
		GaldrStaff.SetSpells(currentWeapon, spells);
		Console.instance?.Print("Galdr Staff spells: " + ((spells.Count > 0) ? string.Join(", ", spells) : "none"));
	}
}
