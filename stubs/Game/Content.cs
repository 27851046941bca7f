// Stand-in for the game's content: blank placeholder prefabs (the player, creatures, items, projectiles,
// blasts, effects, pieces), status effects and weather, holding only the components, child names and
// plain values that Galdr Magic reads. Art is blank (named empty meshes, materials, sprites, clips).
using System;
using UnityEngine;
using IT = ItemDrop.ItemData.ItemType;
using AT = Attack.AttackType;
using DT = HitData.DamageTypes;

/// <summary>
/// Builds placeholder prefabs, item data, status effects and weather into a given ZNetScene and
/// ObjectDB. Target must run first, because every helper reads the static holder, scene and
/// database that it sets; Fill calls it with a fresh inactive holder so each fill gets its own
/// parent. Prefab puts each object in the scene's networked list when it has a ZNetView and in the
/// non-networked list otherwise, and also adds any object with an ItemDrop to ObjectDB's items. The
/// builders in Fill run in a fixed order because later ones fetch earlier ones by name through
/// Find: projectiles take hit effects, blasts set a projectile's spawn-on-hit, weapons take
/// projectiles and areas, and one creature takes a sword. Weather adds its two environments only
/// when the scene object carries an EnvMan.
/// </summary>
public static class GameContent
{
    private static GameObject _holder;
    private static ZNetScene _scene;
    private static ObjectDB _db;
    private static Texture2D _blank;

    /// <summary>Fills the scene's prefab lists, the item database and the weather with the game's placeholders.</summary>
    public static void Fill(ZNetScene scene, ObjectDB db)
    {
        Target(scene, db, true);
        Player(); Effects(); Projectiles(); Blasts(); Items(); Creatures(); Pieces(); StatusEffects(); Weather();
    }

    /// <summary>Where the next placeholders go; a new inactive holder keeps them from waking (they are prefabs).</summary>
    public static void Target(ZNetScene scene, ObjectDB db, bool fresh = false)
    {
        if (fresh || _holder == null || _scene != scene)
        {
            _holder = new GameObject("_Placeholders");
            _holder.SetActive(false);
        }
        _scene = scene;
        _db = db;
        _blank ??= new Texture2D(4, 4) { name = "placeholder" };
    }

    // ------------------------------------------------------------------ helpers

    /// <summary>A placeholder prefab with these components, registered by name (networked or not; items in ObjectDB too).</summary>
    public static GameObject Prefab(string name, params Type[] components)
    {
        var go = new GameObject(name);
        go.transform.SetParent(_holder.transform, false);
        foreach (var t in components) go.AddComponent(t);
        (go.GetComponent<ZNetView>() != null ? _scene.m_prefabs : _scene.m_nonNetViewPrefabs).Add(go);
        if (go.GetComponent<ItemDrop>() != null) _db.m_items.Add(go);
        return go;
    }

    /// <summary>The child at this slash path (made where missing), with these components added.</summary>
    public static GameObject Child(GameObject parent, string path, params Type[] components)
    {
        var t = parent.transform;
        foreach (var part in path.Split('/'))
        {
            var next = t.Find(part);
            if (next == null)
            {
                next = new GameObject(part).transform;
                next.SetParent(t, false);
            }
            t = next;
        }
        foreach (var c in components) t.gameObject.AddComponent(c);
        return t.gameObject;
    }

    public static Material Mat(string name, string shader = "Standard") => new Material(Shader.Find(shader)) { name = name };

    public static Sprite Icon(string name)
    {
        var s = Sprite.Create(_blank, new Rect(0f, 0f, 4f, 4f), new Vector2(0.5f, 0.5f));
        s.name = name;
        return s;
    }

    /// <summary>An empty box mesh (eight corners) spanning min..max.</summary>
    public static Mesh Box(string name, Vector3 min, Vector3 max)
    {
        var v = new Vector3[8];
        for (var i = 0; i < 8; i++) v[i] = new Vector3((i & 1) == 0 ? min.x : max.x, (i & 2) == 0 ? min.y : max.y, (i & 4) == 0 ? min.z : max.z);
        var m = new Mesh { name = name, vertices = v, triangles = new[] { 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7 } };
        m.RecalculateBounds();
        return m;
    }

