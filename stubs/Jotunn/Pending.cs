// Stand-in for Jotunn: pending types.
using System;
using System.Collections.Generic;
using UnityEngine;
namespace Jotunn { public static class Main { public const string ModGuid = "com.jotunn.jotunn"; } }
namespace Jotunn.Utils { public class NetworkCompatibility : Attribute { public NetworkCompatibility(CompatibilityLevel a, VersionStrictness b) { } } public enum CompatibilityLevel { EveryoneMustHaveMod } public enum VersionStrictness { Minor } }
namespace Jotunn.Managers { }
namespace Jotunn.Entities { public class CustomItem { } public class ConsoleCommand { } public class CustomStatusEffect { } }
namespace Jotunn.Configs { public class ItemConfig { } }
namespace Jotunn.Extensions { }
