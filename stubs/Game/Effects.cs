// Stand-in for the game's status effects (SEMan, StatusEffect, SE_Stats, SE_Poison, SE_Burning) and
// visual effects (EffectList, EffectFade, TimedDestruction, ZSFX).
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>A character's status effects, found by the hash of their name, each living its time to live.</summary>
public partial class SEMan
{
    public static readonly int s_statusEffectBurning = "Burning".GetStableHashCode();
    public static readonly int s_statusEffectPoison = "Poison".GetStableHashCode();
    public static readonly int s_statusEffectSpirit = "Spirit".GetStableHashCode();
    public static readonly int s_statusEffectFrost = "Frost".GetStableHashCode();
    public static readonly int s_statusEffectLightning = "Lightning".GetStableHashCode();

    protected readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();
    private readonly Character m_character;
    /// <summary>
    /// This stub keeps m_nview but never uses it, so every add and remove changes only this
    /// instance's list. In the game, a character owned by another peer gets its status effects
    /// changed through its network view.
    /// </summary>
    private readonly ZNetView m_nview;

    public SEMan(Character character, ZNetView nview)
    {
        m_character = character;
        m_nview = nview;
    }

    /// <summary>Adds the status effect the ObjectDB holds under this hash (or refreshes the one already on).</summary>
    public StatusEffect AddStatusEffect(int nameHash, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f, short worldLevel = 0)
    {
        if (nameHash == 0)
        {
            return null;
        }
        var existing = GetStatusEffect(nameHash);
        if (existing != null)
        {
            if (resetTime)
            {
                existing.ResetTime();
                existing.SetLevel(itemLevel, skillLevel);
            }
            return existing;
        }
        var template = ObjectDB.instance != null ? ObjectDB.instance.GetStatusEffect(nameHash) : null;
        return template == null ? null : AddStatusEffect(template, false, itemLevel, skillLevel, worldLevel);
    }

    /// <summary>Adds a copy of the status effect (or refreshes the one of that name already on).</summary>
    public StatusEffect AddStatusEffect(StatusEffect statusEffect, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f, short worldLevel = 0)
    {
        if (statusEffect == null)
        {
            return null;
        }
        var existing = GetStatusEffect(statusEffect.NameHash());
        if (existing != null)
        {
            if (resetTime)
            {
                existing.ResetTime();
                existing.SetLevel(itemLevel, skillLevel);
            }
            return existing;
        }
        if (!statusEffect.CanAdd(m_character))
        {
            return null;
        }
        var clone = statusEffect.Clone();
        m_statusEffects.Add(clone);
        clone.Setup(m_character);
        clone.SetLevel(itemLevel, skillLevel);
        return clone;
    }

    public bool RemoveStatusEffect(StatusEffect se, bool quiet = false) => se != null && RemoveStatusEffect(se.NameHash(), quiet);

    public bool RemoveStatusEffect(int nameHash, bool quiet = false)
    {
        if (nameHash == 0)
        {
            return false;
        }
        for (int i = 0; i < m_statusEffects.Count; i++)
        {
            var se = m_statusEffects[i];
            if (se.NameHash() == nameHash)
            {
                m_statusEffects.RemoveAt(i);
                se.Stop();
                return true;
            }
        }
        return false;
    }

    public void RemoveAllStatusEffects(bool quiet = false)
    {
        foreach (var se in m_statusEffects.ToArray())
        {
            se.Stop();
        }
        m_statusEffects.Clear();
    }

    public StatusEffect GetStatusEffect(int hash)
    {
        foreach (var se in m_statusEffects)
        {
            if (se.NameHash() == hash)
            {
                return se;
            }
        }
        return null;
    }

    public bool HaveStatusEffect(int nameHash) => GetStatusEffect(nameHash) != null;
    public List<StatusEffect> GetStatusEffects() => m_statusEffects;

    /// <summary>One step of every effect; the ones whose time is up are removed.</summary>
    public void Update(float dt)
    {
        foreach (var se in m_statusEffects.ToArray())
        {
            se.UpdateStatusEffect(dt);
        }
        for (int i = m_statusEffects.Count - 1; i >= 0; i--)
        {
            if (m_statusEffects[i].IsDone())
            {
                var se = m_statusEffects[i];
                m_statusEffects.RemoveAt(i);
                se.Stop();
            }
        }
    }

    public void ApplyStatusEffectSpeedMods(ref float speed, Vector3 dir)
    {
        float baseSpeed = speed;
        foreach (var se in m_statusEffects)
        {
            se.ModifySpeed(baseSpeed, ref speed, m_character, dir);
        }
        speed = Mathf.Max(0f, speed);
    }

    public void ModifyEitrRegen(ref float eitrRegen)
    {
        foreach (var se in m_statusEffects)
        {
            se.ModifyEitrRegen(ref eitrRegen);
        }
    }

