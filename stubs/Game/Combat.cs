// Stand-in for the game's combat: hit data and damage types, weapon attacks, projectiles, area
// attacks (Aoe) and the things that can be damaged (IDestructible, WearNTear).
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Models combat in a Unity scene. An Attack is advanced by Update on fixed timings and calls back
/// into its Humanoid at the trigger. That call pays the attack's cost, then either damages the
/// destructibles that CombatSpace finds around the character or instantiates projectile prefabs and
/// passes each a HitData from MakeHitData. Projectile moves itself in FixedUpdate, casts between
/// its old and new positions, damages the first valid target, and may spawn further IProjectile
/// prefabs and deal area damage. Aoe checks a sphere on its hit interval and can chain between
/// characters. Hits end in IDestructible.Damage, where WearNTear subtracts the summed damage and is
/// destroyed at zero or below.
/// </summary>
public interface IDestructible
{
    void Damage(HitData hit);
    DestructibleType GetDestructibleType();
}

[Flags]
public enum DestructibleType { None = 0, Default = 1, Tree = 2, Character = 4, Everything = 7 }

/// <summary>What Attack fires: projectiles and area attacks are set up the same way.</summary>
public interface IProjectile
{
    void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo);
    string GetTooltipString(int itemQuality);
}

public partial class HitData
{
    public enum HitType : byte
    {
        Undefined, EnemyHit, PlayerHit, Fall, Drowning, Burning, Freezing, Poisoned, Water, Smoke, EdgeOfWorld,
        Impact, Cart, Tree, Self, Structural, Turret, Boat, Stalagtite, Catapult, CinderFire, AshlandsOcean
    }

    [Flags]
    public enum DamageType
    {
        Damage = 1, Blunt = 2, Slash = 4, Pierce = 8, Chop = 16, Pickaxe = 32, Fire = 64, Frost = 128,
        Lightning = 256, Poison = 512, Spirit = 1024, Physical = 31, Elemental = 448
    }

    [Serializable]
    public struct DamageModPair
    {
        public DamageType m_type;
    }

    [Serializable]
    public partial struct DamageTypes
    {
        public float m_damage, m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;

        public DamageTypes Clone() => this;
        public float GetTotalPhysicalDamage() => m_blunt + m_slash + m_pierce;
        public float GetTotalElementalDamage() => m_fire + m_frost + m_lightning;
        public float GetTotalDamage() => m_damage + m_blunt + m_slash + m_pierce + m_fire + m_frost + m_lightning + m_poison + m_spirit;

        public void Add(DamageTypes other, int multiplier = 1)
        {
            m_damage += other.m_damage * multiplier;
            m_blunt += other.m_blunt * multiplier;
            m_slash += other.m_slash * multiplier;
            m_pierce += other.m_pierce * multiplier;
            m_chop += other.m_chop * multiplier;
            m_pickaxe += other.m_pickaxe * multiplier;
            m_fire += other.m_fire * multiplier;
            m_frost += other.m_frost * multiplier;
            m_lightning += other.m_lightning * multiplier;
            m_poison += other.m_poison * multiplier;
            m_spirit += other.m_spirit * multiplier;
        }

        public void Modify(float multiplier)
        {
            m_damage *= multiplier;
            m_blunt *= multiplier;
            m_slash *= multiplier;
            m_pierce *= multiplier;
            m_chop *= multiplier;
            m_pickaxe *= multiplier;
            m_fire *= multiplier;
            m_frost *= multiplier;
            m_lightning *= multiplier;
            m_poison *= multiplier;
            m_spirit *= multiplier;
        }

        public override string ToString() =>
            $"damage {m_damage}, blunt {m_blunt}, slash {m_slash}, pierce {m_pierce}, chop {m_chop}, pickaxe {m_pickaxe}, " +
            $"fire {m_fire}, frost {m_frost}, lightning {m_lightning}, poison {m_poison}, spirit {m_spirit}";
    }

    public DamageTypes m_damage;
    public bool m_dodgeable;
    public bool m_blockable;
    public bool m_ranged;
    public bool m_ignorePVP;
    public short m_toolTier;
    public float m_pushForce;
    public float m_backstabBonus = 1f;
    public float m_staggerMultiplier = 1f;
    public Vector3 m_point = Vector3.zero;
    public Vector3 m_dir = Vector3.zero;
    public int m_statusEffectHash;
    public ZDOID m_attacker = ZDOID.None;
    public Skills.SkillType m_skill;
    public float m_skillRaiseAmount = 1f;
    public float m_skillLevel;
    public short m_itemLevel;
    public HitType m_hitType;
    public float m_healthReturn;
    public float m_radius;
    public Collider m_hitCollider;

    // The attacker itself, kept in this one process next to its id.
    private Character m_attackerCharacter;

    public HitData() { }
    public HitData(float damage) { m_damage.m_damage = damage; }

    public HitData Clone() => (HitData)MemberwiseClone();

    public void SetAttacker(Character attacker)
    {
        m_attackerCharacter = attacker;
        m_attacker = attacker != null ? attacker.GetZDOID() : ZDOID.None;
    }

    public Character GetAttacker()
    {
        if (m_attackerCharacter != null)
        {
            return m_attackerCharacter;
        }
        if (m_attacker == ZDOID.None)
        {
            return null;
        }
        foreach (var c in Character.GetAllCharacters())
        {
            if (c.GetZDOID() == m_attacker)
            {
                return c;
            }
        }
        return null;
    }

