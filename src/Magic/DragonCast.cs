/*
 * Runs three charged staff spells for the local player by holding a borrowed, stripped-down attack
 * swing until the spell's charge time is up. Build reads damage and tool tier off game items once
 * and clones the cone, bolt and sound it needs. Begin arms a pending cast, the StartAttack postfix
 * turns it into a real cast once the swing has started, and Update, called each frame, charges,
 * cancels or releases it. Release spends the rune and either throws Blight and ends, or switches
 * to a breathing phase in which Breathe aims the frost cone or shoots pink bolts until the beam
 * time runs out. All cast state is static and held for one cast at a time, and the player's ZDO
 * mirrors the start time, length, spell and phase for other clients.
 */
using System;
using HarmonyLib;
using Jotunn;
using Jotunn.Managers;
using GaldrMagic.Magic;
using GaldrMagic.Staff;
using GaldrMagic.Tools;
using UnityEngine;

namespace GaldrMagic.Magic {
    /// <summary>
    ///   Dragon Breath, Mana Ray and Blight: the charged spells.  A
    ///   cast swing is held until the spell's cast time is up, then
    ///   Dragon Breath releases a frost cone, Mana Ray a stream of
    ///   pink bolts and Blight a single throw.  The beams run until
    ///   their time is up.  Rune cost on release through the same
    ///   ammo system as the single spells.
    /// </summary>
    [HarmonyPatch]
    internal static class DragonCast {
        /// <summary>
        /// Cone colour; ColourFor also returns it for any id that is not Mana Ray or Blight.
        /// </summary>
        public static readonly Color Frost = new Color(0.55f, 0.88f, 1f);
        public static readonly Color Pink = new Color(1f, 0.38f, 0.85f);
        /// <summary>
        /// Offset in the player's local space, turned into a world point by TransformPoint in
        /// BreathOrigin: 1.35 up, 1 ahead and 0.1 along local x.
        /// </summary>
        public static readonly Vector3 HexLocal = new Vector3(0.1f, 1.35f, 1f);

        /// <summary>
        /// First clip Build finds on StaffSkeleton's effects, or null if none has one; ClipFor
        /// hands it to both Dragon Breath and Blight.
        /// </summary>
        public static AudioClip CastClip { get; private set; }
        /// <summary>
        /// Set only when Build finds the creature's breath effect; while it is null, Begin refuses
        /// Dragon Breath.
        /// </summary>
        public static GameObject Breath { get; private set; }

        public static AudioClip ManaClip { get; private set; }
        /// <summary>
        /// The pink bolt clone; while it is null, Begin refuses Mana Ray.
        /// </summary>
        public static GameObject ManaRay { get; private set; }

        /// <summary>
        /// CastKey holds the cast's start as network-time ticks and is reset to 0 by End;
        /// CastLengthKey holds the charge seconds for that spell.
        /// </summary>
        public const string CastKey = "DGM_cast";
        public const string CastLengthKey = "DGM_castlen";
        public const string SpellKey = "DGM_castspell";    // for remote animation triggers
        public const string BreathName = "GaldrModerBreath_DGM";
        public const string ManaRayName = "GaldrManaRay_DGM";

        /// <summary>
        /// Reads a Humanoid's private m_currentAttack so the cast can tell whether the running
        /// swing is still the one Started captured.
        /// </summary>
        private static readonly HarmonyLib.AccessTools.FieldRef<Humanoid, Attack> CurrentAttack =
            HarmonyLib.AccessTools.FieldRefAccess<Humanoid, Attack>("m_currentAttack");

        /// <summary>
        /// Cloned from StaffIceShards' attack in Build; while it is null, Begin refuses every
        /// spell.
        /// </summary>
        private static Attack _template;
        /// <summary>
        /// Stays 4 when the cold breath item is missing.
        /// </summary>
        private static int _moderToolTier = 4;
        // last cast's spell, so remote clients know what beam to look for
        private static string _id = "dragon";
        /// <summary>
        /// Per-hit base damage of the cone, copied and scaled at each release.
        /// </summary>
        private static HitData.DamageTypes _moderDamage;
        private static HitData.DamageTypes _yagDamage;
        private static int _yagToolTier = 4;
        private static float _yagVelocity = 60f;    // m/s of a plasma bolt
        private static float _yagInterval = 0.1f;   // s between bursts

