/*
 * Builds purple copies of three vanilla prefabs once the game's prefabs load: a nova area attack,
 * a shockwave effect, and a summoning marker. Cast then spawns them. Cast picks a point, either
 * the aimed point or, for the alt cast, the caster's own position. It scales the radius and raises
 * the skill. It then either calls Blast at once or leaves a marker with a DelayedBlast timer that
 * calls Blast later. Blast scales the nova clone by the ratio of the wanted radius to the nova's
 * own radius and rescales its damage, keeping the native mix. The tint helpers are also used from
 * outside. Cast does nothing until Create has found the nova.
 */
using GaldrMagic.Staff;
using GaldrMagic.Tools;
using Jotunn.Managers;
using UnityEngine;

namespace GaldrMagic.Magic
{
    /// <summary>Arcane Explosion: a knockback burst around the aimed point.</summary>
    internal static class ArcaneNova
    {
        public const string NovaName = "GaldrArcaneNova_DGM";
        public const string FxName = "GaldrArcaneNovaFx_DGM";
        public const string MarkerName = "GaldrArcaneMarker_DGM";

        private static readonly Color Purple = new Color(0.7f, 0.25f, 1f);
        private static GameObject _nova;
        private static GameObject _fx;
        private static GameObject _marker;
        /// <summary>
        /// Both fields are captured from the unscaled clone in Create. Scaled uses the damage to
        /// rebuild the type mix, and Blast divides by the radius to get its scale factor.
        /// </summary>
        private static HitData.DamageTypes _nativeDamage;
        private static float _nativeRadius = 10f;

        public static void Register()
        {
            PrefabManager.OnVanillaPrefabsAvailable += Create;
        }

        private static void Create()
        {
            // Unsubscribing first means the clones are built only once, even if the event fires
            // again later.
            PrefabManager.OnVanillaPrefabsAvailable -= Create;
            Log.Guard("ArcaneNova.Create", delegate
            {
                GameObject native = Prefabs.Find(new[] { "aoe_nova" });
                if (native != null)
                {
                    _nova = PrefabManager.Instance.CreateClonedPrefab(NovaName, native);

                    System.Collections.Generic.List<string> removed = new System.Collections.Generic.List<string>();
                    // The names removed are gathered only for the debug line below.
                    foreach (string child in new[] { "splash spawner" })
                    {
                        Transform t = _nova.transform.Find(child);
                        if (t != null)
                        {
                            removed.Add(child);
                            // Immediate destruction means the child is already gone when the clone
                            // is registered a few lines later.
                            Object.DestroyImmediate(t.gameObject);
                        }
                    }

                    Aoe aoe = _nova.GetComponent<Aoe>();
                    // The radius is read before any scaling. A missing Aoe or a non-positive
                    // radius falls back to 10 m, which Blast then divides by.
                    _nativeRadius = (aoe != null && aoe.m_radius > 0f) ? aoe.m_radius : 10f;
                    if (aoe != null)
                    {
                        // Every hit filter is switched on, the caster included, and the status
                        // effect is cleared, so the blast applies damage alone.
                        aoe.m_hitOwner = true;
                        aoe.m_hitFriendly = true;
                        aoe.m_hitSame = true;
                        aoe.m_hitEnemy = true;
                        aoe.m_hitCharacters = true;
                        aoe.m_hitProps = true;
                        aoe.m_statusEffect = "";
                        // The native damage is saved before Blast ever overwrites m_damage on an
                        // instance, so Scaled always starts from the vanilla mix.
                        _nativeDamage = aoe.m_damage;
                    }

                    Tint(_nova);

                    PrefabManager.Instance.AddPrefab(_nova);
                    Log.Debug(string.Format("{0}: clone of aoe_nova, removed {1}, purple, radius {2:0.#} m by default",
                        NovaName, string.Join(", ", removed), aoe != null ? aoe.m_radius : 0f));
                }
                else
                {
                    Log.Warning("Arcane Explosion: Yagluth's nova (aoe_nova) wasn't found.");
                }

                // The shockwave is optional. If it is missing, nothing is logged and Blast simply
                // skips it.
                GameObject shockwave = Prefabs.Find(new[] { "fx_goblinking_nova" });
                if (shockwave != null)
                {
                    _fx = PrefabManager.Instance.CreateClonedPrefab(FxName, shockwave);
                    Tint(_fx);
                    PrefabManager.Instance.AddPrefab(_fx);
                    Log.Debug(FxName + ": clone of fx_goblinking_nova, purple");
                }

                // The marker is built even when the nova was not found, although Cast will not use
                // it in that case.
                BuildMarker();
            });
        }

