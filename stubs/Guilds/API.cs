// Stand-in for the Guilds mod (assembly Guilds): its public API, found by Galdr Magic through
// reflection (Type.GetType("Guilds.API, Guilds"), IsLoaded(), GetPlayerGuild(Player).General.id/color).
// Guilds live in memory; the host makes them and puts players in them.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Guilds
{
    /// <summary>A player as Guilds knows one: id (the player id as text) and name.</summary>
    public struct PlayerReference : IEquatable<PlayerReference>
    {
        public string id;
        public string name;

        public static PlayerReference fromPlayer(Player player) => new PlayerReference
        {
            id = player.GetPlayerID().ToString(),
            name = player.GetPlayerName(),
        };

        public bool Equals(PlayerReference other) => id == other.id;
        public override bool Equals(object obj) => obj is PlayerReference r && Equals(r);
        public override int GetHashCode() => id?.GetHashCode() ?? 0;
        public override string ToString() => $"{name} ({id})";
    }

    /// <summary>A guild's general data: its id and colour (the fields Galdr Magic reads).</summary>
    public class General
    {
        public int id;
        public string color = "#FFFFFF";
        public string description = "";
        public int level = 1;
    }

    public enum Ranks
    {
        Member = 0,
        Officer = 1,
        Leader = 2,
    }

    public class GuildMember
    {
        public Ranks rank = Ranks.Member;
    }

    public class Guild
    {
        public string Name = "";
        public General General = new General();
        public Dictionary<PlayerReference, GuildMember> Members = new Dictionary<PlayerReference, GuildMember>();

        public override string ToString() => $"{Name} (#{General.id})";
    }

    /// <summary>The Guilds mod's API.</summary>
    public static class API
    {
        private static readonly List<Guild> Guilds = new List<Guild>();
        private static int _nextId = 1;

        /// <summary>Whether the mod is running; the host can switch it off.</summary>
        public static bool Loaded { get; set; } = true;

        public static bool IsLoaded() => Loaded;

        /// <summary>The guild the player is in, or null.</summary>
        public static Guild GetPlayerGuild(Player player)
        {
            if ((UnityEngine.Object)player == null) return null;
            return GetPlayerGuild(PlayerReference.fromPlayer(player));
        }

        public static Guild GetPlayerGuild(PlayerReference player) => Guilds.FirstOrDefault(g => g.Members.ContainsKey(player));

        public static Guild GetGuild(string name) => Guilds.FirstOrDefault(g => g.Name == name);

        public static Guild GetGuild(int id) => Guilds.FirstOrDefault(g => g.General.id == id);

        /// <summary>A new guild (null when the name is taken), led by the given player if any.</summary>
        public static Guild CreateGuild(string name, PlayerReference? leader = null)
        {
            if (string.IsNullOrEmpty(name) || GetGuild(name) != null) return null;
            var guild = new Guild { Name = name, General = new General { id = _nextId++ } };
            Guilds.Add(guild);
            if (leader.HasValue)
            {
                AddPlayerToGuild(leader.Value, guild);
                guild.Members[leader.Value].rank = Ranks.Leader;
            }
            return guild;
        }

        /// <summary>Puts the player in the guild, taking them out of any other.</summary>
        public static bool AddPlayerToGuild(PlayerReference player, Guild guild)
        {
            if (guild == null || !Guilds.Contains(guild)) return false;
            RemovePlayerFromGuild(player);
            guild.Members[player] = new GuildMember();
            return true;
        }

        public static bool AddPlayerToGuild(Player player, Guild guild) =>
            (UnityEngine.Object)player != null && AddPlayerToGuild(PlayerReference.fromPlayer(player), guild);

        public static bool RemovePlayerFromGuild(PlayerReference player)
        {
            var guild = GetPlayerGuild(player);
            return guild != null && guild.Members.Remove(player);
        }

        public static bool RemovePlayerFromGuild(Player player) =>
            (UnityEngine.Object)player != null && RemovePlayerFromGuild(PlayerReference.fromPlayer(player));

        public static bool DeleteGuild(Guild guild) => Guilds.Remove(guild);

        /// <summary>Forgets every guild.</summary>
        public static void Reset()
        {
            Guilds.Clear();
            _nextId = 1;
        }
    }
}

namespace Guilds
{
    /// <summary>The Guilds plug-in, for a host that loads it (Chainloader.Load) so it is listed as installed.</summary>
    [BepInEx.BepInPlugin(Guid, "Guilds", Version)]
    public class GuildsPlugin : BepInEx.BaseUnityPlugin
    {
        public const string Guid = "org.bepinex.plugins.guilds";
        public const string Version = "1.2.3";
    }
}