        // channel state
        private static bool _pending;
        /// <summary>
        /// Seconds since Begin; Update drops the pending cast after 0.5 s if no successful
        /// StartAttack has picked it up.
        /// </summary>
        private static float _pendingTime;
        private static bool _casting;      // the cast swing, until its close-down
        private static float _time;
        /// <summary>
        /// The swing's Attack instance as Started read it; KeepCasting and the cancel checks
        /// compare against it by reference.
        /// </summary>
        private static Attack _attack;
        /// <summary>
        /// The staff Begin was given: the cast cancels if another weapon is held, and runes are
        /// charged to it.
        /// </summary>
        private static ItemDrop.ItemData _staff;
        /// <summary>
        /// Camera forward at Begin, used only in Started's log; every shot recomputes its direction
        /// in BreathOrigin.
        /// </summary>
        private static Vector3 _aim;
        /// <summary>
        /// Set only by End, so the cast's own Abort gets past KeepCasting.
        /// </summary>
        private static bool _allowAbort;
        /// <summary>
        /// Sticky: it turns true on the first frame the player is in an attack and stays true until
        /// the next Started.
        /// </summary>
        private static bool _sawAttack;
        private static bool _breathing;    // breath out, until the channel is spent
        /// <summary>
        /// BreathLife of the live cone; it stays null for Mana Ray, so Breathe only aims when a
        /// cone exists.
        /// </summary>
        private static BreathLife _breath;
        /// <summary>
        /// Compared against _time, which restarts at 0 when the beam is released.
        /// </summary>
        private static float _nextShot;    // time of the ray's next bolt

        /// <summary>Whether a spell is one of the charged spells cast here.</summary>
        public static bool IsChannel(string id) {
            // Exact, case-sensitive ids; every other helper below treats any other id, null
            // included, as Dragon Breath.
            return id == "dragon" || id == "manaray" || id == "blight";
        }

        /// <summary>Each spell's display name.</summary>
        public static string NameOf(string id) {
            return id == "manaray" ? "Mana Ray"
                 : id == "blight" ? "Blight" : "Dragon Breath";
        }

        // How long each spell spends charging.
        public static float CastSeconds(string id) {
            return id == "manaray" ? PluginConfig.ManaCastSeconds.Value
                 : id == "blight" ? PluginConfig.BlightCastSeconds.Value
                 : PluginConfig.DragonCastSeconds.Value;
        }

        /// <summary>How long a spell's beam runs, once unleashed.</summary>
        private static float BeamSeconds(string id) {
            // Blight never reaches Breathe, because Update ends it at release, so only the two
            // beams need a time.
            return id == "manaray" ? PluginConfig.ManaBeamSeconds.Value
                 : PluginConfig.DragonBreathSeconds.Value;
        }

        /// <summary>Each spell's own charging clip.</summary>
        public static AudioClip ClipFor(string id) {
            // Blight shares Dragon Breath's StaffSkeleton clip.
            return id == "manaray" ? ManaClip : CastClip;
        }

        /// <summary>The colour of each spell.</summary>
        public static Color ColourFor(string id) {
            return id == "manaray" ? Pink
                 : id == "blight" ? Blight.Green : Frost;
        }

        /// <summary>How long a spell's sounds last: a configured time if
        /// it gives one, else its own clip's length.</summary>
        public static float SoundSecondsFor(string id) {
            // Mana Ray uses the configured seconds when positive, else the clip's length, else 1
            // s. For example, a setting of 0 with a 2.4 s clip gives 2.4. The other two return
            // their setting as it stands.
            if (id == "manaray") {
                float max = PluginConfig.ManaSoundSeconds.Value;
                return max > 0f ? max
                     : (ManaClip != null ? ManaClip.length : 1f);
            }
            return id == "blight" ? PluginConfig.BlightSoundSeconds.Value
                 : PluginConfig.DragonSoundSeconds.Value;
        }

        /// <summary>
        /// True from Begin until the pending window lapses or End runs, through charging and the
        /// whole beam; Begin refuses a new cast while it holds.
        /// </summary>
        public static bool Active {
            get { return _casting || _pending; }
        }