    public void ModifyStaminaRegen(ref float staminaRegen)
    {
        foreach (var se in m_statusEffects)
        {
            se.ModifyStaminaRegen(ref staminaRegen);
        }
    }
}

/// <summary>A status effect: a named asset, copied onto a character, where it lives its time to live.</summary>
public partial class StatusEffect : ScriptableObject
{

    public string m_name = "";
    public string m_category = "";
    public Sprite m_icon;
    public string m_tooltip = "";
    public MessageHud.MessageType m_startMessageType = MessageHud.MessageType.TopLeft;
    public string m_startMessage = "";
    public MessageHud.MessageType m_stopMessageType = MessageHud.MessageType.TopLeft;
    public string m_stopMessage = "";
    public float m_ttl;
    public EffectList m_startEffects = new EffectList();
    public EffectList m_stopEffects = new EffectList();

    protected Character m_character;
    protected float m_time;
    protected int m_level;
    protected float m_appliedSkillLevel;
    protected GameObject[] m_startEffectInstances;
    private int m_nameHash;

    /// <summary>The hash of the asset's name, worked out once.</summary>
    public int NameHash()
    {
        if (m_nameHash == 0)
        {
            m_nameHash = name.GetStableHashCode();
        }
        return m_nameHash;
    }

    public StatusEffect Clone() => Instantiate(this);

    public virtual bool CanAdd(Character character) => true;

    public virtual void Setup(Character character)
    {
        m_character = character;
        if (!string.IsNullOrEmpty(m_startMessage) && character != null)
        {
            character.Message(m_startMessageType, m_startMessage);
        }
        TriggerStartEffects();
    }

    protected void TriggerStartEffects()
    {
        RemoveStartEffects();
        if (m_character == null)
        {
            return;
        }
        m_startEffectInstances = m_startEffects.Create(m_character.GetCenterPoint(), m_character.transform.rotation, m_character.transform, m_character.GetRadius() * 2f);
    }

    private void RemoveStartEffects()
    {
        if (m_startEffectInstances == null)
        {
            return;
        }
        foreach (var go in m_startEffectInstances)
        {
            if (go != null)
            {
                Destroy(go);
            }
        }
        m_startEffectInstances = null;
    }

    public virtual void SetLevel(int itemLevel, float skillLevel)
    {
        m_level = itemLevel;
        m_appliedSkillLevel = skillLevel;
    }

    public virtual void UpdateStatusEffect(float dt)
    {
        m_time += dt;
    }

    public virtual bool IsDone() => m_ttl > 0f && m_time > m_ttl;

    public virtual void Stop()
    {
        RemoveStartEffects();
        if (m_character != null)
        {
            m_stopEffects.Create(m_character.transform.position, m_character.transform.rotation);
            if (!string.IsNullOrEmpty(m_stopMessage))
            {
                m_character.Message(m_stopMessageType, m_stopMessage);
            }
        }
    }

    public virtual void ResetTime() => m_time = 0f;
    public Character GetCharacter() => m_character;
    public virtual string GetTooltipString() => m_tooltip;
    public virtual void ModifySpeed(float baseSpeed, ref float speed, Character character, Vector3 dir) { }
    public virtual void ModifyEitrRegen(ref float eitrRegen) { }
    public virtual void ModifyStaminaRegen(ref float staminaRegen) { }
}

/// <summary>A status effect that changes stats: speed, regeneration, health over time.</summary>
public partial class SE_Stats : StatusEffect
{
    public float m_tickInterval;
    public float m_healthPerTickMinHealthPercentage;
    public float m_healthPerTick;
    public HitData.HitType m_hitType;
    public float m_healthOverTime;
    public float m_healthOverTimeDuration;
    public float m_healthOverTimeInterval = 5f;
    public float m_staminaRegenMultiplier = 1f;
    public float m_eitrRegenMultiplier = 1f;
    public Skills.SkillType m_skillLevel;
    public float m_speedModifier;

    private float m_tickTimer;
    private float m_healthOverTimeTimer;
    private float m_healthOverTimeTicks;
    private float m_healthOverTimeTickHP;

    public override void Setup(Character character)
    {
        base.Setup(character);
        if (m_healthOverTime != 0f && m_healthOverTimeInterval > 0f)
        {
            if (m_healthOverTimeDuration <= 0f)
            {
                m_healthOverTimeDuration = m_ttl;
            }
            m_healthOverTimeTicks = m_healthOverTimeDuration / m_healthOverTimeInterval;
            m_healthOverTimeTickHP = m_healthOverTimeTicks > 0f ? m_healthOverTime / m_healthOverTimeTicks : 0f;
        }
    }

