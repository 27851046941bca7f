// Stand-in for BepInEx: pending types.
using System;
using System.Collections.Generic;
using UnityEngine;
namespace BepInEx { 
public class BaseUnityPlugin : MonoBehaviour { }
public class BepInPlugin : Attribute { public BepInPlugin(string guid, string name, string version) { } }
public class BepInDependency : Attribute { public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 } public BepInDependency(string guid, DependencyFlags flags = DependencyFlags.HardDependency) { } public BepInDependency(string guid, string minVersion) { } }
}
namespace BepInEx.Configuration { public class ConfigFile { } public class ConfigEntry<T> { } public struct KeyboardShortcut { } }
namespace BepInEx.Logging { public class ManualLogSource { } }
namespace BepInEx.Bootstrap { public static class Chainloader { } }
