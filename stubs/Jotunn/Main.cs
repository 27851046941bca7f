// Stand-in for Jotunn's plug-in class, its attributes (Jotunn.Utils) and its own log source.
using System;
using BepInEx.Logging;
using UnityEngine;

namespace Jotunn
{
    /// <summary>
    /// Jotunn itself: its id, and the hidden root object its managers keep their objects under. A host
    /// may load it (Chainloader.Load) so it is listed as installed; the managers work without that.
    /// </summary>
    [BepInEx.BepInPlugin(ModGuid, ModName, Version)]
    public class Main : BepInEx.BaseUnityPlugin
    {
        public const string ModGuid = "com.jotunn.jotunn";
        public const string ModName = "Jotunn";
        public const string Version = "2.24.3";

        private static GameObject _rootObject;

        /// <summary>"_JotunnRoot", made on first use and kept across scenes.</summary>
        public static GameObject RootObject
        {
            get
            {
                if (_rootObject == null)
                {
                    _rootObject = new GameObject("_JotunnRoot");
                    UnityEngine.Object.DontDestroyOnLoad(_rootObject);
                }
                return _rootObject;
            }
        }

    }

    /// <summary>Jotunn's log source ("Jotunn"), for the managers' own messages.</summary>
    internal static class JotunnLog
    {
        private static ManualLogSource _source;
        private static ManualLogSource Source => _source ??= BepInEx.Logging.Logger.CreateLogSource(Main.ModName);

        public static void Info(object data) => Source.LogInfo(data);
        public static void Warning(object data) => Source.LogWarning(data);
        public static void Error(object data) => Source.LogError(data);
        public static void Debug(object data) => Source.LogDebug(data);

        /// <summary>Calls every handler of an event on its own, so one that throws doesn't stop the others (Jotunn's SafeInvoke).</summary>
        public static void SafeInvoke(Delegate handlers, string eventName, params object[] args)
        {
            if (handlers == null) return;
            foreach (var handler in handlers.GetInvocationList())
            {
                try
                {
                    handler.DynamicInvoke(args);
                }
                catch (Exception e)
                {
                    var inner = e is System.Reflection.TargetInvocationException t && t.InnerException != null ? t.InnerException : e;
                    Error($"Exception thrown at event {eventName} in {handler.Method.DeclaringType?.Name}.{handler.Method.Name}:\n{inner}");
                }
            }
        }
    }
}

namespace Jotunn.Utils
{
    /// <summary>How strictly client and server must agree on having the mod.</summary>
    public enum CompatibilityLevel
    {
        NotEnforced = 0,
        VersionCheckOnly = 1,
        EveryoneMustHaveMod = 2,
        ClientMustHaveMod = 3,
        ServerMustHaveMod = 4,
        NoNeedForSync = 5,
        OnlySyncWhenInstalled = 6,
    }

    /// <summary>Which part of the version must match.</summary>
    public enum VersionStrictness
    {
        None = 0,
        Major = 1,
        Minor = 2,
        Patch = 3,
    }

    /// <summary>When admin-only settings are enforced.</summary>
    public enum AdminOnlyStrictness
    {
        IfOnServer = 0,
        Always = 1,
    }

    /// <summary>The network check a plug-in asks for at the handshake (only recorded here: there is no network).</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class NetworkCompatibilityAttribute : Attribute
    {
        public NetworkCompatibilityAttribute(CompatibilityLevel enforceModOnClients, VersionStrictness enforceSameVersion)
        {
            EnforceModOnClients = enforceModOnClients;
            EnforceSameVersion = enforceSameVersion;
        }

        public CompatibilityLevel EnforceModOnClients { get; set; }
        public VersionStrictness EnforceSameVersion { get; set; }
    }

    /// <summary>How a plug-in's admin-only settings are synchronised.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class SynchronizationModeAttribute : Attribute
    {
        public SynchronizationModeAttribute(AdminOnlyStrictness enforceAdminOnly)
        {
            EnforceAdminOnly = enforceAdminOnly;
        }

        public AdminOnlyStrictness EnforceAdminOnly { get; set; }
    }
}