    /// <summary>A mesh child (filter and renderer) at path.</summary>
    public static GameObject Model(GameObject parent, string path, Mesh mesh, Material mat = null)
    {
        var go = Child(parent, path, typeof(MeshFilter), typeof(MeshRenderer));
        go.GetComponent<MeshFilter>().sharedMesh = mesh;
        go.GetComponent<MeshRenderer>().sharedMaterial = mat ?? Mat(mesh.name + "_mat");
        return go;
    }

    /// <summary>A particle system (and its renderer, on a particle material) at each path; the object itself for none.</summary>
    public static GameObject Particles(GameObject go, params string[] paths)
    {
        foreach (var path in paths.Length == 0 ? new string[] { null } : paths)
        {
            var target = path == null ? go : Child(go, path);
            target.AddComponent<ParticleSystem>();
            target.GetComponent<ParticleSystemRenderer>().sharedMaterial = Mat(target.name + "_particles", "Particles/Standard Unlit");
        }
        return go;
    }

    public static Light Glow(GameObject parent, string path, Color colour)
    {
        var light = Child(parent, path, typeof(Light)).GetComponent<Light>();
        light.color = colour;
        return light;
    }

    public static EffectList Fx(params GameObject[] prefabs) =>
        new EffectList { m_effectPrefabs = Array.ConvertAll(prefabs, p => new EffectList.EffectData { m_prefab = p }) };

    public static ZSFX Sound(GameObject go, string clip, float seconds)
    {
        var sfx = go.AddComponent<ZSFX>();
        // The clip is never given sample data, so it plays as silence of the requested length,
        // mono at 44100 Hz; 1.5 seconds gives 66150 samples.
        sfx.m_audioClips = new[] { AudioClip.Create(clip, (int)(seconds * 44100), 1, 44100, false) };
        go.AddComponent<AudioSource>().clip = sfx.m_audioClips[0];
        return sfx;
    }

    /// <summary>A non-networked effect that removes itself, with particles at the paths.</summary>
    public static GameObject Effect(string name, params string[] parts)
    {
        var go = Prefab(name, typeof(TimedDestruction));
        var timer = go.GetComponent<TimedDestruction>();
        timer.m_timeout = 4f;
        timer.m_triggerOnAwake = true;
        return Particles(go, parts);
    }

    public static ItemDrop.ItemData.SharedData Item(string name, IT type, int stack = 1, float weight = 1f)
    {
        var drop = Prefab(name, typeof(ZNetView), typeof(ItemDrop)).GetComponent<ItemDrop>();
        var s = drop.m_itemData.m_shared;
        s.m_name = "$item_" + name.ToLowerInvariant();
        s.m_description = s.m_name + "_description";
        s.m_itemType = type;
        s.m_maxStackSize = stack;
        s.m_weight = weight;
        s.m_icons = new[] { Icon(name) };
        return s;
    }

    public static GameObject PrefabOf(ItemDrop.ItemData.SharedData s) => _db.m_items.Find(i => i.GetComponent<ItemDrop>().m_itemData.m_shared == s);

    public static Attack Atk(AT type, string animation, GameObject projectile = null, float velocity = 0f)
    {
        var a = new Attack { m_attackType = type, m_attackAnimation = animation, m_attackProjectile = projectile };
        if (velocity > 0f) a.m_projectileVel = velocity;
        return a;
    }

    /// <summary>A weapon: its skill and attacks; an attach child holding its model.</summary>
    public static ItemDrop.ItemData.SharedData Weapon(string name, IT type, Skills.SkillType skill, DT damage, Attack attack, Attack secondary = null, string model = "attach/model")
    {
        var s = Item(name, type);
        s.m_skillType = skill;
        s.m_animationState = skill == Skills.SkillType.ElementalMagic || skill == Skills.SkillType.BloodMagic
            ? ItemDrop.ItemData.AnimationState.Staves : ItemDrop.ItemData.AnimationState.OneHanded;
        s.m_damages = damage;
        s.m_attack = attack;
        s.m_secondaryAttack = secondary ?? new Attack();
        s.m_useDurability = true;
        s.m_maxQuality = 4;
        Model(PrefabOf(s), model, Box(name + "_mesh", new Vector3(-0.03f, -0.6f, -0.03f), new Vector3(0.03f, 1.2f, 0.03f)));
        return s;
    }

