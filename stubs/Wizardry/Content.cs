// Stand-in for Wizardry's content: blank placeholders of its stations, shards, staff cores, staffs, staff
// bases, Arcane scrolls and mage armour, and its recipes, holding only what Galdr Magic reads.
using UnityEngine;
using static GameContent;
using IT = ItemDrop.ItemData.ItemType;
using AT = Attack.AttackType;

namespace Wizardry
{
    public static class Content
    {
        private static readonly string[] Biomes = { "BlackForest", "Swamp", "Mountain", "Plains", "Mistlands" };

        public static void Fill(ZNetScene scene, ObjectDB db)
        {
            Target(scene, db);
            var table = Station("WizardTable_TW", "$piece_wizardtable_tw");
            var anvil = Station("ArcaneAnvil_TW", "$piece_arcaneanvil_tw");

            foreach (var boss in new[] { "Elder", "Bonemass", "Moder", "Yagluth", "Queen" }) Shard("Shard" + boss + "_TW");
            foreach (var biome in new[] { "Swamp", "Mountain", "Plains", "Mistlands" }) Item("Staffcore_" + biome + "_TW", IT.Material, 20);

            foreach (var biome in Biomes)
            {
                var baseName = "Staffbase_" + biome + "_TW";
                var staffBase = Weapon(baseName, IT.TwoHandedWeapon, Skills.SkillType.Clubs, Dmg(blunt: 18f),
                    Atk(AT.Vertical, "staff_swing"), Atk(AT.Horizontal, "staff_sweep"));
                staffBase.m_damagesPerLevel = Dmg(blunt: 6f);
                Recipe(db, staffBase, table, "FineWood:10");
                var staff = Weapon("Staff" + (biome == "BlackForest" ? "Blackforest" : biome) + "_TW", IT.TwoHandedWeapon, Skills.SkillType.ElementalMagic,
                    Dmg(pierce: 20f), Atk(AT.Projectile, "staff_fireball", Find("staff_greenroots_projectile"), 25f), null, "attach/staff");
                Recipe(db, staff, table, baseName + ":1", "Shard" + (biome == "BlackForest" ? "Elder" : "Bonemass") + "_TW:3");
            }
            // The Evergrowth Staff's Ancient Seed, at the top of its shaft.
            var seed = Model(Find("StaffBlackforest_TW"), "attach/seed/model", Box("AncientSeed_mesh", -Vector3.one * 0.06f, Vector3.one * 0.06f));
            seed.transform.parent.localPosition = new Vector3(0f, 1.3f, 0f);
            Particles(seed, "flames", "flames_local");
            Glow(seed, "Point light", new Color(0.4f, 1f, 0.3f));

            foreach (var kind in new[] { "BlackForest", "Swamp", "Mountain", "Plains", "Mistlands", "DamageBuff", "JumpBuff", "SlowfallBuff", "SpeedBuff" })
                Recipe(db, Scroll("ArcaneScroll_" + kind + "_TW"), anvil, "ShardElder_TW:1", "Resin:2");

            foreach (var (name, type) in new[] { ("HelmetSpellslinger_TW", IT.Helmet), ("ArmorSpellSlingerChest_TW", IT.Chest), ("ArmorSpellslingerLegs_TW", IT.Legs),
                         ("CapeSpellslinger_TW", IT.Shoulder), ("HelmetCircletArcane_TW", IT.Helmet) })
                Recipe(db, Item(name, type), table, "ShardElder_TW:2");
        }

        private static CraftingStation Station(string name, string token)
        {
            var go = Prefab(name, typeof(ZNetView), typeof(Piece), typeof(WearNTear), typeof(CraftingStation), typeof(BoxCollider));
            go.layer = LayerMask.NameToLayer("piece");
            go.GetComponent<ZNetView>().m_persistent = true;
            go.GetComponent<Piece>().m_name = token;
            go.GetComponent<Piece>().m_icon = Icon(name);
            Model(go, "model", Box(name + "_mesh", new Vector3(-1f, 0f, -0.6f), new Vector3(1f, 1f, 0.6f)));
            var station = go.GetComponent<CraftingStation>();
            station.m_name = token;
            station.m_icon = Icon(name);
            return station;
        }

        /// <summary>A glowing shard: a body with colour and emission, a light and particles.</summary>
        private static void Shard(string name)
        {
            var go = PrefabOf(Item(name, IT.Material, 50, 0.5f));
            var mat = Mat(name + "_crystal");
            mat.SetColor("_Color", new Color(0.5f, 0.3f, 0.8f));
            mat.SetColor("_EmissionColor", new Color(0.8f, 0.4f, 1.2f));
            Model(go, "model", Box(name + "_mesh", new Vector3(-0.05f, 0f, -0.05f), new Vector3(0.05f, 0.25f, 0.05f)), mat);
            Particles(go, "glow");
            Glow(go, "Point light", new Color(0.8f, 0.5f, 1f));
        }

        /// <summary>An Arcane scroll: a consumable whose ink is a "Scroll_" material with emission, with sparkles and a light.</summary>
        private static ItemDrop.ItemData.SharedData Scroll(string name)
        {
            var s = Item(name, IT.Consumable, 20, 0.5f);
            var ink = Mat("Scroll_" + name);
            ink.SetColor("_EmissionColor", new Color(0.3f, 0.6f, 1.5f));
            var go = PrefabOf(s);
            Model(go, "model", Box(name + "_mesh", new Vector3(-0.15f, 0f, -0.02f), new Vector3(0.15f, 0.4f, 0.02f)), ink);
            Particles(go, "sparkles");
            Glow(go, "Point light", new Color(0.3f, 0.6f, 1f));
            return s;
        }

        private static void Recipe(ObjectDB db, ItemDrop.ItemData.SharedData item, CraftingStation station, params string[] costs)
        {
            var recipe = ScriptableObject.CreateInstance<Recipe>();
            var prefab = PrefabOf(item);
            recipe.name = "Recipe_" + prefab.name;
            recipe.m_item = prefab.GetComponent<ItemDrop>();
            recipe.m_craftingStation = recipe.m_repairStation = station;
            recipe.m_resources = System.Array.ConvertAll(costs, c => new Piece.Requirement
            {
                m_resItem = Find(c.Split(':')[0]).GetComponent<ItemDrop>(),
                m_amount = int.Parse(c.Split(':')[1]),
                m_recover = true,
            });
            db.m_recipes.Add(recipe);
        }
    }
}
