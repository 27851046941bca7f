/*
 * Creates two recoloured shard items by cloning an existing staff shard from another mod, then
 * adds them to the drop tables of configured creatures. Register hooks two Jotunn events. Create
 * runs when vanilla prefabs become available, clones the first base shard found and passes each
 * copy to Make with its colour set. AddDrops runs after prefabs are registered, looks the shards
 * up in ZNetScene by name and writes one drop entry per parsed setting line. If no base shard
 * exists, nothing is registered, and AddDrops later only warns that each shard is missing.
 */
using System;
using System.Collections.Generic;
using GaldrMagic.Core;
using GaldrMagic.Tools;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace GaldrMagic.Items
{
    /// <summary>
    /// Two extra staff shards, cloned from the ones Wizardry already has and recoloured.
    ///
    /// Drops are data, not code — the same "Creature:min-max:chance%" format as anything
    /// else in the config.
    /// </summary>
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Design", "CA1031:Do not catch general exception types", Justification = "Content registration")]
    internal static class Shards
    {
        /// <summary>
        /// Prefab names of the two clones. AddDrops finds the shards in ZNetScene under these same
        /// names, and each copied material gets the name as a suffix.
        /// </summary>
        public const string Ashlands = "ShardAshlands_DGM";
        public const string DeepNorth = "ShardDeepNorth_DGM";

        // Either of Wizardry's elite shards makes a clone base; the first one found is used.
        private static readonly string[] BaseShard = { "ShardYagluth_TW", "ShardElder_TW" };

        public static void Register()
        {
            // Create unsubscribes on its first run, but AddDrops stays subscribed. Each AddDrops
            // run replaces its own earlier entry on a creature, so firing again does not stack
            // drops.
            PrefabManager.OnVanillaPrefabsAvailable += Create;
            PrefabManager.OnPrefabsRegistered += AddDrops;
        }

        /// <summary>
        /// Three colours per shard. Body tints the _Color of ordinary materials. Glow goes to
        /// _EmissionColor. Light goes to the _Color of particle materials, every _TintColor, every
        /// Light component and the start colour of child particle systems.
        /// </summary>
        private sealed class Look
        {
            public Color Body;
            public Color Glow;
            public Color Light;
        }

        private static readonly Look AshLook = new Look
        {
            Body = new Color(0.90f, 0.12f, 0.05f),
            Glow = new Color(2.20f, 0.25f, 0.05f),
            Light = new Color(1.00f, 0.22f, 0.05f)
        };

        private static readonly Look NorthLook = new Look
        {
            Body = new Color(0.03f, 0.035f, 0.05f),
            Glow = new Color(0.15f, 0.55f, 2.40f),
            Light = new Color(0.30f, 0.60f, 1.00f)
        };

        // Prefab clones share their materials with the parent, so the tinted ones are copies.
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Reliability", "CA2000:Dispose objects before losing scope", Justification = "Reviewed")]
        private static void Create()
        {
            // Unsubscribing before any work means a later firing of the event cannot clone the
            // shards a second time.
            PrefabManager.OnVanillaPrefabsAvailable -= Create;
            GameObject found = Prefabs.Find(BaseShard);
            if (found == null)
            {
                Log.Error("Wizardry's shards weren't found (is Wizardry enabled?); the Ashlands and Deep North shards are unavailable.");
                return;
            }

            Make(Ashlands, "$item_dgm_shardashlands", "$item_dgm_shardashlands_desc", found, AshLook);
            Make(DeepNorth, "$item_dgm_sharddeepnorth", "$item_dgm_sharddeepnorth_desc", found, NorthLook);
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Reliability", "CA2000:Dispose objects before losing scope", Justification = "Reviewed")]
        private static void Make(string name, string token, string desc, GameObject source, Look look)
        {
            try
            {
                GameObject clone = PrefabManager.Instance.CreateClonedPrefab(name, source);
                if (clone == null)
                {
                    Log.Error($"Could not clone '{source.name}' for {name}.");
                    return;
                }

                List<string> recoloured = new List<string>();
                foreach (Renderer renderer in clone.GetComponentsInChildren<Renderer>(true))
                {
                    // The sharedMaterials getter hands back an array. Copies are placed in it and
                    // the whole array is assigned back after the loop, because editing the array
                    // alone does not change the renderer.
                    Material[] materials = renderer.sharedMaterials;
                    bool particle = renderer is ParticleSystemRenderer;

                    // A particle renderer on the root itself keeps its materials as they are.
                    if (particle && renderer.transform == clone.transform)
                    {
                        continue;
                    }

                    for (int i = 0; i < materials.Length; i++)
                    {
                        if (materials[i] == null)
                        {
                            continue;
                        }

                        // The clone's name is appended so each copy can be told apart in the debug
                        // line. Only properties the shader actually has are set, so a material
                        // whose shader has none of the three is copied with its colours unchanged.
                        Material copy = new Material(materials[i]) { name = materials[i].name + "_" + name };
                        var changed = new List<string>();
                        if (copy.HasProperty("_Color"))
                        {
                            // Particle materials get the Light colour here and everything else
                            // gets Body; _TintColor below is always Light.
                            copy.SetColor("_Color", particle ? look.Light : look.Body);
                            changed.Add("_Color");
                        }
                        if (copy.HasProperty("_TintColor"))
                        {
                            copy.SetColor("_TintColor", look.Light);
                            changed.Add("_TintColor");
                        }
                        if (copy.HasProperty("_EmissionColor"))
                        {
                            // The keyword is switched on so that shaders which keep emission
                            // behind _EMISSION actually show the Glow colour.
                            copy.EnableKeyword("_EMISSION");
                            copy.SetColor("_EmissionColor", look.Glow);
                            changed.Add("_EmissionColor");
                        }
                        materials[i] = copy;
                        recoloured.Add($"{renderer.name}: '{copy.name}' ({copy.shader.name}) {string.Join("/", changed)}");
                    }
                    renderer.sharedMaterials = materials;
                }

                // Every light in the model, including inactive ones.
                foreach (Light light in clone.GetComponentsInChildren<Light>(true))
                {
                    light.color = look.Light;
                }

                // Main colour only; the root's own particle system is left alone.
                foreach (ParticleSystem ps in clone.GetComponentsInChildren<ParticleSystem>(true))
                {
                    if (ps.transform == clone.transform)
                    {
                        continue;
                    }
                    var main = ps.main;
                    main.startColor = new ParticleSystem.MinMaxGradient(look.Light);
                }

                // The name and description tokens go both on the clone's shared item data and into
                // the ItemConfig, so the prefab and the CustomItem carry the same text.
                ItemDrop drop = clone.GetComponent<ItemDrop>();
                drop.m_itemData.m_shared.m_name = token;
                drop.m_itemData.m_shared.m_description = desc;

                var config = new ItemConfig { Name = token, Description = desc };

                CustomItem item = new CustomItem(clone, false, config);
                // The icon render has its own try. A render failure only warns, and the item is
                // still added with whatever icons the clone already carried.
                try
                {
                    Sprite icon = RenderManager.Instance.Render(clone, RenderManager.IsometricRotation);
                    if (icon != null)
                    {
                        item.ItemDrop.m_itemData.m_shared.m_icons = new[] { icon };
                    }
                }
                catch (System.Exception e)
                {
                    Log.Warning($"Could not render the {name} icon: {e.Message}");
                }
                ItemManager.Instance.AddItem(item);
                Log.Debug($"Registered {name} (clone of {source.name}): {string.Join("; ", recoloured)}");
            }
            catch (System.Exception e)
            {
                // Any other failure leaves only this shard unregistered; Create still calls Make
                // for the other one.
                Log.Error($"Creating {name} failed: {e}");
            }
        }

        // A drop line whose creature isn't in the game is skipped with a warning.
        private static void AddDrops()
        {
            Log.Guard("Shards.AddDrops", () =>
            {
                AddDrops(Ashlands, PluginConfig.AshlandsShardDrops.Value);
                AddDrops(DeepNorth, PluginConfig.DeepNorthShardDrops.Value);
            });
        }

        private static void AddDrops(string shardName, string config)
        {
            // ZNetScene may not exist yet. A null instance is treated like a missing shard, so the
            // drops are skipped with a warning.
            GameObject shard = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(shardName) : null;
            if (shard == null)
            {
                Log.Warning($"{shardName} isn't registered; no drops added.");
                return;
            }

            var problems = new List<string>();
            // Parse problems are collected and logged after the loop, so bad lines never stop the
            // good ones. For example, 'Troll:1-2:25%' gives Min 1, Max 2 and Chance 0.25.
            foreach (DropSpec drop in Parsing.ParseDrops(config, problems))
            {
                GameObject creature = ZNetScene.instance.GetPrefab(drop.Creature);
                // A prefab without a Character component is treated as not being a creature and
                // skipped.
                if (creature == null || creature.GetComponent<Character>() == null)
                {
                    Log.Warning($"{shardName} drops: creature '{drop.Creature}' isn't in this game; skipped.");
                    continue;
                }
                // A creature with no CharacterDrop gets one added, and a null drop list is
                // replaced by an empty one before use.
                CharacterDrop dropper = creature.GetComponent<CharacterDrop>() ?? creature.AddComponent<CharacterDrop>();
                if (dropper.m_drops == null)
                {
                    dropper.m_drops = new List<CharacterDrop.Drop>();
                }
                // Earlier entries for this shard are removed by prefab name before adding, so each
                // creature ends up with exactly one entry and a changed setting replaces the old
                // amounts.
                dropper.m_drops.RemoveAll(d => d != null && d.m_prefab != null && d.m_prefab.name == shardName);
                dropper.m_drops.Add(new CharacterDrop.Drop
                {
                    m_prefab = shard,
                    m_amountMin = drop.Min,
                    m_amountMax = drop.Max,
                    m_chance = drop.Chance,
                    m_onePerPlayer = false,
                    m_levelMultiplier = true
                });
                Log.Debug($"{shardName} drops from {drop}");
            }
            foreach (string problem in problems)
            {
                Log.Warning($"{shardName} drops: {problem}");
            }
        }
    }
}