        /// <summary>The cast effects, purple copies of the vanilla spell's, cached by prefab name.</summary>
        private static readonly System.Collections.Generic.Dictionary<string, GameObject> PurpleFx =
            new System.Collections.Generic.Dictionary<string, GameObject>();

        /// <summary>Each distinct render texture's white (greyscale) twin, cached.</summary>
        private static readonly System.Collections.Generic.Dictionary<Texture, Texture2D> WhiteCopies =
            new System.Collections.Generic.Dictionary<Texture, Texture2D>();

        /// <summary>
        /// A greyscale copy of a texture: each pixel's brightest channel, alpha kept. Tint of a white
        /// pixel is the colour itself, so this is what makes a purple effect purple rather than muddy.
        /// </summary>
        internal static Texture2D WhiteCopy(Texture source)
        {
            if (source == null)
            {
                return null;
            }
            // A cached entry that Unity has since destroyed compares equal to null, so it is
            // rebuilt instead of returned.
            if (WhiteCopies.TryGetValue(source, out Texture2D cached) && cached != null)
            {
                return cached;
            }
            // Each side is clamped to 4–512 pixels. A 2048×1024 source is copied at 512×512, with
            // Blit doing the resampling.
            int w = Mathf.Clamp(source.width, 4, 512);
            int h = Mathf.Clamp(source.height, 4, 512);
            RenderTexture temp = RenderTexture.GetTemporary(w, h, 0, RenderTextureFormat.ARGB32);
            // The active render target is saved so the finally block can restore it and free the
            // temporary texture, even if reading fails.
            RenderTexture previous = RenderTexture.active;
            Texture2D white = new Texture2D(w, h, TextureFormat.RGBA32, mipChain: true)
            {
                name = source.name + "_dgmwhite",
                wrapMode = source.wrapMode,
                filterMode = FilterMode.Bilinear
            };
            try
            {
                Graphics.Blit(source, temp);
                RenderTexture.active = temp;
                // ReadPixels reads from the active render target, which is why temp must be made
                // active first.
                white.ReadPixels(new Rect(0f, 0f, w, h), 0, 0);
                Color32[] pixels = white.GetPixels32();
                for (int i = 0; i < pixels.Length; i++)
                {
                    // Each pixel keeps its brightest channel as grey. For example, (200, 80, 255,
                    // a) becomes (255, 255, 255, a).
                    byte value = (byte)Mathf.Max(pixels[i].r, Mathf.Max(pixels[i].g, pixels[i].b));
                    pixels[i] = new Color32(value, value, value, pixels[i].a);
                }
                white.SetPixels32(pixels);
                // This uploads the pixels and rebuilds the mipmaps. The texture stays readable.
                white.Apply(updateMipmaps: true, makeNoLongerReadable: false);
            }
            finally
            {
                RenderTexture.active = previous;
                RenderTexture.ReleaseTemporary(temp);
            }
            WhiteCopies[source] = white;
            return white;
        }

        /// <summary>
        /// A full purple renskin: every renderer material's own texture goes greyscale (so the tint
        /// lands in full - tinting a coloured sprite only muddies it), then the usual colour tint.
        /// </summary>
        internal static void TintFully(GameObject go, Color colour)
        {
            // Tint runs first and replaces every material with a per-renderer copy. The texture
            // swap below therefore edits those copies, not materials shared with the source
            // prefab.
            Tint(go, colour);
            foreach (Renderer renderer in go.GetComponentsInChildren<Renderer>(true))
            {
                Material[] materials = renderer.sharedMaterials;
                foreach (Material material in materials)
                {
                    if (material != null && material.HasProperty("_MainTex") && material.mainTexture != null)
                    {
                        material.mainTexture = WhiteCopy(material.mainTexture);
                    }
                }
            }
        }

