// Stand-in for the game's characters: Character (health, movement, damage), Humanoid (inventory,
// equipment, attacks), Player (the local player, Eitr, stamina, skills, teleporting, recipes),
// PlayerController (input to controls), BaseAI (who is an enemy), VisEquipment, Ragdoll, Skills and
// CharacterDrop.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

public partial class Character : MonoBehaviour, IDestructible
{
    public enum Faction
    {
        Players, AnimalsVeg, ForestMonsters, Undead, Demon, MountainMonsters, SeaMonsters, PlainsMonsters, Boss,
        MistlandsMonsters, AshlandsMonsters, Dverger, PlayerSpawned, TrainingDummy
    }

    private static readonly List<Character> s_characters = new List<Character>();

    public string m_name = "";
    public string m_group = "";
    public Faction m_faction = Faction.AnimalsVeg;
    public bool m_boss;
    public float m_walkSpeed = 1.6f;
    public float m_speed = 4f;
    public float m_turnSpeed = 300f;
    public float m_runSpeed = 10f;
    public float m_runTurnSpeed = 300f;
    public float m_flySlowSpeed = 5f;
    public float m_flyFastSpeed = 12f;
    public float m_jumpForce = 10f;
    public bool m_flying;
    public Transform m_eye;
    public EffectList m_hitEffects = new EffectList();
    public EffectList m_deathEffects = new EffectList();
    public EffectList m_jumpEffects = new EffectList();
    public float m_health = 10f;

    public Action<float, Character> m_onDamaged;
    public Action m_onDeath;
    public Action<int> m_onLevelSet;

    protected ZNetView m_nview;
    protected SEMan m_seman;
    protected Rigidbody m_body;
    protected CapsuleCollider m_collider;
    protected GameObject m_visual;
    protected BaseAI m_baseAI;
    protected Collider m_lastGroundCollider;
    protected Vector3 m_lastGroundNormal = Vector3.up;
    protected Vector3 m_moveDir = Vector3.zero;
    protected Vector3 m_lookDir = Vector3.forward;
    protected bool m_run;
    protected bool m_walk;
    protected int m_level = 1;
    protected bool m_tamed;
    protected bool m_dead;
    protected float m_currentHealth = -1f;
    protected float m_maxHealth = -1f;
    protected float m_verticalVel;
    protected float m_staggerTimer;
    protected HitData m_lastHit;

    public virtual void Awake()
    {
        if (!s_characters.Contains(this))
        {
            s_characters.Add(this);
        }
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
        m_collider = GetComponent<CapsuleCollider>();
        if (m_collider == null)
        {
            // every character has a body that hits and blasts can find: 2 m tall, standing on its feet
            m_collider = gameObject.AddComponent<CapsuleCollider>();
            m_collider.center = new Vector3(0f, 1f, 0f);
        }
        if (gameObject.layer == 0)
        {
            gameObject.layer = CombatSpace.CharacterLayer;
        }
        m_baseAI = GetComponent<BaseAI>();
        var visual = transform.Find("Visual");
        m_visual = visual != null ? visual.gameObject : null;
        m_seman = new SEMan(this, m_nview);
        m_lookDir = transform.forward;
        if (m_maxHealth < 0f)
        {
            m_maxHealth = m_health;
        }
        if (m_currentHealth < 0f)
        {
            m_currentHealth = GetMaxHealth();
        }
        m_dead = false;
        RegisterRpcs();
    }

    private void RegisterRpcs()
    {
        if (m_nview != null)
        {
            m_nview.Register<HitData>("RPC_Damage", RPC_Damage);
        }
    }

    public virtual void Start()
    {
        RegisterRpcs();
    }

    public virtual void OnDestroy()
    {
        s_characters.Remove(this);
    }

    public static List<Character> GetAllCharacters() => s_characters.Where(c => c != null).ToList();

    public static void GetCharactersInRange(Vector3 point, float radius, List<Character> characters)
    {
        foreach (var c in s_characters)
        {
            if (c != null && c.isActiveAndEnabled && Vector3.Distance(c.transform.position, point) < radius)
            {
                characters.Add(c);
            }
        }
    }

    // ------------------------------------------------------------------ identity and state

    public ZDOID GetZDOID() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().m_uid : ZDOID.None;
    public SEMan GetSEMan() => m_seman;
    public virtual bool IsPlayer() => false;
    public bool IsBoss() => m_boss;
    public Faction GetFaction() => m_faction;
    public string GetGroup() => m_group;
    public bool IsTamed() => m_tamed;
    public int GetLevel() => m_level;
    public void SetLevel(int level)
    {
        m_level = Mathf.Max(1, level);
        m_onLevelSet?.Invoke(m_level);
    }
    public virtual string GetHoverName() => Localization.instance != null ? Localization.instance.Localize(m_name) : m_name;
    public DestructibleType GetDestructibleType() => DestructibleType.Character;
    public virtual bool IsPVPEnabled() => false;
    public virtual bool IsDead() => m_dead;
    public virtual bool IsTeleporting() => false;
    public virtual bool InDodge() => false;
    public virtual bool IsDodgeInvincible() => false;
    public virtual bool InAttack() => false;
    public virtual bool IsBlocking() => false;
    public virtual bool IsDebugFlying() => false;
    public bool IsFlying() => m_flying;
    public bool IsStaggering() => m_staggerTimer > 0f;
    /// <summary>
    /// A fixed radius in this stub for every character, however large; the game's character gives
    /// its capsule collider's radius.
    /// </summary>
    public float GetRadius() => 0.5f;
    public HitData GetLastHit() => m_lastHit;

    public Vector3 GetCenterPoint() => m_collider != null && m_collider.enabled ? m_collider.bounds.center : transform.position + Vector3.up * transform.lossyScale.y;
    public Vector3 GetEyePoint() => m_eye != null ? m_eye.position : transform.position + Vector3.up * (1.6f * transform.lossyScale.y);

    // ------------------------------------------------------------------ health, stamina, Eitr

    public float GetHealth() => m_currentHealth < 0f ? GetMaxHealth() : m_currentHealth;
    public virtual float GetMaxHealth() => m_maxHealth < 0f ? m_health : m_maxHealth;
    public float GetHealthPercentage() => GetMaxHealth() <= 0f ? 0f : GetHealth() / GetMaxHealth();
    public void SetHealth(float health)
    {
        StoreHealth(Mathf.Clamp(health, 0f, GetMaxHealth()));
        if (m_currentHealth <= 0f && !IsDead())
        {
            OnDeath();
        }
    }
    /// <summary>
    /// The showText flag is ignored here and nothing is shown; the game's heal shows the healed
    /// amount as a floating number when it is true.
    /// </summary>
    public void Heal(float hp, bool showText = true)
    {
        if (hp <= 0f || IsDead())
        {
            return;
        }
        StoreHealth(Mathf.Min(GetHealth() + hp, GetMaxHealth()));
    }

