/*
 * Clones two area-of-effect prefabs once vanilla prefabs exist, sets both not to hit their owner
 * or friends, and records their base radii. The first is a blast cloned from the Writhan
 * explosion. The second is a cloud cloned from the blob's AoE, or failing that the ooze bomb's. A
 * postfix on Projectile.OnHit acts on bolts carrying a Marker, once per bolt and only when the
 * local player cast it. Land then plays the configured hit effect and spawns either the blast,
 * rescaled so its total damage equals the staff's poison power, or the cloud dealing the alt power
 * as poison. Both are sized by the bolt's SpellSize.
 */
using GaldrMagic.Core;
using GaldrMagic.Staff;
using GaldrMagic.Tools;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace GaldrMagic.Magic;

/// <summary>
/// The Venom Bolt's landing. Where a marked bolt hits, its hit effect plays; a plain bolt sets off
/// a clone of the Writhan's blast, its damage scaled to the staff's poison power, and an alt bolt
/// leaves a poison cloud (a clone of the blob's or the ooze bomb's AoE) with the staff's poison at
/// its roll. Neither hurts the caster or friends.
/// </summary>
[HarmonyLib.HarmonyPatch]
internal static class VenomBolts
{
    /// <summary>The ground cloud.</summary>
    public const string CloudName = "GaldrVenomCloud_DGM";

    /// <summary>
    /// The registered clones, null when their source wasn't found. Land then skips the blast or the
    /// cloud.
    /// </summary>
    private static GameObject? _cloud;
    private static GameObject? _blast;

    /// <summary>The blast.</summary>
    public const string BlastName = "GaldrWrithanBlast_DGM";

    /// <summary>
    /// Harmony field references into Projectile's private fields: whether it has hit, its owner,
    /// and the weapon that fired it.
    /// </summary>
    private static readonly AccessTools.FieldRef<Projectile, bool> DidHit = AccessTools.FieldRefAccess<Projectile, bool>("m_didHit");
    private static readonly AccessTools.FieldRef<Projectile, Character> Owner = AccessTools.FieldRefAccess<Projectile, Character>("m_owner");
    private static readonly AccessTools.FieldRef<Projectile, ItemDrop.ItemData> Weapon = AccessTools.FieldRefAccess<Projectile, ItemDrop.ItemData>("m_weapon");

    /// <summary>
    /// Base radii read from the clones' Aoe in Create. Land divides by them to get the model's
    /// scale, so a missing or zero radius falls back to 3 and 4.
    /// </summary>
    private static float _blastRadius = 3f;
    private static float _cloudRadius = 4f;

    /// <summary>Put on a venom bolt: whether it is the alt cast, and whether it has landed already.</summary>
    public class Marker : MonoBehaviour
    {
        public bool Alt;
        /// <summary>
        /// Set on the first landing, so later OnHit calls on the same bolt do nothing.
        /// </summary>
        public bool Done;
    }

    public static void Register()
    {
        PrefabManager.OnVanillaPrefabsAvailable += Create;
    }

    /// <summary>The clones: the Writhan's blast and the poison cloud, neither of which hits its owner
    /// or friends.</summary>
    private static void Create()
    {
        PrefabManager.OnVanillaPrefabsAvailable -= Create;
        Log.Guard("VenomBolts.Create", () =>
        {
            var explosion = Prefabs.Find("writhan_explosion");
            var aoe = explosion ? explosion.GetComponentInChildren<Aoe>(true) : null;
            // Without an Aoe the blast isn't cloned, and _blast stays null.
            if (aoe != null)
            {
                _blast = PrefabManager.Instance.CreateClonedPrefab(BlastName, explosion);
                var blast = _blast.GetComponentInChildren<Aoe>(true);
                _blastRadius = aoe.m_radius > 0 ? aoe.m_radius : 3f;
                blast.m_hitOwner = false;
                blast.m_hitFriendly = false;
                PrefabManager.Instance.AddPrefab(_blast);
                var types = aoe.m_damage;
                Log.Debug($"{BlastName}: clone of writhan_explosion, radius {aoe.m_radius:0.#} m, damage blunt {types.m_blunt:0.#}, pierce {types.m_pierce:0.#}, poison {types.m_poison:0.#}, " +
                    $"fire {types.m_fire:0.#}, pickaxe {types.m_pickaxe:0.#}, chop {types.m_chop:0.#}, tool tier {aoe.m_toolTier}");
            }
            else Log.Warning("Venom Bolt: the Writhan's blast (writhan_explosion) " + (explosion == null ? "wasn't found" : "has no Aoe") + "; only its look plays.");

            //The cloud: the blob's AoE, else the ooze bomb's.
            var source = Prefabs.Find("blob_aoe");
            // Falls back to the ooze bomb when the blob's AoE is missing or has no Aoe on its
            // root. With neither, _cloud stays null.
            if (source == null || source.GetComponent<Aoe>() == null) source = Prefabs.Find("oozebomb_explosion");
            if (source == null || source.GetComponent<Aoe>() == null) { Log.Warning("Venom Bolt: the ooze bomb's cloud (oozebomb_explosion) wasn't found; the alt cast has no cloud."); return; }
            _cloud = PrefabManager.Instance.CreateClonedPrefab(CloudName, source);
            var cloudAoe = _cloud.GetComponent<Aoe>();
            _cloudRadius = cloudAoe.m_radius > 0 ? cloudAoe.m_radius : 4f;
            cloudAoe.m_hitOwner = false;
            cloudAoe.m_hitFriendly = false;
            cloudAoe.m_hitSame = false;
            PrefabManager.Instance.AddPrefab(_cloud);
            Log.Debug($"{CloudName}: clone of {source.name} (radius {cloudAoe.m_radius:0.#} m, lasts {cloudAoe.m_ttl:0.#} s)");
        });
    }