        /// <summary>
        ///   Borrows a staff attack for the cast swing, a charging
        ///   sound, and Moder's breath damage and effect.
        /// </summary>
        public static void Build() {
            GameObject shards = GaldrMagic.Tools.Prefabs.Find("StaffIceShards");
            Attack shards_attack = (shards != null)
                ? shards.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_attack
                : null;
            if (shards_attack != null) {
                // Cloned so the ice-shards staff's own attack is left as it was.
                _template = shards_attack.Clone();
                // With no attack type, projectile or spawn, the swing deals nothing itself. Its
                // effects are emptied and its costs zeroed, so holding a charge costs no eitr,
                // stamina or health. It is marked looping, and End finishes it through Abort.
                _template.m_attackType = Attack.AttackType.None;
                _template.m_attackProjectile = null;
                _template.m_spawnOnTrigger = null;
                _template.m_startEffect = new EffectList();
                _template.m_triggerEffect = new EffectList();
                _template.m_hitEffect = new EffectList();
                _template.m_hitTerrainEffect = new EffectList();
                _template.m_attackEitr = 0f;
                _template.m_attackStamina = 0f;
                _template.m_attackHealth = 0f;
                _template.m_attackHealthPercentage = 0f;
                _template.m_attackAdrenaline = 0f;
                _template.m_requiresReload = false;
                _template.m_consumeItem = false;
                _template.m_loopingAttack = true;
            }

            // the charging sound, off an existing staff
            GameObject skeleton = GaldrMagic.Tools.Prefabs.Find("StaffSkeleton");
            Attack skeleton_attack = (skeleton != null)
                ? skeleton.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_attack
                : null;
            string clip_source = null;
            EffectList[] effect_lists = (skeleton_attack != null)
                ? new[] { skeleton_attack.m_startEffect, skeleton_attack.m_triggerEffect }
                : new EffectList[0];
            // Takes the first clip found across start then trigger effects: once CastClip is set,
            // the check below skips every later effect.
            foreach (EffectList list in effect_lists) {
                EffectList.EffectData[] effects = list?.m_effectPrefabs ?? new EffectList.EffectData[0];
                foreach (EffectList.EffectData effect in effects) {
                    if (CastClip != null || effect?.m_prefab == null) {
                        continue;
                    }
                    // Within one effect a ZSFX clip is preferred; the AudioSource is only tried
                    // when the ZSFX gives none. The true argument includes inactive children.
                    ZSFX sfx = effect.m_prefab.GetComponentInChildren<ZSFX>(true);
                    if (sfx != null && sfx.m_audioClips != null && sfx.m_audioClips.Length > 0) {
                        CastClip = sfx.m_audioClips[0];
                        clip_source = effect.m_prefab.name;
                        continue;
                    }
                    AudioSource source = effect.m_prefab.GetComponentInChildren<AudioSource>(true);
                    if (source != null && source.clip != null) {
                        CastClip = source.clip;
                        clip_source = effect.m_prefab.name;
                    }
                }
            }

            BuildManaRay();
            Blight.Build();

            // Moder's breath strikes with the dragon's own damage and
            // tool tier, off the creature's cold breath item; its
            // attack is only logged.
            GameObject breath_item = GaldrMagic.Tools.Prefabs.Find("dragon_coldbreath");
            ItemDrop.ItemData.SharedData breath_data = (breath_item != null)
                ? breath_item.GetComponent<ItemDrop>()?.m_itemData?.m_shared
                : null;
            if (breath_data != null) {
                // The cone hits with the creature's own damage and tool tier, scaled later by
                // staff level and armour.
                _moderDamage = breath_data.m_damages;
                _moderToolTier = breath_data.m_toolTier;
                Attack attack = breath_data.m_attack;
                Log.Debug(string.Format(
                    "Moder's breath (dragon_coldbreath): damage frost {0:0.#}, blunt {1:0.#}, pierce {2:0.#}, " +
                    "slash {3:0.#}, chop {4:0.#}, pickaxe {5:0.#}, spirit {6:0.#}, tool tier {7}, total {8:0.#}; " +
                    "attack type {9}, range {10:0.#}, angle {11:0.#}, ray width {12:0.##}, " +
                    "projectile '{13}', trigger effects {14}, start effects {15}",
                    breath_data.m_damages.m_frost, breath_data.m_damages.m_blunt, breath_data.m_damages.m_pierce,
                    breath_data.m_damages.m_slash, breath_data.m_damages.m_chop, breath_data.m_damages.m_pickaxe,
                    breath_data.m_damages.m_spirit, breath_data.m_toolTier, breath_data.m_damages.GetTotalDamage(),
                    attack?.m_attackType, attack?.m_attackRange, attack?.m_attackAngle, attack?.m_attackRayWidth,
                    attack?.m_attackProjectile?.name, Names(attack?.m_triggerEffect), Names(attack?.m_startEffect)));
            } else {
                // The fallback gives 80 frost per hit, and the tool tier stays at its default of
                // 4.
                _moderDamage = new HitData.DamageTypes { m_frost = 80f };
                Log.Warning("Moder's breath item (dragon_coldbreath) not found; Moder's Breath does 80 frost per hit.");
            }

            // the creature's own breath, as a networked cast effect
            GameObject breath =
                GaldrMagic.Tools.Prefabs.Find("vfx_dragon_coldbreath");
            if (breath != null) {
                Breath = PrefabManager.Instance.CreateClonedPrefab(BreathName, breath);
                // With its timed destruction removed, the clone's life is left to BreathLife,
                // which Breathe stops through StopNow.
                foreach (TimedDestruction destruction in Breath.GetComponentsInChildren<TimedDestruction>(true)) {
                    UnityEngine.Object.DestroyImmediate(destruction);
                }
                // Adds a ZNetView if missing and makes it non-persistent, and syncs position and
                // rotation so other clients see the cone turn as it is re-aimed.
                ZNetView view = Breath.GetComponent<ZNetView>();
                if (view == null) {
                    view = Breath.AddComponent<ZNetView>();
                }
                view.m_persistent = false;
                ZSyncTransform sync = Breath.GetComponent<ZSyncTransform>();
                if (sync == null) {
                    sync = Breath.AddComponent<ZSyncTransform>();
                }
                sync.m_syncPosition = true;
                sync.m_syncRotation = true;
                Breath.AddComponent<BreathLife>();
                // Registered with Jotunn's PrefabManager so that instances can be spawned at
                // runtime.
                PrefabManager.Instance.AddPrefab(Breath);
            }
            Log.Debug("Dragon Breath: cast " + (_template != null
                ? "'" + _template.m_attackAnimation + "' from StaffIceShards"
                : "MISSING")
                + ", sound " + (CastClip != null
                    ? string.Format("'{0}' ({1:0.##} s) from {2}", CastClip.name, CastClip.length, clip_source)
                    : "none found")
                + ", breath " + (Breath != null ? "GaldrModerBreath_DGM (clone of vfx_dragon_coldbreath)" : "MISSING"));
        }