        /// <summary>
        /// A spell's cast cloud in Galdr purple: the vanilla's effects cloned with every particle and
        /// light tinted. One copy per prefab, cached, so the mod sees and owns the copies.
        /// </summary>
        internal static EffectList PurpleCopy(EffectList list)
        {
            EffectList purple = new EffectList();
            // A null list or a list without prefabs yields an empty EffectList rather than null.
            if (list?.m_effectPrefabs == null)
            {
                return purple;
            }
            System.Collections.Generic.List<EffectList.EffectData> effects =
                new System.Collections.Generic.List<EffectList.EffectData>();
            foreach (EffectList.EffectData effect in list.m_effectPrefabs)
            {
                // Null entries are dropped, so the result may hold fewer effects than the source.
                if (effect?.m_prefab == null)
                {
                    continue;
                }
                // The cache is keyed by the source prefab's name. Two different prefabs with the
                // same name would share one purple clone.
                if (!PurpleFx.TryGetValue(effect.m_prefab.name, out GameObject clone))
                {
                    clone = PrefabManager.Instance.CreateClonedPrefab(effect.m_prefab.name + "_DGMarcane", effect.m_prefab);
                    TintFully(clone, Purple);
                    PrefabManager.Instance.AddPrefab(clone);
                    PurpleFx[effect.m_prefab.name] = clone;
                    Log.Debug("Arcane Explosion cast effect: " + effect.m_prefab.name + " made purple");
                }
                // Every playback setting is copied across, so only the prefab differs from the
                // vanilla entry.
                effects.Add(new EffectList.EffectData
                {
                    m_prefab = clone,
                    m_enabled = effect.m_enabled,
                    m_variant = effect.m_variant,
                    m_attach = effect.m_attach,
                    m_follow = effect.m_follow,
                    m_inheritParentRotation = effect.m_inheritParentRotation,
                    m_inheritParentScale = effect.m_inheritParentScale,
                    m_multiplyParentVisualScale = effect.m_multiplyParentVisualScale,
                    m_randomRotation = effect.m_randomRotation,
                    m_scale = effect.m_scale,
                    m_childTransform = effect.m_childTransform
                });
            }
            purple.m_effectPrefabs = effects.ToArray();
            return purple;
        }

        /// <summary>
        /// The Staff of the Troll's summoning marker (vfx_troll_summoned_prespawn) in purple, shown at
        /// the deferred blast point. The explosion, the camera shake, the sfx and its own particles go.
        /// </summary>
        private static void BuildMarker()
        {
            GameObject native = Prefabs.Find(new[] { "vfx_troll_summoned_prespawn" });
            if (native == null)
            {
                Log.Warning("Arcane Explosion: the Staff of the Troll's summoning marker (vfx_troll_summoned_prespawn) wasn't found; no marker.");
                return;
            }
            _marker = PrefabManager.Instance.CreateClonedPrefab(MarkerName, native);
            // Children that are not present are skipped silently.
            foreach (string child in new[] { "Explosion", "Camera Shake", "sfx_staff_trollstav_meteorite" })
            {
                Transform t = _marker.transform.Find(child);
                if (t != null)
                {
                    Object.DestroyImmediate(t.gameObject);
                }
            }
            // Only the root's own particle components are removed. Particles on the remaining
            // children stay and are tinted below.
            ParticleSystemRenderer psr = _marker.GetComponent<ParticleSystemRenderer>();
            if (psr != null)
            {
                Object.DestroyImmediate(psr);
            }
            ParticleSystem ps = _marker.GetComponent<ParticleSystem>();
            if (ps != null)
            {
                Object.DestroyImmediate(ps);
            }
            if (_marker.GetComponent<ZNetView>() == null)
            {
                // A non-persistent view means spawned markers are not saved with the world.
                _marker.AddComponent<ZNetView>().m_persistent = false;
            }
            if (_marker.GetComponent<TimedDestruction>() == null)
            {
                // A 4 s lifetime is added only when the prefab has none, so an existing timeout is
                // kept.
                _marker.AddComponent<TimedDestruction>().m_timeout = 4f;
            }
            TintFully(_marker, Purple);
            PrefabManager.Instance.AddPrefab(_marker);
        }