    public static Projectile Proj(string name, DT damage, float aoe, float gravity, GameObject hit, params string[] parts)
    {
        var go = Particles(Prefab(name, typeof(ZNetView), typeof(Projectile)), parts);
        var p = go.GetComponent<Projectile>();
        p.m_type = Projectile.ProjectileType.Magic;
        p.m_damage = damage;
        p.m_aoe = aoe;
        p.m_gravity = gravity;
        p.m_ttl = 4f;
        p.m_hitEffects = hit != null ? Fx(hit) : new EffectList();
        return p;
    }

    /// <summary>An area attack at the root (or at the child 'on'), with particles at the paths; its remains go a second after it.</summary>
    public static Aoe Blast(string name, DT damage, float radius, float ttl, string on, params string[] parts)
    {
        var go = Particles(Prefab(name, typeof(ZNetView), typeof(TimedDestruction)), parts);
        go.GetComponent<TimedDestruction>().m_timeout = ttl + 1f;
        go.GetComponent<TimedDestruction>().m_triggerOnAwake = true;
        var aoe = (on == null ? go : Child(go, on)).AddComponent<Aoe>();
        aoe.m_damage = damage;
        aoe.m_radius = radius;
        aoe.m_ttl = ttl;
        return aoe;
    }

    /// <summary>A creature: body, mind, drops and a Visual child with a skinned mesh.</summary>
    public static T Creature<T>(string name, Character.Faction faction, float health) where T : Character
    {
        var go = Prefab(name, typeof(ZNetView), typeof(Rigidbody), typeof(CapsuleCollider), typeof(T), typeof(MonsterAI), typeof(CharacterDrop));
        go.GetComponent<ZNetView>().m_persistent = true;
        go.GetComponent<CapsuleCollider>().center = new Vector3(0f, 1f, 0f);
        var body = Child(go, "Visual/body", typeof(SkinnedMeshRenderer)).GetComponent<SkinnedMeshRenderer>();
        body.sharedMesh = Box(name + "_body", new Vector3(-0.3f, 0f, -0.2f), new Vector3(0.3f, 1.8f, 0.2f));
        body.sharedMaterial = Mat(name + "_mat", "Custom/Creature");
        var c = go.GetComponent<T>();
        c.m_name = "$enemy_" + name.ToLowerInvariant();
        c.m_faction = faction;
        c.m_health = health;
        if (c is Humanoid) go.AddComponent<VisEquipment>();
        return c;
    }

    public static DT Dmg(float blunt = 0, float slash = 0, float pierce = 0, float fire = 0, float frost = 0, float lightning = 0, float poison = 0, float chop = 0, float pickaxe = 0)
        => new DT { m_blunt = blunt, m_slash = slash, m_pierce = pierce, m_fire = fire, m_frost = frost, m_lightning = lightning, m_poison = poison, m_chop = chop, m_pickaxe = pickaxe };

    /// <summary>A placeholder made so far, by name.</summary>
    public static GameObject Find(string name) => _scene.GetPrefab(name) ?? _scene.m_prefabs.Find(p => p.name == name) ?? _scene.m_nonNetViewPrefabs.Find(p => p.name == name);

    // ------------------------------------------------------------------ content

