/*
 * Runs a two-sided ritual on the local client each frame: a caster machine (`_phase` 0, 1, 2), a
 * target machine (`_state` 0, 1, 2) and a weather switch. Each machine keeps its own static fields
 * and publishes its state on the local player's ZDO under the `DGM_rit_*` keys, and each client
 * reads other players' ZDOs to see who is aiming, who is locked on and who is rising or flying.
 * `Begin` arms a pending flag and swaps in the channel attack; the `StartAttack` postfix then
 * captures the attack the game created, and `Update` drives the machines from there. Harmony
 * patches on abort, rotation, physics, damage, status effects, controls, HUD and environment carry
 * out the ritual's effects while the fields say a channel or flight is running.
 */
using System;
using System.Globalization;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using TMPro;
using UnityEngine.UI;
using GaldrMagic.Tools;
using GaldrMagic.Staff;
using CoreParsing = GaldrMagic.Core.Parsing;

namespace GaldrMagic.Magic
{
    /// <summary>Blood ritual.</summary>
    /// <remarks>
    /// <para>Casters hold the staff's secondary attack as a channel and aim it at a friendly
    /// player. When two or more casters within range are locked onto the same player, that
    /// player is lifted above the spot and then takes flight as an astral projection: his body
    /// stays behind as a copy, he is immune, and he can fire blood lightning.</para>
    /// <para>While anyone near a ritual is being lifted or flying, the weather turns into a
    /// red storm.</para>
    /// </remarks>
    [HarmonyPatch]
    internal static class BloodRitual
    {
        /// <summary>The state the caster is in, as a number, for every machine to read: 0, nothing;
        /// 1, aiming; 2, locked onto a target.</summary>
        public const string PhaseKey = "DGM_rit_phase";
        /// <summary>
        /// Point where the caster's beam ends, written every aiming frame as a `Vector3`.
        /// </summary>
        public const string AimKey = "DGM_rit_aim";
        /// <summary>
        /// ZDOID of the player this caster is locked onto, or `ZDOID.None`; the target's client
        /// compares it with its own id.
        /// </summary>
        public const string TargetKey = "DGM_rit_target";
        /// <summary>
        /// Network time in ticks at the moment of locking on.
        /// </summary>
        public const string LockTimeKey = "DGM_rit_locked";
        /// <summary>The ritual's centre, saved on the player so that leaving mid-flight returns
        /// him there.</summary>
        private const string ReturnKey = "ValvoVex.GaldrMagic.ritualReturn";

        /// <summary>
        /// Target side, read by other clients: state 0/1/2, lift fraction 0..1, the ritual's
        /// centre, and the ZDOID of the copy left behind.
        /// </summary>
        public const string StateKey = "DGM_rit_state";
        public const string LiftKey = "DGM_rit_lift";
        public const string CentreKey = "DGM_rit_centre";
        public const string CopyKey = "DGM_rit_copy";

        /// <summary>
        /// Name of the cloned environment added to `EnvMan` and returned by `StormOverride`.
        /// </summary>
        public const string EnvName = "GaldrBloodThunder";

        /// <summary>The channel the casters run, cloned from the ice staff's attack.</summary>
        private static Attack _template;

        /// <summary>The bolt the flying target fires, and its damage.</summary>
        private static Attack _thunder;
        private static HitData.DamageTypes _thunderDamage;

        /// <summary>0: not channeling. 1: channeling and aiming. 2: locked onto a target.</summary>
        private static int _phase;

        /// <summary>
        /// Set by `Begin` and cleared by `Started` or after 0.5 s in `Update`, so only a
        /// `StartAttack` soon after `Begin` is taken as the channel.
        /// </summary>
        private static bool _pending;
        private static float _pendingTime;
        /// <summary>
        /// The exact `Attack` instance the game started; the channel is recognised by reference
        /// equality with it.
        /// </summary>
        private static Attack _attack;
        private static ItemDrop.ItemData _staff;
        /// <summary>
        /// True only from `StopCaster` until the next channel starts, so that the ritual's own
        /// `Abort` call gets past `KeepChannel`.
        /// </summary>
        private static bool _allowAbort;
        /// <summary>
        /// Latched true once the player is seen in an attack; before that, up to 1 s of not
        /// attacking is tolerated.
        /// </summary>
        private static bool _sawAttack;
        private static float _time;
        /// <summary>
        /// `Time.time` before which `Begin` refuses and shows the remaining seconds.
        /// </summary>
        private static float _cooldownUntil;
        /// <summary>
        /// Seconds until a foe in the beam may be hurt again; it only counts down while aiming.
        /// </summary>
        private static float _damageTick;
        private static ZDOID _target = ZDOID.None;
        /// <summary>0: nothing. 1: being lifted. 2: flying.</summary>
        private static int _state;
        /// <summary>
        /// Seconds spent being lifted, turned into a 0..1 fraction by `UpdateTarget` and `Hold`.
        /// </summary>
        private static float _lift;
        /// <summary>
        /// Where the target stood when the lift began; lift, leash, range checks and the saved
        /// return point all refer to it.
        /// </summary>
        private static Vector3 _centre;
        private static Character _copy;
        /// <summary>
        /// `Time.time` from which the next blood-lightning volley may fire.
        /// </summary>
        private static float _thunderReady;
        /// <summary>
        /// Whether the storm override is on now; `UpdateWeather` only writes it when the wanted
        /// value differs.
        /// </summary>
        private static bool _forced;

        /// <summary>
        /// The hint overlay, built on first need by `UpdateHint` and then shown or hidden.
        /// </summary>
        private static GameObject _hintCanvas;
        private static TextMeshProUGUI _hint;

