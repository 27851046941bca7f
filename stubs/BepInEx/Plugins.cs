// Stand-in for BepInEx: the plug-in base class (BaseUnityPlugin), its attributes, PluginInfo, Paths
// (where the config files live, set by the host) and the Chainloader's list of loaded plug-ins.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    /// <summary>A plug-in: a MonoBehaviour that gets its metadata, a log source and a config file on creation.</summary>
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var metadata = MetadataHelper.GetMetadata(GetType());
            if (metadata == null)
            {
                throw new InvalidOperationException("Can't create an instance of " + GetType().FullName +
                                                    " because it inherits from BaseUnityPlugin and the BepInPlugin attribute is missing.");
            }
            if (!Chainloader.PluginInfos.TryGetValue(metadata.GUID, out var info) || info == null)
            {
                info = new PluginInfo
                {
                    Metadata = metadata,
                    Dependencies = MetadataHelper.GetDependencies(GetType()),
                    Location = GetType().Assembly.Location,
                    TypeName = GetType().FullName,
                };
                Chainloader.PluginInfos[metadata.GUID] = info;
            }
            info.Instance = this;
            Info = info;
            Logger = BepInEx.Logging.Logger.CreateLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), false, metadata);
        }

        /// <summary>This plug-in's entry in Chainloader.PluginInfos.</summary>
        public PluginInfo Info { get; }

        /// <summary>BepInEx/config/&lt;GUID&gt;.cfg under Paths.ConfigPath as it was when the plug-in was created.</summary>
        public ConfigFile Config { get; }

        /// <summary>Log source named after the plug-in.</summary>
        protected ManualLogSource Logger { get; }
    }

    /// <summary>Marks a plug-in class with its id, display name and version.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = System.Version.TryParse(Version, out var v) ? v : null;
        }

        public string GUID { get; protected set; }
        public string Name { get; protected set; }
        public System.Version Version { get; protected set; }
    }

    /// <summary>Another plug-in this one needs (hard) or can use (soft), optionally from a minimum version.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags]
        public enum DependencyFlags
        {
            HardDependency = 1,
            SoftDependency = 2,
        }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
            MinimumVersion = new System.Version(0, 0);
        }

        public BepInDependency(string DependencyGUID, string MinimumDependencyVersion) : this(DependencyGUID)
        {
            MinimumVersion = System.Version.TryParse(MinimumDependencyVersion, out var v) ? v : new System.Version(0, 0);
        }

        public string DependencyGUID { get; protected set; }
        public DependencyFlags Flags { get; protected set; }
        public System.Version MinimumVersion { get; protected set; }
    }

    /// <summary>What the chainloader knows of one plug-in.</summary>
    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public IEnumerable<BepInDependency> Dependencies { get; internal set; } = Array.Empty<BepInDependency>();
        public string Location { get; internal set; }
        public string TypeName { get; internal set; }
        /// <summary>The running plug-in, or null for one that is only listed.</summary>
        public BaseUnityPlugin Instance { get; internal set; }

        public override string ToString() => $"{Metadata?.Name} {Metadata?.Version}";
    }

    /// <summary>Reads the BepInEx attributes off a plug-in type.</summary>
    public static class MetadataHelper
    {
        public static BepInPlugin GetMetadata(Type pluginType) =>
            (BepInPlugin)pluginType.GetCustomAttributes(typeof(BepInPlugin), true).FirstOrDefault();

        public static BepInPlugin GetMetadata(object plugin) => GetMetadata(plugin.GetType());

        public static IEnumerable<BepInDependency> GetDependencies(Type pluginType) =>
            pluginType.GetCustomAttributes(typeof(BepInDependency), true).Cast<BepInDependency>().ToArray();
    }

    /// <summary>
    /// Folders BepInEx works in. The host sets GameRootPath (or ConfigPath alone); every plug-in created
    /// afterwards keeps its config file at ConfigPath/&lt;GUID&gt;.cfg. Defaults to the working directory.
    /// </summary>
    public static class Paths
    {
        private static string _gameRoot;
        private static string _configPath;

        /// <summary>The game's folder; setting it moves BepInExRootPath, ConfigPath and PluginPath under it.</summary>
        public static string GameRootPath
        {
            get => _gameRoot ??= Directory.GetCurrentDirectory();
            set
            {
                _gameRoot = Path.GetFullPath(value);
                _configPath = null;
            }
        }

        public static string BepInExRootPath => Path.Combine(GameRootPath, "BepInEx");

        /// <summary>BepInEx/config under the game root, unless set on its own.</summary>
        public static string ConfigPath
        {
            get => _configPath ?? Path.Combine(BepInExRootPath, "config");
            set => _configPath = value == null ? null : Path.GetFullPath(value);
        }

        public static string PluginPath => Path.Combine(BepInExRootPath, "plugins");
    }
}

namespace BepInEx.Bootstrap
{
    /// <summary>
    /// The loaded plug-ins by GUID. A plug-in adds itself when it is created; the host lists the other
    /// plug-ins it pretends are installed with Register, and starts a plug-in class with Load.
    /// </summary>
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        /// <summary>The object the plug-in components live on, made by the first Load.</summary>
        public static GameObject ManagerObject { get; private set; }

        /// <summary>Lists a plug-in as installed without running anything of it (a soft dependency's presence).</summary>
        public static PluginInfo Register(string guid, string name, string version)
        {
            var info = new PluginInfo
            {
                Metadata = new BepInPlugin(guid, name, version),
                TypeName = name,
            };
            PluginInfos[guid] = info;
            return info;
        }

        /// <summary>Takes a plug-in off the list (and so "uninstalls" it for the next look-up).</summary>
        public static bool Unregister(string guid) => PluginInfos.Remove(guid);

        /// <summary>
        /// Creates the plug-in as a component of the manager object: its constructor makes Info, Logger
        /// and Config, the engine calls its Awake at once and its Start before the next frame's Update.
        /// </summary>
        public static BaseUnityPlugin Load(Type pluginType)
        {
            if (!typeof(BaseUnityPlugin).IsAssignableFrom(pluginType))
            {
                throw new ArgumentException(pluginType.FullName + " is not a BaseUnityPlugin", nameof(pluginType));
            }
            if (ManagerObject == null)
            {
                ManagerObject = new GameObject("BepInEx_Manager");
                UnityEngine.Object.DontDestroyOnLoad(ManagerObject);
            }
            return (BaseUnityPlugin)ManagerObject.AddComponent(pluginType);
        }

        public static T Load<T>() where T : BaseUnityPlugin => (T)Load(typeof(T));
    }
}