    private static void Player()
    {
        var unarmed = Item("PlayerUnarmed", IT.OneHandedWeapon);
        unarmed.m_skillType = Skills.SkillType.Unarmed;
        unarmed.m_animationState = ItemDrop.ItemData.AnimationState.Unarmed;
        unarmed.m_damages = Dmg(blunt: 10f);
        unarmed.m_attack = Atk(AT.Horizontal, "punch");
        unarmed.m_secondaryAttack = Atk(AT.Horizontal, "kick");

        var go = Prefab("Player", typeof(ZNetView), typeof(Rigidbody), typeof(CapsuleCollider), typeof(global::Player),
            typeof(PlayerController), typeof(VisEquipment), typeof(Skills), typeof(ZSyncTransform));
        go.GetComponent<CapsuleCollider>().center = new Vector3(0f, 1f, 0f);
        var player = go.GetComponent<global::Player>();
        player.m_unarmedWeapon = PrefabOf(unarmed).GetComponent<ItemDrop>();
        player.m_eye = Child(go, "EyePos").transform;
        player.m_eye.localPosition = new Vector3(0f, 1.6f, 0f);
        var body = Child(go, "Visual/body", typeof(SkinnedMeshRenderer)).GetComponent<SkinnedMeshRenderer>();
        body.sharedMesh = Box("player_body", new Vector3(-0.3f, 0f, -0.2f), new Vector3(0.3f, 1.8f, 0.2f));
        body.sharedMaterial = Mat("PlayerMaterial", "Custom/Player");
    }

    private static void Effects()
    {
        foreach (var name in new[] { "fx_fireball_staff_explosion", "fx_iceshard_hit", "vfx_StaffShield", "fx_goblinking_nova", "fx_writhan_explosion",
                     "vfx_BombBlob_explode_poison", "fx_gdking_rootspawn", "fx_DvergerMage_Support_start", "fx_DvergerMage_Support_hit",
                     "vfx_blob_frost_attack", "vfx_Place_portal", "vfx_StaffSkeleton_cast" })
            Effect(name, "sparks", "smoke");
        Effect("fx_RootAshlands", "vines", "dust");
        Effect("vfx_dragon_coldbreath", "cone", "clouds");
        Sound(Find("vfx_StaffSkeleton_cast"), "staff_skeleton_cast", 4.2f);
        Sound(Effect("sfx_dragon_coldbreath_start"), "dragon_coldbreath_start", 1.5f);
        Sound(Effect("sfx_goblinking_taunt"), "goblinking_taunt", 3.5f);

        var marker = Effect("vfx_troll_summoned_prespawn", "ring", "Explosion", "Camera Shake");
        Sound(Child(marker, "sfx_staff_trollstav_meteorite"), "trollstav_meteorite", 2f);
        Particles(marker);
    }

    private static void Projectiles()
    {
        var fireball = Proj("staff_fireball_projectile", Dmg(blunt: 20f, fire: 60f), 2.5f, 2f, Find("fx_fireball_staff_explosion"), "flames", "flames_world", "ball");
        Glow(fireball.gameObject, "Point light", new Color(1f, 0.5f, 0.1f));
        Proj("staff_iceshard_projectile", Dmg(pierce: 8f, frost: 16f), 0f, 0f, Find("fx_iceshard_hit"), "shard", "trail");
        Proj("staff_lightning_projectile", Dmg(lightning: 40f), 0f, 0f, null, "bolt", "sparks");
        Proj("staff_thunderblood_projectile", Dmg(lightning: 60f), 1f, 0f, null, "bolt", "sparks");
        Proj("staff_greenroots_projectile", Dmg(), 0f, 5f, null, "glow", "leaves");
        Proj("gdking_root_projectile", Dmg(pierce: 40f), 1f, 0f, Find("fx_gdking_rootspawn"), "roots", "dust");
        Proj("projectile_beam", Dmg(), 0f, 0f, null, "beam", "sparks");
        Proj("bonemass_throw_projectile", Dmg(blunt: 20f, poison: 40f), 2f, 5f, null, "blob", "drips");
    }