    public float GetTotalDamage() => m_damage.GetTotalDamage();
    public float GetTotalPhysicalDamage() => m_damage.GetTotalPhysicalDamage();
    public float GetTotalElementalDamage() => m_damage.GetTotalElementalDamage();
}

/// <summary>A weapon's attack: started by Humanoid.StartAttack, fires at its trigger, ends on its own or on Abort.</summary>
[Serializable]
public partial class Attack
{
    public enum AttackType { Horizontal, Vertical, Projectile, None, Area, TriggerProjectile }

    public AttackType m_attackType;
    public string m_attackAnimation = "";
    public bool m_loopingAttack;
    public bool m_consumeItem;
    public bool m_hitTerrain = true;
    public float m_attackStamina = 20f;
    public float m_attackEitr;
    public float m_attackHealth;
    public float m_attackHealthPercentage;
    public float m_attackAdrenaline;
    public float m_speedFactor = 0.2f;
    public float m_attackHitNoise = 30f;
    public float m_damageMultiplier = 1f;
    public float m_forceMultiplier = 1f;
    public float m_staggerMultiplier = 1f;
    public float m_attackRange = 1.5f;
    public float m_attackHeight = 0.6f;
    public GameObject m_spawnOnTrigger;
    public bool m_attach;
    public float m_attackAngle = 90f;
    public float m_attackRayWidth;
    public float m_spawnOnHitChance;
    public GameObject m_spawnOnHit;
    public float m_raiseSkillAmount = 1f;
    public GameObject m_attackProjectile;
    public float m_projectileVel = 10f;
    public float m_projectileVelMin = 2f;
    public float m_projectileAccuracy = 10f;
    public float m_projectileAccuracyMin = 20f;
    public bool m_useCharacterFacing;
    public float m_launchAngle;
    public int m_projectiles = 1;
    /// <summary>
    /// Bursts are not fired in this stub, so these two fields have no effect and each trigger
    /// launches a single volley. The game's Attack fires m_projectileBursts volleys,
    /// m_burstInterval apart.
    /// </summary>
    public int m_projectileBursts = 1;
    public float m_burstInterval;
    public bool m_destroyPreviousProjectile;
    public bool m_perBurstResourceUsage;
    public bool m_bowDraw;
    public bool m_requiresReload;
    public EffectList m_hitEffect = new EffectList();
    public EffectList m_hitTerrainEffect = new EffectList();
    public EffectList m_startEffect = new EffectList();
    public EffectList m_triggerEffect = new EffectList();
    public EffectList m_trailStartEffect = new EffectList();

    // The animation stand-in: the trigger fires this long after the start, and the attack ends at
    // its duration (a looping attack fires again every duration until it is aborted).
    public const float TriggerTime = 0.3f;
    public const float Duration = 0.8f;

    [NonSerialized] internal Humanoid m_character;
    [NonSerialized] internal ItemDrop.ItemData m_weapon;
    [NonSerialized] internal ItemDrop.ItemData m_lastUsedAmmo;
    [NonSerialized] internal float m_time;
    [NonSerialized] internal bool m_triggered;
    [NonSerialized] internal bool m_done;
    [NonSerialized] internal int m_triggerCount;
    [NonSerialized] internal GameObject m_lastProjectile;

    public Attack Clone() => (Attack)MemberwiseClone();

    public float GetAttackHealth() =>
        m_character == null ? m_attackHealth : m_attackHealth + m_character.GetHealth() * m_attackHealthPercentage / 100f;

    /// <summary>Starts the attack for the character: refused when it cannot pay the stamina, Eitr or health.</summary>
    public bool Start(Humanoid character, ItemDrop.ItemData weapon)
    {
        if (character == null || weapon == null)
        {
            return false;
        }
        m_character = character;
        m_weapon = weapon;
        if (m_attackStamina > 0f && !character.HaveStamina(m_attackStamina + 0.1f))
        {
            return false;
        }
        if (m_attackEitr > 0f && !character.HaveEitr(m_attackEitr + 0.1f))
        {
            if (character.IsPlayer() && Hud.instance != null)
            {
                Hud.instance.EitrBarEmptyFlash();
            }
            return false;
        }
        float health = GetAttackHealth();
        if (health > 0f && !character.HaveHealth(health + 0.1f))
        {
            return false;
        }
        m_time = 0f;
        m_triggered = false;
        m_done = false;
        m_triggerCount = 0;
        m_startEffect.Create(character.transform.position, character.transform.rotation, character.transform);
        return true;
    }

    /// <summary>One frame of the attack: the trigger at its time, the end at its duration.</summary>
    public void Update(float dt)
    {
        if (m_done || m_character == null)
        {
            return;
        }
        m_time += dt;
        if (!m_triggered && m_time >= TriggerTime)
        {
            m_triggered = true;
            m_character.OnAttackTrigger();
        }
        if (m_time >= Duration)
        {
            if (m_loopingAttack)
            {
                m_time -= Duration;
                m_triggered = false;
            }
            else
            {
                m_done = true;
            }
        }
    }

    public bool IsDone() => m_done;

    /// <summary>Stops the attack where it is.</summary>
    public void Abort()
    {
        m_done = true;
    }

    public void Stop()
    {
        m_done = true;
    }

