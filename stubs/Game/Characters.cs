// Stand-in for the game's characters, combat, projectiles and status effects.
using System;
using System.Collections.Generic;
using UnityEngine;
public partial class Character : MonoBehaviour { }
public partial class Humanoid : Character { public partial class ItemSet { } }
public partial class Player : Humanoid { }
public partial class Projectile : MonoBehaviour { }
public partial class Attack { }
public partial class HitData { public partial struct DamageTypes { } }
public partial class SEMan { }
public partial class StatusEffect : ScriptableObject { }
public partial class SE_Stats : StatusEffect { }
public partial class EffectList { public partial class EffectData { } }
public partial class EffectFade : MonoBehaviour { }
public partial class Aoe : MonoBehaviour { }
public partial class Skills { }
public partial class CharacterDrop : MonoBehaviour { public partial class Drop { } }
public partial class BaseAI : MonoBehaviour { }
public partial class TimedDestruction : MonoBehaviour { }
public partial interface IDestructible { }