    /// <summary>On each marked bolt: what the bolt does where it lands, once. Only the local
    /// caster's side does it.</summary>
    [HarmonyPatch(typeof(Projectile), "OnHit")]
    [HarmonyPostfix]
    private static void Landed(Projectile __instance, Vector3 hitPoint)
    {
        // Unmarked bolts, bolts already handled, and calls where m_didHit is false are ignored.
        if (__instance.GetComponent<Marker>() is not { } marker || marker.Done || !DidHit(__instance)) return;
        marker.Done = true;
        var caster = Owner(__instance);
        // Done is already set, so on any other client the bolt counts as handled and nothing
        // spawns there.
        if (!caster || caster != Player.m_localPlayer) return;
        var staff = Weapon(__instance);
        // A bolt without SpellSize counts as size 1.
        var size = __instance.GetComponent<SpellSize>()?.Size ?? 1f;
        Log.Guard("VenomBolts.Landed", () => Land((Player)caster, staff, marker.Alt, hitPoint, size));
    }

    private static void Land(Player caster, ItemDrop.ItemData? staff, bool alt, Vector3 point, float size)
    {
        //The hit effect: the first of the configured ones that is found.
        foreach (var name in Parsing.SplitList(PluginConfig.VenomHitEffect.Value))
            if (Prefabs.Find(name) is { } effect) { Scaling.Apply(UnityEngine.Object.Instantiate(effect, point, Quaternion.identity), size); break; }

        //The plain bolt's blast: its damage scaled to the staff's poison power.
        if (!alt && _blast != null)
        {
            var blast = Foes.Mark(UnityEngine.Object.Instantiate(_blast, point, Quaternion.identity), false);
            // The configured radius is used, or the clone's own when the setting is 0 or less,
            // times size. With a 3 m base, no setting and size 1.5, it is 4.5 m, and the model
            // scales by 4.5 / 3 = 1.5.
            var blastRadius = (PluginConfig.VenomBlastRadius.Value > 0 ? PluginConfig.VenomBlastRadius.Value : _blastRadius) * size;
            Scaling.Apply(blast, blastRadius / _blastRadius);
            var blastAoe = blast.GetComponentInChildren<Aoe>();
            if (blastAoe != null)
            {
                var power = PluginConfig.Spell["poison"].PowerAt(false, GaldrStaff.LevelOf(staff)) * SpellBook.ArmourBonus(caster);
                var types = blastAoe.m_damage;
                var total = types.m_damage + types.m_blunt + types.m_slash + types.m_pierce + types.m_fire + types.m_frost + types.m_lightning + types.m_poison + types.m_spirit;
                // Every damage kind is scaled by one factor so the sum equals power. A blast of 20
                // blunt and 30 poison with power 25 gets factor 0.5, giving 10 blunt and 15
                // poison.
                var factor = total > 0f ? power / total : 0f;
                types.m_damage *= factor;
                types.m_blunt *= factor;
                types.m_slash *= factor;
                types.m_pierce *= factor;
                types.m_fire *= factor;
                types.m_frost *= factor;
                types.m_lightning *= factor;
                types.m_poison *= factor;
                types.m_spirit *= factor;
                // A source with no damage gets all of the power as poison.
                if (total <= 0f) types.m_poison = power;
                blastAoe.m_damage = types;
                // Per-level damage is cleared, and the radius set to the scaled one, before Setup.
                blastAoe.m_damagePerLevel = default;
                blastAoe.m_radius = blastRadius;
                // The caster is passed as owner, so the m_hitOwner and m_hitFriendly settings from
                // Create apply relative to them.
                blastAoe.Setup(caster, Vector3.zero, 0f, null, staff, null);
            }
        }

        //The alt bolt's cloud, with the poison the staff's bolt deals at its roll.
        if (!alt || _cloud == null) return;
        var level = GaldrStaff.LevelOf(staff);
        // The cloud uses the alt power (PowerAt with true), not the plain bolt's.
        var poison = PluginConfig.Spell["poison"].PowerAt(true, level) * SpellBook.ArmourBonus(caster);
        var go = Foes.Mark(UnityEngine.Object.Instantiate(_cloud, point, Quaternion.identity), false);
        // The cloud's radius comes from the config alone, times size. The model scales by its
        // ratio to the base radius: 6 m over a 4 m base is 1.5.
        var radius = PluginConfig.VenomCloudRadius.Value * size;
        Scaling.Apply(go, radius / _cloudRadius);
        var aoe = go.GetComponent<Aoe>();
        if (aoe != null)
        {
            aoe.m_radius = radius;
            // Poison only: the cloud source's own damage kinds are replaced entirely.
            var types = new HitData.DamageTypes { m_poison = poison };
            aoe.m_damage = types;
            aoe.m_damagePerLevel = default;
            // The HitData passed along names ElementalMagic as the skill for the cloud's hits.
            aoe.Setup(caster, Vector3.zero, 0f, new HitData { m_damage = types, m_skill = Skills.SkillType.ElementalMagic }, staff, null);
        }
        Log.Debug($"Venom cloud at {point}: {poison:0.#} poison");
    }
}
