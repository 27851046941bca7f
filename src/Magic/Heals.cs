/*
 * Heals the caster and nearby players over time and strips configured status effects from them.
 * Register hooks CreatePoof, which builds a visual-only copy of the Dvergr heal cloud once vanilla
 * prefabs exist. Cast plays the effects, filters players by guild and queues a Pending entry per
 * target. Update, called every frame, drains that shared queue one tick per second. Cleansing runs
 * on each target's own client: locally when possible, otherwise through a routed RPC whose handler
 * EnsureRpc re-registers whenever ZRoutedRpc.instance changes.
 */
using System;
using System.Collections.Generic;
using GaldrMagic.Core;
using GaldrMagic.Tools;
using Jotunn.Managers;
using UnityEngine;

namespace GaldrMagic.Magic
{
    /// <summary>
    /// Heal: the Dvergr Staff heal's cloud and figures, unchanged - the home's feel, not the
    /// blob's frost.
    /// Each target gets the full amount, over five ticks.
    /// </summary>
    internal static class Heals
    {
        private const float Radius = 8f;
        /// <summary>
        /// The amount is split evenly across the ticks, e.g. 50 becomes 10 per second for 5 s.
        /// </summary>
        private const int Ticks = 5;
        private const float TickSeconds = 1f;

        public const string PoofName = "GaldrHealPoof_DGM";

        private static GameObject _poof;
        private const string CleanseRpc = "DGM_HealCleanse";
        /// <summary>
        /// The ZRoutedRpc instance the cleanse handler was last registered on.
        /// </summary>
        private static ZRoutedRpc _rpcOn;

        /// <summary>
        /// One target's remaining heal. The target is held by ZDOID and looked up again on each
        /// tick; Next is the game time when the next tick is due.
        /// </summary>
        private sealed class Pending
        {
            public ZDOID Target;
            public float PerTick;
            public int Left;
            public float Next;
        }

        /// <summary>
        /// Filled by Cast and drained by Update; each cast adds its own entry, so overlapping casts
        /// on one player heal side by side.
        /// </summary>
        private static readonly List<Pending> Queue = new List<Pending>();

        public static void Register()
        {
            PrefabManager.OnVanillaPrefabsAvailable += CreatePoof;
        }

        /// <summary>The channel's flourish: the Dvergr heal's cloud, minus its Aoe and colliders.</summary>
        private static void CreatePoof()
        {
            // Unsubscribes first, so the cloud is built only once.
            PrefabManager.OnVanillaPrefabsAvailable -= CreatePoof;
            Log.Guard("Heals.CreatePoof", () =>
            {
                var p = Prefabs.Find("DvergerStaffHeal_aoe");
                if (p == null)
                {
                    Log.Warning("Heal: the Dvergr heal cloud (DvergerStaffHeal_aoe) wasn't found.");
                    return;
                }
                _poof = PrefabManager.Instance.CreateClonedPrefab(PoofName, p);
                // With its Aoe and colliders gone, the clone only shows the effect; it neither
                // heals nor blocks anything.
                foreach (var a in _poof.GetComponentsInChildren<Aoe>(true))
                {
                    UnityEngine.Object.DestroyImmediate(a);
                }
                foreach (var c in _poof.GetComponentsInChildren<Collider>(true))
                {
                    UnityEngine.Object.DestroyImmediate(c);
                }
                // Reuses the prefab's timer if it has one; either way each copy removes itself 4 s
                // after it wakes.
                var kill = _poof.GetComponent<TimedDestruction>() ?? _poof.AddComponent<TimedDestruction>();
                kill.m_timeout = 4f;
                kill.m_triggerOnAwake = true;
                var nv = _poof.GetComponent<ZNetView>();
                if (nv != null)
                {
                    // Spawned clouds aren't saved with the world.
                    nv.m_persistent = false;
                }
                ArcaneNova.Tint(_poof, new Color(1f, 0.85f, 0.35f)); // gold-honey
                PrefabManager.Instance.AddPrefab(_poof); // registration last
                Log.Debug($"{PoofName}: the Dvergr heal cloud without its Aoe, 4 s");
            });
        }