    /// <summary>The attack's trigger: pays its cost, then strikes, fires its projectiles or spawns its object.</summary>
    public void OnAttackTrigger()
    {
        if (m_character == null || m_weapon == null)
        {
            return;
        }
        if (m_triggerCount == 0 || m_perBurstResourceUsage)
        {
            m_character.UseStamina(m_attackStamina);
            m_character.UseEitr(m_attackEitr);
            float health = GetAttackHealth();
            if (health > 0f)
            {
                m_character.UseHealth(Mathf.Min(m_character.GetHealth() - 1f, health));
            }
            m_character.AddAdrenaline(m_attackAdrenaline);
        }
        m_triggerCount++;
        var t = m_character.transform;
        m_triggerEffect.Create(t.position, t.rotation, t);
        if (m_spawnOnTrigger != null)
        {
            var go = UnityEngine.Object.Instantiate(m_spawnOnTrigger, t.position, t.rotation);
            go.GetComponent<IProjectile>()?.Setup(m_character, m_character.GetLookDir() * m_projectileVel, m_attackHitNoise, MakeHitData(), m_weapon, m_lastUsedAmmo);
        }
        switch (m_attackType)
        {
            case AttackType.Projectile:
            case AttackType.TriggerProjectile:
                FireProjectileBurst();
                break;
            case AttackType.Horizontal:
            case AttackType.Vertical:
            case AttackType.Area:
                DoMeleeAttack();
                break;
        }
        if (m_consumeItem)
        {
            m_character.GetInventory()?.RemoveOneItem(m_weapon);
        }
    }

    /// <summary>The hit data of this attack: the weapon's damage (ItemData.GetDamage) and its settings.</summary>
    public HitData MakeHitData()
    {
        var hit = new HitData();
        hit.m_damage = m_weapon.GetDamage();
        hit.m_damage.Modify(m_damageMultiplier);
        if (m_weapon.m_shared != null)
        {
            hit.m_toolTier = (short)m_weapon.m_shared.m_toolTier;
            hit.m_pushForce = m_weapon.m_shared.m_attackForce * m_forceMultiplier;
            hit.m_backstabBonus = m_weapon.m_shared.m_backstabBonus;
            hit.m_dodgeable = m_weapon.m_shared.m_dodgeable;
            hit.m_blockable = m_weapon.m_shared.m_blockable;
            hit.m_skill = m_weapon.m_shared.m_skillType;
            if (m_weapon.m_shared.m_attackStatusEffect != null)
            {
                hit.m_statusEffectHash = m_weapon.m_shared.m_attackStatusEffect.NameHash();
            }
        }
        hit.m_staggerMultiplier = m_staggerMultiplier;
        hit.m_skillRaiseAmount = m_raiseSkillAmount;
        hit.m_itemLevel = (short)m_weapon.m_quality;
        hit.m_hitType = m_character != null && m_character.IsPlayer() ? HitData.HitType.PlayerHit : HitData.HitType.EnemyHit;
        hit.SetAttacker(m_character);
        return hit;
    }

    /// <summary>Where the attack starts from: the character's chest height, a little ahead.</summary>
    private Vector3 Origin(Vector3 dir) => m_character.transform.position + Vector3.up * (m_attackHeight + 0.8f) + dir * 0.5f;

    private Vector3 AimDir()
    {
        var dir = m_useCharacterFacing ? m_character.transform.forward : m_character.GetLookDir();
        return dir.sqrMagnitude > 1e-6f ? dir.normalized : m_character.transform.forward;
    }

    /// <summary>Fires this attack's projectiles, each set up with the weapon's hit data.</summary>
    public void FireProjectileBurst()
    {
        if (m_attackProjectile == null)
        {
            return;
        }
        var baseDir = AimDir();
        var axis = Vector3.Cross(baseDir, Vector3.up);
        if (axis.sqrMagnitude < 1e-6f)
        {
            axis = m_character.transform.right;
        }
        if (m_launchAngle != 0f)
        {
            baseDir = Quaternion.AngleAxis(m_launchAngle, axis.normalized) * baseDir;
        }
        float skill = m_character.GetSkillFactor(m_weapon.m_shared != null ? m_weapon.m_shared.m_skillType : Skills.SkillType.None);
        float accuracy = Mathf.Lerp(m_projectileAccuracyMin, m_projectileAccuracy, skill);
        for (int i = 0; i < Mathf.Max(1, m_projectiles); i++)
        {
            var dir = baseDir;
            if (accuracy > 0f)
            {
                var spread = Quaternion.AngleAxis(UnityEngine.Random.Range(-accuracy, accuracy), Vector3.up)
                           * Quaternion.AngleAxis(UnityEngine.Random.Range(-accuracy, accuracy), axis.normalized);
                dir = spread * dir;
            }
            // Bow draw is ignored in this stub because the lerp factor is fixed at 1. A drawn
            // attack therefore always flies at m_projectileVel, whereas the game scales a bow's
            // velocity and accuracy by how far it has been drawn.
            float speed = m_bowDraw ? Mathf.Lerp(m_projectileVelMin, m_projectileVel, 1f) : m_projectileVel;
            if (m_destroyPreviousProjectile && m_lastProjectile != null)
            {
                UnityEngine.Object.Destroy(m_lastProjectile);
            }
            var go = UnityEngine.Object.Instantiate(m_attackProjectile, Origin(baseDir), Quaternion.LookRotation(dir));
            m_lastProjectile = go;
            go.GetComponent<IProjectile>()?.Setup(m_character, dir * speed, m_attackHitNoise, MakeHitData(), m_weapon, m_lastUsedAmmo);
        }
    }