    // The health, kept here and in the character's ZDO for the others to read.
    protected void StoreHealth(float health)
    {
        m_currentHealth = health;
        if (m_nview != null && m_nview.IsValid())
        {
            m_nview.GetZDO().Set(ZDOVars.s_health, health);
        }
    }
    public bool HaveHealth(float amount) => GetHealth() >= amount;
    public void UseHealth(float hp)
    {
        if (hp > 0f)
        {
            SetHealth(GetHealth() - hp);
        }
    }
    public virtual bool HaveStamina(float amount = 0f) => true;
    public virtual void UseStamina(float stamina) { }
    public virtual bool HaveEitr(float amount = 0f) => true;
    public virtual void UseEitr(float eitr) { }
    public virtual void AddAdrenaline(float amount) { }
    public virtual float GetSkillFactor(Skills.SkillType skill) => 0f;
    public virtual void RaiseSkill(Skills.SkillType skill, float value = 1f) { }
    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null) { }

    // ------------------------------------------------------------------ damage

    /// <summary>A hit: sent to the character's owner as the RPC_Damage call, which lowers the health.</summary>
    public void Damage(HitData hit)
    {
        if (hit == null)
        {
            return;
        }
        if (m_nview != null && m_nview.IsValid())
        {
            RegisterRpcs();
            m_nview.InvokeRPC("RPC_Damage", hit);
        }
        else
        {
            RPC_Damage(0L, hit);
        }
    }

    public void RPC_Damage(long sender, HitData hit)
    {
        if (hit == null || IsDead() || IsTeleporting() || GetHealth() <= 0f)
        {
            return;
        }
        if (hit.m_dodgeable && IsDodgeInvincible())
        {
            return;
        }
        var attacker = hit.GetAttacker();
        if (attacker != null && attacker != this && IsPlayer() && attacker.IsPlayer() && !hit.m_ignorePVP && (!IsPVPEnabled() || !attacker.IsPVPEnabled()))
        {
            return;
        }
        m_lastHit = hit;
        if (IsBlocking() && hit.m_blockable && this is Humanoid h && h.BlockAttack(hit, attacker))
        {
            // the block took it, in part or whole
        }
        float poison = hit.m_damage.m_poison, fire = hit.m_damage.m_fire, spirit = hit.m_damage.m_spirit;
        // burning, poison and spirit become damage over time where the game has those effects
        if (poison > 0f && m_seman.AddStatusEffect(SEMan.s_statusEffectPoison, true) is SE_Poison sp)
        {
            sp.AddDamage(poison);
            hit.m_damage.m_poison = 0f;
        }
        if (fire > 0f && m_seman.AddStatusEffect(SEMan.s_statusEffectBurning, true) is SE_Burning sb)
        {
            sb.AddFireDamage(fire);
            hit.m_damage.m_fire = 0f;
        }
        if (spirit > 0f && m_seman.AddStatusEffect(SEMan.s_statusEffectSpirit, true) is SE_Burning ss)
        {
            ss.AddSpiritDamage(spirit);
            hit.m_damage.m_spirit = 0f;
        }
        if (hit.m_damage.m_frost > 0f)
        {
            m_seman.AddStatusEffect(SEMan.s_statusEffectFrost, true);
        }
        if (hit.m_damage.m_lightning > 0f)
        {
            m_seman.AddStatusEffect(SEMan.s_statusEffectLightning, true);
        }
        ApplyDamage(hit, true, true);
        if (hit.m_statusEffectHash != 0 && !IsDead())
        {
            m_seman.AddStatusEffect(hit.m_statusEffectHash, true, hit.m_itemLevel, hit.m_skillLevel);
        }
    }

    /// <summary>Takes the hit's total damage off the health; at zero the character dies.</summary>
    public void ApplyDamage(HitData hit, bool showDamageText, bool triggerEffects)
    {
        if (IsDead())
        {
            return;
        }
        // The whole total comes off the health. This stub applies no armor and no damage modifiers
        // (resistances, weaknesses, immunities), which the game's damage path applies before the
        // health drops. For example, a hit of 30 blunt always costs 30 health here.
        float damage = hit.GetTotalDamage();
        if (damage <= 0f)
        {
            return;
        }
        StoreHealth(GetHealth() - damage);
        if (triggerEffects && damage > 2f)
        {
            m_hitEffects.Create(hit.m_point, Quaternion.identity, transform);
        }
        m_onDamaged?.Invoke(damage, hit.GetAttacker());
        if (m_currentHealth <= 0f)
        {
            StoreHealth(0f);
            OnDeath();
        }
    }

    public virtual void OnDeath()
    {
        if (m_dead)
        {
            return;
        }
        m_dead = true;
        m_deathEffects.Create(transform.position, transform.rotation, transform);
        m_onDeath?.Invoke();
        Destroy(gameObject);
    }

    public virtual void Stagger(Vector3 forceDirection)
    {
        m_staggerTimer = 1f;
    }

    // ------------------------------------------------------------------ movement

    public void SetMoveDir(Vector3 dir) => m_moveDir = dir;
    public Vector3 GetMoveDir() => m_moveDir;
    public void SetRun(bool run) => m_run = run;
    public bool IsRunning() => m_run && m_moveDir.magnitude > 0.1f;

    public void SetLookDir(Vector3 dir, float transitionTime = 0f)
    {
        if (dir.sqrMagnitude > 1e-8f)
        {
            m_lookDir = dir.normalized;
        }
    }

    public Vector3 GetLookDir() => m_lookDir.sqrMagnitude > 1e-8f ? m_lookDir : transform.forward;

    public bool IsOnGround() => !m_flying && !IsDebugFlying() && (transform.position.y <= CombatSpace.GroundHeight(transform.position) + 0.05f || Footing(out _));

    // Stand-in: the solid surface (the terrain or a piece's top) within a step under the feet.
    private bool Footing(out RaycastHit hit) =>
        Physics.Raycast(transform.position + Vector3.up * 0.5f, Vector3.down, out hit, 0.55f, CombatSpace.SolidMask, QueryTriggerInteraction.Ignore);

    // A walker that is not rising stands on its footing and remembers it, with its normal.
    private void UpdateGround()
    {
        bool rising = m_body != null && !m_body.isKinematic ? m_body.linearVelocity.y > 0f : m_verticalVel > 0f;
        if (m_flying || IsDebugFlying() || rising || !Footing(out var hit))
        {
            return;
        }
        m_lastGroundCollider = hit.collider;
        m_lastGroundNormal = hit.normal;
        if (transform.position.y < hit.point.y)
        {
            transform.position = new Vector3(transform.position.x, hit.point.y, transform.position.z);
            m_verticalVel = 0f;
            if (m_body != null)
            {
                m_body.linearVelocity = new Vector3(m_body.linearVelocity.x, 0f, m_body.linearVelocity.z);
            }
        }
    }

    /// <summary>
    /// No stamina is checked or paid here. The game's jump needs the character's jump stamina and
    /// uses it up, so a tired player cannot jump there but can here.
    /// </summary>
    public void Jump(bool force = false)
    {
        if (IsDead() || (!force && !IsOnGround()))
        {
            return;
        }
        m_verticalVel = m_jumpForce;
        if (m_body != null && !m_body.isKinematic)
        {
            var v = m_body.linearVelocity;
            v.y = m_jumpForce;
            m_body.linearVelocity = v;
        }
        m_jumpEffects.Create(transform.position, transform.rotation, transform);
    }

    /// <summary>Turns toward the flat look direction at the turn speed; returns the angle still to turn.</summary>
    public float UpdateRotation(float turnSpeed, float dt)
    {
        var flat = GetLookDir();
        flat.y = 0f;
        if (flat.sqrMagnitude < 1e-6f)
        {
            return 0f;
        }
        var target = Quaternion.LookRotation(flat.normalized);
        transform.rotation = Quaternion.RotateTowards(transform.rotation, target, turnSpeed * dt);
        return Quaternion.Angle(transform.rotation, target);
    }

    protected virtual float GetAttackSpeedFactorMovement() => 1f;

    public virtual void FixedUpdate()
    {
        float dt = Time.fixedDeltaTime;
        if (m_staggerTimer > 0f)
        {
            m_staggerTimer -= dt;
        }
        m_seman?.Update(dt);
        if (IsDead())
        {
            return;
        }
        UpdateMotion(dt);
        UpdateRotation(m_run ? m_runTurnSpeed : m_turnSpeed, dt);
        UpdateGround();
    }

    private void UpdateMotion(float dt)
    {
        bool flying = m_flying || IsDebugFlying();
        float speed = flying ? (m_run ? m_flyFastSpeed : m_flySlowSpeed) : m_run ? m_runSpeed : m_walk ? m_walkSpeed : m_speed;
        float baseSpeed = speed;
        m_seman?.ApplyStatusEffectSpeedMods(ref speed, m_moveDir);
        speed *= GetAttackSpeedFactorMovement();
        if (IsStaggering())
        {
            speed = 0f;
        }
        var move = m_moveDir;
        if (!flying)
        {
            move.y = 0f;
        }
        if (move.sqrMagnitude > 1f)
        {
            move.Normalize();
        }
        if (m_body != null && !m_body.isKinematic)
        {
            // the body carries the character: its velocity here, gravity and the ground from the physics
            var v = move * speed;
            m_body.useGravity = !flying;
            if (!flying)
            {
                v.y = m_body.linearVelocity.y;
            }
            m_body.linearVelocity = v;
            return;
        }
        var pos = transform.position + move * (speed * dt);
        float ground = CombatSpace.GroundHeight(pos);
        if (flying)
        {
            m_verticalVel = 0f;
            pos.y = Mathf.Max(pos.y, ground);
        }
        else
        {
            if (pos.y > ground + 0.001f || m_verticalVel > 0f)
            {
                m_verticalVel -= 20f * dt;
                pos.y += m_verticalVel * dt;
            }
            if (pos.y <= ground)
            {
                pos.y = ground;
                m_verticalVel = 0f;
                m_lastGroundNormal = Vector3.up;
            }
        }
        if ((pos - transform.position).sqrMagnitude > 1e-12f)
        {
            transform.position = pos;
        }
    }
}

