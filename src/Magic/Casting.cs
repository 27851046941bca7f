/*
 * Turns the local player's staff attack into a spell cast by patching the game's attack,
 * projectile, effect and damage code. Build runs once, when the vanilla prefabs are available, and
 * turns the game's staves into per-spell Attack templates. BeforeAttack and CanStart then gate
 * each cast, clone the chosen template into the staff's attack slot and record the cast in static
 * fields; AfterAttack starts the cooldown only if the game accepted the attack. While a cast is
 * recorded, the Projectile.Setup, GetDamage and OnHit patches read that shared state to size
 * projectiles, set elemental damage and scale hit effects, and either Update or the attack trigger
 * applies heal and light. ChainBolt separately makes its marked lightning bolt spawn a chained
 * lightning blast where it lands.
 */
using System.Collections.Generic;
using GaldrMagic.Core;
using GaldrMagic.Staff;
using GaldrMagic.Tools;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace GaldrMagic.Magic
{
    /// <summary>
    /// Each method names its own patch target; all of them share the static cast state below, so
    /// only one local cast is tracked at a time.
    /// </summary>
    [HarmonyPatch]
    internal static class Casting
    {
        /// <summary>
        /// The primary and secondary attack for one spell; a null variant makes CanStart report the
        /// spell as not yet available.
        /// </summary>
        private sealed class Templates
        {
            public Attack Normal;
            public Attack Alt;
        }

        /// <summary>
        /// Keyed by spell id ("fireball", "frost", "root" and so on) and filled only by Build; a
        /// spell whose source staff was missing gets no entry.
        /// </summary>
        private static readonly Dictionary<string, Templates> Attacks = new Dictionary<string, Templates>();

        /// <summary>
        /// The spell of the cast in progress, or null when there is none; every runtime patch
        /// returns early while it is null.
        /// </summary>
        private static string _spell;
        /// <summary>
        /// True when the cast uses the secondary attack.
        /// </summary>
        private static bool _alt;
        /// <summary>
        /// The exact item the cast was prepared on; projectile and damage patches compare against
        /// this reference, so other weapons are never changed.
        /// </summary>
        private static ItemDrop.ItemData _staff;
        /// <summary>
        /// Size multiplier for the current cast, taken from SizeAt; 1 leaves the projectile
        /// unscaled.
        /// </summary>
        private static float _size = 1f;
        /// <summary>
        /// True only for heal and light, whose effect is applied here rather than by a projectile;
        /// Apply clears it so the effect happens at most once.
        /// </summary>
        private static bool _effectPending;
        /// <summary>
        /// Seconds since the attack was accepted; Update uses it for the short minimum and the 5 s
        /// timeout.
        /// </summary>
        private static float _castTime;
        /// <summary>
        /// Latches once InAttack has been seen, because the animation may not have started on the
        /// first frame after the cast.
        /// </summary>
        private static bool _sawAttack;
        // see VanillaFireballAoe below and the projectile sizing in SizeProjectile
        private static float _hitScale = 1f;

        // the blast radius of the game's own fireball projectile
        public static float VanillaFireballAoe;

        /// <summary>
        /// The size of the most recently prepared cast; CanStart is the only place that sets it, so
        /// it keeps its value after the cast ends.
        /// </summary>
        public static float CurrentSize { get { return _size; } }

        // The cast's size scales the projectile and its blast; the hit effects are scaled after, when it lands.
        // The fireball's blast radius comes from its own radius setting instead, relative to the game's fireball.
        [HarmonyPatch(typeof(Projectile), "Setup")]
        [HarmonyPostfix]
        private static void SizeProjectile(Projectile __instance, Character owner, ItemDrop.ItemData item)
        {
            // Only projectiles launched by the local player from the staff being cast are touched;
            // NPC and other players' projectiles pass through unchanged.
            if (_spell == null || owner == null || owner != Player.m_localPlayer || item == null || item != _staff)
                return;
            float scale = _size;
            // The marker is added even at size 1 so BeforeHit can always read a HitScale for spell
            // projectiles.
            SpellSize marker = __instance.gameObject.AddComponent<SpellSize>();
            marker.Size = scale;
            // Skipping the exact-1 case avoids a needless rescale of the object tree.
            if (!Mathf.Approximately(scale, 1f))
                Scaling.Apply(__instance.gameObject, scale);
            // derivatives spawned by this bolt (ice shards) carry the size too
            if (_spell == "frost" && _alt && __instance.GetComponent<FrostBurst.Marker>() != null)
            {
                // Only a projectile that already carries FrostBurst.Marker gets the staff level
                // and size copied in, so the shards it spawns match the cast.
                FrostBurst.Marker frostMarker = __instance.GetComponent<FrostBurst.Marker>();
                frostMarker.Level = GaldrStaff.LevelOf(item);
                frostMarker.Size = scale;
            }
            if (_spell == "root")
            {
                // The root marker is added at launch and records alt, level and size for Entangle
                // to read on impact.
                Entangle.Marker rootMarker = __instance.gameObject.AddComponent<Entangle.Marker>();
                rootMarker.Alt = _alt;
                rootMarker.Level = GaldrStaff.LevelOf(item);
                rootMarker.Size = scale;
            }
            // The fireball's blast comes from the configured radius, not its prefab, and the hit
            // effects scale by that radius relative to the vanilla blast. Example: radius 3, size
            // 1.5 and a vanilla aoe of 2 give m_aoe 4.5 and HitScale 2.25. This also overrides the
            // doubled radius of the big fireball clone.
            if (_spell == "fireball" && VanillaFireballAoe > 0f)
            {
                float wanted = (_alt ? PluginConfig.FireballAltRadius.Value : PluginConfig.FireballRadius.Value) * scale;
                __instance.m_aoe = wanted;
                marker.HitScale = wanted / VanillaFireballAoe;
            }
            else
            {
                // Every other spell, and the fireball when VanillaFireballAoe is 0, scales its own
                // blast by size; an aoe of 0 stays 0.
                __instance.m_aoe *= scale;
                marker.HitScale = scale;
            }
        }

        [HarmonyPatch(typeof(Projectile), "OnHit")]
        [HarmonyPrefix]
        private static void BeforeHit(Projectile __instance)
        {
            // Projectiles without a SpellSize marker set the scale to 1, so their hit effects stay
            // untouched.
            SpellSize marker = __instance.GetComponent<SpellSize>();
            _hitScale = marker != null ? marker.HitScale : 1f;
        }

        [HarmonyPatch(typeof(Projectile), "OnHit")]
        [HarmonyFinalizer]
        private static void AfterHit()
        {
            // As a finalizer this runs even if OnHit throws, so a spell's scale never spills onto
            // effects created later.
            _hitScale = 1f;
        }

        [HarmonyPatch(typeof(EffectList), "Create")]
        [HarmonyPostfix]
        private static void ScaleHitEffects(GameObject[] __result)
        {
            // EffectList.Create runs for every effect in the game; only effects created while a
            // scaled spell projectile's OnHit is running differ from 1 and get scaled.
            if (Mathf.Approximately(_hitScale, 1f) || __result == null)
                return;
            foreach (GameObject instance in __result)
                Scaling.Apply(instance, _hitScale);
        }

        public static void Register()
        {
            // PrefabManager caches the vanilla prefabs when it loads (GetPrefab throws before that),
            // and Valheim loads it a bit after plugins start - so this event is the earliest safe moment.
            PrefabManager.OnVanillaPrefabsAvailable += Build;
        }

        // The spell attacks: fireball from the staff's fireball, frost from the staff's frost,
        // heal from the Dverger heal staff (or the shield), arcane light from the staff's shield.
        private static void Build()
        {
            // Unsubscribing first means the templates and cloned prefabs are built only once, even
            // if the event fires again.
            PrefabManager.OnVanillaPrefabsAvailable -= Build;
            // Guarded on its own, so a failure in DragonCast does not stop the other spells from
            // being built.
            Log.Guard("DragonCast.Build", DragonCast.Build);
            // If something throws part way, the spells already stored in Attacks stay usable and
            // later ones are missing.
            try
            {
                // AttackOf returns the prefab's own shared Attack or null, so each block below
                // checks its source and works only on clones.
                Attack fire = AttackOf("StaffFireball", false);
                Attack frost = AttackOf("StaffIceShards", false);
                Attack shield = AttackOf("StaffShield", false);

                if (fire != null)
                {
                    // Every template passes through Free, so the vanilla costs are zeroed and
                    // CanStart sets the Eitr cost for each cast.
                    Attack alt = Free(fire.Clone());
                    // the game's own fireball blast radius
                    Projectile vanilla = fire.m_attackProjectile != null ? fire.m_attackProjectile.GetComponent<Projectile>() : null;
                    // Read from the unmodified vanilla projectile; 0 when it has no Projectile
                    // component, which makes SizeProjectile fall back to plain scaling.
                    VanillaFireballAoe = vanilla != null ? vanilla.m_aoe : 0f;
                    GameObject bigBall = BigFireball(fire.m_attackProjectile);
                    if (bigBall != null)
                        alt.m_attackProjectile = bigBall;
                    // The alt's launch speed is 0.7 times the staff's, with a single projectile.
                    alt.m_projectileVel *= 0.7f; // slower
                    alt.m_projectiles = 1;
                    // Normal is its own clone, so the big-ball changes above stay on the alt only.
                    Attacks["fireball"] = new Templates { Normal = Free(fire.Clone()), Alt = alt };
                }

                if (frost != null)
                {
                    Attack normal = Free(frost.Clone());
                    // The normal cast fires three shards in one burst.
                    normal.m_projectiles = 3; // frost hail: 3 shards
                    normal.m_projectileBursts = 1;
                    Attack alt = Free(frost.Clone());
                    alt.m_projectiles = 1;
                    alt.m_projectileBursts = 1;
                    // Accuracy 0 on both bounds keeps the single fast bolt from being spread at
                    // random.
                    alt.m_projectileAccuracy = 0f;
                    alt.m_projectileAccuracyMin = 0f;
                    alt.m_projectileVel *= 1.4f;
                    // the burst cloud + its shards, cloned from the staff's own frost
                    FrostBurst.Build(frost.m_attackProjectile, fire?.m_attackProjectile);
                    // With a shard and a fireball available, the alt fires the shard with the
                    // fireball's speed and launch angle, replacing the 1.4x speed set above;
                    // otherwise it stays a single fast frost bolt.
                    if (FrostBurst.Shard != null && fire != null)
                    {
                        alt.m_attackProjectile = FrostBurst.Shard;
                        alt.m_projectileVel = fire.m_projectileVel;
                        alt.m_launchAngle = fire.m_launchAngle;
                    }
                    Attacks["frost"] = new Templates { Normal = normal, Alt = alt };
                }

                // Recall has only a primary attack; CanStart rejects its alt before the templates
                // are looked up.
                if (fire != null && Recall.Bolt != null)
                    Attacks["recall"] = new Templates { Normal = Bolt(fire, Recall.Bolt), Alt = null };
                // Poison needs both venom bolts; if either is missing the spell gets no entry at
                // all.
                if (fire != null && Recall.VenomBolt != null && Recall.VenomCloudBolt != null)
                {
                    Attacks["poison"] = new Templates { Normal = Bolt(fire, Recall.VenomBolt), Alt = Bolt(fire, Recall.VenomCloudBolt) };
                }

                // Entangle's bolt is built here, so it exists before the root check below.
                Entangle.BuildBolt();
                // Root is a single straight shot (launch angle 0) of the Entangle bolt, thrown
                // with the fireball's attack.
                if (fire != null && Entangle.Bolt != null)
                {
                    Attack root = Free(fire.Clone());
                    root.m_attackProjectile = Entangle.Bolt;
                    root.m_projectiles = 1;
                    root.m_projectileBursts = 1;
                    root.m_projectileAccuracy = 0f;
                    root.m_projectileAccuracyMin = 0f;
                    root.m_launchAngle = 0f;
                    // Alt is an identical copy; the alt difference reaches the bolt through _alt,
                    // which SizeProjectile writes into Entangle.Marker.
                    Attacks["root"] = new Templates { Normal = root, Alt = root.Clone() };
                }

                Attack lightning = AttackOf("StaffLightning", false);
                // ChainBolt.Bolt is set by its own handler on the same event, so this template
                // exists only if that handler has already run.
                if (lightning != null && ChainBolt.Bolt != null)
                {
                    // The fireball's attack is the base when present, so the bolt is thrown like
                    // the fireball; the lightning staff's attack is only the fallback.
                    Attack bolt = Free(fire != null ? fire.Clone() : lightning.Clone());
                    bolt.m_attackProjectile = ChainBolt.Bolt;
                    bolt.m_projectiles = 1;
                    bolt.m_projectileBursts = 1;
                    bolt.m_projectileAccuracy = 0f;
                    bolt.m_projectileAccuracyMin = 0f;
                    bolt.m_launchAngle = 0f;
                    // No alt here; the lightning alt goes to BloodRitual before the templates are
                    // consulted.
                    Attacks["lightning"] = new Templates { Normal = bolt };
                }

                // the heal chants with the summon animation, from the Dverger heal staff or else the shield
                Attack heal = AttackOf("DvergerStaffHeal", false) ?? shield;
                // Channel clones and strips the source, so using the shield here leaves the shield
                // template for light unchanged.
                Attack healChanneled = heal != null ? Channel(heal) : null;
                if (healChanneled != null)
                {
                    healChanneled.m_attackAnimation = "staff_summon";
                    Attacks["heal"] = new Templates { Normal = healChanneled };
                }

                if (shield != null)
                {
                    // Light is the shield channel with its start, trigger and trail effects
                    // emptied, so none of the shield's own visuals play.
                    Attack light = Channel(shield);
                    light.m_startEffect = new EffectList();
                    light.m_triggerEffect = new EffectList();
                    light.m_trailStartEffect = new EffectList();
                    Attacks["light"] = new Templates { Normal = light, Alt = light.Clone() };
                }

                // Lists the built spell ids and the source animations and projectiles, with
                // MISSING for each absent staff.
                Log.Debug("Spell attacks built: " + string.Join(", ", new List<string>(Attacks.Keys))
                          + " (fireball from StaffFireball" + (fire != null ? " '" + fire.m_attackAnimation + "', projectile '" + (fire.m_attackProjectile ? fire.m_attackProjectile.name : "") + "'" : " MISSING")
                          + ", frost from StaffIceShards" + (frost != null ? " '" + frost.m_attackAnimation + "', " + frost.m_projectiles + " shards, projectile '" + (frost.m_attackProjectile ? frost.m_attackProjectile.name : "") + "'" : " MISSING")
                          + ", heal/light from StaffShield" + (shield != null ? " '" + shield.m_attackAnimation + "'" : " MISSING") + ")");
            }
            catch (System.Exception e)
            {
                // The exception text is logged and the mod keeps running with whatever spells were
                // built.
                Log.Error("Building the spell attacks failed: " + e);
            }
        }

        /// <summary>
        /// Finds the item prefab's shared attack; an attack with an empty animation name counts as
        /// missing. The returned object is the prefab's own, so callers clone before changing it.
        /// </summary>
        private static Attack AttackOf(string prefab, bool secondary)
        {
            GameObject p = Prefabs.Find(prefab);
            ItemDrop.ItemData.SharedData data = p != null ? p.GetComponent<ItemDrop>()?.m_itemData?.m_shared : null;
            Attack a = data != null ? (secondary ? data.m_secondaryAttack : data.m_attack) : null;
            if (a == null || string.IsNullOrEmpty(a.m_attackAnimation))
            {
                Log.Warning("'" + prefab + "' or its attack wasn't found; a spell is unavailable.");
                return null;
            }
            return a;
        }

        // spells don't eat durability or materials; the cost is Eitr
        private static Attack Free(Attack a)
        {
            // Changes the given Attack in place and returns it; every caller passes a clone, so
            // the vanilla staves keep their costs.
            a.m_attackEitr = 0f;
            a.m_attackStamina = 0f;
            a.m_attackHealth = 0f;
            a.m_attackHealthPercentage = 0f;
            a.m_attackAdrenaline = 0f;
            a.m_requiresReload = false;
            a.m_consumeItem = false;
            return a;
        }

        // the fireball's attack on another projectile (Recall, the venom bolts), at the configured speed
        private static Attack Bolt(Attack fire, GameObject projectile)
        {
            // The speed setting is a multiplier on the fireball's velocity; 1.5 launches 50%
            // faster.
            Attack a = Free(fire.Clone());
            a.m_attackProjectile = projectile;
            a.m_projectiles = 1;
            a.m_projectileBursts = 1;
            a.m_projectileAccuracy = 0f;
            a.m_projectileAccuracyMin = 0f;
            // Velocity is multiplied after cloning, so the fireball template itself is unchanged.
            a.m_projectileVel = a.m_projectileVel * PluginConfig.RecallProjectileSpeed.Value;
            return a;
        }

        // an attack that chants instead of loosing (Heal, Arcane Light): no projectile and no hit effects
        private static Attack Channel(Attack shield)
        {
            // AttackType None with no projectile or spawns means the animation plays without
            // launching or striking anything, and the empty effect lists silence its hits.
            Attack a = Free(shield.Clone());
            a.m_attackType = Attack.AttackType.None;
            a.m_attackProjectile = null;
            a.m_spawnOnTrigger = null;
            a.m_spawnOnHit = null;
            a.m_hitEffect = new EffectList();
            a.m_hitTerrainEffect = new EffectList();
            return a;
        }

        // the Fireball's big form: a 1.6x clone with twice the blast radius (at least 1.5 m)
        public const string BigFireballName = "GaldrBigFireball_DGM";

        /// <summary>
        /// Jotunn clones the source, and AddPrefab registers it. Example: a vanilla aoe of 0.5
        /// becomes Max(1.5, 1.0) = 1.5 m, and an aoe of 2 becomes 4 m.
        /// </summary>
        private static GameObject BigFireball(GameObject source)
        {
            if (source == null)
                return null;
            GameObject bigBall = PrefabManager.Instance.CreateClonedPrefab(BigFireballName, source);
            Projectile p = bigBall.GetComponent<Projectile>();
            if (p != null)
                p.m_aoe = Mathf.Max(1.5f, p.m_aoe * 2f);
            // Scales the whole clone to 1.6 times the source's local scale.
            bigBall.transform.localScale = source.transform.localScale * 1.6f;
            PrefabManager.Instance.AddPrefab(bigBall);
            Log.Debug(BigFireballName + ": clone of " + source.name + ", blast radius " + (p != null ? p.m_aoe : 0f).ToString("0.#") + " m, 1.6x size");
            return bigBall;
        }

        // ---------------------------------------------------------------------
        // Runtime
        // ---------------------------------------------------------------------

        [HarmonyPatch(typeof(Humanoid), "StartAttack")]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.HigherThanNormal)]
        private static bool BeforeAttack(Humanoid __instance, bool secondaryAttack, ref bool __result)
        {
            // Higher than normal priority lets this gate run before normal-priority prefixes;
            // returning false with __result false skips StartAttack and reports it as failed.
            ItemDrop.ItemData staff = __instance.GetCurrentWeapon();
            if (!GaldrStaff.Is(staff))
                return true;
            // Non-local characters holding a staff keep the vanilla attack.
            if (__instance != Player.m_localPlayer)
                return true;

            Player player = (Player)__instance;
            bool allowed = false;
            // Cleared on every attempt, so a flag left by an earlier refused attempt cannot make
            // AfterAttack act.
            _prepared = false;
            // guarded: this is the gate for every spell cast
            Log.Guard("Casting.BeforeAttack", () => allowed = CanStart(player, staff, secondaryAttack));
            if (!allowed)
            {
                __result = false;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Checks run in order: mid-attack, no spell (melee), block reasons, channel spells, blood
        /// ritual, missing alt, missing template. Only the final path sets _prepared, so melee,
        /// channel and ritual starts get no cooldown from AfterAttack.
        /// </summary>
        private static bool CanStart(Player player, ItemDrop.ItemData staff, bool alt)
        {
            // A new cast cannot start while an attack animation is still running.
            if (player.InAttack())
                return false;

            string spell = SpellBook.Selected(staff);
            if (spell == null)
            {
                // an empty staff swings as a melee weapon
                if (GaldrStaff.MeleeAttack == null)
                {
                    Message(player, "$msg_dgm_norunes");
                    return false;
                }
                // A fresh clone of the melee attack is written into the slot the game will use,
                // replacing any spell attack left from an earlier cast.
                if (alt)
                    staff.m_shared.m_secondaryAttack = GaldrStaff.MeleeSecondary.Clone();
                else
                    staff.m_shared.m_attack = GaldrStaff.MeleeAttack.Clone();
                staff.m_shared.m_skillType = GaldrStaff.MeleeSkill;
                _spell = null;     // a melee swing is not a pending cast
                return true;
            }

            // the magic track
            staff.m_shared.m_skillType = Skills.SkillType.ElementalMagic;
            // Any result not listed lets the cast continue.
            switch (SpellBook.Block(staff, spell, alt, player))
            {
                case CastBlock.NotImplemented:
                    Message(player, "$msg_dgm_notyet");
                    return false;
                case CastBlock.Disabled:
                    Message(player, "$msg_dgm_disabled");
                    return false;
                case CastBlock.StaffLevel:
                    Message(player, Localization.instance.Localize("$msg_dgm_level", PluginConfig.Spell[spell].MinStaffLevel.Value.ToString()));
                    return false;
                case CastBlock.Armour:
                    Message(player, "$msg_dgm_armour");
                    return false;
                case CastBlock.Cooldown:
                    // The remaining cooldown is rounded up, so 2.3 s shows as 3.
                    Message(player, Localization.instance.Localize("$msg_dgm_cooldown", Core.Spells.Get(spell).Name, Mathf.CeilToInt(SpellBook.CooldownLeft(spell, alt)).ToString()));
                    return false;
            }

            // Channel spells start through DragonCast and return here without recording a cast, so
            // AfterAttack ignores them.
            if (DragonCast.IsChannel(spell))
                return DragonCast.Begin(player, staff, alt, spell);

            // the lightning alt is the blood ritual
            if (alt && spell == "lightning")
                return BloodRitual.Begin(player, staff);

            SpellSettings settings;
            // A spell with no settings entry passes this check; one whose settings say it has no
            // alt is refused.
            if (alt && PluginConfig.Spell.TryGetValue(spell, out settings) && !settings.HasAlt)
            {
                Message(player, "$msg_dgm_noalt");
                return false;
            }
            // Recall has no alt
            if (alt && spell == "recall")
            {
                Message(player, "$msg_dgm_noalt");
                return false;
            }

            Templates templates;
            // A missing entry and a missing variant both report "not yet".
            if (!Attacks.TryGetValue(spell, out templates) || (alt ? templates.Alt : templates.Normal) == null)
            {
                Message(player, "$msg_dgm_notyet");
                return false;
            }

            // The Eitr cost is set on a per-cast copy, so the stored template is never changed.
            Attack attack = (alt ? templates.Alt : templates.Normal).Clone();
            attack.m_attackEitr = PluginConfig.Spell[spell].Eitr(alt, GaldrStaff.LevelOf(staff));
            // The copy goes into the slot matching secondaryAttack, which the game then uses for
            // this attack.
            if (alt)
                staff.m_shared.m_secondaryAttack = attack;
            else
                staff.m_shared.m_attack = attack;

            // State is recorded only after every check has passed; _prepared is set last and is
            // read by AfterAttack.
            _spell = spell;
            _alt = alt;
            _staff = staff;
            _size = PluginConfig.Spell[spell].SizeAt(alt, GaldrStaff.LevelOf(staff));
            _prepared = true;
            return true;
        }

        /// <summary>
        /// Set only when CanStart prepared a template cast, and consumed by the next AfterAttack.
        /// </summary>
        private static bool _prepared;

        [HarmonyPatch(typeof(Humanoid), "StartAttack")]
        [HarmonyPostfix]
        private static void AfterAttack(Humanoid __instance, bool __result)
        {
            // Runs only for the local player's staff and only after CanStart prepared a cast.
            if (__instance != Player.m_localPlayer || !_prepared || _spell == null || !GaldrStaff.Is(__instance.GetCurrentWeapon()))
                return;
            _prepared = false;
            // If the game refused the attack, the cast is dropped and no cooldown starts.
            if (!__result)
            {
                _spell = null;
                return;
            }

            // The cooldown starts only once the game has accepted the attack.
            SpellBook.StartCooldown(_spell, _alt, GaldrStaff.LevelOf(_staff));
            // Heal and light wait for the attack trigger or for Finish; other spells act through
            // their projectiles.
            _effectPending = _spell == "heal" || _spell == "light";
            _castTime = 0f;
            _sawAttack = false;
            Log.Debug("Cast " + (_alt ? "alt " : "") + _spell + ", Eitr " + PluginConfig.Spell[_spell].Eitr(_alt, GaldrStaff.LevelOf(_staff)).ToString("0.#"));
        }

        /// <summary>
        /// Ticks the other cast systems on every call, then watches the current cast until it ends.
        /// </summary>
        public static void Update(float dt)
        {
            Heals.Update(dt);
            Log.Guard("ArcanePreview", ArcanePreview.Update);
            DragonCast.Update(dt);
            BloodRitual.Update(dt);
            if (_spell == null)
                return;

            Player player = Player.m_localPlayer;
            // A missing or dead player drops the cast without applying any effect.
            if (player == null || player.IsDead())
            {
                _spell = null;
                return;
            }

            _castTime += dt;
            bool attacking = player.InAttack();
            _sawAttack |= attacking;

            // the animation finished (or timed out) without the effect trigger firing: apply the effect now
            if ((_sawAttack && !attacking && _castTime > 0.1f) || _castTime > 5f)
            {
                Finish(player);
            }
        }

        [HarmonyPatch(typeof(Humanoid), "OnAttackTrigger")]
        [HarmonyPostfix]
        private static void Triggered(Humanoid __instance)
        {
            // The animation's trigger applies heal or light at the moment of the cast; Apply
            // clears _effectPending, so Finish will not apply it again.
            if (__instance == Player.m_localPlayer && _effectPending && _spell != null)
                Log.Guard("Casting.Triggered", () => Apply((Player)__instance));
        }

        private static void Finish(Player player)
        {
            // A staggered caster gets no late effect; the cast is still cleared.
            if (_effectPending && !player.IsStaggering())
            {
                Log.Debug("Cast ended without a trigger; applying now");
                Apply(player);
            }
            _spell = null;
            _effectPending = false;
        }

        private static void Apply(Player player)
        {
            // Cleared first, so a throw inside the cast below cannot cause the effect to be
            // applied a second time.
            _effectPending = false;
            // Heal always uses the primary power scaled by HealScale; light uses the power for its
            // own variant times the armour bonus.
            int level = GaldrStaff.LevelOf(_staff);
            SpellSettings own = PluginConfig.Spell[_spell];
            // the heal scales with the caster's blood magic skill and armour
            if (_spell == "heal")
                Heals.Cast(player, own.PowerAt(false, level) * SpellPower.HealScale(player), _size);
            else if (_spell == "light")
                ArcaneNova.Cast(player, _staff, own.PowerAt(_alt, level) * SpellBook.ArmourBonus(player), _alt, _size);
        }

        // ---------------------------------------------------------------------
        // Damage - each cast does its own element, strength from the staff's spellpower, scaled by armour
        // ---------------------------------------------------------------------

        [HarmonyPatch(typeof(ItemDrop.ItemData), "GetDamage", new System.Type[] { typeof(int), typeof(float) })]
        [HarmonyPostfix]
        private static void Damage(ItemDrop.ItemData __instance, ref HitData.DamageTypes __result)
        {
            // Only while a cast is recorded and only for that staff; the result is replaced
            // outright, not added to.
            if (_spell == null || __instance != _staff)
                return;

            int level = GaldrStaff.LevelOf(_staff);
            float bonus = SpellBook.ArmourBonus(Player.m_localPlayer);
            // Example: a power of 40 and an armour bonus of 1.2 give 48 damage of the spell's
            // element.
            float power = PluginConfig.Spell[_spell].PowerAt(_alt, level) * bonus;

            // Spells not matched below (frost alt, poison, recall, root, heal, light) end up with
            // all-zero damage from the staff.
            HitData.DamageTypes damage = new HitData.DamageTypes();
            if (_spell == "fireball")
                damage.m_fire = power;
            else if (_spell == "frost" && !_alt)
                damage.m_frost = power;
            else if (_spell == "lightning")
                damage.m_lightning = power;
            __result = damage;
        }

        // ---------------------------------------------------------------------
        // Messages
        // ---------------------------------------------------------------------

        private static float _lastMessage;
        /// <summary>
        /// Together with _lastMessage, this lets a repeated text show again only after 1.5 s, while
        /// a different text shows at once.
        /// </summary>
        private static string _lastMessageText;

        private static void Message(Player player, string text)
        {
            if (Time.time - _lastMessage < 1.5f && text == _lastMessageText)
                return;
            _lastMessage = Time.time;
            _lastMessageText = text;
            player.Message(MessageHud.MessageType.Center, text);
        }
    }

    /// <summary>
    /// The heal's strength: the caster's blood magic skill and armour.
    /// </summary>
    internal static class SpellPower
    {
        /// <summary>
        /// Example: a skill factor of 0 gives 0.75, 0.5 gives 1.0 and 1 gives 1.25, each times the
        /// armour bonus; a null player counts as factor 0.
        /// </summary>
        public static float HealScale(Player player)
        {
            float magic = player != null ? player.GetSkillFactor(Skills.SkillType.BloodMagic) : 0f;
            // between 75% and 125% standing, then the caster's armour
            return SpellBook.ArmourBonus(player) * (0.75f + 0.5f * magic);
        }
    }

    /// <summary>
    /// The Dundr cast: the spent bolt's strike chains. This clones the staff's own bolt, marks it to chain
    /// at its landing, and - on the owner's client - spawns the game's ChainLightning at the hit contact
    /// chaining to a few nearby foes.
    /// </summary>
    [HarmonyPatch]
    internal static class ChainBolt
    {
        /// <summary>
        /// Both names are used for cloned prefabs registered through PrefabManager.
        /// </summary>
        public const string BoltName = "GaldrLightningBolt_DGM";
        public const string ChainName = "GaldrChainLightning_DGM";

        /// <summary>
        /// Null until Create succeeds; Casting builds the lightning spell only when it is set.
        /// </summary>
        public static GameObject Bolt { get; private set; }

        /// <summary>
        /// The cloned ChainLightning blast; Landed does nothing while it is null.
        /// </summary>
        private static GameObject _chain;

        /// <summary>
        /// Chains is set on the bolt prefab, so each spawned bolt carries it; Done is per instance
        /// and stops a second chain from the same bolt.
        /// </summary>
        public class Marker : MonoBehaviour
        {
            public bool Chains;
            public bool Done;
        }

        public static void Register()
        {
            PrefabManager.OnVanillaPrefabsAvailable += Create;
        }

        private static void Create()
        {
            // Unsubscribes so the clones are made only once.
            PrefabManager.OnVanillaPrefabsAvailable -= Create;
            Log.Guard("ChainBolt.Create", () =>
            {
                // the bolt: the Dundr's own lightning bolt, marked to chain. Without gravity the bolt
                // flies straight at the target.
                GameObject src = Prefabs.Find("StaffLightning");
                // Each step may be missing, and any null gives a null source bolt.
                GameObject srcBolt = src != null ? src.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_attack?.m_attackProjectile : null;
                if (srcBolt != null)
                {
                    Bolt = PrefabManager.Instance.CreateClonedPrefab(BoltName, srcBolt);
                    Bolt.AddComponent<Marker>().Chains = true;
                    Projectile p = Bolt.GetComponent<Projectile>();
                    // Zero gravity keeps the bolt on a straight line.
                    if (p != null)
                        p.m_gravity = 0f;
                    PrefabManager.Instance.AddPrefab(Bolt);
                }
                else
                    Log.Warning("Chain Lightning: the Dundr's (StaffLightning) bolt wasn't found.");

                // the jump strike and its arc: a clone of the game's 'ChainLightning' blast
                GameObject blastSrc = Prefabs.Find("ChainLightning");
                Aoe blast = blastSrc != null ? blastSrc.GetComponent<Aoe>() : null;
                if (blast != null)
                {
                    _chain = PrefabManager.Instance.CreateClonedPrefab(ChainName, blastSrc);
                    PrefabManager.Instance.AddPrefab(_chain);
                    // Traverse reads m_chainChance and m_chainDelay by name, since this code does
                    // not read them as ordinary fields.
                    Log.Debug(ChainName + ": clone of ChainLightning (radius " + blast.m_radius.ToString("0.#")
                              + ", chain targets " + blast.m_chainMinTargets + "-" + blast.m_chainMaxTargets
                              + ", start chance " + blast.m_chainStartChance.ToString("0.##") + ", "
                              + "chance " + Traverse.Create(blast).Field("m_chainChance").GetValue()
                              + ", per target " + blast.m_chainChancePerTarget.ToString("0.##")
                              + ", delay " + Traverse.Create(blast).Field("m_chainDelay").GetValue() + ")");
                }
                else
                    Log.Warning("Chain Lightning: the game's ChainLightning blast wasn't found; bolts won't chain.");

                Log.Debug("Chain Lightning bolts: " + (srcBolt != null ? srcBolt.name : "none"));
            });
        }

        /// <summary>
        /// Field accessors for Projectile's m_didHit, m_owner and m_weapon, created once and reused
        /// on every hit.
        /// </summary>
        private static readonly AccessTools.FieldRef<Projectile, bool> DidHit = AccessTools.FieldRefAccess<Projectile, bool>("m_didHit");
        private static readonly AccessTools.FieldRef<Projectile, Character> Owner = AccessTools.FieldRefAccess<Projectile, Character>("m_owner");
        private static readonly AccessTools.FieldRef<Projectile, ItemDrop.ItemData> Weapon = AccessTools.FieldRefAccess<Projectile, ItemDrop.ItemData>("m_weapon");

        [HarmonyPatch(typeof(Projectile), "OnHit")]
        [HarmonyPostfix]
        private static void Landed(Projectile __instance, Collider collider, Vector3 hitPoint)
        {
            Marker marker = __instance.GetComponent<Marker>();
            // The chain fires only for a marked bolt that has not chained yet and whose m_didHit
            // flag is set.
            if (marker == null || marker.Done || !DidHit(__instance))
                return;
            // Marked done before the owner check, so the bolt is consumed on every client, but
            // only the owner's client goes on to spawn the chain.
            marker.Done = true;
            Character owner = Owner(__instance);
            if (!marker.Chains || owner == null || owner != Player.m_localPlayer || _chain == null)
                return;
            ItemDrop.ItemData staff = Weapon(__instance);
            // The character struck, if any, becomes the blast's centre; otherwise the raw hit
            // point is used.
            Character first = collider != null ? collider.GetComponentInParent<Character>() : null;
            Log.Guard("ChainBolt.Landed", () => Chain((Player)owner, staff, first, hitPoint));
        }

        private static void Chain(Player caster, ItemDrop.ItemData staff, Character first, Vector3 point)
        {
            int level = GaldrStaff.LevelOf(staff);
            // Example: a power of 30, an armour bonus of 1.1 and a jump damage of 0.5 give 16.5
            // lightning per strike.
            float damage = PluginConfig.Spell["lightning"].PowerAt(false, level) * SpellBook.ArmourBonus(caster) * PluginConfig.ChainJumpDamage.Value;
            Vector3 at = first != null ? first.GetCenterPoint() : point;
            GameObject instance = Object.Instantiate(_chain, at, Quaternion.identity);
            Aoe aoe = Foes.Mark(instance, false).GetComponent<Aoe>();
            if (aoe == null)
                return;
            // Negative settings count as zero jumps.
            int jumps = Mathf.Max(0, PluginConfig.ChainJumps.Value);
            HitData.DamageTypes type = new HitData.DamageTypes { m_lightning = damage };
            aoe.m_damage = type;
            // Zeroed so the blast strikes at the computed fixed power.
            aoe.m_damagePerLevel = default(HitData.DamageTypes);       // the clone's blast strikes at the spell's own fixed power
            // The configured range can only widen the clone's radius, never shrink it.
            aoe.m_radius = Mathf.Max(aoe.m_radius, PluginConfig.ChainJumpRange.Value);
            // at least one jump whenever any are configured
            aoe.m_chainMinTargets = Mathf.Min(1, jumps);
            aoe.m_chainMaxTargets = jumps;
            // With jumps configured, the start chance and the chain chance are both 1, so the
            // chain always begins and continues; with none, both are 0.
            aoe.m_chainStartChance = jumps > 0 ? 1f : 0f;
            Traverse.Create(aoe).Field("m_chainChance").SetValue(jumps > 0 ? 1f : 0f);
            // foe-only: never the caster or her side
            aoe.m_hitOwner = false;
            aoe.m_hitFriendly = false;
            // The caster is the owner and the staff the item, with ElementalMagic as the hit's
            // skill.
            aoe.Setup(caster, Vector3.zero, 0f, new HitData { m_damage = type, m_skill = Skills.SkillType.ElementalMagic }, staff, null);
            Log.Debug("Chain Lightning from " + at + ": " + jumps + " jump(s), " + damage.ToString("0.#") + " lightning each, " + aoe.m_radius.ToString("0.#") + " m");
        }
    }
}