    private static void Blasts()
    {
        Particles(Child(Blast("aoe_nova", Dmg(blunt: 40f, fire: 60f, chop: 40f, pickaxe: 40f), 10f, 1f, null, "nova", "rings").gameObject, "splash spawner"));
        Blast("blob_frost_attack_aoe", Dmg(frost: 20f), 3f, 0.5f, null, "frost");
        Blast("writhan_explosion", Dmg(blunt: 20f, pierce: 10f, poison: 30f, pickaxe: 20f), 3f, 0.5f, null, "explosion");
        Blast("blob_aoe", Dmg(poison: 20f), 4f, 6f, null, "cloud");
        Particles(Child(Blast("oozebomb_explosion", Dmg(poison: 30f), 4f, 8f, null, "cloud").gameObject, "splash spawner"));
        Blast("bonemass_aoe", Dmg(poison: 50f), 5f, 8f, null, "cloud", "bubbles");
        Find("bonemass_throw_projectile").GetComponent<Projectile>().m_spawnOnHit = Find("bonemass_aoe");
        var chain = Blast("ChainLightning", Dmg(lightning: 30f), 4f, 2f, null, "arc", "sparks");
        chain.m_chainStartChance = 0.6f;
        chain.m_chainChancePerTarget = 0.3f;
        chain.m_chainMinTargets = 1;
        chain.m_chainMaxTargets = 3;
        chain.m_chainStartDelay = new Vector2(0.1f, 0.3f);
        chain.m_maxTargetsFromCenter = 1;
        chain.m_hitInterval = 0f;
        var heal = Blast("DvergerStaffHeal_aoe", Dmg(), 6f, 2f, null, "heal", "sparkles");
        heal.gameObject.AddComponent<SphereCollider>().isTrigger = true;
    }

