/*
 * Turns a cloned projectile into a frost shard that, on landing, deals frost damage and a short
 * chill to the foes around the impact. Build clones the shard and, if it can be found, the blob's
 * frost Aoe, whose radius sets the blast width. AddChill adds a copy of the game's Frost effect to
 * ObjectDB on each Awake. The OnHit postfix picks out shards by their Marker and lets each shard
 * burst once, only on its caster's client; Burst then damages every qualifying character in range
 * directly.
 */
using BepInEx.Bootstrap;
using GaldrMagic.Core;
using GaldrMagic.Tools;
using HarmonyLib;
using Jotunn.Managers;
using System.Collections.Generic;
using UnityEngine;

namespace GaldrMagic.Magic
{
    /// <summary>
    /// Frostbolt: the Icecap Wolvess's own glass shard on the Staff of Embers,
    /// and a real little frost blast where it lands.
    /// </summary>
    [HarmonyPatch]
    internal static class FrostBurst
    {
        public const string ShardName = "GaldrFrostShard_DGM";
        public const string BurstName = "GaldrFrostBurst_DGM";
        public static GameObject Shard { get; private set; }

        /// <summary>
        /// Harmony field refs into Projectile's private state: whether it hit, who fired it and
        /// with which weapon.
        /// </summary>
        private static readonly AccessTools.FieldRef<Projectile, bool> DidHit = AccessTools.FieldRefAccess<Projectile, bool>("m_didHit");
        private static readonly AccessTools.FieldRef<Projectile, Character> Owner = AccessTools.FieldRefAccess<Projectile, Character>("m_owner");
        private static readonly AccessTools.FieldRef<Projectile, ItemDrop.ItemData> Weapon = AccessTools.FieldRefAccess<Projectile, ItemDrop.ItemData>("m_weapon");
        /// <summary>
        /// Fallback blast radius in metres; Build replaces it with the cloned Aoe's radius when
        /// that is positive.
        /// </summary>
        private static float _burstRadius = 3f;

        /// <summary>The Staff of Embers' mark, and how strong/wide the blast is.</summary>
        public class Marker : MonoBehaviour
        {
            /// <summary>
            /// Set on the first landing, so further OnHit calls on the same shard do nothing.
            /// </summary>
            public bool Done;
            /// <summary>
            /// Level picks the configured power in Burst; Size scales the radius, e.g. 3 m × 1.5 =
            /// 4.5 m.
            /// </summary>
            public int Level = 1;
            public float Size = 1f;
        }

        /// <summary>Called from the kit's registration with the kit's own prefabs.</summary>
        public static void Build(GameObject shard, GameObject fireball)
        {
            // Runs once: a repeat call after Shard exists, or a call without a source shard,
            // changes nothing.
            if (Shard != null || shard == null)
            {
                return;
            }
            Shard = PrefabManager.Instance.CreateClonedPrefab(ShardName, shard);
            var s = Shard.GetComponent<Projectile>();
            var f = fireball != null ? fireball.GetComponent<Projectile>() : null;
            // The shard gets the fireball's gravity and the longer of the two lifetimes.
            if (s != null && f != null)
            {
                // the staff's own fly path
                s.m_gravity = f.m_gravity;
                s.m_ttl = Mathf.Max(s.m_ttl, f.m_ttl);
            }
            Shard.AddComponent<Marker>(); // before AddPrefab, else the Shard recognition never sees it
            PrefabManager.Instance.AddPrefab(Shard);
            // the blob's aoe for the blast, its own self-hit cut
            var aoe = Prefabs.Find("blob_frost_attack_aoe");
            // Without this Aoe, _burst stays null and Burst only plays the effect.
            if (aoe != null && aoe.GetComponent<Aoe>() != null)
            {
                _burst = PrefabManager.Instance.CreateClonedPrefab(BurstName, aoe);
                var a = _burst.GetComponent<Aoe>();
                a.m_hitOwner = false;
                a.m_hitFriendly = false;
                a.m_hitSame = false;
                // A prefab radius of 0 or less keeps 3 m.
                _burstRadius = a.m_radius > 0f ? a.m_radius : 3f;
                PrefabManager.Instance.AddPrefab(_burst);
            }
        }