        /// <summary>
        /// The channel's hit.
        /// Heals the caster and the players in range of the same guild (everyone in range
        /// when guilds aren't available) - one heal's worth each, over five ticks - and
        /// removes each one's listed status effects on their own client.
        /// </summary>
        public static void Cast(Player caster, float amount, float size = 1f)
        {
            Effect("fx_DvergerMage_Support_start", caster.transform.position);
            if (_poof != null)
            {
                Tools.Scaling.Apply(UnityEngine.Object.Instantiate(_poof, caster.transform.position, Quaternion.identity), size);
            }
            caster.RaiseSkill(Skills.SkillType.BloodMagic, 1f);
            var list = new List<Player>();
            // A configured radius of 8 m at size 1.5 searches 12 m.
            Player.GetPlayersInRange(caster.transform.position, PluginConfig.HealRadius.Value * size, list);
            var mine = GuildBridge.GuildIdOf(caster);
            var names = new List<string>();
            foreach (var p in list)
            {
                // The caster always passes. With guilds available, others pass only if the caster
                // has a guild and theirs matches; without guilds, everyone in range passes.
                if (p != caster && GuildBridge.Available && (!mine.HasValue || GuildBridge.GuildIdOf(p) != mine))
                {
                    continue;
                }
                if (p.IsDead())
                {
                    continue;
                }
                // Next is now, so the first tick lands on the next Update.
                Queue.Add(new Pending { Target = p.GetZDOID(), PerTick = amount / Ticks, Left = Ticks, Next = Time.time });
                Cleanse(p);
                Effect("fx_DvergerMage_Support_hit", p.transform.position);
                names.Add(p.GetPlayerName());
            }
            Log.Debug($"Heal: {amount:0.#} over {Ticks * TickSeconds:0} s to {string.Join(", ", names)}");
        }

        /// <summary>The healed player's listed effects, removed on their own client.</summary>
        private static void Cleanse(Player p)
        {
            EnsureRpc();
            var nv = p.GetComponent<ZNetView>();
            // 0 when the player has no valid network view.
            long owner = nv != null && nv.IsValid() ? nv.GetZDO().GetOwner() : 0L;
            // For the local player, or with no known owner, the cleanse runs on this client.
            if (p == Player.m_localPlayer || owner == 0L)
            {
                CleanseLocal();
                return;
            }
            ZRoutedRpc.instance?.InvokeRoutedRPC(owner, CleanseRpc);
        }

        private static void EnsureRpc()
        {
            if (ZRoutedRpc.instance != null && ZRoutedRpc.instance != _rpcOn)
            {
                _rpcOn = ZRoutedRpc.instance;
                // The receiving client cleanses its own local player; the sender isn't used.
                ZRoutedRpc.instance.Register(CleanseRpc, (long sender) => Log.Guard("Heal cleanse RPC", CleanseLocal));
            }
        }

        private static void CleanseLocal()
        {
            var me = Player.m_localPlayer;
            if (me == null)
            {
                return;
            }
            // Each entry is a case-insensitive prefix, e.g. "frost" removes "Frost" and any effect
            // whose name starts with it.
            var names = new List<string>(Core.Parsing.SplitList(PluginConfig.HealCleanses.Value));
            // Matches are collected first and removed afterwards, so the effect list isn't changed
            // while it is being enumerated.
            var toRemove = new List<StatusEffect>();
            foreach (var e in me.GetSEMan().GetStatusEffects())
            {
                foreach (var n in names)
                {
                    if (e != null && e.name.StartsWith(n, StringComparison.OrdinalIgnoreCase))
                    {
                        toRemove.Add(e);
                        // One matching entry is enough; the effect is added only once.
                        break;
                    }
                }
            }
            foreach (var e in toRemove)
            {
                me.GetSEMan().RemoveStatusEffect(e.NameHash(), true);
            }
        }

        /// <summary>Call every frame from the plugin.</summary>
        public static void Update(float dt)
        {
            // Called every frame so the cleanse handler exists before a routed cleanse can arrive.
            EnsureRpc();
            if (Queue.Count == 0)
            {
                return;
            }
            var now = Time.time;
            // Walks backwards so RemoveAt doesn't skip the entry after a removed one.
            for (var i = Queue.Count - 1; i >= 0; i--)
            {
                var h = Queue[i];
                if (now < h.Next)
                {
                    continue;
                }
                // Null when the target isn't in the local scene, for example after leaving the
                // area.
                var go = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(h.Target) : null;
                var c = go != null ? go.GetComponent<Character>() : null;
                if (c != null && !c.IsDead())
                {
                    c.Heal(h.PerTick, true);
                }
                h.Left--;
                // The next tick is timed from now, so a late frame delays the remaining ticks
                // instead of firing several at once.
                h.Next = now + TickSeconds;
                // A dead target still uses up its ticks; a target that can't be found drops its
                // entry at once. Five ticks remove the entry after the fifth.
                if (h.Left <= 0 || c == null)
                {
                    Queue.RemoveAt(i);
                }
            }
        }

        private static void Effect(string prefab, Vector3 pos)
        {
            Fx.Play(prefab, pos);
        }

        /// <summary>
        /// Number of heal entries still waiting for ticks.
        /// </summary>
        public static int PendingCount => Queue.Count;
    }
}