    /// <summary>A melee swing: every foe within the attack's range and angle in front (all around for Area) is hit once.</summary>
    private void DoMeleeAttack()
    {
        var me = m_character;
        var forward = AimDir();
        var origin = me.transform.position;
        bool hitAny = false;
        foreach (var target in CombatSpace.DestructiblesInSphere(origin, m_attackRange + 0.5f))
        {
            if (ReferenceEquals(target.Destructible, me))
            {
                continue;
            }
            var to = target.Point - origin;
            to.y = 0f;
            if (m_attackType != AttackType.Area && to.sqrMagnitude > 1e-4f && Vector3.Angle(forward, to) > m_attackAngle / 2f)
            {
                continue;
            }
            if (target.Destructible is Character c && (c.IsDead() || !BaseAI.IsEnemy(me, c) && !(me.IsPlayer() && c.IsPlayer() && me.IsPVPEnabled() && c.IsPVPEnabled())))
            {
                continue;
            }
            var hit = MakeHitData();
            hit.m_point = target.Point;
            hit.m_dir = to.sqrMagnitude > 1e-4f ? to.normalized : forward;
            hit.m_hitCollider = target.Collider;
            target.Destructible.Damage(hit);
            m_hitEffect.Create(target.Point, Quaternion.identity);
            hitAny = true;
        }
        if (hitAny && m_weapon.m_shared != null)
        {
            me.RaiseSkill(m_weapon.m_shared.m_skillType, m_raiseSkillAmount);
        }
    }
}

/// <summary>A flying projectile: set up by its attack, moved each frame, hits what it reaches.</summary>
public partial class Projectile : MonoBehaviour, IProjectile
{
    public enum ProjectileType { Arrow, Magic, Bolt, Missile }

    public ProjectileType m_type;
    public HitData.DamageTypes m_damage;
    public float m_aoe;
    public bool m_dodgeable;
    public bool m_blockable;
    public float m_attackForce;
    public float m_backstabBonus = 4f;
    public string m_statusEffect = "";
    public float m_healthReturn;
    public float m_ttl = 4f;
    public float m_gravity;
    public float m_drag;
    public float m_rayRadius;
    public float m_hitNoise = 50f;
    public bool m_stayAfterHitStatic;
    public bool m_stayAfterHitDynamic;
    public float m_stayTTL = 1f;
    public GameObject m_hideOnHit;
    public EffectList m_hitEffects = new EffectList();
    public EffectList m_hitWaterEffects = new EffectList();
    public bool m_spawnOnTtl;
    public GameObject m_spawnOnHit;
    public float m_spawnOnHitChance = 1f;
    public int m_spawnCount = 1;
    public List<GameObject> m_randomSpawnOnHit = new List<GameObject>();
    public int m_randomSpawnOnHitCount = 1;
    public bool m_groundHitOnly;
    public Vector3 m_spawnOffset = Vector3.zero;
    public bool m_copyProjectileRotation = true;
    public bool m_spawnRandomRotation;
    public bool m_spawnFacingRotation;
    public float m_spawnProjectileNewVelocity;
    public float m_spawnProjectileMinVel = 2f;
    public float m_spawnProjectileMaxVel = 15f;
    public float m_spawnProjectileRandomDir;
    public bool m_spawnProjectileHemisphereDir;
    public bool m_projectilesInheritHitData;
    public GameObject m_visual;

    public Action<Collider, Vector3, bool> m_onHit;

