/*
 * A small component turns its object's local rotation over time, so an orb wobbles on two axes
 * while spinning steadily about the third.
 */
using UnityEngine;

namespace GaldrMagic.Staff
{
    /// <summary>
    /// Spinning orbs: each small sphere turns on its own axes, like an armillary sphere.
    /// Cosmetic - nothing collides with these.
    /// </summary>
    public class OrbSpin : MonoBehaviour
    {
        public string Spell;

        public float Factor = 1f;

        public bool Spins = true;
        private float _t;

        private void Update()
        {
            // Time keeps counting while Spins is off, so turning it back on jumps straight to the
            // current pose.
            _t += Time.deltaTime;
            if (Spins)
            {
                // Three unequal axis turns, so the sphere never sits still.
                transform.localRotation = Quaternion.Euler(
                    20f * Mathf.Sin(_t * 0.7f),
                    _t * 120f,
                    15f * Mathf.Cos(_t * 0.9f));
            }
        }
    }
}
