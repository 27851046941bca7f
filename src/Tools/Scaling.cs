/*
 * Resizes an effect that has already been spawned. It multiplies the root's scale, switches every
 * particle system under it (inactive ones too) to Hierarchy scaling, and multiplies light ranges.
 * Repeated calls compound, so applying 2 twice gives 4x.
 */
using UnityEngine;

namespace GaldrMagic.Tools
{
    /// Uniform size applied to an already-instantiated effect.
    /// In 'Hierarchy' mode particles inherit the transform's scale, so a plain transform scale resizes
    /// the whole effect.
    internal static class Scaling
    {
        public static void Apply(GameObject go, float size)
        {
            // A size of 1 changes nothing and returns early.
            if (go == null || Mathf.Approximately(size, 1f))
                return;
            go.transform.localScale *= size;
            foreach (var ps in go.GetComponentsInChildren<ParticleSystem>(true))
            {
                var main = ps.main;
                main.scalingMode = ParticleSystemScalingMode.Hierarchy;
            }
            // Lights have a range that doesn't inherit transform scale.
            foreach (var light in go.GetComponentsInChildren<Light>(true))
                light.range *= size;
        }
    }
}