        private static GameObject _burst;

        public const string ChillName = "SE_GaldrFrostBurst_DGM";
        private static bool _chillMade;

        /// <summary>
        /// A clone of the game's own Frost for the burst to land, lasting 5 s.
        /// </summary>
        [HarmonyPatch(typeof(ObjectDB), "Awake")]
        [HarmonyPostfix]
        private static void AddChill(ObjectDB __instance) => Log.Guard("FrostBurst.AddChill", () =>
        {
            // ObjectDB.Awake can run again; this stops a second copy being added.
            if (__instance.m_StatusEffects.Exists(s => s != null && s.name == ChillName))
            {
                _chillMade = true; // already there, from a rebuild
                return;
            }
            var frost = __instance.m_StatusEffects.Find(s => s != null && s.name == "Frost");
            if (frost == null)
            {
                return;
            }
            var chill = Object.Instantiate(frost);
            chill.name = ChillName;
            chill.m_ttl = 5f;
            // The clone carries Frost's copied m_nameHash; it is zeroed here, and the call is
            // skipped if the field isn't found.
            AccessTools.Field(typeof(StatusEffect), "m_nameHash")?.SetValue(chill, 0);
            __instance.m_StatusEffects.Add(chill);
            _chillMade = true;
            Log.Debug($"{ChillName}: the game's Frost, 5 s");
        });

        [HarmonyPatch(typeof(Projectile), "OnHit")]
        [HarmonyPostfix]
        private static void Landed(Projectile __instance, Vector3 hitPoint)
        {
            var marker = __instance.GetComponent<Marker>();
            // Ignores other projectiles, shards already handled, and OnHit calls where the hit
            // flag isn't set.
            if (marker == null || marker.Done || !DidHit(__instance))
            {
                return;
            }
            marker.Done = true;
            var owner = Owner(__instance);
            // Only the client whose local player fired the shard applies the damage.
            if (owner is Player caster && caster == Player.m_localPlayer)
            {
                var staff = Weapon(__instance);
                Log.Guard("FrostBurst.Landed", () => Burst(caster, staff, marker.Level, marker.Size, hitPoint));
            }
        }

        private static void Burst(Player caster, ItemDrop.ItemData staff, int level, float size, Vector3 point)
        {
            Fx.Play("vfx_blob_frost_attack", point);
            if (_burst == null)
            {
                return;
            }
            // Configured frost power at this level, multiplied by the caster's armour bonus.
            var power = PluginConfig.Spell["frost"].PowerAt(true, level) * SpellBook.ArmourBonus(caster);
            var r = _burstRadius * size;
            var n = 0;
            var list = new List<Character>();
            Character.GetCharactersInRange(point, r, list);
            foreach (var c in list)
            {
                // Skips the caster, the dead and anyone Foes.IsFoe doesn't count as the caster's
                // foe.
                if (c == null || c == caster || c.IsDead() || !Foes.IsFoe(caster, c))
                {
                    continue;
                }
                var hit = new HitData
                {
                    m_damage = new HitData.DamageTypes { m_frost = power },
                    m_point = c.GetCenterPoint(),
                    m_dir = (c.transform.position - point).normalized,
                    m_pushForce = 10f,
                    m_skill = Skills.SkillType.ElementalMagic
                };
                hit.SetAttacker(caster);
                c.Damage(hit);
                // Only when AddChill actually created the effect.
                if (_chillMade)
                {
                    // refresh, not stack
                    c.GetSEMan().AddStatusEffect(ChillHash, true, 0, 0f, -1);
                }
                n++;
            }
            Log.Debug($"Frost burst at {point}: {power:0.#} frost, {r:0.#} m, {n} hit");
        }

        /// <summary>
        /// Hashed from the same text as ChillName, so it names the effect AddChill registered.
        /// </summary>
        private static readonly int ChillHash = "SE_GaldrFrostBurst_DGM".GetStableHashCode();
    }
}