public partial class Humanoid : Character
{
    [Serializable]
    public partial class ItemSet
    {
        public string m_name = "";
        public GameObject[] m_items = new GameObject[0];
    }

    public float m_blockStaminaDrain = 25f;
    public GameObject[] m_defaultItems = new GameObject[0];
    public GameObject[] m_randomWeapon = new GameObject[0];
    public GameObject[] m_randomArmor = new GameObject[0];
    public GameObject[] m_randomShield = new GameObject[0];
    public ItemSet[] m_randomSets = new ItemSet[0];
    public ItemDrop m_unarmedWeapon;
    public EffectList m_dropEffects = new EffectList();
    public EffectList m_consumeItemEffects = new EffectList();
    public EffectList m_equipEffects = new EffectList();
    public EffectList m_perfectBlockEffect = new EffectList();

    protected Inventory m_inventory;
    protected ItemDrop.ItemData m_rightItem;
    protected ItemDrop.ItemData m_leftItem;
    protected ItemDrop.ItemData m_chestItem;
    protected ItemDrop.ItemData m_legItem;
    protected ItemDrop.ItemData m_ammoItem;
    protected ItemDrop.ItemData m_helmetItem;
    protected ItemDrop.ItemData m_shoulderItem;
    protected ItemDrop.ItemData m_utilityItem;
    protected ItemDrop.ItemData m_trinketItem;
    protected ItemDrop.ItemData m_hiddenLeftItem;
    protected ItemDrop.ItemData m_hiddenRightItem;
    protected Attack m_currentAttack;
    protected bool m_currentAttackIsSecondary;
    protected Attack m_previousAttack;
    protected VisEquipment m_visEquipment;
    protected bool m_blocking;

    public override void Awake()
    {
        base.Awake();
        m_visEquipment = GetComponent<VisEquipment>();
        // each character its own bag (the prefab's is not shared)
        m_inventory = new Inventory("Inventory", null, 8, 4);
    }

    public override void Start()
    {
        base.Start();
        if (!IsPlayer())
        {
            GiveDefaultItems();
        }
    }

    public void GiveDefaultItems()
    {
        foreach (var prefab in m_defaultItems)
        {
            GiveDefaultItem(prefab);
        }
        if (m_randomWeapon.Length > 0)
        {
            GiveDefaultItem(m_randomWeapon[UnityEngine.Random.Range(0, m_randomWeapon.Length)]);
        }
        if (m_randomShield.Length > 0)
        {
            GiveDefaultItem(m_randomShield[UnityEngine.Random.Range(0, m_randomShield.Length)]);
        }
        if (m_randomArmor.Length > 0)
        {
            GiveDefaultItem(m_randomArmor[UnityEngine.Random.Range(0, m_randomArmor.Length)]);
        }
        if (m_randomSets.Length > 0)
        {
            foreach (var prefab in m_randomSets[UnityEngine.Random.Range(0, m_randomSets.Length)].m_items)
            {
                GiveDefaultItem(prefab);
            }
        }
    }