    public override void UpdateStatusEffect(float dt)
    {
        base.UpdateStatusEffect(dt);
        if (m_character == null)
        {
            return;
        }
        if (m_tickInterval > 0f)
        {
            m_tickTimer += dt;
            if (m_tickTimer >= m_tickInterval)
            {
                m_tickTimer = 0f;
                if (m_healthPerTick > 0f)
                {
                    m_character.Heal(m_healthPerTick);
                }
                else if (m_healthPerTick < 0f && m_character.GetHealthPercentage() >= m_healthPerTickMinHealthPercentage)
                {
                    m_character.ApplyDamage(new HitData { m_damage = new HitData.DamageTypes { m_damage = -m_healthPerTick }, m_point = m_character.GetCenterPoint(), m_hitType = m_hitType }, true, false);
                }
            }
        }
        if (m_healthOverTimeTicks > 0f)
        {
            m_healthOverTimeTimer += dt;
            if (m_healthOverTimeTimer > m_healthOverTimeInterval)
            {
                m_healthOverTimeTimer = 0f;
                m_healthOverTimeTicks -= 1f;
                if (m_healthOverTimeTickHP > 0f)
                {
                    m_character.Heal(m_healthOverTimeTickHP);
                }
                else
                {
                    m_character.ApplyDamage(new HitData { m_damage = new HitData.DamageTypes { m_damage = -m_healthOverTimeTickHP }, m_point = m_character.GetCenterPoint(), m_hitType = m_hitType }, true, false);
                }
            }
        }
    }

    public override void ModifySpeed(float baseSpeed, ref float speed, Character character, Vector3 dir)
    {
        speed += baseSpeed * m_speedModifier;
    }

    public override void ModifyEitrRegen(ref float eitrRegen) => eitrRegen *= m_eitrRegenMultiplier;
    public override void ModifyStaminaRegen(ref float staminaRegen) => staminaRegen *= m_staminaRegenMultiplier;
}

/// <summary>Poison: its damage dealt in ticks over a time that grows with the damage.</summary>
public partial class SE_Poison : StatusEffect
{
    public float m_damageInterval = 1f;
    public float m_baseTTL = 2f;
    public float m_TTLPerDamagePlayer = 2f;
    public float m_TTLPerDamage = 2f;
    public float m_TTLPower = 0.5f;

    private float m_timer;
    private float m_damageLeft;
    private float m_damagePerHit;

    public void AddDamage(float damage)
    {
        if (damage < m_damageLeft)
        {
            return;
        }
        m_damageLeft = damage;
        float perDamage = m_character != null && m_character.IsPlayer() ? m_TTLPerDamagePlayer : m_TTLPerDamage;
        m_ttl = m_baseTTL + Mathf.Pow(m_damageLeft * perDamage, m_TTLPower);
        int hits = Mathf.Max(1, (int)(m_ttl / m_damageInterval));
        m_damagePerHit = m_damageLeft / hits;
        m_time = 0f;
    }

    public override void UpdateStatusEffect(float dt)
    {
        base.UpdateStatusEffect(dt);
        m_timer -= dt;
        if (m_timer <= 0f && m_damageLeft > 0f && m_character != null)
        {
            m_timer = m_damageInterval;
            float damage = Mathf.Min(m_damagePerHit, m_damageLeft);
            m_damageLeft -= damage;
            m_character.ApplyDamage(new HitData { m_damage = new HitData.DamageTypes { m_damage = damage }, m_point = m_character.GetCenterPoint(), m_hitType = HitData.HitType.Poisoned }, true, false);
        }
    }
}

/// <summary>Burning (fire, and spirit): its damage dealt in ticks over its time to live.</summary>
public partial class SE_Burning : StatusEffect
{
    public float m_damageInterval = 1f;

    private float m_timer;
    private float m_fireDamageLeft;
    private float m_fireDamagePerHit;
    private float m_spiritDamageLeft;
    private float m_spiritDamagePerHit;

    private int Hits() => Mathf.Max(1, (int)((m_ttl > 0f ? m_ttl : 5f) / m_damageInterval));

    public bool AddFireDamage(float damage)
    {
        if (damage <= 0f)
        {
            return false;
        }
        m_fireDamageLeft += damage;
        m_fireDamagePerHit = m_fireDamageLeft / Hits();
        ResetTime();
        return true;
    }

    public bool AddSpiritDamage(float damage)
    {
        if (damage <= 0f)
        {
            return false;
        }
        m_spiritDamageLeft += damage;
        m_spiritDamagePerHit = m_spiritDamageLeft / Hits();
        ResetTime();
        return true;
    }

    public override bool IsDone() => base.IsDone() || m_ttl <= 0f && m_fireDamageLeft <= 0f && m_spiritDamageLeft <= 0f;

