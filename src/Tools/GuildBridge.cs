/*
 * Finds the Guilds API by reflection on first use and answers which guild a player is in. Look
 * resolves and stores the method and fields once. Available and TryGetGuild use them, and
 * GuildIdOf wraps TryGetGuild with a short per-player cache. Foes.AtWar calls Available and
 * GuildIdOf. Any shape mismatch or exception is logged and treated as no guild.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Bootstrap;
using GaldrMagic.Core;
using HarmonyLib;
namespace GaldrMagic.Tools;

// Reads the Valheim Guilds mod - our dependency on it is soft: when it is
// missing, nobody has guild mates, and heals reach everyone who is near.
//
// Through its public API rather than its DLL: Guilds.API.GetPlayerGuild(Player)
// returns a private nested class whose fields (General: int id, string color)
// are the whole contract, so those are the only six names we read. Here, in
// managed code, a rename breaks the *look-up*, never the game - we look it
// up once and say so when it fails.
internal static class GuildBridge
{
	public const string Guid = "org.bepinex.plugins.guilds";

	private const float CacheSeconds = 2f;

	/// <summary>
	/// Set before any lookup, so a failed lookup is never retried.
	/// </summary>
	private static bool _looked;

	private static MethodInfo _isLoaded;

	private static MethodInfo _getPlayerGuild;

	private static FieldInfo _general;

	private static FieldInfo _id;

	private static FieldInfo _color;

	// guild id per player, with the time it was read
	private static readonly Dictionary<long, KeyValuePair<int?, float>> Cache = new Dictionary<long, KeyValuePair<int?, float>>();

	public static bool Available
	{
		get
		{
			// The lookup runs lazily on the first query.
			Look();
			if (_getPlayerGuild == null)
			{
				return false;
			}
			try
			{
				if (_isLoaded != null)
				{
					// If the API has no IsLoaded method, a found GetPlayerGuild counts as
					// available.
					return (bool)_isLoaded.Invoke(null, null);
				}
				return true;
			}
			catch (Exception ex)
			{
				Log.Once("Guilds.API.IsLoaded", ex);
				return false;
			}
		}
	}

	private static void Look()
	{
		if (_looked)
		{
			return;
		}
		_looked = true;
		try
		{
			Type type = Type.GetType("Guilds.API, Guilds");
			if (type == null)
			{
				Log.Debug("Guilds mod not found: guild checks treat everyone as guildless.");
				return;
			}
			_isLoaded = type.GetMethod("IsLoaded", BindingFlags.Static | BindingFlags.Public, null, Type.EmptyTypes, null);
			MethodInfo method = type.GetMethod("GetPlayerGuild", BindingFlags.Static | BindingFlags.Public, null, new Type[1] { typeof(Player) }, null);
			FieldInfo general = method?.ReturnType.GetField("General");
			FieldInfo idField = general?.FieldType.GetField("id");
			FieldInfo colorField = general?.FieldType.GetField("color");
			// GetPlayerGuild, its General field and an int id are required; color is optional and
			// kept only if it is a string.
			if (method == null || general == null || idField == null || idField.FieldType != typeof(int))
			{
				Log.Warning("Guilds mod found, but its API isn't the expected shape (Guilds.API.GetPlayerGuild(Player).General.id); guild checks treat everyone as guildless.");
				return;
			}
			_getPlayerGuild = method;
			_general = general;
			_id = idField;
			_color = ((colorField != null && colorField.FieldType == typeof(string)) ? colorField : null);
			Log.Debug($"Guilds mod found ({type.Assembly.GetName().Version}): heals reach guild mates.");
		}
		catch (Exception ex)
		{
			Log.Warning("Looking up the Guilds mod failed; guild checks treat everyone as guildless: " + ex.Message);
			_getPlayerGuild = null;
		}
	}

	public static bool TryGetGuild(Player player, out int id, out string color)
	{
		id = 0;
		color = null;
		if (player == null || !Available)
		{
			return false;
		}
		// Invoke can throw; GuildIdOf catches this, but other callers of TryGetGuild must handle
		// it themselves.
		object guild = _getPlayerGuild.Invoke(null, new object[1] { player });
		object general = ((guild != null) ? _general.GetValue(guild) : null);
		if (general == null)
		{
			return false;
		}
		id = (int)_id.GetValue(general);
		color = _color?.GetValue(general) as string;
		return true;
	}

	// `player`'s guild id (cached briefly - members come and go), for
	// deciding who heals reach.
	public static int? GuildIdOf(Player player)
	{
		if (player == null)
		{
			return null;
		}
		long playerID = player.GetPlayerID();
		float time = UnityEngine.Time.time;
		// A read is reused for 2 seconds; a value read at time 10 is served until just before time
		// 12.
		if (Cache.TryGetValue(playerID, out var cached) && time - cached.Value < CacheSeconds)
		{
			return cached.Key;
		}
		int? guildId = null;
		try
		{
			if (TryGetGuild(player, out var id, out var _))
			{
				guildId = id;
			}
		}
		catch (Exception ex)
		{
			Log.Once("Guilds.API.GetPlayerGuild", ex);
		}
		// Guildless results (null) are cached as well, so they are not queried again within the
		// window.
		Cache[playerID] = new KeyValuePair<int?, float>(guildId, time);
		return guildId;
	}
}
