/*
 * Register creates seven status-effect levels once vanilla prefabs are available and keeps their
 * durations in step with config edits. BuildBolt makes a harmless clone of the Elder's root
 * projectile. A bolt carrying a Marker holds its level, alt flag and size. A postfix on
 * Projectile.OnHit calls ApplyAt once per marked bolt on the caster's own client; ApplyAt picks
 * the foes within range and gives them the status effect for that level.
 */
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace GaldrMagic.Magic;

/// <summary>Entangle: a root bolt (a clone of the Elder's root projectile) that, on landing, roots the foe(s) near it in
/// place for the spell's duration.</summary>
[HarmonyPatch]
internal static class Entangle
{
    public const string BoltName = "GaldrEntangleBolt_DGM";
    /// <summary>
    /// Status names are this prefix plus the level, and ApplyDurations reads the level back from
    /// that suffix.
    /// </summary>
    private const string SePrefix = "SE_GaldrEntangled_";

    /// <summary>The bolt object handed to the projectile runner; set by <see cref="BuildBolt"/>.</summary>
    public static GameObject Bolt { get; private set; }

    // The hit marker and owner fields on Projectile.
    private static readonly AccessTools.FieldRef<Projectile, bool> DidHit = AccessTools.FieldRefAccess<Projectile, bool>("m_didHit");
    /// <summary>
    /// Direct access to Projectile's private hit flag and owner fields.
    /// </summary>
    private static readonly AccessTools.FieldRef<Projectile, Character> Owner = AccessTools.FieldRefAccess<Projectile, Character>("m_owner");

    /// <summary>The clone of the Elder's root projectile, tagged with its level/alt/size at fire time.</summary>
    public class Marker : MonoBehaviour { public int Level = 1; public bool Alt; public float Size = 1f; public bool Done; }

    /// <summary>The seven hold levels (speed -100% while held). Each level's start effects add the native
    /// <c>fx_RootAshlands</c> vines.</summary>
    private static readonly List<SE_Stats> Effects = new();

    /// <summary>Clone the Elder's root projectile (GaldrEntangleBolt_DGM) without damage, area or spawn on hit.</summary>
    public static void BuildBolt()
    {
        var source = Tools.Prefabs.Find("gdking_root_projectile");
        // If the source is missing, Bolt stays null.
        if (source == null) { Log.Warning("Entangle: the Elder's root projectile (gdking_root_projectile) wasn't found; Entangle has no bolt."); return; }
        Bolt = PrefabManager.Instance.CreateClonedPrefab(BoltName, source);
        var projectile = Bolt.GetComponent<Projectile>();
        if (projectile != null)
        {
            projectile.m_damage = default;   // roots, it does not wound
            projectile.m_aoe = 0f;
            projectile.m_spawnOnHit = null;
        }
        PrefabManager.Instance.AddPrefab(Bolt);
        Log.Debug("GaldrEntangleBolt_DGM: clone of gdking_root_projectile, no damage");
    }

    /// <summary>When a marked bolt lands, the caster's own client roots the foes at the hit point (once per bolt).</summary>
    [HarmonyPatch(typeof(Projectile), "OnHit")]
    [HarmonyPostfix]
    private static void Landed(Projectile __instance, Vector3 hitPoint)
    {
        var marker = __instance.GetComponent<Marker>();
        // Done is set before rooting, so later OnHit calls for the same bolt do nothing; a call
        // where the projectile hasn't hit does nothing either.
        if (marker == null || marker.Done || !DidHit(__instance)) return;
        marker.Done = true;
        // Every client runs OnHit, but only the caster's client roots, so the effects are applied
        // once.
        if (Owner(__instance) is Player caster && caster == Player.m_localPlayer)
            Log.Guard("Entangle.Landed", () => ApplyAt(caster, marker.Level, marker.Alt, marker.Size, hitPoint));
    }

    public static void Register()
    {
        PrefabManager.OnVanillaPrefabsAvailable += Create;
        PluginConfig.Changed += ApplyDurations;
    }