    private void GiveDefaultItem(GameObject prefab)
    {
        var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null || drop.m_itemData == null)
        {
            return;
        }
        var item = drop.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        if (m_inventory.AddItem(item))
        {
            EquipItem(item, false);
        }
    }

    public Inventory GetInventory() => m_inventory;

    public ItemDrop.ItemData GetCurrentWeapon()
    {
        if (m_rightItem != null && m_rightItem.IsWeapon())
        {
            return m_rightItem;
        }
        if (m_leftItem != null && m_leftItem.IsWeapon() && m_leftItem.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Torch)
        {
            return m_leftItem;
        }
        return m_unarmedWeapon != null ? m_unarmedWeapon.m_itemData : null;
    }

    public ItemDrop.ItemData GetCurrentBlocker()
    {
        if (m_leftItem != null)
        {
            return m_leftItem;
        }
        return GetCurrentWeapon();
    }

    // ------------------------------------------------------------------ equipment

    public bool IsItemEquiped(ItemDrop.ItemData item) =>
        item != null && (item == m_rightItem || item == m_leftItem || item == m_chestItem || item == m_legItem || item == m_ammoItem
                         || item == m_helmetItem || item == m_shoulderItem || item == m_utilityItem || item == m_trinketItem);

    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null)
        {
            return false;
        }
        if (IsItemEquiped(item))
        {
            return true;
        }
        if (m_inventory != null && !m_inventory.ContainsItem(item))
        {
            return false;
        }
        switch (item.m_shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.OneHandedWeapon:
            case ItemDrop.ItemData.ItemType.Tool:
            case ItemDrop.ItemData.ItemType.Torch:
                if (m_leftItem != null && IsTwoHanded(m_leftItem))
                {
                    UnequipItem(m_leftItem, false);
                }
                UnequipItem(m_rightItem, false);
                m_rightItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Shield:
                if (m_rightItem != null && IsTwoHanded(m_rightItem))
                {
                    UnequipItem(m_rightItem, false);
                }
                UnequipItem(m_leftItem, false);
                m_leftItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Bow:
            case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                UnequipItem(m_leftItem, false);
                UnequipItem(m_rightItem, false);
                m_leftItem = item;
                break;
            case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                UnequipItem(m_leftItem, false);
                UnequipItem(m_rightItem, false);
                m_rightItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Chest:
                UnequipItem(m_chestItem, false);
                m_chestItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Legs:
                UnequipItem(m_legItem, false);
                m_legItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Helmet:
                UnequipItem(m_helmetItem, false);
                m_helmetItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Shoulder:
                UnequipItem(m_shoulderItem, false);
                m_shoulderItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Utility:
                UnequipItem(m_utilityItem, false);
                m_utilityItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Trinket:
                UnequipItem(m_trinketItem, false);
                m_trinketItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Ammo:
                UnequipItem(m_ammoItem, false);
                m_ammoItem = item;
                break;
            default:
                return false;
        }
        item.m_equipped = true;
        SetupVisEquipment();
        if (triggerEquipEffects)
        {
            m_equipEffects.Create(transform.position, Quaternion.identity);
        }
        return true;
    }

    private static bool IsTwoHanded(ItemDrop.ItemData item) =>
        item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeapon
        || item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft
        || item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Bow;

    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null)
        {
            return;
        }
        if (m_hiddenLeftItem == item)
        {
            m_hiddenLeftItem = null;
        }
        if (m_hiddenRightItem == item)
        {
            m_hiddenRightItem = null;
        }
        if (!IsItemEquiped(item))
        {
            return;
        }
        if (item == m_rightItem) m_rightItem = null;
        if (item == m_leftItem) m_leftItem = null;
        if (item == m_chestItem) m_chestItem = null;
        if (item == m_legItem) m_legItem = null;
        if (item == m_ammoItem) m_ammoItem = null;
        if (item == m_helmetItem) m_helmetItem = null;
        if (item == m_shoulderItem) m_shoulderItem = null;
        if (item == m_utilityItem) m_utilityItem = null;
        if (item == m_trinketItem) m_trinketItem = null;
        item.m_equipped = false;
        SetupVisEquipment();
        if (triggerEquipEffects)
        {
            m_equipEffects.Create(transform.position, Quaternion.identity);
        }
    }

    public void UnequipAllItems()
    {
        UnequipItem(m_rightItem, false);
        UnequipItem(m_leftItem, false);
        UnequipItem(m_chestItem, false);
        UnequipItem(m_legItem, false);
        UnequipItem(m_helmetItem, false);
        UnequipItem(m_ammoItem, false);
        UnequipItem(m_shoulderItem, false);
        UnequipItem(m_utilityItem, false);
        UnequipItem(m_trinketItem, false);
    }

    public bool ToggleEquipped(ItemDrop.ItemData item)
    {
        if (!item.IsEquipable())
        {
            return false;
        }
        if (IsItemEquiped(item))
        {
            UnequipItem(item);
        }
        else
        {
            EquipItem(item);
        }
        return true;
    }

    private void SetupVisEquipment()
    {
        if (m_visEquipment == null)
        {
            return;
        }
        int Hash(ItemDrop.ItemData item) => item?.m_dropPrefab != null ? item.m_dropPrefab.name.GetStableHashCode() : 0;
        m_visEquipment.SetRightItem(Hash(m_rightItem), 0);
        m_visEquipment.SetLeftItem(Hash(m_leftItem), m_leftItem?.m_variant ?? 0, 0);
        m_visEquipment.SetChestItem(Hash(m_chestItem));
        m_visEquipment.SetLegItem(Hash(m_legItem));
        m_visEquipment.SetHelmetItem(Hash(m_helmetItem));
        m_visEquipment.SetShoulderItem(Hash(m_shoulderItem), m_shoulderItem?.m_variant ?? 0, 0);
        m_visEquipment.SetUtilityItem(Hash(m_utilityItem));
        m_visEquipment.SetRightBackItem(Hash(m_hiddenRightItem), 0);
        m_visEquipment.SetLeftBackItem(Hash(m_hiddenLeftItem), m_hiddenLeftItem?.m_variant ?? 0, 0);
    }

    // ------------------------------------------------------------------ items

    /// <summary>Using an item: a consumable is eaten (its status effect applied), an equipable one toggled.</summary>
    public void UseItem(Inventory inventory, ItemDrop.ItemData item, bool fromInventoryGui)
    {
        if (inventory == null)
        {
            inventory = m_inventory;
        }
        if (item == null || inventory == null || !inventory.ContainsItem(item))
        {
            return;
        }
        if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable)
        {
            if (ConsumeItem(inventory, item))
            {
                m_consumeItemEffects.Create(transform.position, Quaternion.identity);
            }
            return;
        }
        ToggleEquipped(item);
    }

    public virtual bool ConsumeItem(Inventory inventory, ItemDrop.ItemData item, bool checkWorldLevel = false)
    {
        if (item.m_shared.m_consumeStatusEffect != null)
        {
            m_seman.AddStatusEffect(item.m_shared.m_consumeStatusEffect, true);
        }
        inventory.RemoveOneItem(item);
        return true;
    }

    /// <summary>Drops an amount of the item on the ground in front of the character.</summary>
    public bool DropItem(Inventory inventory, ItemDrop.ItemData item, int amount)
    {
        if (amount == 0 || item == null)
        {
            return false;
        }
        if (inventory == null)
        {
            inventory = m_inventory;
        }
        if (item.m_shared.m_questItem)
        {
            return false;
        }
        if (amount > item.m_stack)
        {
            amount = item.m_stack;
        }
        UnequipItem(item, false);
        if (m_hiddenLeftItem == item)
        {
            m_hiddenLeftItem = null;
        }
        if (m_hiddenRightItem == item)
        {
            m_hiddenRightItem = null;
        }
        if (amount == item.m_stack)
        {
            inventory.RemoveItem(item);
        }
        else
        {
            inventory.RemoveItem(item, amount);
        }
        ItemDrop.DropItem(item, amount, transform.position + transform.forward + transform.up, transform.rotation);
        m_dropEffects.Create(transform.position, Quaternion.identity);
        return true;
    }

    // ------------------------------------------------------------------ attacks and blocking

    public override bool InAttack() => m_currentAttack != null && !m_currentAttack.IsDone();

    /// <summary>Starts the current weapon's attack (its secondary when asked): false while attacking, or when the attack can't be paid for.</summary>
    public bool StartAttack(Character target, bool secondaryAttack)
    {
        if (InAttack() || InDodge() || IsStaggering() || IsDead())
        {
            return false;
        }
        var weapon = GetCurrentWeapon();
        if (weapon == null || weapon.m_shared == null)
        {
            return false;
        }
        var template = secondaryAttack ? weapon.m_shared.m_secondaryAttack : weapon.m_shared.m_attack;
        if (template == null)
        {
            return false;
        }
        if (m_currentAttack != null)
        {
            m_currentAttack.Stop();
            m_previousAttack = m_currentAttack;
            m_currentAttack = null;
        }
        var attack = template.Clone();
        if (!attack.Start(this, weapon))
        {
            return false;
        }
        m_currentAttack = attack;
        m_currentAttackIsSecondary = secondaryAttack;
        return true;
    }

    /// <summary>The attack animation's trigger: the running attack strikes or fires.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void OnAttackTrigger()
    {
        m_currentAttack?.OnAttackTrigger();
    }

    public override void Stagger(Vector3 forceDirection)
    {
        base.Stagger(forceDirection);
        m_currentAttack?.Abort();
    }

    protected override float GetAttackSpeedFactorMovement() => InAttack() ? m_currentAttack.m_speedFactor : 1f;

    public override bool IsBlocking() => m_blocking && !InAttack() && !InDodge() && !IsStaggering() && !IsDead();

    /// <summary>The block: takes up to the blocker's block power off the hit, paying stamina.</summary>
    public bool BlockAttack(HitData hit, Character attacker)
    {
        var blocker = GetCurrentBlocker();
        if (blocker == null || blocker.m_shared == null)
        {
            return false;
        }
        float power = blocker.GetBlockPower(GetSkillFactor(Skills.SkillType.Blocking));
        float total = hit.GetTotalDamage();
        if (power <= 0f || total <= 0f)
        {
            return false;
        }
        UseStamina(m_blockStaminaDrain);
        hit.m_damage.Modify(total <= power ? 0f : (total - power) / total);
        if (total <= power)
        {
            m_perfectBlockEffect.Create(hit.m_point, Quaternion.identity);
        }
        RaiseSkill(Skills.SkillType.Blocking, 1f);
        return true;
    }

    public override void FixedUpdate()
    {
        base.FixedUpdate();
        UpdateAttack(Time.fixedDeltaTime);
    }

    protected virtual void UpdateAttack(float dt)
    {
        if (m_currentAttack == null)
        {
            return;
        }
        m_currentAttack.Update(dt);
        if (m_currentAttack != null && m_currentAttack.IsDone())
        {
            m_previousAttack = m_currentAttack;
            m_currentAttack = null;
        }
    }
}

