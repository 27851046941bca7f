/*
 * Builds the Blight bolt and its cloud from Bonemass's assets, throws the bolt, and bursts it
 * where it lands. Build must run first: it clones the throw projectile without damage or spawns,
 * takes the throw speed, and clones the cloud with its Aoe removed and its lifetime recorded.
 * Throw tags each bolt with Marker. The Harmony postfix on Projectile.OnHit bursts a tagged bolt
 * once, on the caster's client, into a cloud and scattered Blobs. BlightCloud then sickens the
 * local player inside it until its time runs out.
 */
using System.Collections.Generic;
using GaldrMagic.Tools;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace GaldrMagic.Magic;

/// <summary>
///     The lingering cloud left by a Blight bolt. While the local player stands inside it, they get
///     the Puke status. The owner removes the cloud once its time is up.
/// </summary>
public class BlightCloud : MonoBehaviour
{
    private static readonly int Puke = "Puke".GetStableHashCode();
    /// <summary>
    /// Seconds since this cloud instance appeared, counted separately on every client and compared
    /// with Blight.CloudSeconds.
    /// </summary>
    private float _age;

    private float _next;

    private void Update()
    {
        _age += Time.deltaTime;
        if (_age >= Blight.CloudSeconds)
        {
            // Only the owner destroys the networked object. Once the time is up, other clients
            // just skip the sickness check on every frame.
            var nview = GetComponent<ZNetView>();
            if (nview != null && nview.IsValid() && nview.IsOwner()) ZNetScene.instance.Destroy(gameObject);
            return;
        }

        // _next starts at zero, so a player already inside is checked on the first frame.
        _next -= Time.deltaTime;
        if (_next > 0) return;
        _next = 0.5f; // checked every half second

        var local = Player.m_localPlayer;
        if (local == null || local.IsDead()) return;

        // The radius scales with the cloud's x scale. With BlightRadius 4 and a scale of 2, a
        // player within 8 m is affected, which means a squared distance of 64 or less.
        var radius = PluginConfig.BlightRadius.Value * transform.lossyScale.x;
        if ((local.transform.position - transform.position).sqrMagnitude > radius * radius) return;

        local.GetSEMan().AddStatusEffect(Puke, true, 0, 0);
    }
}

/// <summary>
///     Blight Bolt: a projectile cloned from Bonemass's throw, stripped of its damage and spawns.
///     Where it lands it bursts into a lingering cloud and a few blobs.
/// </summary>
[HarmonyPatch]
internal static class Blight
{
    public const string BoltName = "GaldrBlightBolt_DGM";
    public const string CloudName = "GaldrBlightCloud_DGM";

    // Toxic green.
    public static readonly Color Green = new(0.45f, 0.85f, 0.25f);

    /// <summary>Access to the private `m_didHit` field.</summary>
    private static readonly AccessTools.FieldRef<Projectile, bool> DidHit =
        AccessTools.FieldRefAccess<Projectile, bool>("m_didHit");

    /// <summary>Access to the private `m_owner` field: who fired the projectile.</summary>
    private static readonly AccessTools.FieldRef<Projectile, Character> Owner =
        AccessTools.FieldRefAccess<Projectile, Character>("m_owner");

    private static GameObject _cloud;

    /// <summary>
    /// Bolt speed in m/s. It stays 20 unless Build finds a positive projectile speed on Bonemass's
    /// throw attack.
    /// </summary>
    private static float _velocity = 20f;

    /// <summary>The cloud's lifetime: the longest `Aoe.m_ttl` found on the cloned cloud, 12s if none.</summary>
    private static float _cloudSeconds = 12f;

    public static GameObject Bolt { get; private set; }

    /// <summary>How long a burst cloud lasts.</summary>
    public static float CloudSeconds => _cloudSeconds;