    private Character m_owner;
    private Vector3 m_vel = Vector3.zero;
    private ItemDrop.ItemData m_weapon;
    private ItemDrop.ItemData m_ammo;
    private Skills.SkillType m_skill;
    private float m_raiseSkillAmount = 1f;
    private int m_statusEffectHash;
    private short m_toolTier;
    private bool m_didHit;
    private float m_time;
    private HitData m_originalHitData;
    private bool m_hasSetup;

    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        m_owner = owner;
        m_vel = velocity;
        m_ammo = ammo;
        m_weapon = item;
        if (hitNoise >= 0f)
        {
            m_hitNoise = hitNoise;
        }
        if (hitData != null)
        {
            m_originalHitData = hitData;
            m_damage = hitData.m_damage;
            m_blockable = hitData.m_blockable;
            m_dodgeable = hitData.m_dodgeable;
            m_attackForce = hitData.m_pushForce;
            m_backstabBonus = hitData.m_backstabBonus;
            m_healthReturn = hitData.m_healthReturn;
            if (m_statusEffectHash != hitData.m_statusEffectHash)
            {
                m_statusEffectHash = hitData.m_statusEffectHash;
            }
            m_skill = hitData.m_skill;
            m_raiseSkillAmount = hitData.m_skillRaiseAmount;
            m_toolTier = hitData.m_toolTier;
        }
        if (m_statusEffectHash == 0 && !string.IsNullOrEmpty(m_statusEffect))
        {
            m_statusEffectHash = m_statusEffect.GetStableHashCode();
        }
        if (m_vel.sqrMagnitude > 1e-6f)
        {
            transform.rotation = Quaternion.LookRotation(m_vel);
        }
        m_hasSetup = true;
    }

    public string GetTooltipString(int itemQuality) => "";

    public Vector3 GetVelocity() => m_vel;
    public bool DidHit() => m_didHit;

    /// <summary>Moves the projectile and hits the first character, prop or ground on its way; gone at its time to live.</summary>
    public void FixedUpdate()
    {
        if (!m_hasSetup || m_didHit)
        {
            return;
        }
        float dt = Time.fixedDeltaTime;
        m_time += dt;
        var from = transform.position;
        m_vel += Vector3.down * (m_gravity * dt);
        if (m_drag > 0f)
        {
            m_vel *= Mathf.Max(0f, 1f - m_drag * dt);
        }
        var to = from + m_vel * dt;
        if (m_vel.sqrMagnitude > 1e-6f)
        {
            transform.rotation = Quaternion.LookRotation(m_vel);
        }
        if (FirstHit(from, to, out var collider, out var point, out var normal))
        {
            transform.position = point;
            OnHit(collider, point, false, normal);
            return;
        }
        transform.position = to;
        if (m_ttl > 0f && m_time > m_ttl)
        {
            if (m_spawnOnTtl)
            {
                SpawnOnHit(null, null, transform.position, -transform.forward);
            }
            Destroy(gameObject);
        }
    }

    /// <summary>What the projectile touches first between two points: a valid target or solid ground, passing
    /// through its owner, itself and the characters it may not hit.</summary>
    private bool FirstHit(Vector3 from, Vector3 to, out Collider collider, out Vector3 point, out Vector3 normal)
    {
        collider = null;
        point = to;
        normal = Vector3.up;
        var delta = to - from;
        float dist = delta.magnitude;
        if (dist < 1e-6f)
        {
            return false;
        }
        var hits = m_rayRadius > 0f
            ? Physics.SphereCastAll(from, m_rayRadius, delta / dist, dist, CombatSpace.HitMask, QueryTriggerInteraction.Ignore)
            : Physics.RaycastAll(from, delta / dist, dist, CombatSpace.HitMask, QueryTriggerInteraction.Ignore);
        Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
        foreach (var hit in hits)
        {
            if (hit.collider == null || hit.collider.transform.IsChildOf(transform))
            {
                continue;
            }
            var hitObject = FindHitObject(hit.collider);
            if (m_owner != null && hitObject == m_owner.gameObject)
            {
                continue;
            }
            var destructible = hitObject != null ? hitObject.GetComponent<IDestructible>() : null;
            if (destructible != null && !IsValidTarget(destructible))
            {
                continue;
            }
            if (m_groundHitOnly && destructible != null)
            {
                continue;
            }
            collider = hit.collider;
            point = hit.point;
            normal = hit.normal;
            return true;
        }
        return false;
    }

    /// <summary>The object a collider belongs to: its damageable parent, its body, or its own object.</summary>
    public static GameObject FindHitObject(Collider collider)
    {
        if (collider == null)
        {
            return null;
        }
        var destructible = collider.gameObject.GetComponentInParent<IDestructible>();
        if (destructible is Component c)
        {
            return c.gameObject;
        }
        var body = collider.gameObject.GetComponentInParent<Rigidbody>();
        return body != null ? body.gameObject : collider.gameObject;
    }

    private bool IsValidTarget(IDestructible destructible)
    {
        if (destructible is Character character)
        {
            if (character == m_owner || character.IsDead())
            {
                return false;
            }
            if (m_owner != null)
            {
                bool pvp = m_owner.IsPlayer() && character.IsPlayer() && m_owner.IsPVPEnabled() && character.IsPVPEnabled();
                if (!pvp && !BaseAI.IsEnemy(m_owner, character))
                {
                    return false;
                }
            }
            if (m_dodgeable && character.IsDodgeInvincible())
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>The hit: damages what it struck, shows the hit effects, spawns its spawn-on-hit, deals its area damage.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void OnHit(Collider collider, Vector3 hitPoint, bool water, Vector3 normal)
    {
        var hitObject = collider != null ? FindHitObject(collider) : null;
        bool didDamage = false;
        var destructible = hitObject != null ? hitObject.GetComponent<IDestructible>() : null;
        if (destructible != null)
        {
            if (!IsValidTarget(destructible))
            {
                return;
            }
            destructible.Damage(MakeHit(collider, hitPoint));
            didDamage = true;
        }
        if (water)
        {
            m_hitWaterEffects.Create(hitPoint, Quaternion.identity);
        }
        else
        {
            m_hitEffects.Create(hitPoint, Quaternion.identity);
        }
        if (m_spawnOnHit != null || m_randomSpawnOnHit.Count > 0)
        {
            SpawnOnHit(hitObject, collider, hitPoint, normal);
        }
        m_onHit?.Invoke(collider, hitPoint, water);
        m_didHit = true;
        if (m_aoe > 0f)
        {
            foreach (var target in CombatSpace.DestructiblesInSphere(hitPoint, m_aoe))
            {
                if (target.Destructible == destructible || !IsValidTarget(target.Destructible))
                {
                    continue;
                }
                target.Destructible.Damage(MakeHit(target.Collider, target.Point));
                didDamage = true;
            }
        }
        if (didDamage && m_owner != null && m_raiseSkillAmount > 0f)
        {
            m_owner.RaiseSkill(m_skill, m_raiseSkillAmount);
        }
        if (m_hideOnHit != null)
        {
            m_hideOnHit.SetActive(false);
        }
        if (m_stayAfterHitStatic || m_stayAfterHitDynamic)
        {
            Destroy(gameObject, m_stayTTL);
        }
        else
        {
            Destroy(gameObject);
        }
    }

    private HitData MakeHit(Collider collider, Vector3 point)
    {
        var hit = new HitData
        {
            m_hitCollider = collider,
            m_damage = m_damage,
            m_pushForce = m_attackForce,
            m_backstabBonus = m_backstabBonus,
            m_healthReturn = m_healthReturn,
            m_point = point,
            m_dir = m_vel.normalized,
            m_statusEffectHash = m_statusEffectHash,
            m_skill = m_skill,
            m_skillRaiseAmount = m_raiseSkillAmount,
            m_dodgeable = m_dodgeable,
            m_blockable = m_blockable,
            m_ranged = true,
            m_toolTier = m_toolTier,
            m_hitType = m_owner != null && m_owner.IsPlayer() ? HitData.HitType.PlayerHit : HitData.HitType.EnemyHit,
        };
        hit.SetAttacker(m_owner);
        return hit;
    }

    private void SpawnOnHit(GameObject go, Collider collider, Vector3 point, Vector3 normal)
    {
        var pos = point + transform.TransformDirection(m_spawnOffset);
        Quaternion rot = m_copyProjectileRotation ? transform.rotation : Quaternion.identity;
        if (m_spawnFacingRotation && m_vel.sqrMagnitude > 1e-6f)
        {
            var flat = new Vector3(m_vel.x, 0f, m_vel.z);
            rot = flat.sqrMagnitude > 1e-6f ? Quaternion.LookRotation(flat) : rot;
        }
        if (m_spawnRandomRotation)
        {
            rot = Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f);
        }
        var hit = m_originalHitData != null && m_projectilesInheritHitData ? m_originalHitData : MakeHit(collider, point);
        if (m_spawnOnHit != null && UnityEngine.Random.value <= m_spawnOnHitChance)
        {
            for (int i = 0; i < m_spawnCount; i++)
            {
                Spawn(m_spawnOnHit, pos, rot, hit);
            }
        }
        if (m_randomSpawnOnHit != null && m_randomSpawnOnHit.Count > 0)
        {
            for (int i = 0; i < m_randomSpawnOnHitCount; i++)
            {
                var prefab = m_randomSpawnOnHit[UnityEngine.Random.Range(0, m_randomSpawnOnHit.Count)];
                if (prefab != null)
                {
                    Spawn(prefab, pos, rot, hit);
                }
            }
        }
    }

    private void Spawn(GameObject prefab, Vector3 pos, Quaternion rot, HitData hit)
    {
        var spawned = Instantiate(prefab, pos, rot);
        var projectile = spawned.GetComponent<IProjectile>();
        if (projectile == null)
        {
            return;
        }
        var vel = m_vel;
        if (m_spawnProjectileNewVelocity > 0f || m_spawnProjectileRandomDir > 0f)
        {
            var dir = m_spawnProjectileHemisphereDir
                ? Vector3.Slerp(Vector3.up, UnityEngine.Random.onUnitSphere, m_spawnProjectileRandomDir)
                : Vector3.Slerp(m_vel.normalized, UnityEngine.Random.onUnitSphere, m_spawnProjectileRandomDir);
            if (m_spawnProjectileHemisphereDir && dir.y < 0f)
            {
                dir.y = -dir.y;
            }
            vel = dir.normalized * (m_spawnProjectileNewVelocity > 0f ? m_spawnProjectileNewVelocity : UnityEngine.Random.Range(m_spawnProjectileMinVel, m_spawnProjectileMaxVel));
        }
        projectile.Setup(m_owner, vel, m_hitNoise, hit.Clone(), m_weapon, m_ammo);
    }
}

