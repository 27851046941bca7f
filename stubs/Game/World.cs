// Stand-in for the game's world: network objects and data, prefabs, items, recipes, map, camera, HUD and console.
using System;
using System.Collections.Generic;
using UnityEngine;
public partial class ItemDrop : MonoBehaviour { public partial class ItemData { public partial class SharedData { } } }
public partial class ZNetView : MonoBehaviour { }
public partial class ZDO { }
public partial struct ZDOID { }
public partial class ZDOMan { }
public partial class ZNet : MonoBehaviour { }
public partial class ZRoutedRpc { }
public partial class ZNetScene : MonoBehaviour { }
public partial class ObjectDB : MonoBehaviour { }
public partial class Recipe : ScriptableObject { }
public partial class Piece : MonoBehaviour { public partial class Requirement { } }
public partial class CraftingStation : MonoBehaviour { }
public partial class Inventory { }
public partial class InventoryGui : MonoBehaviour { }
public partial class GameCamera : MonoBehaviour { }
public partial class EnemyHud : MonoBehaviour { }
public partial class Minimap : MonoBehaviour { public enum MapMode { None, Small, Large } }
public partial class EnvMan : MonoBehaviour { }
public partial class EnvSetup { }
public partial class TeleportWorld : MonoBehaviour { }
public partial class TeleportWorldTrigger : MonoBehaviour { }
public partial class MessageHud : MonoBehaviour { public enum MessageType { TopLeft = 1, Center = 2 } }
public partial class Localization { }
public partial class Hud : MonoBehaviour { }
public partial class Chat : MonoBehaviour { }
public partial class ZInput { }
public partial class Version { }
