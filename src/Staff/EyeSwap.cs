/*
 * Cross-fades two eye transforms using one progress value _k. The spell eye gets size ×
 * SmoothStep(_k) and the plain eye gets size × (1 − SmoothStep(_k)), so their scales always add up
 * to size. Set stores the eyes and the target and applies them at once. Update moves _k linearly
 * toward the target.
 */
using UnityEngine;

namespace GaldrMagic.Staff
{
    /// Cross-fades between the spell eye and the plain eye over one second by scaling one up while the
    /// other scales down; an eye scaled to (near) zero is deactivated. The first Set snaps to the target.
    public class EyeSwap : MonoBehaviour
    {
        private const float Seconds = 1f;
        private Transform _spell;  // may be null
        private Transform _plain;
        private float _size = 1f;
        private float _k;
        private float _target;
        private bool _init;

        public void Set(Transform spellEye, Transform plainEye, float size, bool spellSelected)
        {
            _spell = spellEye;
            _plain = plainEye;
            _size = size;
            _target = spellSelected ? 1f : 0f;
            if (!_init)
            {
                _init = true;
                // The first call jumps straight to the target, so no cross-fade plays at startup.
                _k = _target;
            }
            Apply();
        }

        private void Update()
        {
            if (!_init || Mathf.Approximately(_k, _target))
                return;
            // For example, deltaTime 0.1 moves _k 0.1 closer to the target, and MoveTowards never
            // overshoots it.
            _k = Mathf.MoveTowards(_k, _target, Time.deltaTime / Seconds);
            Apply();
        }

        private void Apply()
        {
            float k = Mathf.SmoothStep(0f, 1f, _k);
            Show(_spell, _size * k);
            Show(_plain, _size * (1f - k));
        }

        private static void Show(Transform eye, float scale)
        {
            if (eye == null)
                return;
            eye.localScale = Vector3.one * scale;
            // Scales at or below 0.001 count as hidden. For example, with size 1 and _k at 0, the
            // spell eye's scale is 0 and it is deactivated.
            bool on = scale > 0.001f;
            if (eye.gameObject.activeSelf != on)
                eye.gameObject.SetActive(on);
        }
    }
}