        /// <summary>
        /// Reads the private field the game stores the running attack in; it is used both to
        /// capture the channel and to see whether it is still the one running.
        /// </summary>
        private static readonly AccessTools.FieldRef<Humanoid, Attack> CurrentAttack =
            AccessTools.FieldRefAccess<Humanoid, Attack>("m_currentAttack");
        /// <summary>
        /// Write access to the player's private debug-fly flag, switched on for the flight and off
        /// at its end.
        /// </summary>
        private static readonly AccessTools.FieldRef<Player, bool> DebugFly =
            AccessTools.FieldRefAccess<Player, bool>("m_debugFly");

        /// <summary>
        /// Layers the beam can hit: world geometry, building pieces and characters.
        /// </summary>
        private static readonly int AimMask = LayerMask.GetMask(
            "Default", "static_solid", "terrain", "piece",
            "character", "character_net", "character_noenv");

        /// <summary>
        /// Must be called before vanilla prefabs load; `Build` removes its own handler at its
        /// start, so it runs once.
        /// </summary>
        public static void Register()
        {
            PrefabManager.OnVanillaPrefabsAvailable += Build;
        }

        private static void Build()
        {
            PrefabManager.OnVanillaPrefabsAvailable -= Build;
            Log.Guard("BloodRitual.Build", () =>
            {
                // The ice staff's attack is the base of the channel; if the prefab or any link to
                // its attack is missing, `_template` stays null and `Begin` always refuses.
                GameObject channelPrefab = Tools.Prefabs.Find("StaffIceShards");
                Attack channel = channelPrefab != null
                    ? channelPrefab.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_attack : null;
                if (channel != null)
                {
                    // The settings below are written to the clone and not to the prefab's own
                    // attack.
                    _template = channel.Clone();
                    _template.m_attackType = Attack.AttackType.None;
                    // The channel fires nothing itself.
                    _template.m_attackProjectile = null;
                    _template.m_spawnOnTrigger = null;
                    _template.m_startEffect = new EffectList();
                    _template.m_triggerEffect = new EffectList();
                    _template.m_hitEffect = new EffectList();
                    _template.m_hitTerrainEffect = new EffectList();
                    // Every per-use cost is zeroed; the Eitr drain is charged per frame in
                    // `UpdateCaster`.
                    _template.m_attackEitr = 0f;
                    _template.m_attackStamina = 0f;
                    _template.m_attackHealth = 0f;
                    _template.m_attackHealthPercentage = 0f;
                    // The ritual drains its own Eitr over time; the attack itself costs nothing.
                    _template.m_requiresReload = false;
                    _template.m_consumeItem = false;
                    // Held, it goes again when it would finish.
                    _template.m_loopingAttack = true;
                }

                /* What the flying target fires with: the blood thunder staff's attack and damage. */
                GameObject boltPrefab = Tools.Prefabs.Find("StaffThunderBlood");
                // If the blood thunder staff is missing, `_thunder` stays null and `Thunder` fires
                // nothing.
                ItemDrop.ItemData.SharedData boltData = boltPrefab != null
                    ? boltPrefab.GetComponent<ItemDrop>()?.m_itemData?.m_shared : null;
                if (boltData != null)
                {
                    _thunder = boltData.m_attack;
                    _thunderDamage = boltData.m_damages;
                }

                // One log line shows which of the two sources was found, with `MISSING` standing
                // for either that was not.
                Log.Debug("Blood ritual: channel " + (_template != null ? _template.m_attackAnimation : "MISSING")
                    + ", thunder attack " + (_thunder?.m_attackProjectile != null ? _thunder.m_attackProjectile.name : "MISSING"));
            });
        }