    /// <summary>Seven instance levels, each carrying the native root vines for the snare.</summary>
    private static void Create()
    {
        // Unsubscribing makes the levels get built only once, even if the event is raised again.
        PrefabManager.OnVanillaPrefabsAvailable -= Create;
        Log.Guard("Entangle.Create", () =>
        {
            // The vines shown on a held foe, for every level.
            var vines = Tools.Prefabs.Find("fx_RootAshlands");
            for (int level = 1; level <= 7; level++)
            {
                var se = ScriptableObject.CreateInstance<SE_Stats>();
                se.name = SePrefix + level;
                se.m_name = "$se_dgm_entangled";
                se.m_tooltip = "$se_dgm_entangled_desc";
                // A speed modifier of -1 stops the held foe's movement entirely.
                se.m_speedModifier = -1f;
                se.m_ttl = 3f;   // overwritten from the spell config right below
                if (vines != null)
                    se.m_startEffects = new EffectList
                    {
                        m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = vines, m_enabled = true, m_attach = true } },
                    };
                ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(se, fixReference: false));
                Effects.Add(se);
            }
            // Sets the starting durations from config as soon as the levels exist.
            ApplyDurations();
            Log.Debug($"Entangle: {Effects.Count} hold effects (speed -100%), look {(vines != null ? "fx_RootAshlands" : "none")}");
        });
    }

    /// <summary>Level durations come from the "root" spell config and follow config edits.</summary>
    private static void ApplyDurations()
    {
        // Without a "root" spell entry, every level keeps its 3 s default.
        if (!PluginConfig.Spell.TryGetValue("root", out var s)) return;
        foreach (var se in Effects)
        {
            // "SE_GaldrEntangled_4" yields level 4.
            int level = int.Parse(se.name.Substring(SePrefix.Length));
            // Durations come from the non-alt power, with a floor of 0.1 s.
            se.m_ttl = Mathf.Max(0.1f, s.PowerAt(false, level));
            // keep the registry's live copy, if it is a different object, in step
            var live = ObjectDB.instance != null ? ObjectDB.instance.GetStatusEffect(se.name.GetStableHashCode()) : null;
            if (live != null && live != se)
                live.m_ttl = se.m_ttl;
        }
    }

    /// <summary>Root the foes in range: all of them for ordinary casts, only the nearest one for alt casts. The config's
    /// <c>EntangleRadius</c> times the cast's AoE size scale sets the area. Called on the caster's client when the bolt
    /// lands.</summary>
    public static void ApplyAt(Player caster, int level, bool alt, float size, Vector3 pos)
    {
        var s = PluginConfig.Spell["root"];
        // An EntangleRadius of 4 and a size of 1.5 give a 6 m area.
        float radius = PluginConfig.EntangleRadius.Value * size;

        var targets = new List<Character>();
        Character.GetCharactersInRange(pos, radius, targets);
        targets.RemoveAll(c => c == null || c == caster || c.IsDead() || !Tools.Foes.IsFoe(caster, c));
        if (alt && targets.Count > 1)
        {
            // Sorting by squared distance avoids square roots; only the nearest foe is kept.
            targets.Sort((a, b) => (a.transform.position - pos).sqrMagnitude.CompareTo((b.transform.position - pos).sqrMagnitude));
            targets.RemoveRange(1, targets.Count - 1);
        }

        // The spawn effect is scaled by a quarter of the radius, so a 6 m area scales it by 1.5.
        Tools.Scaling.Apply(SpawnFx("fx_gdking_rootspawn", pos), radius / 4f);

        // The level is clamped to the seven registered effects, and the effect is looked up by the
        // hash of its name.
        int hash = (SePrefix + Mathf.Clamp(level, 1, 7)).GetStableHashCode();
        float duration = s.PowerAt(alt, level);   // the spell's value in seconds
        foreach (var t in targets)
        {
            var status = t.GetSEMan().AddStatusEffect(hash, resetTime: true);
            // resetTime restarts the hold on a foe that is already rooted. The registered levels
            // carry non-alt durations, so alt casts overwrite this instance's time with the alt
            // value.
            if (status != null && alt) status.m_ttl = duration;
        }
        // The skill rises on every landing, even when no foe was held.
        caster.RaiseSkill(Skills.SkillType.ElementalMagic, 1f);
        Log.Debug($"Entangle{(alt ? " (alt)" : "")} at {pos}, {radius:0.#} m: {targets.Count} held");
    }

    private static GameObject SpawnFx(string name, Vector3 pos)
    {
        var prefab = Tools.Prefabs.Find(name);
        return prefab != null ? UnityEngine.Object.Instantiate(prefab, pos, Quaternion.identity) : null;
    }
}