/// <summary>An area attack: damages each character (and, if set, prop) within its radius once, asking ShouldHit.</summary>
public partial class Aoe : MonoBehaviour, IProjectile
{
    public string m_name = "";
    public EffectList m_hitEffects = new EffectList();
    public EffectList m_initiateEffect = new EffectList();
    public bool m_useAttackSettings = true;
    public HitData.DamageTypes m_damage;
    public bool m_dodgeable;
    public bool m_blockable;
    public int m_toolTier;
    public float m_attackForce;
    public float m_backstabBonus = 4f;
    public string m_statusEffect = "";
    public string m_statusEffectIfBoss = "";
    public string m_statusEffectIfPlayer = "";
    public float m_healthReturn;
    public HitData.DamageTypes m_damagePerLevel;
    public bool m_attackForceForward;
    public GameObject m_spawnOnHitTerrain;
    public float m_hitNoise;
    public bool m_randomRotation;
    public int m_maxTargetsFromCenter;
    public float m_chainStartChance;
    public float m_chainChancePerTarget;
    public Vector2 m_chainStartDelay;
    public int m_chainMinTargets;
    public int m_chainMaxTargets;
    public EffectList m_chainEffects = new EffectList();
    public bool m_hitOwner;
    public bool m_hitSame;
    public bool m_hitFriendly = true;
    public bool m_hitEnemy = true;
    public bool m_hitCharacters = true;
    public bool m_hitProps = true;
    public bool m_hitTerrain;
    public bool m_ignorePVP;
    public Skills.SkillType m_skill;
    public bool m_canRaiseSkill = true;
    public float m_radius = 4f;
    public float m_activationDelay;
    public float m_ttl = 4f;
    public float m_ttlMax;
    public float m_hitInterval = 1f;
    public float m_hitOffset;
    public bool m_attachToCaster;

    private Character m_owner;
    private ItemDrop.ItemData m_itemData;
    private ItemDrop.ItemData m_ammo;
    private int m_level = 1;
    private float m_chainChance;
    private float m_chainDelay;
    private int m_statusEffectHash;
    private float m_time;
    private float m_hitTimer;
    private bool m_initRun = true;
    private bool m_hitOnce;
    private List<GameObject> m_hitList = new List<GameObject>();