        /// <summary>
        /// Returns true only when the staff has been armed with a fresh channel attack and the next
        /// `StartAttack` is awaited. It refuses while a channel is pending or running, while the
        /// local player is being lifted or flying, during cooldown, or when Eitr is below a fifth
        /// of the per-second drain with a floor of 0.01; with `RitualEitr` 10, that is 2 Eitr.
        /// </summary>
        public static bool Begin(Player player, ItemDrop.ItemData staff)
        {
            if (_phase != 0 || _pending || _template == null || _state != 0)
            {
                Log.Info($"Blood ritual: not started (phase {_phase}, pending {_pending}, channel {(_template != null ? "ok" : "MISSING")}, lift state {_state})");
                return false;
            }

            // Remaining cooldown in seconds, shown rounded up: 2.3 s left shows as 3.
            float cd = _cooldownUntil - Time.time;
            if (cd > 0f)
            {
                player.Message(MessageHud.MessageType.Center,
                    Localization.instance.Localize("$msg_dgm_cooldown", "Chain Lightning", Mathf.CeilToInt(cd).ToString()));
                return false;
            }

            if (!player.HaveEitr(Mathf.Max(0.01f, PluginConfig.RitualEitr.Value * 0.2f)))
            {
                player.Message(MessageHud.MessageType.Center, "$msg_dgm_ritual_eitr");
                return false;
            }

            // A new clone each time, so a channel never shares an `Attack` instance with an
            // earlier one; the instance captured in `Started` is compared by reference.
            staff.m_shared.m_secondaryAttack = _template.Clone();
            staff.m_shared.m_skillType = Skills.SkillType.ElementalMagic;
            _staff = staff;
            _pending = true;
            _pendingTime = 0f;
            return true;
        }

        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.StartAttack))]
        [HarmonyPostfix]
        private static void Started(Humanoid __instance, bool __result)
        {
            // Only the local player's attack, and only while armed; every other `StartAttack`
            // passes untouched.
            if (!_pending || __instance != Player.m_localPlayer) return;
            // Cleared whatever the result, so a refused start cannot capture some later, unrelated
            // attack.
            _pending = false;

            if (!__result)
            {
                Log.Info("Blood ritual: the game refused the channel (StartAttack returned false; another mod's StartAttack patch?)");
                return;
            }

            // Read after the game has run `StartAttack`, so this is the attack it actually created
            // from the cloned template.
            _attack = CurrentAttack(__instance);
            Log.Info("Blood ritual: channel started (" + (_attack != null ? _attack.m_attackAnimation : "no attack") + ")");
            _phase = 1;
            _time = 0f;
            _sawAttack = false;
            _allowAbort = false;
            _target = ZDOID.None;
            // Publishes phase 1 and no target so other clients stop counting this player as locked
            // on.
            SetCaster((Player)__instance);
        }

        /// <summary>Hold means hold. Every other reason to stop stops; wanting to stop doesn't.</summary>
        [HarmonyPatch(typeof(Attack), nameof(Attack.Abort))]
        [HarmonyPrefix]
        private static bool KeepChannel(Attack __instance) => _phase == 0 || _allowAbort || __instance != _attack;

        /// <summary>
        /// Writes this client's phase and target to its own ZDO; the target's client reads them in
        /// `Casters`. Without a valid ZDO nothing is shared.
        /// </summary>
        private static void SetCaster(Player p)
        {
            var zdo = Zdo(p);
            if (zdo == null) return;
            zdo.Set(PhaseKey, _phase);
            zdo.Set(TargetKey, _target);
        }

        /// <summary>Someone in the same guild when the guild bridge is available, else anyone not
        /// in player-versus-player.</summary>
        private static bool Friendly(Player me, Player other)
        {
            // Never yourself, nobody dead and never null.
            if (other == null || other == me || other.IsDead()) return false;
            if (GuildBridge.Available)
            {
                int? mine = GuildBridge.GuildIdOf(me);
                // Both guild ids must exist and be equal; a player without a guild is never
                // friendly here.
                return mine != null && GuildBridge.GuildIdOf(other) == mine;
            }
            // Without the bridge, only the other player's PvP flag counts; the caster's own flag
            // is not checked.
            return !other.IsPVPEnabled();
        }

        /// <summary>
        /// Per-frame entry point. With no local player, phase and state are reset in memory only;
        /// nothing is written to a ZDO.
        /// </summary>
        public static void Update(float dt)
        {
            Player player = Player.m_localPlayer;
            if (player == null) { _phase = 0; _state = 0; return; }

            if (_pending)
            {
                // If the game never calls `StartAttack` within half a second of `Begin`, the
                // arming lapses.
                _pendingTime += dt;
                if (_pendingTime > 0.5f) _pending = false;
            }

            /* Per machine: one that throws lets the rest of the cycle carry on. */
            if (_phase != 0) Log.Guard("BloodRitual.Caster", () => UpdateCaster(player, dt));
            // The target and weather machines run every frame even when this player is not
            // casting, since others may be casting at him.
            Log.Guard("BloodRitual.Target", () => UpdateTarget(player, dt));
            Log.Guard("BloodRitual.Weather", () => UpdateWeather(player));
            UpdateHint();
        }

        /// <summary>
        /// Checks the stop reasons in order, and the first that applies wins; then it pays the Eitr
        /// drain and lets the phase decide. Being dead, staggered, moving, dodging, airborne,
        /// switching weapons, the channel ending or the end key each stop the channel and start the
        /// cooldown.
        /// </summary>
        private static void UpdateCaster(Player player, float dt)
        {
            _time += dt;
            _sawAttack |= player.InAttack();

            string stop = null;
            if (player.IsDead()) stop = "died";
            else if (player.IsStaggering()) stop = "staggered";
            else if (player.GetMoveDir().magnitude > 0.1f || player.InDodge() || !player.IsOnGround()) stop = "moved";
            else if (player.GetCurrentWeapon() != _staff) stop = "staff put away";
            else if (CurrentAttack(player) != _attack
                     || (_sawAttack && !player.InAttack()) || (!_sawAttack && _time > 1f)) stop = "the channel stopped";
            else if (PluginConfig.AstralEndKey.Value.IsDown() && !Console.IsVisible()
                     && (Chat.instance == null || !Chat.instance.HasFocus())) stop = "ended";

            // Drain for this frame: `RitualEitr` 10 at dt 0.02 costs 0.2 Eitr. Running short stops
            // the channel instead of taking what is left.
            float drain = PluginConfig.RitualEitr.Value * dt;
            if (stop == null && drain > 0f)
            {
                if (!player.HaveEitr(drain)) stop = "out of Eitr";
                else player.UseEitr(drain);
            }

            // In phase 1, `Aim` may lock on, hurt a foe or return "let go"; in phase 2, only the
            // target's survival and distance are checked.
            if (stop == null && _phase == 1) stop = Aim(player, dt);
            else if (stop == null && _phase == 2)
            {
                /* Still channeling only as long as the target lives and stays in range of the
                   ritual's centre, or of himself before the lift begins. */
                Player t = Find(_target) as Player;
                var zdo = t != null ? Zdo(t) : null;
                // Once the target is being lifted or flying, distance is measured to the centre he
                // shared; before that, to his body.
                Vector3 centre = zdo != null && zdo.GetInt(StateKey) > 0
                    ? zdo.GetVec3(CentreKey, t.transform.position) : (t != null ? t.transform.position : Vector3.zero);
                // The same margin `Casters` allows: with a range of 20 the channel holds up to 35
                // m away.
                if (t == null || t.IsDead() || Vector3.Distance(centre, player.transform.position) > PluginConfig.RitualRange.Value + 15f)
                    stop = "lost the target";
            }

            if (stop != null) StopCaster(player, stop);
        }

        /// <summary>Traces where the caster is pointing and shares it. A friendly player in the
        /// beam is locked onto; a foe in the beam takes lightning damage once a second.</summary>
        private static string Aim(Player player, float dt)
        {
            // Releasing the button ends the channel only while aiming; once locked, the hold is
            // kept by `KeepChannel` and the checks in `UpdateCaster`.
            if (!ZInput.GetButton("SecondaryAttack") && !ZInput.GetButton("JoySecondaryAttack"))
                return "let go";

            Camera cam = Utils.GetMainCamera();
            Vector3 origin = cam != null ? cam.transform.position : player.GetEyePoint();
            Vector3 forward = cam != null ? cam.transform.forward : player.transform.forward;
            // The camera's distance to the eyes is added so reach counts roughly from the player:
            // range 20 with the camera 4 m behind gives a 24 m ray.
            float reach = PluginConfig.RitualRange.Value + Vector3.Distance(origin, player.GetEyePoint());
            // Starts at the ray's far end so that any hit within reach replaces it.
            Vector3 ground = origin + forward * reach;
            Character hit = null;
            // `RaycastAll` does not return hits in order, so the nearest one is kept by comparing
            // squared distances. A wall nearer than a player makes `hit` null, so no one behind
            // cover can be locked onto.
            foreach (RaycastHit h in Physics.RaycastAll(origin, forward, reach, AimMask))
            {
                Character c = h.collider.GetComponentInParent<Character>();
                if (c == player) continue;
                if ((h.point - origin).sqrMagnitude <= (ground - origin).sqrMagnitude)
                {
                    ground = h.point;
                    hit = c;
                }
            }
            // Written every aiming frame, including when nothing is hit, when it is the far end of
            // the ray.
            Zdo(player)?.Set(AimKey, ground);

            // Only a friendly player locks on; hitting a foe or a non-player character goes to the
            // damage branch.
            if (hit is Player ally && Friendly(player, ally))
            {
                _target = ally.GetZDOID();
                _phase = 2;
                // Ticks of the network time, so the lock moment is comparable across clients.
                Zdo(player)?.Set(LockTimeKey, ZNet.instance.GetTime().Ticks);
                SetCaster(player);
                Log.Info("Blood ritual: locked onto " + ally.GetPlayerName());
            }
            else
            {
                // The countdown runs whether or not anything is hit, so the first foe struck after
                // a pause is hurt at once and then at most once a second.
                _damageTick -= dt;
                if (hit != null && _damageTick <= 0f && Foes.IsFoe(player, hit))
                {
                    _damageTick = 1f;
                    HitData hd = new HitData
                    {
                        m_damage = new HitData.DamageTypes { m_lightning = PluginConfig.RitualEnemyDamage.Value },
                        m_point = ground,
                        m_skill = Skills.SkillType.ElementalMagic
                    };
                    hd.SetAttacker(player);
                    hit.Damage(hd);
                }
            }
            return null;
        }

        /// <summary>
        /// Called once per channel end for any reason. `_allowAbort` is raised first so the `Abort`
        /// below gets past `KeepChannel`; the abort is only sent if the game is still running the
        /// captured attack. The cooldown starts whatever the reason.
        /// </summary>
        private static void StopCaster(Player player, string why)
        {
            _phase = 0;
            _target = ZDOID.None;
            _allowAbort = true;
            if (_attack != null && CurrentAttack(player) == _attack) _attack.Abort();
            _attack = null;
            SetCaster(player);
            _cooldownUntil = Time.time + PluginConfig.RitualCooldown.Value;
            Log.Info($"Blood ritual: channel stopped after {_time:0.0} s: {why}");
        }

        /// <summary>While locked on, the caster faces the target instead of turning by the
        /// game's own rotation.</summary>
        [HarmonyPatch(typeof(Character), nameof(Character.UpdateRotation))]
        [HarmonyPrefix]
        private static bool Face(Character __instance, ref float __result)
        {
            if (_phase != 2 || __instance != Player.m_localPlayer) return true;
            // Falls back to the game's rotation when neither the target nor his copy is loaded on
            // this client.
            Character t = LockedOn(__instance);
            if (t == null) return true;

            // He stands firmly facing the target, level.
            Vector3 look = Vector3.ProjectOnPlane(t.transform.position - __instance.transform.position, Vector3.up);
            // A horizontal offset under 0.1 m is ignored, so the caster isn't turned toward a
            // near-zero direction.
            if (look.sqrMagnitude > 0.01f) __instance.transform.rotation = Quaternion.LookRotation(look.normalized);
            // Skipping the original with a zero result means the game's own turning does nothing
            // this frame.
            __result = 0f;
            return false;
        }

        /// <summary>Whom the caster faces: the target, or, once the target is flying, the copy
        /// his body left behind.</summary>
        private static Character LockedOn(Character caster)
        {
            // Reads the target's shared state; if he is flying and his copy is loaded, the copy is
            // faced, otherwise the target himself.
            Character o = Find(_target);
            var zdo = o != null ? o.GetComponent<ZNetView>()?.GetZDO() : null;
            if (zdo != null && zdo.GetInt(StateKey) == 2)
            {
                Character copy = Find(zdo.GetZDOID(CopyKey));
                if (copy != null) return copy;
            }
            return o;
        }

        /// <summary>How many other players within range are locked onto this one.</summary>
        private static int Casters(Player me)
        {
            // Counts players whose shared phase is 2 with this player's id as target. Once lifting
            // has begun, distance is measured from the saved centre, so a flying target doesn't
            // leave his casters behind. With range 20, casters up to 35 m count.
            ZDOID myId = me.GetZDOID();
            Vector3 centre = _state > 0 ? _centre : me.transform.position;
            int n = 0;
            foreach (Player o in Player.GetAllPlayers())
            {
                if (o == null || o == me) continue;
                var zdo = Zdo(o);
                if (zdo == null || zdo.GetInt(PhaseKey) != 2 || zdo.GetZDOID(TargetKey) != myId) continue;
                if (Vector3.Distance(o.transform.position, centre) <= PluginConfig.RitualRange.Value + 15f) n++;
            }
            return n;
        }

        /// <summary>
        /// Runs for the local player only, as a possible target. Two casters start the lift; fewer
        /// than two at any later point drops him or ends the flight.
        /// </summary>
        private static void UpdateTarget(Player me, float dt)
        {
            int casters = Casters(me);
            var zdo = Zdo(me);
            if (zdo == null) return;

            switch (_state)
            {
                case 0:
                    // Also refused while an astral projection from elsewhere is already active.
                    if (casters >= 2 && !me.IsDead() && !AstralProjection.Active)
                    {
                        // The centre is kept locally for the pin and leash and shared for casters
                        // and weather on other clients.
                        _state = 1; _lift = 0f; _centre = me.transform.position;
                        zdo.Set(StateKey, 1); zdo.Set(CentreKey, _centre); zdo.Set(LiftKey, 0f);
                        Log.Debug("Blood ritual: being lifted");
                    }
                    break;

                case 1:
                    if (casters < 2 || me.IsDead()) { Drop(me, zdo); break; }
                    _lift += dt;
                    // Lift fraction: with `RitualLiftSeconds` 3, 1.5 s in gives 0.5; settings
                    // below 0.5 s are treated as 0.5 s.
                    float up = Mathf.Clamp01(_lift / Mathf.Max(0.5f, PluginConfig.RitualLiftSeconds.Value));
                    zdo.Set(LiftKey, up);
                    if (up >= 1f) Transform(me, zdo);
                    break;

                case 2:
                    // Too few casters, death, or the end key end the flight.
                    if (casters < 2 || me.IsDead() || (PluginConfig.AstralEndKey.Value.IsDown()
                        && !Console.IsVisible() && (Chat.instance == null || !Chat.instance.HasFocus()))) { EndFlight(me, zdo); break; }
                    // Clamped here as well as in the physics step, so the frame's reads see him
                    // inside the circle.
                    Leash(me);
                    // Read directly from input because `NoAttacks` clears the game's attack
                    // controls during flight; no bolt fires with the inventory or map open, or
                    // before the cooldown ends.
                    if (ZInput.GetButtonDown("Attack") || ZInput.GetButtonDown("JoyAttack"))
                    {
                        if (!InventoryGui.IsVisible() && !Minimap.IsOpen() && Time.time >= _thunderReady) Thunder(me);
                    }
                    break;
            }
        }

        /// <summary>
        /// Used only before flight begins, so there is no copy, no hidden look and no saved return
        /// point to undo.
        /// </summary>
        private static void Drop(Player me, ZDO zdo)
        {
            _state = 0;
            zdo.Set(StateKey, 0);
            zdo.Set(LiftKey, 0f);
            Log.Debug("Blood ritual: dropped");
        }

        /// <summary>Pins him to the rite's point.</summary>
        [HarmonyPatch(typeof(Player), nameof(Player.FixedUpdate))]
        [HarmonyPostfix]
        private static void Hold(Player __instance)
        {
            /* Flying, the leash: keeps him within a circle around the ritual's centre. Being
               lifted, he rises straight above it. */
            if (_state == 2 && __instance == Player.m_localPlayer) { Leash(__instance); return; }
            if (_state != 1 || __instance != Player.m_localPlayer) return;
            // Height rises linearly to 2.5 m above the centre: halfway through the lift he is 1.25
            // m up.
            float frac = Mathf.Clamp01(_lift / Mathf.Max(0.5f, PluginConfig.RitualLiftSeconds.Value));
            float y = _centre.y + 2.5f * frac;
            Vector3 p = __instance.transform.position;
            p.x = _centre.x;
            p.z = _centre.z;
            p.y = y;
            __instance.transform.position = p;
            // A non-kinematic body is moved too and stopped, so physics doesn't carry him off the
            // set point.
            Rigidbody body = __instance.GetComponent<Rigidbody>();
            if (body != null && !body.isKinematic)
            {
                body.position = p;
                body.linearVelocity = Vector3.zero;
            }
        }

        /// <summary>Clamps him to the flight circle, cancelling outward movement at the edge.</summary>
        private static void Leash(Player me)
        {
            // The distance is measured in three dimensions, height included, so the limit is a
            // sphere of radius `RitualFlyRadius`. At radius 30, a player 40 m out is put back 30 m
            // out along the same direction.
            Vector3 off = me.transform.position - _centre;
            float r = PluginConfig.RitualFlyRadius.Value;
            if (off.magnitude <= r) return;

            Vector3 outDir = off.normalized;
            Vector3 p = _centre + outDir * r;
            me.transform.position = p;

            Rigidbody body = me.GetComponent<Rigidbody>();
            if (body != null && !body.isKinematic)
            {
                body.position = p;
                Vector3 v = body.linearVelocity;
                // Only the outward part of the velocity is removed, so moving along the edge or
                // back inward still works.
                float outward = Vector3.Dot(v, outDir);
                if (outward > 0f) body.linearVelocity = v - outDir * outward;
            }
        }

        /* Takes flight: a copy of the body is left where he is, he is hidden and put into
           debug-fly, his ailments are cleared, and the ritual's centre is saved so that leaving
           the game mid-flight brings him back there. */
        private static void Transform(Player me, ZDO zdo)
        {
            _state = 2;

            Vector3 pos = me.transform.position;
            // The copy is made at his current, lifted position; `EndFlight` sets him down where
            // that copy is.
            _copy = AstralProjection.SpawnCopy(me, pos, me.transform.rotation);
            AstralProjection.SetLookHidden(me, true);
            DebugFly(me) = true;
            ClearAilments(me);

            zdo.Set(StateKey, 2);
            zdo.Set(CopyKey, _copy != null ? _copy.GetZDOID() : ZDOID.None);
            // Written with the invariant culture so `Spawned` parses it the same way in any
            // locale.
            me.m_customData[ReturnKey] = string.Format(CultureInfo.InvariantCulture,
                "{0},{1},{2}", _centre.x, _centre.y, _centre.z);
            // The first volley is available at once.
            _thunderReady = 0f;
            Log.Info("Blood ritual: the target takes flight");
        }

        /// <summary>
        /// Puts him back at the copy's position if it still exists, else at the centre. The
        /// position is read before the copy is removed. The saved return point is cleared so the
        /// next spawn doesn't teleport him.
        /// </summary>
        private static void EndFlight(Player me, ZDO zdo)
        {
            Vector3 end = _copy != null ? _copy.transform.position : _centre;
            AstralProjection.RemoveCopy(_copy);
            _copy = null;

            DebugFly(me) = false;
            AstralProjection.SetLookHidden(me, false);
            me.transform.position = end;
            Rigidbody body = me.GetComponent<Rigidbody>();
            // Velocity is zeroed so any flight speed isn't carried into normal movement.
            if (body != null) { body.position = end; body.linearVelocity = Vector3.zero; }

            me.m_customData.Remove(ReturnKey);
            _state = 0;
            zdo.Set(StateKey, 0);
            zdo.Set(LiftKey, 0f);
            zdo.Set(CopyKey, ZDOID.None);
            Log.Info("Blood ritual: the flight ended");
        }

        /// <summary>Fires the blood thunder staff's projectiles where the camera looks, their
        /// damage scaled by the configured multiplier for the wielded staff's level.</summary>
        private static void Thunder(Player me)
        {
            // Without a projectile prefab nothing fires and no cooldown starts.
            if (_thunder?.m_attackProjectile == null) return;
            _thunderReady = Time.time + PluginConfig.RitualThunderCooldown.Value;

            Camera cam = Utils.GetMainCamera();
            Vector3 dir = cam != null ? cam.transform.forward : me.transform.forward;
            Vector3 eye = me.GetEyePoint() + dir * 0.8f;
            ItemDrop.ItemData wielded = GaldrStaff.Wielded(me);
            // Level 1 when no Galdr staff is wielded.
            int level = wielded != null ? GaldrStaff.LevelOf(wielded) : 1;
            // `RitualThunderDamage` is parsed as a list of numbers and one is chosen for the
            // level; it multiplies the staff's damage.
            float power = CoreParsing.ForLevel(CoreParsing.ParseFloats(PluginConfig.RitualThunderDamage.Value), level);
            HitData.DamageTypes dmg = _thunderDamage.Clone();
            dmg.Modify(power); // scales every type uniformly

            // At least one projectile, even if the attack lists none.
            int count = Mathf.Max(1, _thunder.m_projectiles);
            for (int i = 0; i < count; i++)
            {
                // Each projectile is turned randomly in pitch and yaw within
                // ±`m_projectileAccuracy` degrees of the aim.
                Vector3 d = Quaternion.Euler(
                    UnityEngine.Random.Range(-_thunder.m_projectileAccuracy, _thunder.m_projectileAccuracy),
                    UnityEngine.Random.Range(-_thunder.m_projectileAccuracy, _thunder.m_projectileAccuracy), 0f) * dir;
                Projectile proj = UnityEngine.Object.Instantiate(_thunder.m_attackProjectile, eye, Quaternion.LookRotation(d))
                    .GetComponent<Projectile>();
                if (proj == null) continue;
                // Each projectile gets its own `HitData` and damage clone, crediting the flying
                // player.
                HitData hit = new HitData { m_damage = dmg.Clone(), m_skill = Skills.SkillType.ElementalMagic };
                hit.SetAttacker(me);
                // Speed is at least 10 whatever the attack sets.
                proj.Setup(me, d * Mathf.Max(10f, _thunder.m_projectileVel), -1f, hit, wielded ?? me.GetCurrentWeapon(), null);
            }
        }

        /// <summary>While flying, the local player takes no damage.</summary>
        [HarmonyPatch(typeof(Character), "RPC_Damage")]
        [HarmonyPrefix]
        private static bool Immune(Character __instance) => _state != 2 || __instance != Player.m_localPlayer;

        /// <summary>The conditions cleared when he takes flight.</summary>
        private static readonly string[] Ailments =
        {
            "Wet", "Burning", "Poison", "Frost", "Lightning", "Smoked", "Spirit", "Tared", "Cold", "Freezing", "Immobilized", "Slimed"
        };

        /// <summary>
        /// Computed once; it is removed separately from the list in `ClearAilments`.
        /// </summary>
        private static readonly int SE_GaldrFrostHash = "SE_GaldrFrostBurst_DGM".GetStableHashCode();

        private static void ClearAilments(Player me)
        {
            SEMan se = me.GetSEMan();
            foreach (string n in Ailments) se.RemoveStatusEffect(n.GetStableHashCode(), true);
            /* Ours as well. */
            se.RemoveStatusEffect(SE_GaldrFrostHash, true);
        }

        /// <summary>The self's statuses, and nothing else's.</summary>
        private static readonly AccessTools.FieldRef<SEMan, Character> SemanOwner =
            AccessTools.FieldRefAccess<SEMan, Character>("m_character");

        /* Both overloads, by hash and by effect: while flying, the local player gets no new
           status effects. */
        [HarmonyPatch(typeof(SEMan), nameof(SEMan.AddStatusEffect), typeof(int), typeof(bool), typeof(int), typeof(float), typeof(short))]
        [HarmonyPrefix]
        private static bool NoEffectsByHash(SEMan __instance, ref StatusEffect __result) => Allow(__instance, ref __result);

        [HarmonyPatch(typeof(SEMan), nameof(SEMan.AddStatusEffect), typeof(StatusEffect), typeof(bool), typeof(int), typeof(float), typeof(short))]
        [HarmonyPrefix]
        private static bool NoEffects(SEMan __instance, ref StatusEffect __result) => Allow(__instance, ref __result);

        /// <summary>
        /// Blocks the add by skipping the original and returning null, but only for the local
        /// player's own effects and only while flying.
        /// </summary>
        private static bool Allow(SEMan seman, ref StatusEffect result)
        {
            if (_state == 2 && Player.m_localPlayer != null && SemanOwner(seman) == Player.m_localPlayer)
            {
                result = null;
                return false;
            }
            return true;
        }

        /// <summary>No health bar over a player who is flying.</summary>
        [HarmonyPatch(typeof(EnemyHud), nameof(EnemyHud.TestShow))]
        [HarmonyPostfix]
        private static void NoHud(Character __0, ref bool __result)
        {
            // A bar that was already hidden stays hidden.
            if (!__result) return;
            if (__0 is Player player)
            {
                var zdo = Zdo(player);
                // Reads the shared state, so any flying player this client has loaded has his bar
                // hidden.
                if (zdo != null && zdo.GetInt(StateKey) == 2) __result = false;
            }
        }

        /// <summary>Everything through one call; that's the single throat.</summary>
        [HarmonyPatch(typeof(Player), nameof(Player.SetControls))]
        [HarmonyPrefix]
        private static void NoAttacks(Player __instance, ref bool attack, ref bool attackHold, ref bool secondaryAttack, ref bool secondaryAttackHold)
        {
            // Clears every attack input before the game acts on it; `Thunder` reads raw input
            // instead.
            if (_state == 2 && __instance == Player.m_localPlayer)
                attack = attackHold = secondaryAttack = secondaryAttackHold = false;
        }

        [HarmonyPatch(typeof(Player), nameof(Player.OnSpawned))]
        [HarmonyPostfix]
        private static void Spawned(Player __instance)
        {
            // Acts only if the return point was still saved, which means the game was left during
            // flight.
            if (__instance != Player.m_localPlayer || !__instance.m_customData.TryGetValue(ReturnKey, out string saved)) return;
            // Removed before parsing, so a value that fails to parse is not tried again at the
            // next spawn.
            __instance.m_customData.Remove(ReturnKey);
            string[] p = saved.Split(',');
            // Anything but three numbers in invariant format is dropped without teleporting.
            if (p.Length == 3 && float.TryParse(p[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float x)
                && float.TryParse(p[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float y)
                && float.TryParse(p[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float z))
            {
                Log.Info("Blood ritual: the game was left mid-flight; back to the ritual's spot");
                __instance.TeleportTo(new Vector3(x, y, z), __instance.transform.rotation, true);
            }
        }

        /// <summary>Red weather for everyone near a rite, through
        /// <see cref="EnvMan.GetEnvironmentOverride"/>.</summary>
        private static void UpdateWeather(Player me)
        {
            // Any loaded player, including this one, whose shared state is above 0 and whose
            // centre is within `RitualWeatherRadius` turns the storm on.
            bool rite = false;
            float reach = PluginConfig.RitualWeatherRadius.Value;
            foreach (Player o in Player.GetAllPlayers())
            {
                var z = Zdo(o);
                if (z != null && z.GetInt(StateKey) > 0
                    && Vector3.Distance(z.GetVec3(CentreKey, o.transform.position), me.transform.position) <= reach)
                { rite = true; break; }
            }
            rite |= _state == 2; // The one flying always sees his own storm.
            // Only a change does anything; with no `EnvMan`, nothing changes yet.
            if (EnvMan.instance == null || rite == _forced) return;
            // If the red environment can't be built, `_forced` stays false and it is tried again
            // next frame; turning the storm off needs no environment.
            if (rite && !EnsureEnv()) return;
            _forced = rite;
        }

        /// <summary>Below the debug-env: it's for testing and silences everything.</summary>
        [HarmonyPatch(typeof(EnvMan), nameof(EnvMan.GetEnvironmentOverride))]
        [HarmonyPostfix]
        private static void StormOverride(EnvMan __instance, ref string __result)
        {
            // Not during the intro.
            bool intro = Player.m_localPlayer != null && Player.m_localPlayer.InIntro();
            // Applied only when `_forced` is on, no debug environment is set and the player isn't
            // in the intro.
            if (_forced && string.IsNullOrEmpty(__instance.m_debugEnv) && !intro) __result = EnvName;
        }

        /// <summary>A copy of Mistlands_thunder with its particle effects copied and tinted
        /// red.</summary>
        private static bool EnsureEnv()
        {
            var env = EnvMan.instance;
            // Built once; later calls find it in the list by name.
            if (FindEnv(env, EnvName) != null) return true;
            EnvSetup base_ = FindEnv(env, "Mistlands_thunder");
            if (base_ == null)
            {
                Log.Warning("Blood ritual: the Mistlands_thunder weather wasn't found; no red storm.");
                return false;
            }

            EnvSetup copy = base_.Clone();
            copy.m_name = EnvName;
            if (base_.m_psystems != null)
            {
                // A new array, so the copy's effect slots don't point at the base's objects.
                copy.m_psystems = new GameObject[base_.m_psystems.Length];
                for (int i = 0; i < base_.m_psystems.Length; i++)
                {
                    GameObject src = base_.m_psystems[i];
                    if (src == null) continue;
                    // Each effect is duplicated under the same parent, kept inactive and tinted
                    // red; null slots stay null.
                    GameObject fx = UnityEngine.Object.Instantiate(src, src.transform.parent);
                    fx.name = src.name + "_dgmred";
                    fx.SetActive(false);
                    ArcaneNova.TintFully(fx, new Color(1f, 0.12f, 0.1f));
                    copy.m_psystems[i] = fx;
                }
            }
            // Adding it to the list is what lets `FindEnv` and the override's name resolve to it.
            env.m_environments.Add(copy);
            Log.Debug($"Blood ritual: weather {EnvName} made from Mistlands_thunder ({copy.m_psystems?.Length ?? 0} effect objects, red)");
            return true;
        }

        private static EnvSetup FindEnv(EnvMan env, string name)
            => env.m_environments.Find(e => e != null && e.m_name == name);

        /// <summary>
        /// Null when the player, his `ZNetView` or its validity is missing.
        /// </summary>
        private static ZDO Zdo(Player p)
        {
            var nv = p != null ? p.GetComponent<ZNetView>() : null;
            return nv != null && nv.IsValid() ? nv.GetZDO() : null;
        }

        /// <summary>The character with this id, if this client has it loaded.</summary>
        internal static Character Find(ZDOID id)
        {
            // Null for `ZDOID.None`, with no scene, or when this client has no such instance
            // loaded.
            if (id == ZDOID.None || ZNetScene.instance == null) return null;
            GameObject go = ZNetScene.instance.FindInstance(id);
            return go != null ? go.GetComponent<Character>() : null;
        }

        private static void UpdateHint()
        {
            // The end key's text is shown in both hints.
            string stop = PluginConfig.AstralEndKey.Value.ToString();
            string text = null;
            if (_state == 2)
            {
                float cd = _thunderReady - Time.time;
                // Remaining cooldown rounded up, such as 2.1 s shown as "3 s"; nothing when a
                // volley is ready.
                text = "<color=#FFD24A>[LMB]</color> Blood Lightning " + (cd > 0f ? Mathf.CeilToInt(cd) + " s" : "")
                    + "     <color=#FFD24A>[" + stop + "]</color> End";
            }
            else if (_phase != 0)
                text = "<color=#FFD24A>[" + stop + "]</color> Stop channeling";

            // With nothing to show, or no HUD, the overlay is hidden but kept for reuse.
            if (text == null || Hud.instance == null)
            {
                if (_hintCanvas != null && _hintCanvas.activeSelf) _hintCanvas.SetActive(false);
                return;
            }

            if (_hintCanvas == null)
            {
                // Built once on first need and kept across scene loads with `DontDestroyOnLoad`.
                _hintCanvas = new GameObject("GaldrRitualHint", typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler));
                UnityEngine.Object.DontDestroyOnLoad(_hintCanvas);
                Canvas c = _hintCanvas.GetComponent<Canvas>();
                c.renderMode = RenderMode.ScreenSpaceOverlay;
                c.sortingOrder = 29;
                CanvasScaler s = _hintCanvas.GetComponent<CanvasScaler>();
                // Scales against 1920 by 1080 and weighs width and height equally.
                s.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
                s.referenceResolution = new Vector2(1920, 1080);
                s.matchWidthOrHeight = 0.5f;

                /* Inactive until its font is copied: active it would Awake on the default font
                   and stay blank. */
                var label = new GameObject("hint", typeof(RectTransform));
                label.SetActive(false);
                label.transform.SetParent(_hintCanvas.transform, false);
                _hint = label.AddComponent<TextMeshProUGUI>();
                // The font is borrowed from the centre message text, or the piece description if
                // that is missing.
                TMP_Text donor = MessageHud.instance != null && MessageHud.instance.m_messageCenterText != null
                    ? MessageHud.instance.m_messageCenterText : Hud.instance.m_pieceDescription;
                if (donor != null && donor.font != null)
                {
                    _hint.font = donor.font;
                    _hint.fontSharedMaterial = donor.fontSharedMaterial;
                }
                label.SetActive(true);
                _hint.fontSize = 28f;
                _hint.color = new Color(1f, 0.82f, 0.29f);
                _hint.alignment = TextAlignmentOptions.Center;
                _hint.raycastTarget = false;
                RectTransform rt = (RectTransform)label.transform;
                // Anchored at the bottom centre, 140 units up, 1000 wide and 44 high.
                rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0f);
                rt.pivot = new Vector2(0.5f, 0f);
                rt.anchoredPosition = new Vector2(0f, 140f);
                rt.sizeDelta = new Vector2(1000f, 44f);
            }

            // Shown again only if hidden, and the text is set every frame so the cooldown counts
            // down.
            if (!_hintCanvas.activeSelf) _hintCanvas.SetActive(true);
            _hint.text = text;
        }
    }
}