        /// <summary>Start a cast; <paramref name="size"/> scales sphere and blast together.</summary>
        public static void Cast(Player caster, ItemDrop.ItemData staff, float damage, bool alt, float size = 1f)
        {
            if (_nova == null)
            {
                return;
            }
            // An alt cast blasts around the caster at ArcaneAltRadius and never uses the marker. A
            // normal cast aims the same way as ArcanePreview.
            bool aim = !alt;
            Vector3 pos = caster.transform.position;
            float radius = alt ? PluginConfig.ArcaneAltRadius.Value : PluginConfig.ArcaneRadius.Value;
            if (aim)
            {
                Camera cam = Utils.GetMainCamera();
                Vector3 eye = cam != null ? cam.transform.position : caster.GetEyePoint();
                Vector3 dir = cam != null ? cam.transform.forward : caster.transform.forward;
                float range = PluginConfig.ArcaneRange.Value;
                int mask = LayerMask.GetMask("Default", "static_solid", "terrain", "piece", "character", "character_net");
                pos = Physics.Raycast(eye, dir, out RaycastHit hit, range + 5f, mask) ? hit.point : eye + dir * range;
            }
            // The size multiplier is applied after the radius is chosen. For example, ArcaneRadius
            // 5 with size 1.5 gives 7.5 m.
            radius *= size;

            // Staff skill, once per cast, not per frame.
            caster.RaiseSkill(Skills.SkillType.ElementalMagic);

            float markerSeconds = PluginConfig.ArcaneMarkerSeconds.Value;
            // The delayed path needs an aimed cast, a built marker and a positive delay. Otherwise
            // the blast lands at once.
            if (aim && _marker != null && markerSeconds > 0f)
            {
                GameObject marker = Object.Instantiate(_marker, pos, Quaternion.identity);
                // The marker circle grows with the blast so you can read where it lands.
                Scaling.Apply(marker, Mathf.Max(0.3f, radius / 5f));
                // The timer lives on its own object at the same point, so the blast fires even
                // after the marker is gone.
                var delayed = new GameObject("dgm_arcane_delay") { transform = { position = pos } }
                    .AddComponent<DelayedBlast>();
                delayed.Caster = caster;
                delayed.Staff = staff;
                delayed.Damage = damage;
                delayed.Radius = radius;
                delayed.Delay = markerSeconds;
            }
            else
            {
                Blast(caster, staff, damage, pos, radius);
            }
        }

        private static void Blast(Player caster, ItemDrop.ItemData staff, float damage, Vector3 pos, float radius)
        {
            // Radius and damage live in the nova's Aoe and its particle shapes both: scale the whole clone.
            float factor = radius / Mathf.Max(0.1f, _nativeRadius);
            if (_fx != null)
            {
                Scaling.Apply(Object.Instantiate(_fx, pos, Quaternion.identity), factor);
            }

            // Marked as mine, so nothing hits me as a summon.
            GameObject nova = Foes.Mark(Object.Instantiate(_nova, pos, Quaternion.identity), true);
            Scaling.Apply(nova, factor);
            var aoe = nova.GetComponent<Aoe>();
            if (aoe != null)
            {
                // Scaled as one, so the damage mix stays the vanilla's.
                HitData.DamageTypes dmg = Scaled(damage);
                // The Aoe radius is set to the exact wanted value after scaling, so the hit sphere
                // does not depend on how Scaling.Apply treats it.
                aoe.m_radius = radius;
                aoe.m_damage = dmg;
                // Vanilla adds per-level damage on top; the damage here is already final, so the
                // nova must not scale it again.
                aoe.m_damagePerLevel = default;
                // Tagging the hit with ElementalMagic matches the skill raised in Cast.
                HitData hit = new HitData { m_damage = dmg, m_skill = Skills.SkillType.ElementalMagic };
                aoe.Setup(caster, Vector3.zero, 0f, hit, staff, null);
                // The Aoe component is removed after 0.3 s, which ends its hits while the rest of
                // the nova plays out.
                Object.Destroy(aoe, 0.3f);
            }
            Log.Debug(string.Format("Arcane Explosion at {0}: {1:0.#} damage as Yagluth's nova, {2:0.#} m",
                pos, damage, radius));
        }

        /// <summary>Keep the nova's own damage-type mix and total, just at our number.</summary>
        private static HitData.DamageTypes Scaled(float damage)
        {
            HitData.DamageTypes native = _nativeDamage;
            // Only the eight elemental and physical types are summed. Chop and pickaxe are left
            // out and handled separately at the end.
            float original = native.m_blunt + native.m_slash + native.m_pierce + native.m_fire
                + native.m_frost + native.m_lightning + native.m_poison + native.m_spirit;
            if (original <= 0f)
            {
                // When the native damage has none of those types, the full amount is applied as
                // blunt, chop and pickaxe.
                return new HitData.DamageTypes { m_blunt = damage, m_chop = damage, m_pickaxe = damage };
            }
            // For example, native blunt 60 and fire 40 give a total of 100. For 50 damage the
            // factor is 0.5, giving blunt 30 and fire 20.
            float factor = damage / original;
            var d = new HitData.DamageTypes
            {
                m_blunt = native.m_blunt * factor,
                m_slash = native.m_slash * factor,
                m_pierce = native.m_pierce * factor,
                m_fire = native.m_fire * factor,
                m_frost = native.m_frost * factor,
                m_lightning = native.m_lightning * factor,
                m_poison = native.m_poison * factor,
                m_spirit = native.m_spirit * factor
            };
            // Chop and pickaxe never fall below the full damage, so trees and rocks take at least
            // the spell's total.
            d.m_chop = Mathf.Max(native.m_chop * factor, damage);
            d.m_pickaxe = Mathf.Max(native.m_pickaxe * factor, damage);
            return d;
        }

