/*
 * Routes the mod's log output through one BepInEx source and keeps per-frame failures from
 * flooding it. Guard runs a body and swallows its exception. Once writes the first failure of each
 * site name and silently drops the rest, remembered in a set for the life of the process.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;

namespace GaldrMagic
{
    /// <summary>
    /// One place for diagnostics. The source is set in Plugin.Awake; Info/Warning/Error
    /// always log, debug lines only when DebugEnabled says so.
    /// </summary>
    internal static class Log
    {
        /// <summary>
        /// Stays null until Init runs; every writer uses a null-conditional call, so lines logged
        /// before Init are dropped rather than throwing.
        /// </summary>
        private static ManualLogSource _source;

        /// <summary>
        /// Checked before a debug line is logged.
        /// </summary>
        public static Func<bool> DebugEnabled { get; set; } = () => false;

        public static void Init(ManualLogSource source)
        {
            _source = source;
        }

        public static void Info(string message)
        {
            _source?.LogInfo(message);
        }

        public static void Warning(string message)
        {
            _source?.LogWarning(message);
        }

        public static void Error(string message)
        {
            _source?.LogError(message);
        }

        public static void Debug(string message)
        {
            // A null delegate counts as off, the same as the default, which returns false.
            if (DebugEnabled != null && DebugEnabled() == true)
            {
                _source?.LogInfo("[debug] " + message);
            }
        }

        /// <summary>
        /// Runs a body that must not fail loudly: an exception is reported once per site
        /// (keyed by text) and the game carries on. Used where a feature must degrade to
        /// the stock game rather than break a frame.
        /// </summary>
        public static void Guard(string site, Action body)
        {
            try
            {
                body();
            }
            catch (Exception e)
            {
                Once(site, e);
            }
        }

        /// <summary>
        /// Reports a failure once per site (keyed by text): an unthrottled log line per
        /// frame erases everything around it.
        /// </summary>
        public static void Once(string site, Exception e)
        {
            // HashSet.Add returns false for a site already seen, so only the first exception per
            // site is written; a guarded step that fails every frame produces one line in total.
            if (Reported.Add(site) == true)
            {
                Error($"{site} failed (further errors here are not logged): {e}");
            }
        }

        private static readonly HashSet<string> Reported = new();
    }
}
