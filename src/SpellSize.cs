/*
 * Carries two multipliers on an effect object, and both default to 1.
 */
using UnityEngine;

namespace GaldrMagic
{
    /// Size multipliers applied to an effect.
    public class SpellSize : MonoBehaviour
    {
        public float Size = 1f;
        public float HitScale = 1f;
    }
}