        /// <summary>
        /// Joins effect prefab names with "/" for the log, and gives "none" for a null or empty
        /// list.
        /// </summary>
        private static string Names(EffectList list) {
            var names = new System.Collections.Generic.List<string>();
            EffectList.EffectData[] effects = list?.m_effectPrefabs ?? new EffectList.EffectData[0];
            foreach (EffectList.EffectData effect in effects) {
                if (effect?.m_prefab != null) {
                    names.Add(effect.m_prefab.name);
                }
            }
            return names.Count > 0 ? string.Join("/", names) : "none";
        }

        /// <summary>
        ///   The goblin-king taunt's sound, the Yagluth's beam item's
        ///   damage, and the beam's projectile cloned pink - a stream
        ///   of bolts, the way Yagluth's own beam travels.
        /// </summary>
        private static void BuildManaRay() {
            GameObject taunt = GaldrMagic.Tools.Prefabs.Find("sfx_goblinking_taunt");
            ZSFX taunt_sfx = (taunt != null)
                ? taunt.GetComponentInChildren<ZSFX>(true) : null;
            // First ZSFX clip of the taunt, else its AudioSource clip; null when the taunt is
            // missing, which SoundSecondsFor covers.
            ManaClip = (taunt_sfx != null && taunt_sfx.m_audioClips != null && taunt_sfx.m_audioClips.Length > 0)
                ? taunt_sfx.m_audioClips[0]
                : taunt?.GetComponentInChildren<AudioSource>(true)?.clip;

            // Yagluth's plasma beam item: its damage is the per-bolt
            // damage, its projectile the bolt
            GameObject yag_beam = GaldrMagic.Tools.Prefabs.Find("GoblinKing_Beam");
            ItemDrop.ItemData.SharedData yag_data = (yag_beam != null)
                ? yag_beam.GetComponent<ItemDrop>()?.m_itemData?.m_shared : null;
            Attack yag_attack = yag_data?.m_attack;
            // The beam attack's own projectile, else the projectile_beam prefab; it may still be
            // null, and then ManaRay is never built.
            GameObject yag_bolt = (yag_attack?.m_attackProjectile != null)
                ? yag_attack.m_attackProjectile
                : GaldrMagic.Tools.Prefabs.Find("projectile_beam");
            if (yag_data != null) {
                _yagDamage = yag_data.m_damages;
                _yagToolTier = yag_data.m_toolTier;
                if (yag_attack != null) {
                    // the bolts' own velocity and interval
                    _yagVelocity = yag_attack.m_projectileVel > 0f ? yag_attack.m_projectileVel : _yagVelocity;
                    _yagInterval = yag_attack.m_burstInterval > 0.01f ? yag_attack.m_burstInterval : _yagInterval;
                }
                Log.Debug(string.Format(
                    "Yagluth's beam (GoblinKing_Beam): damage fire {0:0.#}, blunt {1:0.#}, pierce {2:0.#}, slash {3:0.#}, " +
                    "chop {4:0.#}, pickaxe {5:0.#}, spirit {6:0.#}, lightning {7:0.#}, total {8:0.#}, tool tier {9}; " +
                    "attack {10} '{11}', projectile '{12}' x{13} bursts {14} every {15:0.###} s, velocity {16:0.#}",
                    yag_data.m_damages.m_fire, yag_data.m_damages.m_blunt, yag_data.m_damages.m_pierce,
                    yag_data.m_damages.m_slash, yag_data.m_damages.m_chop, yag_data.m_damages.m_pickaxe,
                    yag_data.m_damages.m_spirit, yag_data.m_damages.m_lightning, yag_data.m_damages.GetTotalDamage(),
                    yag_data.m_toolTier, yag_attack?.m_attackType, yag_attack?.m_attackAnimation,
                    yag_bolt?.name, yag_attack?.m_projectiles, yag_attack?.m_projectileBursts,
                    yag_attack?.m_burstInterval, yag_attack?.m_projectileVel));
            } else {
                // The fallback gives 30 fire and 30 pierce per bolt, and the tool tier stays at 4.
                _yagDamage = new HitData.DamageTypes { m_fire = 30f, m_pierce = 30f };
                Log.Warning("Yagluth's beam (GoblinKing_Beam) not found; Mana Ray does 30 fire + 30 pierce per bolt.");
            }
            if (yag_bolt != null) {
                ManaRay = PrefabManager.Instance.CreateClonedPrefab(ManaRayName, yag_bolt);
                ArcaneNova.TintFully(ManaRay, Pink);
                PrefabManager.Instance.AddPrefab(ManaRay);
            }
            Log.Debug("Mana Ray: beam " + (ManaRay != null
                ? "GaldrManaRay_DGM (pink clone of " + yag_bolt.name + ")"
                : "MISSING")
                + ", sound " + (ManaClip != null
                    ? string.Format("'{0}' ({1:0.##} s)", ManaClip.name, ManaClip.length)
                    : "none found")
                + ", " + string.Format("a bolt every {0:0.###} s at {1:0.#} m/s", _yagInterval, _yagVelocity));
        }