    public override void UpdateStatusEffect(float dt)
    {
        base.UpdateStatusEffect(dt);
        m_timer -= dt;
        if (m_timer > 0f || m_character == null)
        {
            return;
        }
        m_timer = m_damageInterval;
        var damage = new HitData.DamageTypes();
        if (m_fireDamageLeft > 0f)
        {
            damage.m_fire = Mathf.Min(m_fireDamagePerHit, m_fireDamageLeft);
            m_fireDamageLeft -= damage.m_fire;
        }
        if (m_spiritDamageLeft > 0f)
        {
            damage.m_spirit = Mathf.Min(m_spiritDamagePerHit, m_spiritDamageLeft);
            m_spiritDamageLeft -= damage.m_spirit;
        }
        if (damage.GetTotalDamage() > 0f)
        {
            m_character.ApplyDamage(new HitData { m_damage = damage, m_point = m_character.GetCenterPoint(), m_hitType = HitData.HitType.Burning }, true, false);
        }
    }
}

/// <summary>A list of effect prefabs created together at a place.</summary>
[Serializable]
public partial class EffectList
{
    [Serializable]
    public partial class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
        public int m_variant = -1;
        public bool m_attach;
        public bool m_follow;
        public bool m_inheritParentRotation;
        public bool m_inheritParentScale;
        public bool m_multiplyParentVisualScale;
        public bool m_randomRotation;
        public bool m_scale;
        public string m_childTransform = "";
    }

    public EffectData[] m_effectPrefabs = new EffectData[0];

    /// <summary>Creates each enabled effect (of the variant, if one is asked) at the place; returns what it made.</summary>
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1)
    {
        var list = new List<GameObject>();
        if (m_effectPrefabs == null)
        {
            return list.ToArray();
        }
        foreach (var effect in m_effectPrefabs)
        {
            if (effect == null || !effect.m_enabled || effect.m_prefab == null || (variant >= 0 && effect.m_variant >= 0 && variant != effect.m_variant))
            {
                continue;
            }
            var parent = baseParent;
            var pos = basePos;
            var rot = baseRot;
            if (parent != null && !string.IsNullOrEmpty(effect.m_childTransform))
            {
                var child = Utils.FindChild(parent, effect.m_childTransform);
                if (child != null)
                {
                    parent = child;
                    pos = child.position;
                }
            }
            if (effect.m_randomRotation)
            {
                rot = UnityEngine.Random.rotation;
            }
            if (effect.m_inheritParentRotation && parent != null)
            {
                rot = parent.rotation;
            }
            var go = UnityEngine.Object.Instantiate(effect.m_prefab, pos, rot);
            if (effect.m_scale)
            {
                go.transform.localScale = baseParent != null && effect.m_multiplyParentVisualScale
                    ? Vector3.Scale(baseParent.localScale, effect.m_prefab.transform.localScale) * scale
                    : effect.m_prefab.transform.localScale * scale;
            }
            else if (effect.m_inheritParentScale && baseParent != null)
            {
                go.transform.localScale = baseParent.localScale;
            }
            if (effect.m_attach && parent != null)
            {
                go.transform.SetParent(parent);
            }
            list.Add(go);
        }
        return list.ToArray();
    }
}

/// <summary>An effect that fades in and out: its lights follow its active state.</summary>
public partial class EffectFade : MonoBehaviour
{
    /// <summary>
    /// This stub only switches the child lights on or off, all at once. The game's EffectFade fades
    /// its effect in and out over a set time.
    /// </summary>
    private bool m_active = true;

    public bool IsActive() => m_active;

    public void SetActive(bool active)
    {
        if (m_active == active)
        {
            return;
        }
        m_active = active;
        foreach (var light in GetComponentsInChildren<Light>(true))
        {
            light.enabled = active;
        }
    }
}

/// <summary>Destroys its object after a timeout, once triggered (at Awake when set to).</summary>
public partial class TimedDestruction : MonoBehaviour
{
    public float m_timeout = 1f;
    public bool m_triggerOnAwake;
    private bool m_triggered;

    public void Awake()
    {
        m_triggered = false;
        if (m_triggerOnAwake)
        {
            Trigger();
        }
    }

    public void Trigger() => Trigger(m_timeout);

    public void Trigger(float timeout)
    {
        if (m_triggered)
        {
            return;
        }
        m_triggered = true;
        Invoke("DestroyNow", timeout);
    }

    public void DestroyNow()
    {
        Destroy(gameObject);
    }
}

/// <summary>A sound effect: its clips.</summary>
public partial class ZSFX : MonoBehaviour
{
    /// <summary>
    /// This stub only holds the clips and never plays them. The game's ZSFX picks one of these
    /// clips and plays it with randomised pitch and volume.
    /// </summary>
    public AudioClip[] m_audioClips = new AudioClip[0];
}
