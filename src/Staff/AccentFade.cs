/*
 * Animates an accent in and out. Show and Hide set _dir, Update moves _k between 0 and 1 over
 * Seconds, and ApplyScale scales the SetSize value by SmoothStep of _k. Emission restarts on Show
 * and stops on Hide, so particles already alive finish their lifetimes.
 */
using UnityEngine;

namespace GaldrMagic.Staff
{
    /// One staff accent attachment's enter/exit: a 1s scale-in/out relative to the size set by SetSize.
    /// Exiting stops the particle systems' emission and deactivates the object once fully scaled down.
    public class AccentFade : MonoBehaviour
    {
        private const float Seconds = 1f;
        /// <summary>
        /// _k is progress from 0 to 1. _dir is +1 while growing, -1 while shrinking, and 0 while
        /// idle.
        /// </summary>
        private float _k;
        private int _dir;
        private Vector3 _size = Vector3.one;

        public void SetSize(Vector3 size)
        {
            _size = size;
            ApplyScale();
        }

        public void Show()
        {
            if (!gameObject.activeSelf)
            {
                _k = 0f;
                ApplyScale();
                gameObject.SetActive(true);
                Play();
            }
            else if (_dir < 0)
                Play();  // came mid-exit
            // When already fully shown (_k = 1), no animation runs. A Show that arrives mid-exit
            // at _k = 0.4 grows back from 0.4.
            _dir = _k < 1f ? 1 : 0;
        }

        public void Hide()
        {
            // Hide is ignored while the object is inactive or already exiting, so emission is
            // stopped only once.
            if (!gameObject.activeSelf || _dir < 0)
                return;
            _dir = -1;
            foreach (var ps in GetComponentsInChildren<ParticleSystem>(true))
                ps.Stop(false, ParticleSystemStopBehavior.StopEmitting);
        }

        private void Play()
        {
            foreach (var ps in GetComponentsInChildren<ParticleSystem>(true))
            {
                if (!ps.isEmitting)
                    ps.Play(false);
            }
        }

        private void Update()
        {
            if (_dir == 0)
                return;
            // For example, with deltaTime 0.25 while growing, _k goes from 0.5 to 0.75.
            _k = Mathf.Clamp01(_k + _dir * Time.deltaTime / Seconds);
            ApplyScale();
            if (_dir < 0 && _k <= 0f)
            {
                _dir = 0;
                gameObject.SetActive(false);
            }
            else if (_dir > 0 && _k >= 1f)
                _dir = 0;
        }

        private void ApplyScale()
        {
            transform.localScale = _size * Mathf.SmoothStep(0f, 1f, _k);
        }
    }
}