        internal static void Tint(GameObject go) { Tint(go, Purple); }

        /// <summary>Particles, material colours and lights all in one colour, alpha kept.</summary>
        internal static void Tint(GameObject go, Color colour)
        {
            foreach (ParticleSystem system in go.GetComponentsInChildren<ParticleSystem>(true))
            {
                ParticleSystem.MainModule main = system.main;
                // Alpha is kept only when the start colour is a single colour. Gradient or random
                // modes restart at full opacity.
                float alpha = main.startColor.mode == ParticleSystemGradientMode.Color ? main.startColor.color.a : 1f;
                main.startColor = new Color(colour.r, colour.g, colour.b, alpha);
                ParticleSystem.ColorOverLifetimeModule overLifetime = system.colorOverLifetime;
                if (overLifetime.enabled)
                {
                    overLifetime.color = Retint(overLifetime.color, colour);
                }
                ParticleSystem.ColorBySpeedModule bySpeed = system.colorBySpeed;
                if (bySpeed.enabled)
                {
                    bySpeed.color = Retint(bySpeed.color, colour);
                }
            }
            foreach (Renderer renderer in go.GetComponentsInChildren<Renderer>(true))
            {
                Material[] materials = renderer.sharedMaterials;
                for (int i = 0; i < materials.Length; i++)
                {
                    if (materials[i] == null)
                    {
                        continue;
                    }
                    // A new material is made per slot, so the source prefab's shared materials are
                    // never altered.
                    Material copy = new Material(materials[i]) { name = materials[i].name + "_dgmpurple" };
                    foreach (string property in new[] { "_TintColor", "_Color", "_EmissionColor" })
                    {
                        if (copy.HasProperty(property))
                        {
                            Color old = copy.GetColor(property);
                            // Emission is set to 1.5 times the colour, so glowing parts stay
                            // brighter than the base tint.
                            Color tinted = property == "_EmissionColor" ? colour * 1.5f : colour;
                            tinted.a = old.a;
                            copy.SetColor(property, tinted);
                        }
                    }
                    materials[i] = copy;
                }
                // The array must be assigned back, because sharedMaterials returns a copy and
                // editing it alone changes nothing.
                renderer.sharedMaterials = materials;
            }
            foreach (Light light in go.GetComponentsInChildren<Light>(true))
            {
                light.color = colour;
            }
        }

        /// <summary>A gradient in one colour, keeping the original's alpha keys.</summary>
        internal static ParticleSystem.MinMaxGradient Retint(ParticleSystem.MinMaxGradient g, Color c)
        {
            // Both gradient and random-colour modes keep their gradient's alpha keys. Any other
            // mode gets a flat alpha taken from g.color.
            Gradient source = g.mode == ParticleSystemGradientMode.Gradient || g.mode == ParticleSystemGradientMode.RandomColor
                ? g.gradient
                : null;
            Gradient gradient = new Gradient();
            GradientAlphaKey[] alphas = source != null
                ? source.alphaKeys
                : new[] { new GradientAlphaKey(g.color.a, 0f), new GradientAlphaKey(g.color.a, 1f) };
            gradient.SetKeys(new[] { new GradientColorKey(c, 0f), new GradientColorKey(c, 1f) }, alphas);
            // The result is always a plain gradient, so a random pick between colours or gradients
            // becomes a single fixed gradient.
            return new ParticleSystem.MinMaxGradient(gradient);
        }

        /// <summary>A wind-up delayed by the marker's own life, then the blast.</summary>
        private class DelayedBlast : MonoBehaviour
        {
            public Player Caster;
            public ItemDrop.ItemData Staff;
            public float Damage;
            public float Radius;
            public float Delay;
            /// <summary>
            /// This counts the seconds since the component started, advanced by frame time.
            /// </summary>
            private float _t;

            private void Update()
            {
                _t += Time.deltaTime;
                if (_t < Delay)
                {
                    return;
                }
                // If the caster is gone before the delay ends, no blast happens, but the timer
                // object is still removed.
                if (Caster != null)
                {
                    Log.Guard("ArcaneNova.DelayedBlast", () => ArcaneNova.Blast(Caster, Staff, Damage, transform.position, Radius));
                }
                // The object is destroyed right after the first blast, so each DelayedBlast fires
                // at most once.
                Destroy(gameObject);
            }
        }
    }
}