    private static void Items()
    {
        var el = Skills.SkillType.ElementalMagic;
        var fire = Weapon("StaffFireball", IT.TwoHandedWeapon, el, Dmg(fire: 45f), Atk(AT.Projectile, "staff_fireball", Find("staff_fireball_projectile"), 25f));
        fire.m_attack.m_attackEitr = 35f;
        fire.m_attack.m_projectileAccuracy = 1f;
        fire.m_attack.m_projectileAccuracyMin = 4f;
        Particles(PrefabOf(fire), "attach/equiped/flames", "attach/equiped/embers");
        var ice = Weapon("StaffIceShards", IT.TwoHandedWeapon, el, Dmg(frost: 16f, pierce: 8f), Atk(AT.Projectile, "staff_rapidfire", Find("staff_iceshard_projectile"), 60f));
        ice.m_attack.m_projectileAccuracy = 4f;
        ice.m_attack.m_projectileAccuracyMin = 6f;
        ice.m_attack.m_attackEitr = 4f;
        var shield = Weapon("StaffShield", IT.TwoHandedWeapon, Skills.SkillType.BloodMagic, Dmg(), Atk(AT.None, "staff_shield"));
        shield.m_attack.m_startEffect = Fx(Find("vfx_StaffShield"));
        Weapon("StaffLightning", IT.TwoHandedWeapon, el, Dmg(lightning: 40f), Atk(AT.Projectile, "staff_lightningshot", Find("staff_lightning_projectile"), 40f));
        var blood = Weapon("StaffThunderBlood", IT.TwoHandedWeapon, el, Dmg(lightning: 60f), Atk(AT.Projectile, "staff_lightningshot", Find("staff_thunderblood_projectile"), 40f));
        blood.m_attack.m_projectiles = 3;
        blood.m_attack.m_projectileAccuracy = 5f;
        var heal = Weapon("DvergerStaffHeal", IT.TwoHandedWeapon, Skills.SkillType.BloodMagic, Dmg(), Atk(AT.None, "staff_summon"));
        heal.m_attack.m_spawnOnTrigger = Find("DvergerStaffHeal_aoe");
        var skeleton = Weapon("StaffSkeleton", IT.TwoHandedWeapon, Skills.SkillType.BloodMagic, Dmg(), Atk(AT.None, "staff_summon"));
        skeleton.m_attack.m_startEffect = Fx(Find("vfx_StaffSkeleton_cast"));
        var roots = Weapon("StaffGreenRoots", IT.TwoHandedWeapon, Skills.SkillType.BloodMagic, Dmg(), Atk(AT.Projectile, "staff_summon", Find("staff_greenroots_projectile"), 20f));
        Particles(PrefabOf(roots), "attach/default/glow/Spores");
        var mace = Weapon("MaceSilver", IT.OneHandedWeapon, Skills.SkillType.Clubs, Dmg(blunt: 75f, frost: 30f), Atk(AT.Horizontal, "swing_axe"), Atk(AT.Horizontal, "mace_secondary"));
        Particles(PrefabOf(mace), "attach/effects/soft cloud", "attach/effects/vfx_BloodHit 1");
        var sword = Weapon("SwordGold_BloodLightning", IT.OneHandedWeapon, Skills.SkillType.Swords, Dmg(slash: 90f, lightning: 30f), Atk(AT.Horizontal, "swing_longsword"));
        Particles(Child(PrefabOf(sword), "attach/VFX", typeof(AudioSource)), "sparks", "arcs");
        var coal = Item("MemorialCoal", IT.Misc);
        Particles(Model(PrefabOf(coal), "attach/model", Box("MemorialCoal_mesh", -Vector3.one * 0.1f, Vector3.one * 0.1f)), "embers");

        // Creatures' weapons: the values the plug-in borrows.
        var breath = Weapon("dragon_coldbreath", IT.OneHandedWeapon, Skills.SkillType.Unarmed, Dmg(frost: 100f, chop: 50f, pickaxe: 50f), Atk(AT.Area, "attack_breath"));
        breath.m_toolTier = 3;
        breath.m_attack.m_attackRange = 30f;
        breath.m_attack.m_attackAngle = 20f;
        breath.m_attack.m_attackRayWidth = 2f;
        breath.m_attack.m_triggerEffect = Fx(Find("vfx_dragon_coldbreath"));
        var beam = Weapon("GoblinKing_Beam", IT.OneHandedWeapon, Skills.SkillType.Unarmed, Dmg(fire: 25f, pierce: 20f, chop: 20f, pickaxe: 20f), Atk(AT.Projectile, "beam", Find("projectile_beam"), 70f));
        beam.m_toolTier = 4;
        beam.m_attack.m_projectileBursts = 40;
        beam.m_attack.m_burstInterval = 0.05f;
        Weapon("bonemass_attack_throw", IT.OneHandedWeapon, Skills.SkillType.Unarmed, Dmg(), Atk(AT.Projectile, "throw", Find("bonemass_throw_projectile"), 25f));

        foreach (var name in ("FineWood,SurtlingCore,Bronze,Iron,Silver,BlackMetal,Eitr,FlametalNew,CelestialFeather,BarkaBranch,NornThread," +
                              "Resin,FreezeGland,Dandelion,Raspberry,Ooze,Root,Needle,WitheredBone,GreydwarfEye,DragonTear,GoblinTotem").Split(','))
            Item(name, IT.Material, 50).m_teleportable = Array.IndexOf(new[] { "Bronze", "Iron", "Silver", "BlackMetal", "FlametalNew" }, name) < 0;
        foreach (var name in new[] { "TrophyDragonQueen", "TrophyGoblinKing", "TrophyBonemass" }) Item(name, IT.Trophy, 20, 2f);
        foreach (var name in new[] { "MeadHealthMedium", "MeadPoisonResist" }) Item(name, IT.Consumable, 10, 1f);
        Item("Demister", IT.Utility);
        Item("ShieldWood", IT.Shield, 1, 4f);
        Item("ShieldBronzeBuckler", IT.Shield, 1, 4f);
        foreach (var set in new[] { "", "_Ashlands" })
        {
            Item("HelmetMage" + set, IT.Helmet);
            Item("ArmorMageChest" + set, IT.Chest);
            Item("ArmorMageLegs" + set, IT.Legs);
        }
    }

    private static void Creatures()
    {
        Creature<Humanoid>("Charred_Mage", Character.Faction.AshlandsMonsters, 700f);
        Creature<Humanoid>("JotunWitch", Character.Faction.MountainMonsters, 900f);
        Creature<Character>("Blob", Character.Faction.Undead, 50f).m_group = "blob";
        Creature<Humanoid>("ShadowPerson", Character.Faction.PlayerSpawned, 100f).m_randomWeapon = new[] { Find("SwordGold_BloodLightning") };
        Creature<Character>("Ghost_old", Character.Faction.Undead, 60f).m_flying = true;
    }