/// <summary>A player: the local one is Player.m_localPlayer.</summary>
public partial class Player : Humanoid
{
    public static Player m_localPlayer;
    private static readonly List<Player> s_players = new List<Player>();

    public float m_staminaRegen = 5f;
    public float m_staminaRegenDelay = 1f;
    public float m_eitrRegenDelay = 2f;
    public float m_dodgeStaminaUsage = 10f;
    public EffectList m_spawnEffects = new EffectList();
    public Dictionary<string, string> m_customData = new Dictionary<string, string>();

    // The stand-in player is fed: these are its maximum stamina and Eitr, and its Eitr regenerates
    // at this rate once the delay after its last use has passed.
    public const float EitrRegenPerSecond = 2f;

    private float m_stamina = 100f;
    private float m_maxStamina = 100f;
    private float m_eitr = 100f;
    private float m_maxEitr = 100f;
    private float m_staminaRegenTimer;
    private float m_eitrRegenTimer;
    private long m_playerID;
    private string m_playerName = "";
    private bool m_pvp;
    private bool m_debugFly;
    private bool m_noPlacementCost;
    private bool m_godMode;
    private bool m_teleporting;
    private float m_teleportTimer;
    private Vector3 m_teleportTargetPos;
    private Quaternion m_teleportTargetRot;
    private bool m_distantTeleport;
    private float m_dodgeTimer;
    private float m_queuedAttackTimer;
    private float m_queuedSecondAttackTimer;
    private bool m_attackHold;
    private bool m_secondaryAttackHold;
    private bool m_controlsSet;
    private Skills m_skills;
    private HashSet<string> m_knownRecipes = new HashSet<string>();
    private HashSet<string> m_knownMaterial = new HashSet<string>();

    // The time the stand-in takes to carry a player to a teleport's target.
    public const float TeleportTime = 1f;

    public Player()
    {
        m_name = "Human";
        m_faction = Faction.Players;
        m_health = 100f;
    }

    public override void Awake()
    {
        base.Awake();
        if (!s_players.Contains(this))
        {
            s_players.Add(this);
        }
        m_skills = GetComponent<Skills>() ?? gameObject.AddComponent<Skills>();
        m_customData = new Dictionary<string, string>();
        m_knownRecipes = new HashSet<string>();
        m_knownMaterial = new HashSet<string>();
    }

    public override void OnDestroy()
    {
        base.OnDestroy();
        s_players.Remove(this);
        if (m_localPlayer == this)
        {
            m_localPlayer = null;
        }
    }

    public static List<Player> GetAllPlayers() => s_players.Where(p => p != null).ToList();

    public static void GetPlayersInRange(Vector3 point, float range, List<Player> players)
    {
        foreach (var p in s_players)
        {
            if (p != null && Vector3.Distance(p.transform.position, point) < range)
            {
                players.Add(p);
            }
        }
    }

    public void SetLocalPlayer() => m_localPlayer = this;

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void OnSpawned(bool spawnValkyrie)
    {
        m_spawnEffects.Create(transform.position, Quaternion.identity);
    }

    public override bool IsPlayer() => true;
    public bool InIntro() => false;
    public long GetPlayerID() => m_playerID != 0L || m_nview == null || !m_nview.IsValid() ? m_playerID : m_nview.GetZDO().GetLong(ZDOVars.s_playerID, 0L);
    public string GetPlayerName() => !string.IsNullOrEmpty(m_playerName) || m_nview == null || !m_nview.IsValid() ? m_playerName : m_nview.GetZDO().GetString(ZDOVars.s_playerName, "");

    /// <summary>The player's id and name, also written to its ZDO for the others to read.</summary>
    public void SetPlayerID(long playerID, string name)
    {
        m_playerID = playerID;
        m_playerName = name ?? "";
        if (m_nview != null && m_nview.IsValid())
        {
            m_nview.GetZDO().Set(ZDOVars.s_playerID, playerID);
            m_nview.GetZDO().Set(ZDOVars.s_playerName, m_playerName);
        }
    }
    public override string GetHoverName() => m_playerName;

    public override bool IsPVPEnabled() => m_pvp;
    public void SetPVP(bool enabled) => m_pvp = enabled;
    public override bool IsDebugFlying() => m_debugFly;