    public static void Build()
    {
        // If this prefab is missing, Bolt stays null and Throw does nothing.
        var model = Prefabs.Find("bonemass_throw_projectile");
        if (model != null)
        {
            Bolt = PrefabManager.Instance.CreateClonedPrefab(BoltName, model);

            // The bolt itself deals no damage and spawns nothing on hit; the burst is done in Landed.
            var projectile = Bolt.GetComponent<Projectile>();
            if (projectile != null)
            {
                projectile.m_damage = new HitData.DamageTypes();
                projectile.m_aoe = 0;
                projectile.m_spawnOnHit = null;
                projectile.m_spawnOnHitChance = 0;
                projectile.m_randomSpawnOnHit = new List<GameObject>();
                projectile.m_randomSpawnOnHitCount = 0;
                projectile.m_spawnCount = 0;
            }

            PrefabManager.Instance.AddPrefab(Bolt);
        }

        // Speed from Bonemass's own throw attack, when it has one.
        var thrower = Prefabs.Find("bonemass_attack_throw");
        var attack = thrower != null ? thrower.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_attack : null;
        if (attack != null && attack.m_projectileVel > 0) _velocity = attack.m_projectileVel;

        // The burst: Bonemass's cloud, cloned with its Aoe removed. The longest Aoe lifetime sets how
        // long the cloud lasts; the cloud is never saved with the world.
        var cloud = Prefabs.Find("bonemass_aoe");
        if (cloud != null)
        {
            _cloud = PrefabManager.Instance.CreateClonedPrefab(CloudName, cloud);

            // With Aoe lifetimes of 8 and 12 the cloud lasts 12 seconds. With no Aoe, or only zero
            // lifetimes, the fallback of 12 is used.
            var length = 0f;
            foreach (var emitter in _cloud.GetComponentsInChildren<Aoe>(true))
            {
                length = Mathf.Max(length, emitter.m_ttl);
                // The Aoe is removed at once, so the prefab registered below no longer carries it,
                // and the cloud's sickness then comes only from BlightCloud.
                UnityEngine.Object.DestroyImmediate(emitter);
            }

            _cloudSeconds = length > 0 ? length : 12f;

            var nview = _cloud.GetComponent<ZNetView>();
            // With persistence off, a cloud that is still present is not stored with the world.
            if (nview != null) nview.m_persistent = false;

            _cloud.AddComponent<BlightCloud>();
            PrefabManager.Instance.AddPrefab(_cloud);
        }

        Log.Debug(
            $"Blight: bolt {(Bolt != null ? "from bonemass_throw_projectile" : "MISSING")} at {_velocity:0.#} m/s, cloud {(_cloud != null ? "from bonemass_aoe" : "MISSING")}");
    }

    /// <summary>Launches the bolt on the caster's machine.</summary>
    public static void Throw(Player player, ItemDrop.ItemData staff, Vector3 origin, Vector3 dir)
    {
        if (Bolt == null) return;

        var bolt = UnityEngine.Object.Instantiate(Bolt, origin, Quaternion.LookRotation(dir));
        // The Marker is what lets the OnHit postfix tell Blight bolts apart from every other
        // projectile.
        bolt.AddComponent<Marker>();

        var projectile = bolt.GetComponent<Projectile>();
        if (projectile == null) return;

        // Hits are credited to the thrower.
        var hit = new HitData { m_skill = Skills.SkillType.ElementalMagic };
        hit.SetAttacker(player);
        projectile.Setup(player, dir * _velocity, -1, hit, staff, null);
        Log.Debug($"Blight thrown toward {dir}");
    }

    /// <summary>
    ///     After a marked bolt hits, bursts it once at the hit point.
    /// </summary>
    [HarmonyPatch(typeof(Projectile), "OnHit")]
    [HarmonyPostfix]
    private static void Landed(Projectile __instance, Vector3 hitPoint)
    {
        var marker = __instance.GetComponent<Marker>();
        // m_didHit must be set and Done must still be false. Done is set before the owner check,
        // so later OnHit calls on this bolt never burst it again.
        if (marker == null || marker.Done || !DidHit(__instance)) return;
        marker.Done = true;

        // Only the caster's client spawns the burst, so it appears once.
        if (Owner(__instance) is not Player caster || caster != Player.m_localPlayer) return;

        Log.Guard("Blight.Landed", () => Burst(hitPoint));
    }

    /// <summary>Tags a Blight bolt; Done keeps it from bursting twice.</summary>
    public class Marker : MonoBehaviour
    {
        public bool Done;
    }

    private static void Burst(Vector3 point)
    {
        if (_cloud != null) UnityEngine.Object.Instantiate(_cloud, point, Quaternion.identity);

        // Blobs scattered around the point of impact.
        var blob = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("Blob") : null;
        // A negative blob count from the config is clamped to zero.
        var blobs = Mathf.Max(0, PluginConfig.BlightBlobs.Value);
        for (var i = 0; blob != null && i < blobs; i++)
        {
            // Each blob lands within 1.5 m of the impact and 0.5 m above it, turned to a random
            // yaw. A unit-circle sample of (0.4, -0.6) places it at point + (0.6, 0.5, -0.9).
            var offset = Random.insideUnitCircle * 1.5f;
            UnityEngine.Object.Instantiate(blob,
                point + new Vector3(offset.x, 0.5f, offset.y), Quaternion.Euler(0, Random.Range(0f, 360f), 0));
        }
    }
}