    public void Awake()
    {
        m_hitList = new List<GameObject>();
        m_initRun = true;
        m_time = 0f;
        m_chainChance = m_chainStartChance;
        m_hitTimer = m_activationDelay;
        if (m_ttlMax > m_ttl)
        {
            m_ttl = UnityEngine.Random.Range(m_ttl, m_ttlMax);
        }
    }

    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        m_owner = owner;
        if (item != null)
        {
            m_level = item.m_quality;
            m_itemData = item;
        }
        if (m_attachToCaster && owner != null)
        {
            transform.SetParent(owner.transform);
            transform.localPosition = Vector3.zero;
        }
        if (hitData != null && m_useAttackSettings)
        {
            m_damage = hitData.m_damage;
            m_blockable = hitData.m_blockable;
            m_dodgeable = hitData.m_dodgeable;
            m_attackForce = hitData.m_pushForce;
            m_backstabBonus = hitData.m_backstabBonus;
            if (hitData.m_statusEffectHash != 0)
            {
                m_statusEffectHash = hitData.m_statusEffectHash;
            }
            m_toolTier = hitData.m_toolTier;
            m_skill = hitData.m_skill;
        }
        m_ammo = ammo;
    }

    public string GetTooltipString(int itemQuality) => "";

    public Character GetOwner() => m_owner;

    public void FixedUpdate()
    {
        float dt = Time.fixedDeltaTime;
        if (m_initRun)
        {
            m_initRun = false;
            m_hitOnce = m_hitInterval <= 0f;
            m_initiateEffect.Create(transform.position, transform.rotation);
        }
        if (m_hitInterval > 0f || m_hitOnce)
        {
            m_hitTimer -= dt;
            if (m_hitTimer <= 0f)
            {
                m_hitTimer = m_hitInterval;
                m_hitOnce = false;
                CheckHits();
            }
        }
        m_time += dt;
        if (m_ttl > 0f && m_time > m_ttl)
        {
            Destroy(gameObject);
        }
    }

    /// <summary>One pass: each character and prop within the radius whose ShouldHit says yes is hit once.</summary>
    public void CheckHits()
    {
        m_hitList.Clear();
        var center = transform.position + transform.rotation * (Vector3.forward * m_hitOffset);
        bool hitAny = false;
        int count = 0;
        Character last = null;
        foreach (var target in CombatSpace.DestructiblesInSphere(center, m_radius))
        {
            if (target.Collider == null || !ShouldHit(target.Collider))
            {
                continue;
            }
            var hitObject = Projectile.FindHitObject(target.Collider);
            if (hitObject == null || m_hitList.Contains(hitObject))
            {
                continue;
            }
            if (m_maxTargetsFromCenter > 0 && ++count > m_maxTargetsFromCenter)
            {
                break;
            }
            m_hitList.Add(hitObject);
            OnHit(target.Collider, target.Point);
            hitAny = true;
            last = hitObject.GetComponent<Character>() ?? last;
        }
        if (last != null)
        {
            Chain(last);
        }
        if (hitAny && m_owner != null && m_canRaiseSkill)
        {
            m_owner.RaiseSkill(m_skill, 1f);
        }
    }

    // The chain: with m_chainChance it leaps from the last character struck to the nearest one within the radius
    // not struck yet, up to m_chainMaxTargets times (past m_chainMinTargets each leap again with that chance).
    private void Chain(Character from)
    {
        for (int jump = 0; jump < m_chainMaxTargets; jump++)
        {
            if ((jump == 0 || jump >= m_chainMinTargets) && UnityEngine.Random.value >= m_chainChance)
            {
                return;
            }
            var next = CombatSpace.DestructiblesInSphere(from.GetCenterPoint(), m_radius).Find(t =>
                t.Destructible is Character c && !m_hitList.Contains(c.gameObject) && ShouldHit(t.Collider));
            if (next.Collider == null)
            {
                return;
            }
            from = (Character)next.Destructible;
            m_hitList.Add(from.gameObject);
            OnHit(next.Collider, next.Point);
            m_chainEffects.Create(next.Point, Quaternion.identity);
        }
    }

    /// <summary>Whether this blast may hit what the collider belongs to: owner, side and dodge rules.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private bool ShouldHit(Collider collider)
    {
        var hitObject = Projectile.FindHitObject(collider);
        if (hitObject == null)
        {
            return false;
        }
        var character = hitObject.GetComponent<Character>();
        if (character != null)
        {
            if (!m_hitCharacters || character.IsDead())
            {
                return false;
            }
            if (m_owner != null)
            {
                if (!m_hitOwner && character == m_owner)
                {
                    return false;
                }
                if (!m_hitSame && character != m_owner && character.m_name == m_owner.m_name)
                {
                    return false;
                }
                bool enemy = BaseAI.IsEnemy(m_owner, character);
                if (!m_hitFriendly && !enemy && character != m_owner)
                {
                    return false;
                }
                if (!m_hitEnemy && enemy)
                {
                    return false;
                }
            }
            if (m_dodgeable && character.IsDodgeInvincible())
            {
                return false;
            }
            return true;
        }
        if (!m_hitProps)
        {
            return false;
        }
        return hitObject.GetComponent<IDestructible>() != null;
    }

    private void OnHit(Collider collider, Vector3 point)
    {
        var hitObject = Projectile.FindHitObject(collider);
        var destructible = hitObject.GetComponent<IDestructible>();
        if (destructible == null)
        {
            return;
        }
        var damage = m_damage;
        damage.Add(m_damagePerLevel, Mathf.Max(0, m_level - 1));
        var dir = point - transform.position;
        dir.y = 0f;
        var hit = new HitData
        {
            m_hitCollider = collider,
            m_damage = damage,
            m_pushForce = m_attackForce,
            m_backstabBonus = m_backstabBonus,
            m_healthReturn = m_healthReturn,
            m_point = point,
            m_dir = m_attackForceForward ? transform.forward : dir.normalized,
            m_dodgeable = m_dodgeable,
            m_blockable = m_blockable,
            m_toolTier = (short)m_toolTier,
            m_skill = m_skill,
            m_hitType = m_owner != null && m_owner.IsPlayer() ? HitData.HitType.PlayerHit : HitData.HitType.EnemyHit,
        };
        var character = destructible as Character;
        string se = character != null && character.IsBoss() && !string.IsNullOrEmpty(m_statusEffectIfBoss) ? m_statusEffectIfBoss
                  : character != null && character.IsPlayer() && !string.IsNullOrEmpty(m_statusEffectIfPlayer) ? m_statusEffectIfPlayer
                  : m_statusEffect;
        hit.m_statusEffectHash = !string.IsNullOrEmpty(se) ? se.GetStableHashCode() : m_statusEffectHash;
        hit.SetAttacker(m_owner);
        destructible.Damage(hit);
        m_hitEffects.Create(point, Quaternion.identity);
    }
}

