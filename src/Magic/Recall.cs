using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Bootstrap;
using GaldrMagic.Core;
using GaldrMagic.Tools;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace GaldrMagic.Magic
{
    /// <summary>
    /// Recall. A bolt that, if it lands on a player of another guild, asks that
    /// player's client to send them home. Anywhere else it leaves a portal where it hit.
    /// </summary>
    [HarmonyPatch]
    internal static class Recall
    {
        public const string BoltName = "GaldrRecallBolt_DGM";
        public const string PortalName = "GaldrRecallPortal_DGM";
        public const string BanishRpc = "ValvoVex_GaldrMagic_RecallBanish";
        public const string FallbackRpc = "ValvoVex_GaldrMagic_RecallFallback";

        public static GameObject Bolt { get; private set; }
        private static GameObject _portal;

        private static readonly Color Teal = new Color(0.25f, 0.85f, 0.9f);

        public static void Register()
        {
            PrefabManager.OnVanillaPrefabsAvailable += Create;
        }

        private static void Create()
        {
            PrefabManager.OnVanillaPrefabsAvailable -= Create;
            Log.Guard("Recall.CreateBolt", CreateBolt);
            Log.Guard("Recall.CreatePortal", CreatePortal);
        }

        /// <summary>
        /// The bolt: the Staff of Embers' own fireball with the blast cut - aoe
        /// zeroed, damage and spawnOnHit gone - and only the kit's RecallBolt to act on landing,
        /// with a heavier drop. The venom bolts are built from the same fireball, tinted teal.
        /// </summary>
        private static void CreateBolt()
        {
            var staff = Prefabs.Find("StaffFireball");
            var fb = staff != null ? staff.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_attack?.m_attackProjectile : null;
            if (fb == null)
            {
                Log.Warning("Recall: the Staff of Embers' fireball wasn't found; Recall has no bolt.");
                return;
            }
            var vb = PrefabManager.Instance.CreateClonedPrefab(VenomBoltName, fb);
            var vp = vb.GetComponent<Projectile>();
            vp.m_aoe = 0f;
            vp.m_damage = default;
            vp.m_spawnOnHit = null;
            vp.m_gravity = Mathf.Max(vp.m_gravity, 4f);
            ArcaneNova.Tint(vb, Teal);
            VenomCloudBolt = PrefabManager.Instance.CreateClonedPrefab(VenomCloudBoltName, vb);
            VenomCloudBolt.AddComponent<Magic.VenomBolts.Marker>().Alt = true; // before AddPrefab
            PrefabManager.Instance.AddPrefab(VenomCloudBolt);
            vb.AddComponent<Magic.VenomBolts.Marker>().Alt = false;
            PrefabManager.Instance.AddPrefab(vb);
            VenomBolt = vb;
            var go = PrefabManager.Instance.CreateClonedPrefab(BoltName, fb);
            var p = go.GetComponent<Projectile>();
            p.m_aoe = 0f;
            p.m_damage = default;
            p.m_spawnOnHit = null;
            p.m_gravity = Mathf.Max(p.m_gravity, 4f);
            go.AddComponent<RecallBolt>(); // before AddPrefab
            PrefabManager.Instance.AddPrefab(go);
            Bolt = go;
            Log.Debug($"{BoltName}: clone of {fb.name}, no damage or blast, gravity {p.m_gravity:0.#}, the fireball's own look; {VenomBoltName} and {VenomCloudBoltName}: the same, teal");
        }

        /// <summary>The venom bolt's cloned prefab, once built - tinted teal.</summary>
        public static GameObject VenomBolt { get; private set; }
        /// <summary>...and its cloud variant.</summary>
        public static GameObject VenomCloudBolt { get; private set; }

        /// <summary>
        /// The portal: a clone of the configured portal prefab (a wood portal by default)
        /// with everything but its teleport parts hidden, its trigger replaced by ours, and
        /// not saved. A prefab without a TeleportWorld isn't used.
        /// </summary>
        private static void CreatePortal()
        {
            var given = PluginConfig.RecallPortalPrefab.Value;
            var src = Prefabs.Find(given, "portal_wood");
            if (src == null || src.GetComponentInChildren<TeleportWorld>(true) == null)
            {
                Log.Warning($"Recall: portal prefab '{given}' wasn't found; Recall only works as the PvP send-home.");
                return;
            }
            var go = PrefabManager.Instance.CreateClonedPrefab(PortalName, src);
            var cut = new List<string>();
            foreach (var piece in go.GetComponentsInChildren<Piece>(true))
            {
                piece.m_canBeRemoved = false;
            }
            foreach (var wear in go.GetComponentsInChildren<WearNTear>(true))
            {
                wear.m_health = 1000000f;
                wear.m_noRoofWear = true;
                wear.m_noSupportWear = true;
            }
            foreach (var t in new List<Transform>(go.transform.Cast<Transform>()))
            {
                string n = t.name;
                if (n == "TELEPORT" || n.StartsWith("_target_found") || n == "Proximity")
                {
                    continue; // the door mechanism, for TeleportWorld's Awake
                }
                cut.Add(n + " (hidden)");
                foreach (var r in t.GetComponentsInChildren<Renderer>(true))
                {
                    r.enabled = false;
                }
                foreach (var c in t.GetComponentsInChildren<Collider>(true))
                {
                    c.enabled = false;
                }
            }
            var nv = go.GetComponent<ZNetView>();
            if (nv != null)
            {
                nv.m_persistent = false;
            }
            var trig = go.transform.Find("TELEPORT");
            var old = trig != null ? trig.GetComponent<TeleportWorldTrigger>() : null;
            if (trig != null)
            {
                if (old != null)
                {
                    UnityEngine.Object.DestroyImmediate(old);
                }
                var proxy = new GameObject("dgm_tpproxy");
                proxy.transform.SetParent(trig, false);
                proxy.AddComponent<TeleportWorldTrigger>();
                trig.gameObject.AddComponent<RecallTrigger>();
                cut.Add("TELEPORT trigger (now ours)");
            }
            go.AddComponent<RecallPortal>();
            PrefabManager.Instance.AddPrefab(go);
            _portal = go;
            Log.Debug($"{PortalName}: the swirl of {src.name}, removed {string.Join(", ", cut)}, vanilla colours, not saved");
        }

        /// <summary>
        /// Register the RPCs once ZRoutedRpc exists, and again whenever it is replaced.
        /// </summary>
        public static void Update()
        {
            if (ZRoutedRpc.instance != null && ZRoutedRpc.instance != _registeredOn)
            {
                _registeredOn = ZRoutedRpc.instance;
                ZRoutedRpc.instance.Register<ZDOID, Vector3>(BanishRpc,
                    (long sender, ZDOID caster, Vector3 point) => Log.Guard("Recall banish RPC", () => OnBanish(sender, caster, point)));
                ZRoutedRpc.instance.Register<Vector3>(FallbackRpc,
                    (long sender, Vector3 point) => Log.Guard("Recall fallback RPC", () => OnFallback(point)));
            }
        }

        private static readonly AccessTools.FieldRef<Projectile, bool> DidHit = AccessTools.FieldRefAccess<Projectile, bool>("m_didHit");
        private static readonly AccessTools.FieldRef<Projectile, Character> Owner = AccessTools.FieldRefAccess<Projectile, Character>("m_owner");

        /// <summary>The bolt's landing, on the caster's game: a foe's client sends them
        /// home, or a portal stays where it hit.</summary>
        [HarmonyPatch(typeof(Projectile), "OnHit")]
        [HarmonyPostfix]
        private static void Landed(Projectile __instance, Collider collider, Vector3 hitPoint)
        {
            var bolt = __instance.GetComponent<RecallBolt>();
            if (bolt == null || bolt.Done || !DidHit(__instance))
            {
                return;
            }
            bolt.Done = true;
            var owner = Owner(__instance);
            if (owner == null || owner != Player.m_localPlayer)
            {
                return;
            }
            Log.Guard("Recall.Landed", () => Land((Player)owner, collider, hitPoint));
        }

        private static void Land(Player caster, Collider collider, Vector3 point)
        {
            var player = collider != null ? collider.GetComponentInParent<Character>() as Player : null;
            if (player != null && player != caster && IsEnemy(caster, player))
            {
                var nv = player.GetComponent<ZNetView>();
                long owner = nv != null && nv.IsValid() ? nv.GetZDO().GetOwner() : 0L;
                if (owner != 0L)
                {
                    SpawnPortal(caster, point, 1.2f); // the shimmer where they were
                    ZRoutedRpc.instance.InvokeRoutedRPC(owner, BanishRpc, caster.GetZDOID(), point);
                    Log.Debug($"Recall hit {player.GetPlayerName()}: asking their client to send them home");
                    return;
                }
            }
            SpawnPortal(caster, point, 0f); // a wall, the ground, or a friend: a portal
        }

        /// <summary>Whether Target Portal is loaded.</summary>
        public static bool TargetPortalLoaded =>
            Chainloader.PluginInfos.ContainsKey("org.bepinex.plugins.targetportal");

        /// <summary>
        /// Send this player to their spawn point. Returns false if they can't be
        /// teleported.
        /// </summary>
        internal static bool SendHome(Player me)
        {
            if (!me.IsTeleportable())
            {
                me.Message(MessageHud.MessageType.Center, "$msg_dgm_recall_anchored");
                return false;
            }
            Vector3 home;
            var profile = Game.instance != null ? Game.instance.GetPlayerProfile() : null;
            if (profile != null && profile.HaveCustomSpawnPoint())
            {
                home = profile.GetCustomSpawnPoint();
            }
            else if (ZoneSystem.instance == null || !ZoneSystem.instance.GetLocationIcon("StartTemple", out home))
            {
                home = Vector3.zero; // no bed, no start temple: the world origin
            }
            me.TeleportTo(home + Vector3.up, me.transform.rotation, true);
            Log.Debug($"Recall: sent home to {home}");
            return true;
        }

        /// <summary>Another guild, or either player without a guild.</summary>
        private static bool IsEnemy(Player a, Player b)
        {
            var ga = GuildBridge.GuildIdOf(a);
            var gb = GuildBridge.GuildIdOf(b);
            return ga == null || gb == null || ga != gb;
        }

        /// <summary>On the client whose player is hit: sent home.</summary>
        private static void OnBanish(long sender, ZDOID caster, Vector3 point)
        {
            var me = Player.m_localPlayer;
            if (me == null || me.IsDead())
            {
                return;
            }
            if (!SendHome(me))
            {
                // they stay; the shooter gets a portal where it struck
                ZRoutedRpc.instance.InvokeRoutedRPC(sender, FallbackRpc, point);
                Log.Debug("Recall: hit, but carrying items that can't be teleported; staying");
                return;
            }
            me.Message(MessageHud.MessageType.Center, "$msg_dgm_recall_banished");
        }

        /// <summary>A portal where the strike was.</summary>
        private static void OnFallback(Vector3 point)
        {
            var me = Player.m_localPlayer;
            if (me == null)
            {
                return;
            }
            SpawnPortal(me, point, 0f);
        }

        /// <summary>
        /// The portal: placed on the ground facing the caster, tagged with the caster,
        /// their guild and its end time; closed when given closed seconds (the send-home
        /// flash), otherwise open for the configured time.
        /// </summary>
        private static void SpawnPortal(Player caster, Vector3 point, float closedSeconds)
        {
            if (_portal == null)
            {
                return;
            }
            Vector3 at = point;
            if (Physics.Raycast(point + Vector3.up, Vector3.down, out var hit, 4f, LayerMask.GetMask("Default", "static_solid", "terrain", "piece")))
            {
                at = hit.point; // to the ground, so it stands, not hovers
            }
            var dir = caster.transform.position - at;
            dir.y = 0f;
            var rot = dir.sqrMagnitude > 0.01f ? Quaternion.LookRotation(dir.normalized) : Quaternion.identity;
            var go = UnityEngine.Object.Instantiate(_portal, at, rot);
            var v = go.GetComponent<ZNetView>();
            if (v == null || !v.IsValid())
            {
                UnityEngine.Object.Destroy(go);
                return;
            }
            var z = v.GetZDO();
            bool closed = closedSeconds > 0f;
            float ttl = closed ? closedSeconds : Mathf.Max(1f, PluginConfig.RecallPortalSeconds.Value);
            z.Set(CasterKey, caster.GetPlayerID());
            z.Set(GuildKey, GuildBridge.GuildIdOf(caster) ?? 0);
            z.Set(EndKey, ZNet.instance.GetTime().AddSeconds(ttl).Ticks);
            z.Set(ClosedKey, closed);
            z.Set(ZDOVars.s_tag, "Recall-" + caster.GetPlayerName());
            z.Set("TargetPortal PortalMode", 4);
            z.Set("TargetPortal PortalOwnerId", UserInfo.GetLocalUser().UserId.ToString().Replace("Steam_", ""));
            z.Set("TargetPortal PortalOwnerName", caster.GetPlayerName());
            Log.Debug($"Recall portal at {at} for {ttl:0.#} s{(closed ? " (closed: send-home flash)" : ", guild mode")}");
        }

        public const string VenomBoltName = "GaldrVenomBolt_DGM";
        public const string VenomCloudBoltName = "GaldrVenomCloudBolt_DGM";
        public const string CasterKey = "DGM_recallCaster";
        public const string GuildKey = "DGM_recallGuild";
        public const string EndKey = "DGM_recallEnd";
        public const string ClosedKey = "DGM_recallClosed";
        private static ZRoutedRpc _registeredOn;
    }

    /// <summary>
    /// Keeps the game's own found swirl switched on for the recall portal.
    /// </summary>
    [HarmonyPatch(typeof(TeleportWorld), "UpdatePortal")]
    internal static class RecallSwirl
    {
        private static readonly AccessTools.FieldRef<TeleportWorld, EffectFade> Found =
            AccessTools.FieldRefAccess<TeleportWorld, EffectFade>("m_target_found");

        private static void Postfix(TeleportWorld __instance)
        {
            if (__instance.GetComponent<RecallPortal>() != null)
            {
                // re-activating a playing fade restarts its vanish - only switch it on
                Found(__instance)?.SetActive(true);
            }
        }
    }
}