    private static void Pieces()
    {
        var table = Prefab("piece_magetable", typeof(ZNetView), typeof(Piece), typeof(WearNTear), typeof(CraftingStation), typeof(BoxCollider));
        table.layer = LayerMask.NameToLayer("piece");
        table.GetComponent<ZNetView>().m_persistent = true;
        table.GetComponent<Piece>().m_name = table.GetComponent<CraftingStation>().m_name = "$piece_magetable";
        table.GetComponent<Piece>().m_icon = Icon("piece_magetable");
        var top = table.GetComponent<BoxCollider>();
        top.center = new Vector3(0f, 0.5f, 0f);
        top.size = new Vector3(2f, 1f, 2f);
        Model(table, "New/model", Box("magetable_mesh", new Vector3(-1f, 0f, -1f), new Vector3(1f, 1f, 1f)));
        var effects = Child(table, "Effects", typeof(AudioSource));
        Particles(effects, "Blackhole", "Blackhole edge", "Blackhole edge (1)", "drips");
        effects.transform.Find("Blackhole").localPosition = new Vector3(0f, 2f, 0f);
        effects.transform.Find("Blackhole edge").localPosition = new Vector3(0f, 2f, 0f);
        effects.transform.Find("Blackhole edge (1)").localPosition = new Vector3(0f, 2f, 0f);

        var portal = Prefab("portal_wood", typeof(ZNetView), typeof(Piece), typeof(WearNTear), typeof(TeleportWorld));
        portal.layer = LayerMask.NameToLayer("piece");
        portal.GetComponent<ZNetView>().m_persistent = true;
        portal.GetComponent<Piece>().m_name = "$piece_portal";
        portal.GetComponent<Piece>().m_icon = Icon("portal_wood");
        Model(portal, "New/model", Box("portal_mesh", new Vector3(-1.5f, 0f, -0.2f), new Vector3(1.5f, 3f, 0.2f))).AddComponent<BoxCollider>();
        var trigger = Child(portal, "TELEPORT", typeof(BoxCollider), typeof(TeleportWorldTrigger)).GetComponent<BoxCollider>();
        trigger.isTrigger = true;
        trigger.center = new Vector3(0f, 1.5f, 0f);
        trigger.size = new Vector3(2f, 3f, 0.5f);
        var found = Particles(Child(portal, "_target_found_red", typeof(EffectFade)), "swirl", "sparks");
        Glow(found, "Point light", new Color(1f, 0.4f, 0.1f));
        var world = portal.GetComponent<TeleportWorld>();
        world.m_target_found = found.GetComponent<EffectFade>();
        world.m_proximityRoot = Child(portal, "Proximity").transform;
    }

    private static void StatusEffects()
    {
        T Se<T>(string name) where T : StatusEffect
        {
            var se = ScriptableObject.CreateInstance<T>();
            se.name = name;
            se.m_name = "$se_" + name.ToLowerInvariant();
            se.m_icon = Icon(name);
            se.m_ttl = 5f;
            _db.m_StatusEffects.Add(se);
            return se;
        }
        Se<SE_Burning>("Burning");
        Se<SE_Burning>("Spirit");
        Se<SE_Poison>("Poison");
        Se<SE_Stats>("Frost").m_speedModifier = -0.5f;
        Se<SE_Stats>("Immobilized").m_speedModifier = -1f;
        foreach (var name in new[] { "Lightning", "Wet", "Cold", "Freezing", "Smoked", "Tared", "Puke", "Slimed", "Staff_shield", "Potion_health_medium" })
            Se<SE_Stats>(name);
    }

    private static void Weather()
    {
        var env = _scene.GetComponent<EnvMan>();
        if (env == null) return;
        var rain = new GameObject[2];
        for (var i = 0; i < rain.Length; i++)
        {
            rain[i] = new GameObject(i == 0 ? "Rain" : "Lightning");
            rain[i].SetActive(false);
            rain[i].transform.SetParent(env.transform, false);
            Particles(rain[i]);
        }
        env.m_environments.Add(new EnvSetup { m_name = "Clear", m_default = true });
        env.m_environments.Add(new EnvSetup { m_name = "Mistlands_thunder", m_isWet = true, m_psystems = rain, m_alwaysDark = true });
    }
}
