/*
 * Runs one breath cone frame by frame: Arm supplies its damage and shape, Aim moves it to follow
 * the wand, and Update advances a local clock that fires Hit on a fixed schedule until StopNow.
 * Each Hit gathers colliders in a sphere around the origin, keeps those whose nearest point lies
 * inside a cone widened by a base width, and damages each destructible once per burst. After
 * stopping, only the network owner destroys the object, three seconds later.
 */
using System.Collections.Generic;
using UnityEngine;

namespace GaldrMagic.Magic;

/// <summary>The breath cone: it follows its aim, hits foes (and, if configured, buildings) in front of it at a fixed
/// interval while it has a caster, stops after the configured breath time, and its owner removes it a few seconds later.</summary>
public class BreathLife : MonoBehaviour
{
    /// <summary>
    /// Seconds since Awake; this one clock drives the hit schedule, the automatic stop and the
    /// removal delay.
    /// </summary>
    private float _t;
    /// <summary>
    /// The clock value when StopNow ran; stays -1 until then, and removal waits until three seconds
    /// past it.
    /// </summary>
    private float _stoppedAt = -1f;
    private bool _stopped;

    private Player _caster;
    private HitData.DamageTypes _damage;
    private int _toolTier;
    private Vector3 _dir;
    private float _range, _angle, _width, _interval;
    private float _nextHit;
    private ZNetView _nview;
    private static readonly int HitMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece",
        "piece_nonsolid", "character", "character_net", "character_ghost", "character_noenv", "hitbox", "vehicle");
    private static readonly int Blockers = LayerMask.GetMask("Default", "static_solid", "terrain", "piece");

    private void Awake()
    {
        _nview = GetComponent<ZNetView>();
        _dir = transform.forward;
        // Forcing every particle system to loop keeps the cone visible for the whole breath,
        // however short the prefab's own duration is; StopNow ends the emission.
        foreach (var ps in GetComponentsInChildren<ParticleSystem>(true)) { var main = ps.main; main.loop = true; }
        var start = Tools.Prefabs.Find("sfx_dragon_coldbreath_start");
        if (start != null) Instantiate(start, transform.position, transform.rotation);   // a brief ignition cue only
    }

    /// <summary>Set the cone's values at cast time; without a caster the cone deals no hits.</summary>
    internal void Arm(Player caster, HitData.DamageTypes damage, int toolTier, float range, float angle, float width,
        float interval)
    {
        _caster = caster; _damage = damage; _toolTier = toolTier; _range = range; _angle = angle; _width = width;
        // The floor at 0.1 s caps steady bursts at ten per second, even if the configured interval
        // is zero or negative.
        _interval = Mathf.Max(0.1f, interval);
        // Zero makes the first burst land on the first Update after arming.
        _nextHit = 0f;
    }

    /// <summary>Snap the cone to a new wand position/direction.</summary>
    internal void Aim(Vector3 origin, Vector3 dir)
    {
        transform.position = origin;
        transform.rotation = Quaternion.LookRotation(dir);
        _dir = dir;
    }

    /// <summary>The cast has ended: stop emitting particles right away and let the prefab wind down.
    /// No further hits are dealt after this.</summary>
    internal void StopNow()
    {
        if (_stopped) return;
        _stopped = true;
        _stoppedAt = _t;
        foreach (var ps in GetComponentsInChildren<ParticleSystem>(true)) ps.Stop(false, ParticleSystemStopBehavior.StopEmitting);
    }

    private void Update()
    {
        _t += Time.deltaTime;
        // With DragonBreathSeconds at 3, the cone stops itself at 3.25 s on its clock.
        if (!_stopped && _t >= PluginConfig.DragonBreathSeconds.Value + 0.25f) StopNow();       // the breath duration elapsed

        if (_caster != null && !_stopped && _t >= _nextHit)
        {
            // Adding the interval to the last due time, rather than to _t, keeps bursts on a fixed
            // grid: with 0.5 s they fall due at 0, 0.5, 1.0 and so on, whatever the frame timing.
            _nextHit += _interval;
            Log.Guard("BreathLife.Hit", Hit);
        }
        // Only the owner destroys the networked object, so it is removed once; other clients keep
        // their copy until that removal reaches them.
        if (_stopped && _t >= _stoppedAt + 3f && _nview != null && _nview.IsValid() && _nview.IsOwner())
            ZNetScene.instance.Destroy(gameObject);
    }

    /// <summary>One burst of the cone: the damage zone in front of the origin along its direction.</summary>
    private void Hit()
    {
        var origin = transform.position;
        var dir = _dir.normalized;
        // Tangent of the half-angle; the clamp to 1..179 degrees keeps it finite. A 60° cone gives
        // tan 30° ≈ 0.577.
        float coneTan = Mathf.Tan(Mathf.Deg2Rad * Mathf.Clamp(_angle, 1f, 179f) * 0.5f);
        // Several colliders can belong to one destructible; this set lets each target take only
        // one hit per burst.
        var hit = new HashSet<IDestructible>();
        foreach (var c in Physics.OverlapSphere(origin, _range, HitMask))
        {
            var target = c.GetComponentInParent<IDestructible>();
            if (target == null || hit.Contains(target)) continue;
            var p = c.bounds.center;
            // The point on the cone's axis nearest the collider's centre, kept between the origin
            // and the full range.
            var near = origin + dir * Mathf.Clamp(Vector3.Dot(p - origin, dir), 0f, _range);
            // ClosestPoint works only on convex mesh colliders, so non-convex ones are measured
            // against their bounding box.
            var closest = c is MeshCollider { convex: false } ? c.bounds.ClosestPoint(near) : c.ClosestPoint(near);
            var rel = closest - origin;
            float along = Vector3.Dot(rel, dir);
            if (along < 0f || along > _range) continue;
            // The allowed distance from the axis grows with depth. With width 0.5, tan 0.577 and a
            // point 4 m along, anything within 0.5 + 2.31 = 2.81 m of the axis is hit.
            if ((rel - dir * along).magnitude > _width + along * coneTan) continue;

            if (target is Character foe)
            {
                // Characters are aimed at their centre point and must have a clear line to it past
                // walls, terrain and pieces; non-character targets skip this check.
                if (foe == _caster || foe.IsDead() || !Tools.Foes.IsFoe(_caster, foe)) continue;
                closest = foe.GetCenterPoint();
                if (Physics.Linecast(origin, closest, Blockers)) continue;
            }
            else if (target is WearNTear && !PluginConfig.DragonBuildings.Value) continue;
            // Marked only once it is hit, so a collider outside the cone doesn't shield its owner's others.
            hit.Add(target);

            // Each target gets its own copy of the damage values, so _damage stays as it was armed
            // for later bursts.
            var hitdata = new HitData { m_damage = _damage.Clone(), m_point = closest, m_dir = dir,
                m_toolTier = (short)_toolTier, m_skill = Skills.SkillType.ElementalMagic, m_pushForce = 10f, m_hitCollider = c };
            hitdata.SetAttacker(_caster);
            target.Damage(hitdata);
        }
    }
}