    public override void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        if (this == m_localPlayer && MessageHud.instance != null)
        {
            MessageHud.instance.ShowMessage(type, msg, amount, icon);
        }
    }

    // ------------------------------------------------------------------ stats

    public override bool HaveStamina(float amount = 0f) => m_stamina > amount;
    public override void UseStamina(float stamina)
    {
        if (stamina <= 0f || m_godMode)
        {
            return;
        }
        m_stamina = Mathf.Max(0f, m_stamina - stamina);
        m_staminaRegenTimer = m_staminaRegenDelay;
    }

    public override bool HaveEitr(float amount = 0f) => m_eitr > amount;
    public float GetEitr() => m_eitr;
    public float GetMaxEitr() => m_maxEitr;
    public override void UseEitr(float eitr)
    {
        if (eitr <= 0f || m_godMode)
        {
            return;
        }
        m_eitr = Mathf.Max(0f, m_eitr - eitr);
        m_eitrRegenTimer = m_eitrRegenDelay;
    }
    public void AddEitr(float v) => m_eitr = Mathf.Clamp(m_eitr + v, 0f, m_maxEitr);

    public override float GetSkillFactor(Skills.SkillType skill) => m_skills != null ? m_skills.GetSkillFactor(skill) : 0f;
    public float GetSkillLevel(Skills.SkillType skill) => m_skills != null ? m_skills.GetSkillLevel(skill) : 0f;
    public override void RaiseSkill(Skills.SkillType skill, float value = 1f)
    {
        if (skill == Skills.SkillType.None || m_skills == null)
        {
            return;
        }
        m_skills.RaiseSkill(skill, value);
    }

    /// <summary>
    /// Unlike the base character, the player's object is not destroyed: it is only marked dead,
    /// with its attack stopped. The game's player death also leaves a tombstone holding the
    /// inventory; this stub does nothing more.
    /// </summary>
    public override void OnDeath()
    {
        if (m_dead)
        {
            return;
        }
        m_dead = true;
        m_currentAttack?.Abort();
        m_deathEffects.Create(transform.position, transform.rotation, transform);
        m_onDeath?.Invoke();
    }

    // ------------------------------------------------------------------ dodge and teleport

    public override bool InDodge() => m_dodgeTimer > 0f;
    public override bool IsDodgeInvincible() => m_dodgeTimer > 0.25f;

    public void Dodge(Vector3 dodgeDir)
    {
        if (InDodge() || InAttack() || IsDead() || !HaveStamina(m_dodgeStaminaUsage))
        {
            return;
        }
        UseStamina(m_dodgeStaminaUsage);
        m_dodgeTimer = 0.7f;
        if (dodgeDir.sqrMagnitude > 1e-4f)
        {
            // The stub shifts the player 2 m at once along the flat dodge direction, for example
            // from (0,0,0) to (2,0,0) for a dodge toward +x. The game moves the player through a
            // dodge animation instead.
            transform.position += new Vector3(dodgeDir.x, 0f, dodgeDir.z).normalized * 2f;
        }
    }

    public override bool IsTeleporting() => m_teleporting;

    public bool IsTeleportable() => m_debugFly || m_inventory == null || m_inventory.IsTeleportable();

    /// <summary>Starts a teleport: refused while one runs; the player arrives after TeleportTime.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        if (IsTeleporting())
        {
            return false;
        }
        m_teleporting = true;
        m_distantTeleport = distantTeleport;
        m_teleportTimer = 0f;
        m_teleportTargetPos = pos;
        m_teleportTargetRot = rot;
        return true;
    }

    private void UpdateTeleport(float dt)
    {
        if (!m_teleporting)
        {
            return;
        }
        m_teleportTimer += dt;
        if (m_teleportTimer >= TeleportTime)
        {
            transform.position = m_teleportTargetPos;
            transform.rotation = m_teleportTargetRot;
            m_lookDir = m_teleportTargetRot * Vector3.forward;
            m_verticalVel = 0f;
            m_teleporting = false;
        }
    }

    // ------------------------------------------------------------------ controls and the frame

    /// <summary>The player's input for this frame, as its controller passes it on.</summary>
    public void SetControls(Vector3 movedir, bool attack, bool attackHold, bool secondaryAttack, bool secondaryAttackHold,
        bool block, bool blockHold, bool jump, bool crouch, bool run, bool autoRun, bool dodge = false)
    {
        if (IsDead() || IsTeleporting())
        {
            movedir = Vector3.zero;
            attack = attackHold = secondaryAttack = secondaryAttackHold = block = blockHold = jump = dodge = false;
        }
        var look = GetLookDir();
        var flat = new Vector3(look.x, 0f, look.z);
        var facing = flat.sqrMagnitude > 1e-6f ? Quaternion.LookRotation(flat.normalized) : transform.rotation;
        var dir = facing * new Vector3(movedir.x, 0f, movedir.z);
        if (m_debugFly || m_flying)
        {
            dir.y = movedir.y;
        }
        m_moveDir = dir;
        m_run = run;
        m_blocking = blockHold;
        m_attackHold = attackHold;
        m_secondaryAttackHold = secondaryAttackHold;
        m_controlsSet = true;
        if (attack)
        {
            m_queuedAttackTimer = 0.5f;
            m_queuedSecondAttackTimer = 0f;
        }
        if (secondaryAttack)
        {
            m_queuedSecondAttackTimer = 0.5f;
            m_queuedAttackTimer = 0f;
        }
        if (jump)
        {
            Jump();
        }
        if (dodge)
        {
            Dodge(m_moveDir.sqrMagnitude > 1e-4f ? m_moveDir : transform.forward);
        }
    }

    public override void FixedUpdate()
    {
        float dt = Time.fixedDeltaTime;
        UpdateStats(dt);
        UpdateTeleport(dt);
        if (m_dodgeTimer > 0f)
        {
            m_dodgeTimer -= dt;
        }
        base.FixedUpdate();
    }

    protected override void UpdateAttack(float dt)
    {
        if (m_controlsSet && m_currentAttack != null && m_currentAttack.m_loopingAttack
            && !(m_currentAttackIsSecondary ? m_secondaryAttackHold : m_attackHold))
        {
            m_currentAttack.Abort();
        }
        base.UpdateAttack(dt);
        if (m_queuedAttackTimer > 0f)
        {
            m_queuedAttackTimer -= dt;
            if (StartAttack(null, false))
            {
                m_queuedAttackTimer = 0f;
            }
        }
        if (m_queuedSecondAttackTimer > 0f)
        {
            m_queuedSecondAttackTimer -= dt;
            if (StartAttack(null, true))
            {
                m_queuedSecondAttackTimer = 0f;
            }
        }
    }

    private void UpdateStats(float dt)
    {
        if (IsDead())
        {
            return;
        }
        if (m_staminaRegenTimer > 0f)
        {
            m_staminaRegenTimer -= dt;
        }
        else if (m_stamina < m_maxStamina)
        {
            m_stamina = Mathf.Min(m_maxStamina, m_stamina + m_staminaRegen * dt);
        }
        if (m_eitrRegenTimer > 0f)
        {
            m_eitrRegenTimer -= dt;
        }
        else if (m_eitr < m_maxEitr)
        {
            float regen = EitrRegenPerSecond;
            m_seman?.ModifyEitrRegen(ref regen);
            m_eitr = Mathf.Min(m_maxEitr, m_eitr + regen * dt);
        }
    }

    public void LateUpdate()
    {
        if (m_eye != null)
        {
            m_eye.rotation = Quaternion.LookRotation(GetLookDir());
        }
    }

    // ------------------------------------------------------------------ interacting and items

    /// <summary>Interacts with an object: the first component above it that has Interact(Humanoid, bool, bool).</summary>
    public void Interact(GameObject go, bool hold, bool alt)
    {
        if (go == null || IsDead() || InAttack())
        {
            return;
        }
        // The game looks for its Interactable interface on the object or its parents. This stub
        // instead walks up from the object and, on each level, takes the first MonoBehaviour that
        // has a public or private Interact(Humanoid, bool, bool) method, found by reflection. Only
        // that one method is called; the search stops there.
        for (var t = go.transform; t != null; t = t.parent)
        {
            foreach (var c in t.gameObject.GetComponents<MonoBehaviour>())
            {
                var m = c.GetType().GetMethod("Interact", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                    null, new[] { typeof(Humanoid), typeof(bool), typeof(bool) }, null);
                if (m != null)
                {
                    m.Invoke(c, new object[] { this, hold, alt });
                    return;
                }
            }
        }
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void UseHotbarItem(int index)
    {
        var item = m_inventory?.GetItemAt(index - 1, 0);
        if (item != null)
        {
            UseItem(null, item, false);
        }
    }

    // ------------------------------------------------------------------ recipes

    public bool IsRecipeKnown(string name) => m_knownRecipes.Contains(name);
    public void AddKnownRecipe(Recipe recipe)
    {
        if (recipe?.m_item != null)
        {
            m_knownRecipes.Add(recipe.m_item.m_itemData.m_shared.m_name);
        }
    }
    public bool IsMaterialKnown(string name) => m_knownMaterial.Contains(name);
    public void AddKnownItem(ItemDrop.ItemData item)
    {
        if (item?.m_shared != null)
        {
            m_knownMaterial.Add(item.m_shared.m_name);
        }
    }

    /// <summary>Learns the recipes whose every material the player has had.</summary>
    public void UpdateKnownRecipesList()
    {
        if (m_inventory != null)
        {
            foreach (var item in m_inventory.GetAllItems())
            {
                AddKnownItem(item);
            }
        }
        if (ObjectDB.instance == null)
        {
            return;
        }
        foreach (var recipe in ObjectDB.instance.m_recipes)
        {
            if (recipe == null || !recipe.m_enabled || recipe.m_item == null || IsRecipeKnown(recipe.m_item.m_itemData.m_shared.m_name))
            {
                continue;
            }
            bool known = m_noPlacementCost;
            if (!known)
            {
                known = true;
                foreach (var req in recipe.m_resources ?? new Piece.Requirement[0])
                {
                    if (req?.m_resItem != null && !IsMaterialKnown(req.m_resItem.m_itemData.m_shared.m_name))
                    {
                        known = false;
                        break;
                    }
                }
            }
            if (known)
            {
                AddKnownRecipe(recipe);
            }
        }
    }

    /// <summary>The recipes the player can see: enabled ones for an item, known (or every one with no-cost on).</summary>
    public void GetAvailableRecipes(ref List<Recipe> available)
    {
        if (available == null)
        {
            available = new List<Recipe>();
        }
        available.Clear();
        if (ObjectDB.instance == null)
        {
            return;
        }
        foreach (var recipe in ObjectDB.instance.m_recipes)
        {
            if (recipe != null && recipe.m_enabled && recipe.m_item != null
                && (m_noPlacementCost || IsRecipeKnown(recipe.m_item.m_itemData.m_shared.m_name)))
            {
                available.Add(recipe);
            }
        }
    }
}