/// <summary>A building piece's health: damaged by hits, destroyed at zero.</summary>
public partial class WearNTear : MonoBehaviour, IDestructible
{
    public float m_health = 100f;
    /// <summary>
    /// Roof and support wear are not simulated in this stub, so these flags change nothing. In the
    /// game, exposed pieces lose health in rain and pieces without support break.
    /// </summary>
    public bool m_noRoofWear;
    public bool m_noSupportWear;
    public EffectList m_destroyedEffect = new EffectList();
    public EffectList m_hitEffect = new EffectList();
    private float m_currentHealth = -1f;

    public float GetHealth() => m_currentHealth < 0f ? m_health : m_currentHealth;
    public float GetHealthPercentage() => m_health <= 0f ? 0f : Mathf.Clamp01(GetHealth() / m_health);
    public DestructibleType GetDestructibleType() => DestructibleType.Default;

    public void Damage(HitData hit)
    {
        // The damage here is the plain sum of every damage type, chop and pickaxe included, with
        // no resistances, tool tier check or network call. The game's WearNTear applies its damage
        // modifiers and its minimum tool tier before taking health.
        float damage = hit.m_damage.GetTotalDamage() + hit.m_damage.m_chop + hit.m_damage.m_pickaxe;
        if (damage <= 0f)
        {
            return;
        }
        m_currentHealth = GetHealth() - damage;
        m_hitEffect.Create(hit.m_point, Quaternion.identity, transform);
        if (m_currentHealth <= 0f)
        {
            Destroy();
        }
    }

    public void Destroy()
    {
        m_destroyedEffect.Create(transform.position, transform.rotation);
        UnityEngine.Object.Destroy(gameObject);
    }
}

/// <summary>
/// The stand-in's answers to "what is here", asked of the engine's physics: the ground under a point,
/// the damageable things near a point, and what a moving projectile touches first.
/// </summary>
internal static class CombatSpace
{
    internal struct Target
    {
        public IDestructible Destructible;
        public Collider Collider;
        public Vector3 Point;
    }

    internal static readonly int TerrainMask = LayerMask.GetMask("terrain");
    internal static readonly int SolidMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
    internal static readonly int HitMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid",
        "terrain", "character", "character_net", "character_ghost", "character_noenv", "hitbox", "vehicle");
    internal static readonly int CharacterLayer = LayerMask.NameToLayer("character");

    /// <summary>The height of the ground (the terrain) under a point; far below when there is none.</summary>
    internal static float GroundHeight(Vector3 p)
    {
        if (Physics.Raycast(new Vector3(p.x, p.y + 1000f, p.z), Vector3.down, out var hit, 100000f, TerrainMask, QueryTriggerInteraction.Ignore))
        {
            return hit.point.y;
        }
        return -100000f;
    }

    /// <summary>Every damageable thing with a collider within radius of the point, once each, nearest first.</summary>
    internal static List<Target> DestructiblesInSphere(Vector3 point, float radius)
    {
        var list = new List<(float d, Target t)>();
        var seen = new HashSet<IDestructible>();
        foreach (var collider in Physics.OverlapSphere(point, radius, HitMask, QueryTriggerInteraction.Collide))
        {
            var hitObject = Projectile.FindHitObject(collider);
            var d = hitObject != null ? hitObject.GetComponent<IDestructible>() : null;
            if (d == null || d is MonoBehaviour mb && !mb.isActiveAndEnabled || !seen.Add(d))
            {
                continue;
            }
            var at = d is Character c ? c.GetCenterPoint() : collider.ClosestPoint(point);
            list.Add((Vector3.Distance(point, collider.ClosestPoint(point)), new Target { Destructible = d, Collider = collider, Point = at }));
        }
        list.Sort((a, b) => a.d.CompareTo(b.d));
        return list.ConvertAll(x => x.t);
    }
}
