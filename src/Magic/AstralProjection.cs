/*
 * Runs the whole astral trip as a static state machine that Update advances once per frame.
 * Stepping onto a table top opens the large map (Choosing). A map click, taken by a Harmony
 * prefix, spawns a dressed shadow copy, hides the player and teleports them (Going). On arrival a
 * ghost is spawned, and the collision-free body is pinned to it while input drives it
 * (Projecting). End removes both and teleports back (Returning), then Reset clears the shared
 * fields that every Harmony patch below reads. A return position kept in the player's custom data
 * lets Spawned resume a trip cut off by logging out.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using GaldrMagic.Tools;
using HarmonyLib;
using Jotunn.Managers;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace GaldrMagic.Magic
{
    /// <summary>
    /// The class-level attribute lets Harmony pick up each method below that carries its own patch
    /// target and prefix or postfix attribute.
    /// </summary>
    [HarmonyPatch]
    internal static class AstralProjection
    {
        /// <summary>The table you must stand on.</summary>
        private const string TablePrefab = "piece_magetable";

        /// <summary>Prefab named after us so it never collides with another mod's shadow.</summary>
        public const string ShadowName = "GaldrAstralShadow_DGM";
        /// <summary>
        /// Used both as the cloned ghost prefab's name and in NoHud, which compares it against
        /// Utils.GetPrefabName of a character.
        /// </summary>
        public const string GhostName = "GaldrAstralGhost_DGM";

        /// <summary>ZDO flag telling everyone's client to hide this player.</summary>
        private const string HiddenKey = "DGM_astralHidden";

        /// <summary>Custom-data key remembering where to wake up after a log-out.</summary>
        private const string ReturnKey = "ValvoVex.GaldrMagic.astralReturn";

        /// <summary>
        /// Transitions are Idle to Choosing in WatchTable, Choosing to Going in Choose, Going to
        /// Projecting in UpdateGoing, Projecting to Returning in End, and Returning to Idle through
        /// Reset. Choosing also falls back to Idle when cancelled or when Choose finds the table or
        /// a prefab missing, and Reset can return any state to Idle.
        /// </summary>
        private enum State
        {
            Idle,       // standing somewhere normal
            Choosing,   // on the table, the map is open and waiting for a click
            Going,      // chosen a spot; the body is travelling there
            Projecting, // possessing the ghost
            Returning,  // body arriving back at the table
        }

        /// <summary>
        /// Choosing is deliberately left out, so items, hotbar and inventory still work while the
        /// map is open; only a trip in progress blocks them through the patches near the end of the
        /// class.
        /// </summary>
        public static bool Active =>
            _state == State.Going || _state == State.Projecting || _state == State.Returning;

        /// <summary>
        /// A static enum field starts at its first member, so the machine begins in Idle.
        /// </summary>
        private static State _state;
        /// <summary>
        /// The previous frame's on-table result, so Choosing starts only on the frame the player
        /// steps onto the table, not on every frame they stand there.
        /// </summary>
        private static bool _wasOnTable;
        /// <summary>
        /// Absolute Time.time when the next trip may start; it starts at zero, so the first trip
        /// never waits.
        /// </summary>
        private static float _cooldownUntil;
        /// <summary>
        /// Seconds since the last state change, summed in Update and zeroed at each transition; the
        /// 0.3, 0.2 and 0.5 second settle delays read it.
        /// </summary>
        private static float _stateTime;

        /// <summary>
        /// The player who started the trip; Update resets everything if the local player is a
        /// different object.
        /// </summary>
        private static Player _player;
        private static ZNetView _table;
        /// <summary>
        /// The player's own pose at click time rather than the table's transform: the copy is
        /// spawned here and End teleports back here.
        /// </summary>
        private static Vector3 _tablePos;
        private static Quaternion _tableRot;

        private static Character _shadow;
        private static Character _ghost;
        /// <summary>
        /// Whether the last HideLook or Hide call hid the body; Reset uses it to decide whether
        /// Hide(false) is needed.
        /// </summary>
        private static bool _hidden;

        /// <summary>
        /// Refs to private Character fields, read by name: the two ground fields in OnTableTop, the
        /// visual in ShowVisual and the capsule in Hide.
        /// </summary>
        private static readonly AccessTools.FieldRef<Character, Collider> GroundCollider =
            AccessTools.FieldRefAccess<Character, Collider>("m_lastGroundCollider");
        private static readonly AccessTools.FieldRef<Character, Vector3> GroundNormal =
            AccessTools.FieldRefAccess<Character, Vector3>("m_lastGroundNormal");
        private static readonly AccessTools.FieldRef<Character, GameObject> Visual =
            AccessTools.FieldRefAccess<Character, GameObject>("m_visual");
        private static readonly AccessTools.FieldRef<Character, CapsuleCollider> BodyCollider =
            AccessTools.FieldRefAccess<Character, CapsuleCollider>("m_collider");

        /// <summary>Minimap.ScreenToWorldPoint is private; it does the raycast and sea-level plane test.</summary>
        private static readonly MethodInfo ScreenToWorld =
            AccessTools.Method(typeof(Minimap), "ScreenToWorldPoint");

        /// <summary>
        /// Shared by the ghost's ground raycast in UpdateGoing and the camera's sphere cast in
        /// Camera.
        /// </summary>
        private static readonly int GroundMask =
            LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");

        // ---------------------------------------------------------------- copy

        private static GameObject _shadowPrefab;
        /// <summary>
        /// Both prefabs stay null until Build has found a source; Choose refuses to start a trip
        /// while either is null.
        /// </summary>
        private static GameObject _ghostPrefab;

        /// <summary>Tinted, see-through material of the shadow copy.</summary>
        private static Material _shadowMaterial;
        /// <summary>
        /// Null when the ShadowPerson source had no skinned mesh renderer or shared material.
        /// </summary>
        internal static Material ShadowMaterial => _shadowMaterial;

        /// <summary>
        /// Build runs when Jotunn raises OnVanillaPrefabsAvailable, since the clones need the
        /// vanilla creatures to exist.
        /// </summary>
        public static void Register()
        {
            PrefabManager.OnVanillaPrefabsAvailable += Build;
        }

        private static void Build()
        {
            // Unsubscribing first means the clones are made only once, even if the event is raised
            // again.
            PrefabManager.OnVanillaPrefabsAvailable -= Build;
            Log.Guard("AstralProjection.Build", () =>
            {
                var sample = Prefabs.Find("ShadowPerson");
                if (sample != null)
                {
                    // The copy IS the shadow: same model, clothes, hair and beard.
                    _shadowPrefab = PrefabManager.Instance.CreateClonedPrefab(ShadowName, sample);
                    // Quiet runs before AddPrefab, so every spawned instance already lacks AI,
                    // drops and persistence.
                    Quiet(_shadowPrefab);

                    // Shadows ship with a humanoid that has random starting gear;
                    // clear it so no default weapon or piece appears.
                    foreach (var humanoid in _shadowPrefab.GetComponentsInChildren<Humanoid>(true))
                    {
                        // Empty arrays rather than null, so the humanoid's equipment setup finds
                        // nothing to hand out.
                        humanoid.m_defaultItems = new GameObject[0];
                        humanoid.m_randomWeapon = new GameObject[0];
                        humanoid.m_randomArmor = new GameObject[0];
                        humanoid.m_randomShield = new GameObject[0];
                        humanoid.m_randomSets = new Humanoid.ItemSet[0];
                    }

                    // Give the copy a violet tint so it can be told apart from the ghost.
                    var smr = _shadowPrefab.GetComponentInChildren<SkinnedMeshRenderer>(true);
                    if (smr != null && smr.sharedMaterial != null)
                    {
                        // Keep the shared shadow material; only tint a copy of it.
                        _shadowMaterial = new Material(smr.sharedMaterial) { name = "dgm_astral_shadow" };
                        // Keep the existing alpha and brightness of whichever colour channels exist.
                        foreach (var prop in new[] { "_Color", "_TintColor", "_EmissionColor", "_BaseColor" })
                        {
                            // A worked case: colour (0.5, 0.5, 0.5, 0.3) gives lum 0.5 and a tint
                            // of (0.31, 0.11, 0.5). A near-black (0.05, 0.05, 0.05) is floored to
                            // lum 0.2. Multiplying a Color by a float scales alpha too, which is
                            // why alpha is restored afterwards.
                            if (!_shadowMaterial.HasProperty(prop)) continue;
                            var c = _shadowMaterial.GetColor(prop);
                            var lum = Mathf.Max(0.2f, Mathf.Max(c.r, Mathf.Max(c.g, c.b)));
                            var tinted = new Color(0.62f, 0.22f, 1f) * lum;
                            tinted.a = c.a;
                            _shadowMaterial.SetColor(prop, tinted);
                        }
                    }

                    // Added before registration, so every copy has it: Choose and SpawnCopy set
                    // its Hold, and NoDamage recognises the copy by it.
                    _shadowPrefab.AddComponent<AstralShadow>();
                    PrefabManager.Instance.AddPrefab(_shadowPrefab);
                }
                else
                {
                    // The ghost is still built below; Choose then stops any trip because
                    // _shadowPrefab is null.
                    Log.Warning("Astral Projection: the ShadowPerson creature wasn't found; Astral Projection is off.");
                }

                // The possessed ghost.
                var sourceGhost = Prefabs.Find(PluginConfig.AstralGhost.Value, "Ghost_old");
                if (sourceGhost != null)
                {
                    _ghostPrefab = PrefabManager.Instance.CreateClonedPrefab(GhostName, sourceGhost);
                    Quiet(_ghostPrefab);
                    PrefabManager.Instance.AddPrefab(_ghostPrefab);
                }

                // sourceGhost.name is only read when _ghostPrefab is set, which can only happen
                // when sourceGhost was found.
                Log.Debug("Astral Projection: copy " +
                          (_shadowPrefab != null ? "from ShadowPerson (material " +
                              (_shadowMaterial != null ? _shadowMaterial.shader.name : "none") + ")" : "MISSING") +
                          ", ghost " + (_ghostPrefab != null ? "from " + sourceGhost.name : "MISSING"));
            });
        }

        /// <summary>No AI, no drops, not saved with the world.</summary>
        private static void Quiet(GameObject prefab)
        {
            // With AI off the ghost moves only through Drive and the copy stands still. Drops are
            // destroyed at once so the registered prefab carries none. Non-persistent instances
            // are not written to the world save.
            foreach (var ai in prefab.GetComponentsInChildren<BaseAI>(true)) ai.enabled = false;
            foreach (var drop in prefab.GetComponentsInChildren<CharacterDrop>(true)) Object.DestroyImmediate(drop);
            var nview = prefab.GetComponent<ZNetView>();
            if (nview != null) nview.m_persistent = false;
        }

        // ---------------------------------------------------------------- flow

        public static void Update(float dt)
        {
            var player = Player.m_localPlayer;
            if (player == null)
            {
                // Unloading / logging out: get the body back rather than leaving it hidden.
                if (_state != State.Idle) Reset();
                return;
            }
            // Another local player object means the trip's player is gone, so its leftover
            // characters and flags are cleared before going on.
            if (_player != null && player != _player) Reset();
            _stateTime += dt;

            switch (_state)
            {
                case State.Idle:
                case State.Choosing:
                    WatchTable(player);
                    break;
                case State.Going:
                    UpdateGoing(player);
                    break;
                case State.Projecting:
                    UpdateProjecting(player);
                    break;
                case State.Returning:
                    UpdateReturning(player);
                    break;
            }
            // Called every frame in every state, so the hint is also hidden again once projecting
            // stops.
            UpdateHint();
        }

        private static void WatchTable(Player player)
        {
            ZNetView table = null;
            // When the feature is switched off, OnTableTop is never called and onTable stays
            // false.
            var onTable = PluginConfig.AstralEnabled.Value && OnTableTop(player, out table);

            // The moment we step onto the table top, open the large map;
            // our own click handler takes the choice.
            if (onTable && !_wasOnTable && _state == State.Idle && Minimap.instance != null)
            {
                // The table is remembered now so that Choose and CopyLost can check it later.
                _table = table;
                _state = State.Choosing;
                _stateTime = 0f;
                Minimap.instance.SetMapMode(Minimap.MapMode.Large);
                player.Message(MessageHud.MessageType.Center, "$msg_dgm_astral_choose");
            }

            // Leaving the table or closing the map counts as cancelling.
            if (_state == State.Choosing
                && (!onTable || Minimap.instance == null || Minimap.instance.m_mode != Minimap.MapMode.Large)
                && _stateTime > 0.3f)
            {
                _state = State.Idle;
            }
            // Stored every frame, so the rising-edge test above compares with the previous frame.
            _wasOnTable = onTable;
        }

        private static bool OnTableTop(Player player, out ZNetView table)
        {
            table = null;
            // A jumping or falling player never counts as being on the table.
            if (!player.IsOnGround()) return false;

            // The last ground the character stood on.
            var ground = GroundCollider(player);
            if (ground == null) return false;

            // The surface being stood on must face upward and belong to the table.
            if (GroundNormal(player).y < 0.9f) return false;
            // Searches upward from the collider, because the collider can sit on a child of the
            // table's network object.
            var nview = ground.GetComponentInParent<ZNetView>();
            if (nview == null || Utils.GetPrefabName(nview.gameObject) != TablePrefab) return false;

            // The collider test alone would also accept a flat ledge lower on the table, so the
            // position must also be on the top.
            if (!OnTop(nview, player.transform.position)) return false;

            table = nview;
            return true;
        }

        /// <summary>Within the top footprint of the table, close above it.</summary>
        private static bool OnTop(ZNetView table, Vector3 pos)
        {
            // For example, with a radius of 1 and a height of 0.5, a point 0.6 and 0.8 away across
            // (distance 1.0) and 0.7 up passes; the same point 0.4 up fails.
            var local = pos - table.transform.position;
            return new Vector2(local.x, local.z).magnitude <= PluginConfig.AstralTopRadius.Value
                && local.y >= PluginConfig.AstralTopHeight.Value;
        }

        // -------------------------------------------------------------- choose

        /// <summary>Minimap's own click handler, but we own the click while Choosing.</summary>
        [HarmonyPatch(typeof(Minimap), nameof(Minimap.OnMapLeftClick))]
        [HarmonyPrefix]
        private static bool MapClick(Minimap __instance)
        {
            // Returning true lets the minimap handle the click as usual; this happens outside
            // Choosing, or when the private method could not be found.
            if (_state != State.Choosing || ScreenToWorld == null) return true;
            Log.Guard("AstralProjection.MapClick", () =>
            {
                // Same mouse-position source as the map itself (mousePosition).
                var world = (Vector3)ScreenToWorld.Invoke(__instance, new object[] { ZInput.mousePosition });
                Choose(Player.m_localPlayer, world);
            });
            // False skips the minimap's own handler for this click, even when Choose turned the
            // trip down.
            return false;
        }

        private static void Choose(Player player, Vector3 world)
        {
            if (player == null) return;
            // For example, 4.2 s left shows 5, as the wait is rounded up. The state stays
            // Choosing, so the player can click again.
            var wait = _cooldownUntil - Time.time;
            if (wait > 0f)
            {
                player.Message(MessageHud.MessageType.Center,
                    Localization.instance.Localize("$msg_dgm_astral_cooldown", Mathf.CeilToInt(wait).ToString()));
                return;
            }
            var cost = PluginConfig.AstralEitr.Value;
            if (cost > 0f && !player.HaveEitr(cost))
            {
                player.Message(MessageHud.MessageType.Center, "$msg_dgm_astral_eitr");
                return;
            }
            // A missing table or prefab drops back to Idle without charging eitr.
            if (_table == null || !_table.IsValid() || _shadowPrefab == null || _ghostPrefab == null)
            {
                _state = State.Idle;
                return;
            }

            // Eitr is only charged once every check above has passed.
            if (cost > 0f) player.UseEitr(cost);
            Minimap.instance.SetMapMode(Minimap.MapMode.Small);

            _player = player;
            _tablePos = player.transform.position;
            _tableRot = player.transform.rotation;
            // Written before the teleport, so a log-out at any later point can be resumed by
            // Spawned.
            player.m_customData[ReturnKey] = Format(_tablePos);

            // The copy holds exactly where the player is standing.
            var copy = Object.Instantiate(_shadowPrefab, _tablePos, _tableRot);
            _shadow = copy.GetComponent<Character>();
            var link = copy.GetComponent<AstralShadow>();
            // The copy's AstralShadow gets the spot it must keep.
            if (link != null) link.Hold = _tablePos;
            Dress(player, copy);

            // Vanish first, hidden from every client.
            HideLook(player, true);

            // Only the map's x and z are kept; UpdateGoing later finds the real ground height at
            // the arrival spot.
            var target = new Vector3(world.x, 0f, world.z);
            // A long jump; TeleportTo waits until the terrain around the target has
            // loaded, so this never drops us into the void at sea level.
            player.TeleportTo(target, _tableRot, true);
            _state = State.Going;
            _stateTime = 0f;
            Log.Info($"Astral Projection: going to {target}, the copy stays at {_tablePos}");
        }

        /// <summary>Shadow clone of the player, dressed in the player's gear.</summary>
        internal static Character SpawnCopy(Player player, Vector3 pos, Quaternion rot)
        {
            if (_shadowPrefab == null) return null;
            var copy = Object.Instantiate(_shadowPrefab, pos, rot);
            var link = copy.GetComponent<AstralShadow>();
            if (link != null) link.Hold = pos;
            Dress(player, copy);
            return copy.GetComponent<Character>();
        }

        /// <summary>
        /// Same effect as HideLook, but it leaves _hidden alone, so Reset will not undo it.
        /// </summary>
        internal static void SetLookHidden(Player player, bool hide)
        {
            var nv = player != null ? player.GetComponent<ZNetView>() : null;
            if (nv != null && nv.IsValid()) nv.GetZDO().Set(HiddenKey, hide);
            if (player != null) ShowVisual(player, !hide);
        }

        /// <summary>
        /// Like Remove, it only destroys when this client owns the character's network object.
        /// </summary>
        internal static void RemoveCopy(Character c) => Remove(c);

        /// <summary>Put the shadow on the player's own gear, so what you see is what you left.</summary>
        private static void Dress(Player player, GameObject copy)
        {
            var from = player.GetComponent<VisEquipment>();
            var to = copy.GetComponent<VisEquipment>();
            // Missing either VisEquipment means nothing is copied.
            if (from == null || to == null) return;

            // Traverse reads the source's private equipment fields by name.
            var src = Traverse.Create(from);
            // The method is looked up by name and by the runtime types of the arguments (boxed
            // ints become Int32), so an overload that does not match gives null and the call is
            // skipped. Reflection wraps thrown errors, which is why the inner message is logged
            // first.
            void Call(string method, object[] args)
            {
                try
                {
                    var m = AccessTools.Method(typeof(VisEquipment), method,
                        System.Array.ConvertAll(args, e => e.GetType()));
                    m?.Invoke(to, args);
                }
                catch (System.Exception ex)
                {
                    Log.Debug($"Astral copy: {method} failed: {ex.InnerException?.Message ?? ex.Message}");
                }
            }
            // Reads one private int field from the source equipment.
            int I(string f) => src.Field(f).GetValue<int>();

            Call("SetModel", new object[] { I("m_modelIndex") });
            Call("SetSkinColor", new object[] { src.Field("m_skinColor").GetValue<Vector3>() });
            Call("SetHairColor", new object[] { src.Field("m_hairColor").GetValue<Vector3>() });
            Call("SetHairItem", new object[] { I("m_hairItem") });
            Call("SetBeardItem", new object[] { I("m_beardItem") });
            Call("SetHelmetItem", new object[] { I("m_helmetItem") });
            Call("SetChestItem", new object[] { I("m_chestItem") });
            Call("SetLegItem", new object[] { I("m_legItem") });
            // The trailing 0 is passed as the last int argument of the matched overload.
            Call("SetShoulderItem", new object[] { I("m_shoulderItem"), I("m_shoulderItemVariant"), 0 });
            Call("SetUtilityItem", new object[] { I("m_utilityItem") });
            Call("SetRightItem", new object[] { I("m_rightItem"), 0 });
            Call("SetLeftItem", new object[] { I("m_leftItem"), I("m_leftItemVariant"), 0 });
            Call("SetRightBackItem", new object[] { I("m_rightBackItem"), 0 });
            Call("SetLeftBackItem", new object[] { I("m_leftBackItem"), I("m_leftBackItemVariant"), 0 });
            // An empty trinket name is skipped, so no trinket lookup is tried.
            var trinket = src.Field("m_trinketItem").GetValue<string>();
            if (!string.IsNullOrEmpty(trinket)) Call("SetTrinketItem", new object[] { trinket });
        }

        // ------------------------------------------------------------- travel

        private static void UpdateGoing(Player player)
        {
            // The copy and table are watched even before arrival, so losing them mid-teleport ends
            // the trip at once.
            if (CopyLost(out var reason))
            {
                End(player, reason);
                return;
            }
            // Wait until we've actually arrived, so the ghost isn't born in the sky.
            if (player.IsTeleporting() || _stateTime < 0.2f) return;

            var pos = player.transform.position;
            var ground = pos + Vector3.up;
            // The cast starts at 2000 and reaches 4000 down. For example, if the body is at 35 and
            // the ground is hit at 33, the ghost spawns at 34.2. On a miss it spawns 1 above the
            // body.
            if (Physics.Raycast(new Vector3(pos.x, 2000f, pos.z), Vector3.down, out var hit, 4000f, GroundMask))
                ground = hit.point + Vector3.up * 1.2f;

            var ghostGo = Object.Instantiate(_ghostPrefab, ground, player.transform.rotation);
            // The Character may sit on a child of the cloned object, so it is searched for in the
            // children.
            _ghost = ghostGo.GetComponentInChildren<Character>();
            if (_ghost == null)
            {
                // End removes the shadow copy too and sends the player back to the table.
                ZNetScene.instance.Destroy(ghostGo);
                End(player, "no ghost");
                return;
            }
            // Mark which player controls the ghost.
            var nview = ghostGo.GetComponent<ZNetView>();
            // The ghost's ZDO is tagged with the controlling player's ID.
            if (nview != null && nview.IsValid())
                nview.GetZDO().Set("DGM_astral", player.GetPlayerID());

            // We only leave the simulation here, once we're real and about to ride it.
            Hide(player, true);
            _state = State.Projecting;
            _stateTime = 0f;
            player.Message(MessageHud.MessageType.Center,
                Localization.instance.Localize("$msg_dgm_astral_start", KeyName()));
            Log.Info($"Astral Projection: possessing the ghost at {ground}");
        }

        private static void UpdateProjecting(Player player)
        {
            string why = null;
            // The checks run in order and the first match wins: the player's death first, then the
            // ghost's, then the copy or table, then the end key.
            if (player.IsDead()) why = "the player died";
            else if (_ghost == null || _ghost.IsDead()) why = "the ghost died";
            else if (CopyLost(out var copyWhy)) why = copyWhy;
            else if (PluginConfig.AstralEndKey.Value.IsDown() && !Console.IsVisible() &&
                     (Chat.instance == null || !Chat.instance.HasFocus()))
                why = "ended";
            if (why != null) End(player, why);
        }

        private static bool CopyLost(out string why)
        {
            why = null;
            if (_shadow == null) why = "the copy is gone";
            else if (_table == null || !_table.IsValid() || _table.GetComponent<WearNTear>() is { } wnt && wnt.GetHealthPercentage() <= 0f)
                why = "the table is gone";
            else if (!OnTop(_table, _shadow.transform.position)) why = "the copy was pushed off the table";
            return why != null;
        }

        private static void End(Player player, string why)
        {
            Log.Info($"Astral Projection ended: {why}");
            // Remove both copies before travelling back.
            Remove(_ghost);
            Remove(_shadow);
            _ghost = null;
            _shadow = null;
            // Back in the simulation, but still unseen until we arrive.
            Hide(player, false);
            HideLook(player, true);
            // The cooldown starts whatever the reason for ending.
            _cooldownUntil = Time.time + PluginConfig.AstralCooldown.Value;

            // A dead player is not teleported; the saved return position is cleared so the respawn
            // does not pull them back to the table.
            if (player.IsDead())
            {
                player.m_customData.Remove(ReturnKey);
                Reset();
                return;
            }
            // Lands 0.1 above the saved spot, so the body does not start inside the table top.
            player.TeleportTo(_tablePos + Vector3.up * 0.1f, _tableRot, true);
            _state = State.Returning;
            _stateTime = 0f;
        }

        private static void UpdateReturning(Player player)
        {
            // Waits for the teleport to finish and another 0.5 s, counted from the arrival, so the
            // body has landed before it is shown.
            if (player.IsTeleporting()) _stateTime = 0f;
            if (_stateTime < 0.5f) return;
            player.m_customData.Remove(ReturnKey);
            HideLook(player, false);
            Reset();
        }

        private static void Remove(Character c)
        {
            var nview = c != null ? c.GetComponent<ZNetView>() : null;
            // Only the owner destroys, and it does so through ZNetScene so the networked object
            // goes away on every client.
            if (nview != null && nview.IsValid() && nview.IsOwner())
                ZNetScene.instance.Destroy(c.gameObject);
        }

        private static void Reset()
        {
            // Bodies left hidden by Hide get their collider and look back first.
            if (_player != null && _hidden) Hide(_player, false);
            Remove(_ghost);
            Remove(_shadow);
            _state = State.Idle;
            _ghost = null;
            _shadow = null;
            _table = null;
            _player = null;
            // True, so a player returned onto the table must step off and on again before the map
            // reopens.
            _wasOnTable = true;
        }

        // ------------------------------------------------------------- hiding

        /// <summary>Hides or shows the player's body, locally and via the ZDO flag for other clients.</summary>
        private static void HideLook(Player player, bool hide)
        {
            if (player == null) return;
            // Shared with Hide, so whichever ran last decides what Reset restores.
            _hidden = hide;
            var nv = player.GetComponent<ZNetView>();
            if (nv != null && nv.IsValid()) nv.GetZDO().Set(HiddenKey, hide);
            ShowVisual(player, !hide);
        }

        /// <summary>A possessed ghost (or a shadow copy) never earns an EnemyHud marker.</summary>
        [HarmonyPatch(typeof(EnemyHud), nameof(EnemyHud.TestShow))]
        [HarmonyPostfix]
        private static void NoHud(Character __0, ref bool __result)
        {
            // Only results that would show a marker are turned off; others are left as they are.
            if (!__result) return;
            var prefab = __0 != null ? Utils.GetPrefabName(__0.gameObject) : null;
            // The pattern compares the prefab name with the two constant names.
            if (prefab is GhostName or ShadowName) __result = false;
        }

        /// <summary>Players on other clients that we have hidden because of their ZDO flag.</summary>
        private static readonly HashSet<Player> RemoteHidden = new HashSet<Player>();

        /// <summary>Fully leaves the simulation: mesh, collision and velocity.</summary>
        private static void Hide(Player player, bool hide)
        {
            if (player == null) return;
            _hidden = hide;
            var nv = player.GetComponent<ZNetView>();
            if (nv != null && nv.IsValid()) nv.GetZDO().Set(HiddenKey, hide);

            // A trigger no longer collides with walls, terrain, or the AI's blocks.
            var col = BodyCollider(player);
            // Its collider becomes a trigger, so it no longer blocks or is blocked while pinned to
            // the ghost.
            if (col != null) col.isTrigger = hide;

            var rb = player.GetComponent<Rigidbody>();
            if (rb != null)
            {
                // Velocity is zeroed so no leftover motion carries the body away before Carry pins
                // it.
                if (rb.isKinematic) rb.isKinematic = false;
                rb.useGravity = !hide;
                rb.linearVelocity = Vector3.zero;
            }
            ShowVisual(player, !hide);
        }

        private static void ShowVisual(Player player, bool show)
        {
            var visual = Visual(player);
            // The activeSelf test avoids calling SetActive when the state is already right.
            if (visual != null && visual.activeSelf != show) visual.SetActive(show);
        }

        /// <summary>Keeps the possessing player glued to their ghost once both exist.</summary>
        [HarmonyPatch(typeof(Player), nameof(Player.LateUpdate))]
        [HarmonyPostfix]
        private static void Ride(Player __instance)
        {
            var nv = __instance.GetComponent<ZNetView>();
            if (nv == null || !nv.IsValid()) return;
            // Remote players only follow their ZDO flag; the carry logic applies only to the local
            // player.
            if (__instance != Player.m_localPlayer)
            {
                // A remote player follows the hidden flag of their ZDO.
                if (nv.GetZDO().GetBool(HiddenKey, false))
                {
                    RemoteHidden.Add(__instance);
                    ShowVisual(__instance, false);
                }
                else if (RemoteHidden.Remove(__instance)) ShowVisual(__instance, true);
                return;
            }
            // Carry runs both here and after FixedUpdate, so the body matches the ghost both after
            // physics and before rendering.
            Carry(__instance);
        }

        /// <summary>Re-anchors the body after physics, so it stays with the ghost.</summary>
        [HarmonyPatch(typeof(Player), nameof(Player.FixedUpdate))]
        [HarmonyPostfix]
        private static void RideStep(Player __instance)
        {
            if (__instance == Player.m_localPlayer) Carry(__instance);
        }

        private static void Carry(Player player)
        {
            // Only the trip's own player, only while Projecting and only with a live ghost
            // reference.
            if (_state != State.Projecting || _ghost == null || player != _player) return;
            var rb = player.GetComponent<Rigidbody>();
            if (rb != null)
            {
                rb.linearVelocity = Vector3.zero;
                // The rigidbody and the transform are both set, so neither physics nor rendering
                // keeps the old place.
                rb.position = _ghost.transform.position;
            }
            player.transform.position = _ghost.transform.position;
        }

        /// <summary>
        /// Hits on the shadow copy are ignored, and so are hits on the local
        /// player while projecting.
        /// </summary>
        [HarmonyPatch(typeof(Character), nameof(Character.RPC_Damage))]
        [HarmonyPrefix]
        private static bool NoDamage(Character __instance)
        {
            // False skips the damage call entirely, so the copy can never be hurt.
            if (__instance.GetComponent<AstralShadow>() != null) return false;
            // The local player is unhurt only while Projecting; in Going and Returning it can
            // still take hits.
            return !(__instance == Player.m_localPlayer && _state == State.Projecting);
        }

        /// <summary>Input is taken over while projecting: the body does nothing, the ghost is driven instead.</summary>
        [HarmonyPatch(typeof(Player), nameof(Player.SetControls))]
        [HarmonyPrefix]
        private static void Controls(Player __instance, ref Vector3 movedir,
            ref bool attack, ref bool attackHold, ref bool secondaryAttack, ref bool secondaryAttackHold,
            ref bool block, ref bool blockHold, ref bool jump, ref bool crouch, ref bool run,
            ref bool autoRun, ref bool dodge)
        {
            // Other players and every other state keep their input untouched.
            if (_state != State.Projecting || __instance != Player.m_localPlayer) return;

            // Drive gets the original inputs before they are cleared below.
            if (_ghost != null && !_ghost.IsDead()) Drive(__instance, movedir, jump, run);

            // Cleared so the body itself never moves, attacks, blocks or dodges while possessing.
            movedir = Vector3.zero;
            attack = attackHold = secondaryAttack = secondaryAttackHold = false;
            block = blockHold = jump = crouch = autoRun = dodge = run = false;
        }

        private static void Drive(Player player, Vector3 movedir, bool jump, bool run)
        {
            var ghost = _ghost;
            var look = player.GetLookDir();
            var flat = new Vector3(look.x, 0f, look.z);
            // For example, a look of (0, 0.5, 1) flattens to (0, 0, 1); a straight-down look has
            // almost no flat part, so the ghost's own forward is used.
            flat = flat.sqrMagnitude > 0.0001f ? flat.normalized : ghost.transform.forward;
            var right = Vector3.Cross(Vector3.up, flat);
            // With flat (0, 0, 1), right is (1, 0, 0); a movedir of (1, 0, 1) gives dir (1, 0, 1),
            // longer than 1 and normalised below.
            var dir = flat * movedir.z + right * movedir.x;

            if (ghost.IsFlying())
            {
                // Flying ghosts read jump and crouch directly from input to climb or sink; left
                // control also sinks.
                if (ZInput.GetButton("Jump") || ZInput.GetButton("JoyJump")) dir.y = 1f;
                else if (ZInput.GetButton("Crouch") || ZInput.GetButton("JoyCrouch") ||
                         ZInput.GetKey(KeyCode.LeftControl, false))
                    dir.y = -1f;
            }
            else if (jump) ghost.Jump(false);

            // Only vectors longer than 1 are scaled down, so slow stick input keeps its smaller
            // length.
            if (dir.sqrMagnitude > 1f) dir.Normalize();
            // A flying ghost gets the full look, pitch included; a walking one gets only the flat
            // heading.
            ghost.SetLookDir(ghost.IsFlying() ? look : flat);
            ghost.SetMoveDir(dir);
            ghost.SetRun(run);
        }

        /// <summary>Camera sits behind the ghost, and never through a wall.</summary>
        [HarmonyPatch(typeof(GameCamera), nameof(GameCamera.GetCameraPosition))]
        [HarmonyPostfix]
        private static void Camera(ref Vector3 __1, ref Quaternion __2)
        {
            // Harmony binds __1 and __2 by position, here the position and rotation the camera
            // will use.
            if (_state != State.Projecting || _ghost == null || Player.m_localPlayer == null) return;
            var look = Player.m_localPlayer.GetLookDir();
            var focus = _ghost.GetCenterPoint() + Vector3.up * PluginConfig.AstralCameraHeight.Value;
            var dist = PluginConfig.AstralCameraDistance.Value;
            // For example, with a distance of 4 and a hit at 2.5, the camera sits at 2.4; a hit at
            // 0.3 gives max(0.3, 0.2), which is 0.3.
            if (Physics.SphereCast(focus, 0.2f, -look, out var hit, dist, GroundMask))
                dist = Mathf.Max(0.3f, hit.distance - 0.1f);
            __1 = focus - look * dist;
            __2 = Quaternion.LookRotation(look);
        }

        // No interacting, hotbar, item use, dropping or inventory while a copy stands in for you.

        [HarmonyPatch(typeof(Player), nameof(Player.Interact))]
        [HarmonyPrefix]
        private static bool NoInteract() => !Active;

        [HarmonyPatch(typeof(Player), nameof(Player.UseHotbarItem))]
        [HarmonyPrefix]
        private static bool NoHotbar() => !Active;

        /// <summary>
        /// Only the local player is blocked; other humanoids use items as usual.
        /// </summary>
        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UseItem))]
        [HarmonyPrefix]
        private static bool NoUse(Humanoid __instance) =>
            !Active || __instance != Player.m_localPlayer;

        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.DropItem))]
        [HarmonyPrefix]
        private static bool NoDrop(Humanoid __instance) =>
            !Active || __instance != Player.m_localPlayer;

        [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Show))]
        [HarmonyPrefix]
        private static bool NoInventory() => !Active;

        // --------------------------------------------------------- leaving game

        [HarmonyPatch(typeof(Player), nameof(Player.OnSpawned))]
        [HarmonyPostfix]
        private static void Spawned(Player __instance)
        {
            // Skipped during an active trip, since the return position there belongs to the
            // running trip.
            if (__instance != Player.m_localPlayer || Active) return;
            if (!__instance.m_customData.TryGetValue(ReturnKey, out var raw)) return;
            // Removed before parsing, so a bad value is dropped rather than tried again on every
            // spawn.
            __instance.m_customData.Remove(ReturnKey);

            // We were mid-projection when the game closed: wake up back at the table.
            if (TryParse(raw, out var pos))
            {
                Log.Info($"Astral Projection: the game was left mid-projection; back to the table at {pos}");
                __instance.TeleportTo(pos + Vector3.up * 0.1f, __instance.transform.rotation, true);
            }
        }

        /// <summary>
        /// Invariant culture writes a period as the decimal sign, so the commas split cleanly:
        /// (1.5, -2, 3) becomes "1.5,-2,3".
        /// </summary>
        private static string Format(Vector3 v) =>
            $"{v.x.ToString(CultureInfo.InvariantCulture)},{v.y.ToString(CultureInfo.InvariantCulture)},{v.z.ToString(CultureInfo.InvariantCulture)}";

        private static bool TryParse(string s, out Vector3 v)
        {
            v = Vector3.zero;
            var p = s?.Split(',');
            if (p == null || p.Length != 3) return false;
            // A single & runs all three parses, so x, y and z are always assigned before the
            // vector is built.
            var ok = float.TryParse(p[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var x) &
                     float.TryParse(p[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var y) &
                     float.TryParse(p[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var z);
            v = new Vector3(x, y, z);
            return ok;
        }

        // --------------------------------------------------------------- sync

        /// <summary>The copy is a real network object; make sure it's always part of the sector scan.</summary>
        [HarmonyPatch(typeof(ZDOMan), nameof(ZDOMan.FindSectorObjects))]
        [HarmonyPostfix]
        private static void KeepCopy(List<ZDO> __2)
        {
            // __2 is the patched method's third argument by position, the list of ZDOs being
            // collected.
            if (!Active || __2 == null) return;
            Keep(__2, _shadow != null ? _shadow.GetComponent<ZNetView>() : null);
            Keep(__2, _table);
        }

        /// <summary>Adds the object's ZDO to the list if it isn't already there.</summary>
        private static void Keep(List<ZDO> list, ZNetView nview)
        {
            var zdo = nview != null && nview.IsValid() ? nview.GetZDO() : null;
            // Contains keeps the ZDO from being added twice when it is already in the scanned
            // sector.
            if (zdo != null && !list.Contains(zdo)) list.Add(zdo);
        }

        private static string KeyName() => PluginConfig.AstralEndKey.Value.ToString();

        // --------------------------------------------------------------- hint

        private static GameObject _hintCanvas;
        private static TextMeshProUGUI _hint;

        /// <summary>The prompt while projecting, on our own canvas rather than MessageHud.</summary>
        private static void UpdateHint()
        {
            // The hint shows only while Projecting and only once the HUD exists.
            var visible = _state == State.Projecting && Hud.instance != null;
            if (!visible)
            {
                if (_hintCanvas != null && _hintCanvas.activeSelf) _hintCanvas.SetActive(false);
                return;
            }

            // The canvas is built once and kept across scene loads; later calls only switch it on
            // or off.
            if (_hintCanvas == null)
            {
                _hintCanvas = new GameObject("GaldrAstralHint",
                    typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler));
                Object.DontDestroyOnLoad(_hintCanvas);
                var canvas = _hintCanvas.GetComponent<Canvas>();
                canvas.renderMode = RenderMode.ScreenSpaceOverlay;
                canvas.sortingOrder = 29;
                var scaler = _hintCanvas.GetComponent<CanvasScaler>();
                scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
                // Scales from a 1920×1080 reference, blending width and height equally.
                scaler.referenceResolution = new Vector2(1920f, 1080f);
                scaler.matchWidthOrHeight = 0.5f;

                var go = new GameObject("hint", typeof(RectTransform));
                // Created inactive, with the font copied in before enabling, so TMP's
                // OnEnable never builds the stock font asset.
                go.SetActive(false);
                go.transform.SetParent(_hintCanvas.transform, false);
                _hint = go.AddComponent<TextMeshProUGUI>();
                // The font comes from the centre message text, or else from the piece description.
                var src = MessageHud.instance != null && MessageHud.instance.m_messageCenterText != null
                    ? MessageHud.instance.m_messageCenterText
                    : Hud.instance.m_pieceDescription;
                if (src != null && src.font != null)
                {
                    _hint.font = src.font;
                    _hint.fontSharedMaterial = src.fontSharedMaterial;
                }
                go.SetActive(true);
                _hint.fontSize = 28f;
                _hint.color = new Color(1f, 0.82f, 0.29f);
                _hint.alignment = TextAlignmentOptions.Center;
                _hint.raycastTarget = false;
                var rt = (RectTransform)go.transform;
                // The hint is anchored to the bottom centre, 140 reference units up and 900 wide.
                rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0f);
                rt.pivot = new Vector2(0.5f, 0f);
                rt.anchoredPosition = new Vector2(0f, 140f);
                rt.sizeDelta = new Vector2(900f, 44f);
            }
            if (!_hintCanvas.activeSelf) _hintCanvas.SetActive(true);
            // The text is localised every frame, so a changed end key shows up at once.
            _hint.text = Localization.instance.Localize("$msg_dgm_astral_hint", KeyName());
        }
    }
}
