/*
 * Holds a networked body at one height and repaints it with the projection's ghost material. On
 * the owner only, FixedUpdate pins the y coordinate to Hold and clears vertical velocity. On every
 * client, Update reapplies the ghost material to all non-particle renderers every half second.
 */
using UnityEngine;

namespace GaldrMagic.Magic;

/// <summary>
///     The projection's body. It is held at a fixed height, and its renderers are drawn with the
///     projection's ghost material.
/// </summary>
public class AstralShadow : MonoBehaviour
{
    /// <summary>
    /// Countdown to the next material scan. It starts at zero, so the first Update scans at once,
    /// and after each scan it is reset to half a second.
    /// </summary>
    private float _look;

    private bool _hasHold;
    private Rigidbody _body;

    private ZNetView _nview;

    /// <summary>
    ///     The height the body is held at. If nothing set it beforehand, it is taken from the
    ///     position at the first physics tick on the owner.
    /// </summary>
    public Vector3 Hold;

    private void Awake()
    {
        _body = GetComponent<Rigidbody>();
        _nview = GetComponent<ZNetView>();
    }

    /// <summary>
    ///     Keeps the body at the height of <see cref="Hold" /> and clears any vertical velocity.
    /// </summary>
    private void FixedUpdate()
    {
        if (_nview == null || !_nview.IsValid() || !_nview.IsOwner()) return;

        // Hold is settled only once. A Hold left at exactly Vector3.zero counts as unset and is
        // replaced by the body's current position.
        if (!_hasHold)
        {
            if (Hold == Vector3.zero) Hold = transform.position;
            _hasHold = true;
        }

        var pose = transform.position;
        if (pose.y != Hold.y)
        {
            pose.y = Hold.y;
            transform.position = pose;
            // The Rigidbody's position is set along with the transform, and only its vertical
            // velocity is cleared, so horizontal motion carries on.
            if (_body != null)
            {
                _body.position = pose;
                var velocity = _body.linearVelocity;
                velocity.y = 0;
                _body.linearVelocity = velocity;
            }
        }
    }

    private void Update()
    {
        _look -= Time.deltaTime;
        if (_look > 0) return;
        _look = 0.5f;

        var ghost = AstralProjection.ShadowMaterial;
        // While the ghost material is missing, nothing is repainted; the timer has already been
        // reset, so the next try comes half a second later.
        if (ghost == null) return;

        foreach (var renderer in GetComponentsInChildren<Renderer>())
        {
            // Particle renderers are left alone.
            if (renderer is ParticleSystemRenderer) continue;

            // Materials can be swapped back later, so the ghost material is checked again each scan.
            var shares = renderer.sharedMaterials;
            var dirty = false;
            for (var i = 0; i < shares.Length; i++)
            {
                if (shares[i] == ghost) continue;
                shares[i] = ghost;
                dirty = true;
            }

            // sharedMaterials is written back only when at least one slot was changed, so a fully
            // ghosted renderer is left untouched.
            if (dirty) renderer.sharedMaterials = shares;
        }
    }
}