/// <summary>Turns the input state (ZInput) into the local player's controls each frame.</summary>
public partial class PlayerController : MonoBehaviour
{
    private Player m_character;

    public void Awake()
    {
        m_character = GetComponent<Player>();
    }

    public void FixedUpdate()
    {
        if (m_character == null || m_character != Player.m_localPlayer)
        {
            return;
        }
        if (InventoryGui.IsVisible())
        {
            m_character.SetControls(Vector3.zero, false, false, false, false, false, false, false, false, false, false, false);
            return;
        }
        var move = Vector3.zero;
        if (ZInput.GetButton("Forward")) move.z += 1f;
        if (ZInput.GetButton("Backward")) move.z -= 1f;
        if (ZInput.GetButton("Left")) move.x -= 1f;
        if (ZInput.GetButton("Right")) move.x += 1f;
        bool attack = ZInput.GetButtonDown("Attack");
        bool attackHold = ZInput.GetButton("Attack");
        bool secondary = ZInput.GetButtonDown("SecondaryAttack");
        bool secondaryHold = ZInput.GetButton("SecondaryAttack");
        bool block = ZInput.GetButtonDown("Block");
        bool blockHold = ZInput.GetButton("Block");
        bool jump = ZInput.GetButtonDown("Jump");
        bool crouch = ZInput.GetButton("Crouch");
        bool run = ZInput.GetButton("Run");
        bool dodge = ZInput.GetButtonDown("Dodge");
        m_character.SetControls(move, attack, attackHold, secondary, secondaryHold, block, blockHold, jump, crouch, run, false, dodge);
        for (int i = 1; i <= 8; i++)
        {
            if (ZInput.GetButtonDown("Hotbar" + i))
            {
                m_character.UseHotbarItem(i);
            }
        }
    }
}

/// <summary>A creature's mind; here the rule of who is an enemy of whom.</summary>
public partial class BaseAI : MonoBehaviour
{
    protected Character m_character;

    public virtual void Awake()
    {
        m_character = GetComponent<Character>();
    }

    public Character GetCharacter() => m_character;

    public static bool IsEnemy(Character a, Character b)
    {
        if (a == null || b == null || a == b)
        {
            return false;
        }
        if (a.GetGroup().Length > 0 && a.GetGroup() == b.GetGroup())
        {
            return false;
        }
        var fa = a.IsTamed() ? Character.Faction.Players : a.GetFaction();
        var fb = b.IsTamed() ? Character.Faction.Players : b.GetFaction();
        if (fa == fb)
        {
            return false;
        }
        switch (fa)
        {
            case Character.Faction.AnimalsVeg:
            case Character.Faction.TrainingDummy:
                return true;
            case Character.Faction.Players:
                return fb != Character.Faction.Dverger && fb != Character.Faction.PlayerSpawned;
            case Character.Faction.ForestMonsters:
            case Character.Faction.MistlandsMonsters:
                return fb != Character.Faction.AnimalsVeg && fb != Character.Faction.Boss;
            case Character.Faction.Undead:
                return fb != Character.Faction.Demon && fb != Character.Faction.Boss;
            case Character.Faction.Demon:
                return fb != Character.Faction.Undead && fb != Character.Faction.Boss;
            case Character.Faction.MountainMonsters:
            case Character.Faction.SeaMonsters:
            case Character.Faction.PlainsMonsters:
            case Character.Faction.AshlandsMonsters:
                return fb != Character.Faction.Boss;
            case Character.Faction.Boss:
                return fb == Character.Faction.Players || fb == Character.Faction.PlayerSpawned;
            case Character.Faction.Dverger:
                return false;
            case Character.Faction.PlayerSpawned:
                return fb != Character.Faction.Players;
            default:
                return false;
        }
    }
}

public partial class MonsterAI : BaseAI { }

/// <summary>What a character shows it wears: the hashes of its items, per slot.</summary>
public partial class VisEquipment : MonoBehaviour
{
    private int m_modelIndex;
    private Vector3 m_skinColor = Vector3.one;
    private Vector3 m_hairColor = Vector3.one;
    private int m_hairItem;
    private int m_beardItem;
    private int m_helmetItem;
    private int m_chestItem;
    private int m_legItem;
    private int m_shoulderItem;
    private int m_shoulderItemVariant;
    private int m_utilityItem;
    private int m_rightItem;
    private int m_leftItem;
    private int m_leftItemVariant;
    private int m_rightBackItem;
    private int m_leftBackItem;
    private int m_leftBackItemVariant;
    private string m_trinketItem = "";

