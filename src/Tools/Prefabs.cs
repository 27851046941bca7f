/*
 * Looks up game objects by name across several sources, searches and prints transform hierarchies,
 * and builds glow materials. Find tries each name in order against Jotunn's prefab manager and
 * then ZNetScene, and only after that scans every loaded object. GlowBase picks one material whose
 * shader all glow materials share, and keeps it in the static _glowBase for every later call.
 * Additive makes a new material on that shader on each call. It sets only the colour, blend, cull
 * and depth properties that the shader actually has.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace GaldrMagic.Tools
{
    /// Lookup helpers for the game assets this mod borrows from.
    internal static class Prefabs
    {
        /// First gameobject matching any of the candidate names (Jotunn's prefab manager first, then the
        /// scene, then the root objects among all loaded assets). Null when none match.
        public static GameObject Find(params string[] names)
        {
            // Each name goes through both managers before the next name is tried, so the order of
            // the names is their priority.
            foreach (var name in names)
            {
                var prefab = Jotunn.Managers.PrefabManager.Instance.GetPrefab(name);
                // ZNetScene.instance is null before the game scene exists, so this lookup is
                // skipped at that point.
                if (prefab == null && ZNetScene.instance != null)
                    prefab = ZNetScene.instance.GetPrefab(name);
                if (prefab != null)
                    return prefab;
            }
            // This fallback scans every loaded GameObject, including assets that are not in a
            // scene. It returns the first root that matches any name in the engine's enumeration
            // order, so here the order of the names does not decide which match wins.
            foreach (var go in Resources.FindObjectsOfTypeAll<GameObject>())
            {
                // Only root objects count, so a child that happens to share a prefab's name is
                // never returned.
                if (go.transform.parent != null)
                    continue;
                foreach (var name in names)
                {
                    if (go.name == name)
                        return go;
                }
            }
            return null;
        }

        /// Searches an object's hierarchy (inactive children included) by name.
        public static Transform FindDeep(Transform root, string name)
        {
            if (root == null)
                return null;
            // The search is depth-first and pre-order: a node is checked before its children, and
            // the first match in child order wins.
            if (root.name == name)
                return root;
            foreach (Transform child in root)
            {
                Transform found = FindDeep(child, name);
                if (found != null)
                    return found;
            }
            return null;
        }

        /// Slash-joined path of names from the given ancestor down to a descendant, e.g. "emitter/dgm_FireCore".
        public static string PathOf(Transform t, Transform root)
        {
            var parts = new List<string>();
            // Walks upward and prepends each name, leaving out root's own name. If t is root the
            // result is an empty string. If root is not an ancestor, the walk runs to the top of
            // the hierarchy.
            while (t != null && t != root)
            {
                parts.Insert(0, t.name);
                t = t.parent;
            }
            return string.Join("/", parts);
        }

        /// Indented dump of a prefab's hierarchy - one line per node (inactive ones tagged), each with its
        /// component types and, for renderers, the materials/shaders.
        public static string Describe(GameObject go)
        {
            var sb = new StringBuilder();
            if (go != null)
                Describe(go.transform, 0, sb);
            return sb.ToString();
        }

        private static void Describe(Transform t, int depth, StringBuilder sb)
        {
            // Each depth level adds two spaces, and component lines indent a further two under
            // their node.
            string indent = new string(' ', depth * 2);
            sb.Append(indent).Append(t.name).Append(t.gameObject.activeSelf ? "" : " [inactive]")
                .Append(" pos" + t.localPosition.ToString("F3")
                      + " rot" + t.localEulerAngles.ToString("F0")
                      + " scale" + t.localScale.ToString("F3"))
                .Append('\n');
            foreach (var comp in t.GetComponents<Component>())
            {
                // Null entries and the Transform, which every node has, are left out of the list.
                if (comp == null || comp is Transform)
                    continue;
                sb.Append(indent).Append("  - ").Append(comp.GetType().Name);
                var mf = comp as MeshFilter;
                // Because this is an else-if chain, each component is reported under only the
                // first kind it matches.
                if (mf != null && mf.sharedMesh != null)
                    sb.Append($" mesh={mf.sharedMesh.name} verts={mf.sharedMesh.vertexCount} readable={mf.sharedMesh.isReadable} bounds={mf.sharedMesh.bounds}");
                else if (comp is Renderer rend)
                {
                    foreach (var mat in rend.sharedMaterials)
                        sb.Append(mat != null ? $" [{mat.name} / {(mat.shader != null ? mat.shader.name : "no shader")}]" : " [null]");
                }
                else if (comp is Light light)
                    sb.Append($" color={light.color} range={light.range} intensity={light.intensity}");
                sb.Append('\n');
            }
            foreach (Transform child in t)
                Describe(child, depth + 1, sb);
        }

        /// Prefabs whose particle materials provide the glow shader, tried in order. When none qualifies,
        /// a particle shader is looked up by name instead. Callers create their own materials from it.
        private static readonly string[] GlowMaterialSources = {
            "fx_fireball_staff_explosion",
            "fx_iceshard_hit",
            "vfx_StaffShield",
        };

        public static Material GlowBase()
        {
            // Once a material is found it is reused. If nothing was found, _glowBase stays null
            // and the whole search runs again on the next call.
            if (_glowBase != null)
                return _glowBase;
            foreach (var source in GlowMaterialSources)
            {
                var owner = Find(source);
                if (owner == null)
                    continue;
                foreach (var ren in owner.GetComponentsInChildren<ParticleSystemRenderer>(true))
                {
                    var mat = ren.sharedMaterial;
                    // A prefix match, so shader names that extend "Particles/Standard Unlit" are
                    // accepted as well.
                    if (mat != null && mat.shader != null && mat.shader.name.StartsWith("Particles/Standard Unlit"))
                    {
                        Log.Debug($"Glow materials: using the shader of '{source}/{ren.name}' material '{mat.name}' ({mat.shader.name})");
                        // Additive reads only this material's shader and creates new materials, so
                        // the borrowed material itself is never changed.
                        _glowBase = mat;  // NOT cloned
                        return mat;
                    }
                }
            }
            // The Unlit2 name is tried first, then the plain name.
            var shader = Shader.Find("Particles/Standard Unlit2") ?? Shader.Find("Particles/Standard Unlit");
            if (shader != null)
            {
                _glowBase = new Material(shader) { name = "dgm_glowbase" };
                Log.Debug($"Glow materials: using shader '{shader.name}' found by name");
            }
            else
                Log.Warning("Glow materials: no particle shader found; rune symbols won't show.");
            return _glowBase;
        }

        /// A new material on the glow base's shader, textured and tinted to a flat colour. Additive by
        /// default; alphaBlend switches the source factor to SrcAlpha. Null when no glow base is available.
        public static Material Additive(string name, Texture texture, Color color, bool alphaBlend = false)
        {
            // Callers must handle a null result when no glow shader could be found.
            var glow = GlowBase();
            if (glow == null)
                return null;
            var mat = new Material(glow.shader) { name = name };
            // Every property is set only if the shader has it, so the same code works with
            // whichever shader was found.
            if (mat.HasProperty("_MainTex"))
                mat.SetTexture("_MainTex", texture != null ? texture : Texture2D.whiteTexture);
            // Every colour property the shader has gets the same colour. For example, a shader
            // with both _Color and _TintColor gets both set.
            foreach (var prop in new[] { "_Color", "_TintColor", "_BaseColor" })
            {
                if (mat.HasProperty(prop))
                    mat.SetColor(prop, color);
            }
            // Emission is switched off and zeroed so that the tint and texture alone decide the
            // colour.
            if (mat.HasProperty("_EmissionColor"))
            {
                mat.DisableKeyword("_EMISSION");
                mat.SetColor("_EmissionColor", Color.black);
            }
            if (mat.HasProperty("_Cull"))
                mat.SetFloat("_Cull", 0f); // off: crossed-quad symbols stay visible from both sides
            if (mat.HasProperty("_SrcBlend") && mat.HasProperty("_DstBlend"))
            {
                mat.SetFloat("_SrcBlend", alphaBlend ? (float)UnityEngine.Rendering.BlendMode.SrcAlpha : (float)UnityEngine.Rendering.BlendMode.One);
                if (alphaBlend)
                {
                    mat.EnableKeyword("_ALPHABLEND_ON");
                    mat.SetFloat("_Mode", 4f);
                }
                mat.SetFloat("_DstBlend", 1f);
            }
            // Depth writes are turned off, as is usual for transparent particle materials.
            if (mat.HasProperty("_ZWrite"))
                mat.SetFloat("_ZWrite", 0f);
            mat.renderQueue = 3010;
            return mat;
        }

        private static Material _glowBase;
    }
}