        // ------------------------------------------------------------------
        // the cast

        /// <summary>
        ///   Starts the chosen spell's cast swing.  Ammo is taken at the
        ///   release, so a cast cut short costs nothing.
        /// </summary>
        public static bool Begin(Player player, ItemDrop.ItemData staff, bool alt, string id) {
            // The charged spells have no alternative cast; the player is told so and nothing
            // starts.
            if (alt) {
                player.Message(MessageHud.MessageType.Center, "$msg_dgm_noalt");
                return false;
            }
            // Refuses while a cast is pending or running, without the swing template, or when the
            // chosen spell's prefab was not built.
            if (Active || _template == null
                || (id == "manaray" ? ManaRay == null
                  : id == "blight" ? Blight.Bolt == null
                  : Breath == null)) {
                return false;
            }
            // At least one rune must be loaded, but none is taken here; the spell's release takes
            // it.
            if (GaldrStaff.Ammo(staff, id) <= 0) {
                player.Message(MessageHud.MessageType.Center, "$msg_dgm_noammo");
                return false;
            }
            // Puts a fresh template clone and the Elemental Magic skill on the staff's shared
            // data, so the next swing with it is the cast swing.
            staff.m_shared.m_attack = _template.Clone();
            staff.m_shared.m_skillType = Skills.SkillType.ElementalMagic;
            _staff = staff;
            _id = id;
            Camera cam = Utils.GetMainCamera();
            _aim = (cam != null) ? cam.transform.forward : player.transform.forward;
            // Opens a 0.5 s window for the StartAttack postfix; until it fires, the cast is only
            // pending.
            _pending = true;
            _pendingTime = 0f;
            return true;
        }

        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.StartAttack))]
        [HarmonyPostfix]
        private static void Started(Humanoid __instance, bool __result) {
            // Only the local player's swing counts. Pending is cleared either way, so a
            // StartAttack that fails drops the cast at no cost.
            if (!_pending || __instance != Player.m_localPlayer) {
                return;
            }
            _pending = false;
            if (!__result) {
                return;
            }
            Log.Guard("DragonCast.Started", () => {
                Player player = (Player)__instance;
                // The Attack instance now running; later frames compare against it to spot a swing
                // that was replaced.
                _attack = CurrentAttack(player);
                _casting = true;
                _breathing = false;
                _breath = null;
                _allowAbort = false;
                _sawAttack = false;
                _time = 0f;
                ZDO zdo = player.GetComponent<ZNetView>()?.GetZDO();
                if (zdo != null) {
                    // Phase 1 marks charging; Fire and FireManaRay set 2 and End resets it to 0.
                    zdo.Set(CastKey, ZNet.instance.GetTime().Ticks);
                    zdo.Set(CastLengthKey, CastSeconds(_id));
                    zdo.Set(SpellKey, _id);
                    zdo.Set(PhaseKey, 1);
                }
                Log.Debug(string.Format("Moder's Breath: casting, aim {0}", _aim));
            });
        }

        /// <summary>
        ///   Keeps the cast swing from being aborted while casting.
        ///   Let through only for our own Abort at the end.
        /// </summary>
        [HarmonyPatch(typeof(Attack), nameof(Attack.Abort))]
        [HarmonyPrefix]
        private static bool KeepCasting(Attack __instance) {
            // Blocks Abort only on the captured swing, only while casting and only until End sets
            // _allowAbort; every other attack aborts normally.
            return !_casting || _allowAbort || __instance != _attack;
        }

        /// <summary>
        ///   Drives the cast: watches the swing, cancels it when the
        ///   wielder breaks off, and releases the spell when charged.
        /// </summary>
        public static void Update(float dt) {
            if (_pending) {
                _pendingTime += dt;
                // StartAttack never confirmed the cast within half a second, so the pending cast
                // is dropped.
                if (_pendingTime > 0.5f) {
                    _pending = false;
                }
            }
            if (!_casting) {
                return;
            }
            Player player = Player.m_localPlayer;
            // With no local player, the state is dropped without End, so no ZDO is touched.
            if (player == null) {
                _casting = false;
                _breathing = false;
                return;
            }
            _time += dt;
            _sawAttack |= player.InAttack();

            // Once released, the charge's cancel rules stop applying: moving or staggering does
            // not end a beam, only what Breathe checks.
            if (_breathing) {
                Breathe(player);
                return;
            }

            // Checked in order, and the first reason found is logged. Movement means move input
            // above 0.1, running, dodging or leaving the ground.
            string cancel = null;
            if (player.IsDead()) {
                cancel = "died";
            } else if (player.IsStaggering()) {
                cancel = "staggered";
            } else if (player.GetMoveDir().magnitude > 0.1f
                       || player.IsRunning() || player.InDodge() || !player.IsOnGround()) {
                cancel = "moved";
            } else if (player.GetCurrentWeapon() != _staff) {
                cancel = "staff put away";
            } else if (CurrentAttack(player) != _attack
                       || (_sawAttack && !player.InAttack())
                       || (!_sawAttack && _time > 1f)) {
                cancel = "the cast stopped";
            }
            if (cancel != null) {
                // End runs before any UseAmmo call, so a cancelled cast spends no rune.
                End(player);
                player.Message(MessageHud.MessageType.Center, "$msg_dgm_castcancel");
                Log.Debug(NameOf(_id) + " cancelled (" + cancel + "); no rune used");
                return;
            }
            // For example, with a 2 s charge this passes on the first frame _time reaches 2.
            // Blight throws once, spends its rune and ends at once; the beams reset _time to 0 and
            // switch to breathing.
            if (_time >= CastSeconds(_id)) {
                if (_id == "manaray") {
                    FireManaRay(player);
                } else if (_id == "blight") {
                    Blight.Throw(player, _staff, BreathOrigin(player, out Vector3 dir), dir);
                    SpellRunes.UseAmmo(_staff, "blight");
                    player.RaiseSkill(Skills.SkillType.ElementalMagic, 2f);
                    End(player);
                } else {
                    Fire(player);
                }
            }
        }

        /// <summary>
        ///   One frame of the channelled beam: re-aim the breath, keep
        ///   firing Mana Ray, and end when the beam's time is up, the
        ///   wielder dies or the staff is put away.
        /// </summary>
        private static void Breathe(Player player) {
            // The end reasons are found first, but the cone is still aimed this frame before it is
            // stopped.
            string end = null;
            if (player.IsDead()) {
                end = "died";
            } else if (player.GetCurrentWeapon() != _staff) {
                end = "staff put away";
            } else if (_time >= BeamSeconds(_id)) {
                end = "done";
            }
            if (_breath != null) {
                Vector3 dir;
                _breath.Aim(BreathOrigin(player, out dir), dir);
            }
            // For example, with a 0.1 s interval and the first frame after release lasting 0.25 s,
            // bolts for 0, 0.1 and 0.2 all fire and _nextShot becomes 0.3. No bolt fires on the
            // frame the beam ends.
            if (end == null && _id == "manaray") {
                // a bolt every _yagInterval s, catching up on long
                // frames rather than losing a bolt
                while (_time >= _nextShot) {
                    _nextShot += _yagInterval;
                    Log.Guard("ManaRay.Shoot", () => ShootRay(player));
                }
            }
            if (end != null) {
                if (_breath != null) {
                    _breath.StopNow();
                }
                End(player);
                Log.Debug(NameOf(_id) + " ended (" + end + ")");
            }
        }

        /// <summary>
        ///   Where the hex is and where it faces: the wielder's
        ///   horizontal facing, tilted by the camera's elevation so the
        ///   stream rises where the wielder looks up and falls where
        ///   they look down.
        /// </summary>
        private static Vector3 BreathOrigin(Player player, out Vector3 dir) {
            Camera cam = Utils.GetMainCamera();
            // The horizontal heading comes from the player's body, not the camera; it falls back
            // to world forward when the body points almost straight up or down.
            Vector3 hor = Vector3.ProjectOnPlane(player.transform.forward, Vector3.up);
            hor = hor.sqrMagnitude > 0.0001f ? hor.normalized : Vector3.forward;
            // Pitch is taken from the camera's forward y; the clamp keeps Asin within its domain.
            // For example, y = 0.5 gives 30°, so dir = hor·0.866 + up·0.5, which has unit length
            // because hor is normalized.
            float pitch = (cam != null) ? Mathf.Asin(Mathf.Clamp(cam.transform.forward.y, -1f, 1f)) : 0f;
            dir = hor * Mathf.Cos(pitch) + Vector3.up * Mathf.Sin(pitch);
            // Blight uses Dragon Breath's start offset; the origin is pushed along dir by it.
            float start = _id == "manaray" ? PluginConfig.ManaStartOffset.Value
                                           : PluginConfig.DragonStartOffset.Value;
            return player.transform.TransformPoint(HexLocal) + dir * start;
        }

        /// <summary>
        /// Clears the cast, lets its own Abort through, and aborts the swing only if the captured
        /// one is still current. It then zeroes the ZDO's start time and phase, and leaves _id as
        /// the last spell.
        /// </summary>
        private static void End(Player player) {
            _casting = false;
            _breathing = false;
            _breath = null;
            _allowAbort = true;
            if (CurrentAttack(player) == _attack && _attack != null) {
                _attack.Abort();
            }
            _attack = null;
            ZDO zdo = player.GetComponent<ZNetView>()?.GetZDO();
            if (zdo != null) {
                zdo.Set(CastKey, 0L);
                zdo.Set(PhaseKey, 0);
            }
        }

        // ------------------------------------------------------------------
        // release: Mana Ray first - the channelled beam that fires
        // bolts; then Dragon Breath - the channelled cone hex

        /// <summary>Starts Mana Ray's beam: takes the rune and sets each
        ///   bolt's damage by the staff's level and the wielder's
        ///   armour.</summary>
        private static void FireManaRay(Player player) {
            // Damage is fixed once at release: a copy of Yagluth's bolt damage times the level's
            // power and the armour bonus. For example, 60 total at power 1.5 and bonus 1.0 gives
            // 90 per bolt.
            int level = GaldrStaff.LevelOf(_staff);
            SpellSettings spell = PluginConfig.Spell["manaray"];
            _rayDamage = _yagDamage.Clone();
            _rayDamage.Modify(spell.PowerAt(false, level) * SpellBook.ArmourBonus(player));
            SpellRunes.UseAmmo(_staff, "manaray");
            player.RaiseSkill(Skills.SkillType.ElementalMagic, 2f);
            _breathing = true;
            _time = 0f;
            _nextShot = 0f;     // the first bolt goes off at once
            ZDO zdo = player.GetComponent<ZNetView>()?.GetZDO();
            if (zdo != null) {
                zdo.Set(PhaseKey, 2);
            }
            Log.Debug(string.Format("Mana Ray: firing for {0:0.#} s, {1:0} damage per bolt",
                PluginConfig.ManaBeamSeconds.Value, _rayDamage.GetTotalDamage()));
        }

        /// <summary>
        /// Phase shared in the ZDO: 0 idle, 1 charging, 2 released.
        /// </summary>
        public const string PhaseKey = "DGM_castphase";
        /// <summary>
        /// Set at each Mana Ray release and cloned into every bolt.
        /// </summary>
        private static HitData.DamageTypes _rayDamage;

        /// <summary>Fires one pink bolt with Yagluth's tool tier and
        ///   velocity and the damage set at release, scaled to the
        ///   spell's size.</summary>
        private static void ShootRay(Player player) {
            Vector3 origin = BreathOrigin(player, out Vector3 dir);
            // The origin and direction are recomputed for each bolt, so the stream follows the
            // wielder's facing and look.
            GameObject ray = UnityEngine.Object.Instantiate(ManaRay, origin, Quaternion.LookRotation(dir));
            Projectile projectile = ray.GetComponent<Projectile>();
            if (projectile == null) {
                return;  // a beam prefab without its projectile: nothing to shoot it on
            }
            // Each bolt gets its own damage clone, so the hits share no damage object.
            var hit = new HitData {
                m_damage = _rayDamage.Clone(),
                m_toolTier = (short) _yagToolTier,
                m_skill = Skills.SkillType.ElementalMagic,
                m_pushForce = 2f
            };
            hit.SetAttacker(player);
            float size = PluginConfig.Spell["manaray"].SizeAt(
                false, GaldrStaff.LevelOf(_staff));
            // A size of 1 needs no rescale.
            if (!Mathf.Approximately(size, 1f)) {
                Scaling.Apply(ray, size);
            }
            // The velocity is the unit direction times the bolt speed read off Yagluth's beam, or
            // 60 m/s.
            projectile.Setup(player, dir * _yagVelocity, -1f, hit, _staff, null);
        }

        /// <summary>
        /// Releases Dragon Breath. If the cone has no BreathLife, the rune is still spent and the
        /// breathing phase runs for its time with nothing to aim.
        /// </summary>
        private static void Fire(Player player) {
            int level = GaldrStaff.LevelOf(_staff);
            SpellSettings spell = PluginConfig.Spell["dragon"];
            float size = spell.SizeAt(false, level);
            Vector3 origin = BreathOrigin(player, out Vector3 dir);
            GameObject effect = UnityEngine.Object.Instantiate(
                Breath, origin, Quaternion.LookRotation(dir));
            if (!Mathf.Approximately(size, 1f)) {
                Scaling.Apply(effect, size);
            }
            _breath = effect.GetComponent<BreathLife>();
            if (_breath != null) {
                HitData.DamageTypes damage = _moderDamage.Clone();
                // the cone's hits carry the level's worth and this
                // wielder's armour weight (each on the spell's own
                // terms; see SpellBook.ArmourBonus)
                damage.Modify(spell.PowerAt(false, level) * SpellBook.ArmourBonus(player));
                // Range and width scale with the spell's size, but the angle does not; for
                // example, a 10 m range at size 1.5 reaches 15 m.
                _breath.Arm(player, damage, _moderToolTier,
                    PluginConfig.DragonRange.Value * size, PluginConfig.DragonAngle.Value,
                    PluginConfig.DragonWidth.Value * size, PluginConfig.DragonHitInterval.Value);
            }
            // the wielder takes the rune cost now, at release
            SpellRunes.UseAmmo(_staff, "dragon");
            player.RaiseSkill(Skills.SkillType.ElementalMagic, 2f);
            // A positive setting puts Frost on the wielder for that many seconds; 0 or less skips
            // it.
            float frost = PluginConfig.DragonSelfFrost.Value;
            if (frost > 0f) {
                StatusEffect status = player.GetSEMan().AddStatusEffect("Frost".GetStableHashCode(), true, 0, 0f);
                if (status != null) {
                    status.m_ttl = frost;
                }
            }
            _breathing = true;
            // Restarts the clock, so BeamSeconds counts from release, not from the start of the
            // charge.
            _time = 0f;
            ZDO zdo = player.GetComponent<ZNetView>()?.GetZDO();
            if (zdo != null) {
                zdo.Set(PhaseKey, 2);  // the stream is out
            }
            Log.Debug(string.Format("Dragon Breath: breathing for {0:0.#} s, {1:0} damage per hit",
                PluginConfig.DragonBreathSeconds.Value,
                _moderDamage.GetTotalDamage() * spell.PowerAt(false, level)));
        }
    }
}