    public void SetModel(int index) => m_modelIndex = index;
    public void SetSkinColor(Vector3 color) => m_skinColor = color;
    public void SetHairColor(Vector3 color) => m_hairColor = color;
    public void SetHairItem(int hash) => m_hairItem = hash;
    public void SetBeardItem(int hash) => m_beardItem = hash;
    public void SetHelmetItem(int hash) => m_helmetItem = hash;
    public void SetChestItem(int hash) => m_chestItem = hash;
    public void SetLegItem(int hash) => m_legItem = hash;
    public void SetShoulderItem(int hash, int variant, int itemWorldLevel)
    {
        m_shoulderItem = hash;
        m_shoulderItemVariant = variant;
    }
    public void SetUtilityItem(int hash) => m_utilityItem = hash;
    // The held item's "attach" part in the hand; another client's player follows the hash on its ZDO.
    public Transform m_rightHand;
    private GameObject m_rightItemInstance;
    public void SetRightItem(int hash, int itemWorldLevel)
    {
        var nview = GetComponent<ZNetView>();
        if (nview != null && nview.IsValid() && nview.IsOwner())
        {
            nview.GetZDO().Set("RightItem", hash);
        }
        if (m_rightItem == hash && (hash == 0) == (m_rightItemInstance == null))
        {
            return;
        }
        m_rightItem = hash;
        if (m_rightItemInstance != null)
        {
            Destroy(m_rightItemInstance);
        }
        var attach = hash != 0 && ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(hash)?.transform.Find("attach") : null;
        m_rightItemInstance = attach != null ? Instantiate(attach.gameObject, m_rightHand != null ? m_rightHand : transform, false) : null;
    }
    private void LateUpdate()
    {
        var nview = GetComponent<ZNetView>();
        if (nview != null && nview.IsValid() && !nview.IsOwner())
        {
            SetRightItem(nview.GetZDO().GetInt("RightItem"), 0);
        }
    }
    /// <summary>
    /// This setter and the others except SetRightItem only store the hash and variant here. The
    /// game's VisEquipment writes each slot to the ZDO and builds that slot's model, which this
    /// stub does for the right hand alone.
    /// </summary>
    public void SetLeftItem(int hash, int variant, int itemWorldLevel)
    {
        m_leftItem = hash;
        m_leftItemVariant = variant;
    }
    public void SetRightBackItem(int hash, int itemWorldLevel) => m_rightBackItem = hash;
    public void SetLeftBackItem(int hash, int variant, int itemWorldLevel)
    {
        m_leftBackItem = hash;
        m_leftBackItemVariant = variant;
    }
    public void SetTrinketItem(string name) => m_trinketItem = name ?? "";
}

/// <summary>A body left behind: it lies for its time to live, then goes.</summary>
public partial class Ragdoll : MonoBehaviour
{
    public float m_ttl;
    public EffectList m_removeEffect = new EffectList();

    public void Start()
    {
        if (m_ttl > 0f)
        {
            Invoke("DestroyNow", m_ttl);
        }
    }

    public void DestroyNow()
    {
        m_removeEffect.Create(transform.position, Quaternion.identity);
        Destroy(gameObject);
    }
}

/// <summary>A player's skills: levels 0..100 raised by use.</summary>
public partial class Skills : MonoBehaviour
{
    public enum SkillType
    {
        None = 0, Swords = 1, Knives = 2, Clubs = 3, Polearms = 4, Spears = 5, Blocking = 6, Axes = 7, Bows = 8,
        ElementalMagic = 9, BloodMagic = 10, Unarmed = 11, Pickaxes = 12, WoodCutting = 13, Crossbows = 14,
        Jump = 100, Sneak = 101, Run = 102, Swim = 103, Fishing = 104, Cooking = 105, Farming = 106, Crafting = 107,
        Dodge = 108, Ride = 110, All = 999
    }

    [Serializable]
    public class SkillDef
    {
        public SkillType m_skill = SkillType.Swords;
        public Sprite m_icon;
        public string m_description = "";
        public float m_increseStep = 1f;
    }

    public class Skill
    {
        public SkillDef m_info;
        public float m_level;
        public float m_accumulator;

        public Skill(SkillDef info) { m_info = info; }

        public bool Raise(float factor)
        {
            if (m_level >= 100f)
            {
                return false;
            }
            m_accumulator += m_info.m_increseStep * factor;
            if (m_accumulator >= GetNextLevelRequirement())
            {
                m_level = Mathf.Clamp(m_level + 1f, 0f, 100f);
                m_accumulator = 0f;
                return true;
            }
            return false;
        }

        public float GetNextLevelRequirement() => Mathf.Pow(m_level + 1f, 1.5f) * 0.5f + 0.5f;
    }

    public List<SkillDef> m_skills = new List<SkillDef>();
    private Dictionary<SkillType, Skill> m_skillData = new Dictionary<SkillType, Skill>();

    public void Awake()
    {
        m_skillData = new Dictionary<SkillType, Skill>();
    }

    public Skill GetSkill(SkillType type)
    {
        if (!m_skillData.TryGetValue(type, out var skill))
        {
            var def = m_skills.FirstOrDefault(d => d.m_skill == type) ?? new SkillDef { m_skill = type };
            skill = m_skillData[type] = new Skill(def);
        }
        return skill;
    }

    public float GetSkillLevel(SkillType type) => type == SkillType.None ? 0f : GetSkill(type).m_level;
    public float GetSkillFactor(SkillType type) => type == SkillType.None ? 0f : Mathf.Clamp01(GetSkillLevel(type) / 100f);

    public void RaiseSkill(SkillType type, float factor = 1f)
    {
        if (type == SkillType.None)
        {
            return;
        }
        GetSkill(type).Raise(factor);
    }

}

/// <summary>What a creature drops when it dies.</summary>
public partial class CharacterDrop : MonoBehaviour
{
    [Serializable]
    public partial class Drop
    {
        public GameObject m_prefab;
        public int m_amountMin = 1;
        public int m_amountMax = 1;
        public float m_chance = 1f;
        public bool m_onePerPlayer;
        public bool m_levelMultiplier = true;
    }

    public Vector3 m_spawnOffset = Vector3.zero;
    public List<Drop> m_drops = new List<Drop>();
    private bool m_dropsEnabled = true;
    private Character m_character;

    public void Awake()
    {
        m_character = GetComponent<Character>();
        if (m_character != null)
        {
            m_character.m_onDeath += OnDeath;
        }
    }

    private void OnDeath()
    {
        if (!m_dropsEnabled)
        {
            return;
        }
        var center = m_character != null ? m_character.GetCenterPoint() : transform.position;
        DropItems(GenerateDropList(), center + transform.TransformVector(m_spawnOffset), 0.5f);
    }

    /// <summary>Rolls each drop: its chance (times the level multiplier), then an amount from min to max inclusive.</summary>
    public List<KeyValuePair<GameObject, int>> GenerateDropList()
    {
        var list = new List<KeyValuePair<GameObject, int>>();
        int level = m_character != null ? Mathf.Max(1, (int)Mathf.Pow(2f, m_character.GetLevel() - 1)) : 1;
        foreach (var drop in m_drops ?? new List<Drop>())
        {
            if (drop?.m_prefab == null)
            {
                continue;
            }
            float chance = drop.m_chance;
            if (drop.m_levelMultiplier)
            {
                chance *= level;
            }
            if (UnityEngine.Random.value > chance)
            {
                continue;
            }
            int amount = UnityEngine.Random.Range(drop.m_amountMin, Mathf.Max(drop.m_amountMin, drop.m_amountMax) + 1);
            if (drop.m_levelMultiplier)
            {
                amount *= level;
            }
            if (drop.m_onePerPlayer)
            {
                amount = Mathf.Max(1, Player.GetAllPlayers().Count);
            }
            if (amount > 0)
            {
                list.Add(new KeyValuePair<GameObject, int>(drop.m_prefab, amount));
            }
        }
        return list;
    }

    public static void DropItems(List<KeyValuePair<GameObject, int>> drops, Vector3 centerPos, float dropArea)
    {
        foreach (var drop in drops)
        {
            for (int i = 0; i < drop.Value; i++)
            {
                var rot = Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f);
                var offset = UnityEngine.Random.insideUnitSphere * dropArea;
                Instantiate(drop.Key, centerPos + offset, rot);
            }
        }
    }
}
