/*
 * Drives spell runes, the spell bar and the casting gate through the running game, and checks the
 * results in staff slot lists, rune counts in the bag, eitr and the last on-screen message. Small
 * helpers handle the bag, rune creation, item use, mouse clicks over bar slots, and reflection
 * into InventoryGui's private drag fields. Most tests start from Play.HoldStaff, change config or
 * staff state, and end with Play.Reset. Any setting a test changes is put back before it ends, so
 * later tests in the shared "world" collection see defaults.
 */
using System.Linq;
using BepInEx.Configuration;
using GaldrMagic.Magic;
using GaldrMagic.Staff;
using GaldrMagic.UI;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace GaldrMagic.Tests
{
    /// <summary>Spell runes, the spell bar, the casting gate and the galdr_runes command.</summary>
    [Collection("world")]
    public class RunesBarCastingTests
    {
        /// <summary>
        /// Taking the World fixture ties the class to the shared world collection; the instance
        /// keeps nothing from it.
        /// </summary>
        public RunesBarCastingTests(World world) { }

        private static Inventory Bag => Play.Me.GetInventory();
        /// <summary>
        /// Adds n runes of the spell's prefab and returns the stack; the trailing arguments are
        /// quality 1, variant 0, crafter id 0 and an empty crafter name.
        /// </summary>
        private static ItemDrop.ItemData Rune(string id, int n = 1) => Bag.AddItem(SpellRunes.PrefabFor(id), n, 1, 0, 0L, "");
        /// <summary>
        /// Counts by the shared name token, so every stack of that rune is summed; ids are
        /// lower-case spell ids such as "fireball".
        /// </summary>
        private static int Runes(string id) => Bag.CountItems("$item_dgm_rune_" + id);
        private static void Use(ItemDrop.ItemData item) => Play.Me.UseItem(null, item, true);
        /// <summary>
        /// An empty staff gives "", and an emptied slot stays as an empty entry: taking fireball
        /// out of slot 0 of "fireball,blight" gives ",blight".
        /// </summary>
        private static string Slots(ItemDrop.ItemData staff) => string.Join(",", GaldrStaff.Slots(staff));

        private static void Armour()
        {
            // The mage helmet and chest count as the magic armour the casting gate asks for;
            // without them the click at 214 is refused.
            foreach (var name in new[] { "HelmetMage", "ArmorMageChest" }) Play.Me.EquipItem(Bag.AddItem(name, 1, 1, 0, 0L, ""));
            Play.Frames(0.6f); // the worn count is cached for half a second
        }

        private static void Click(int button, Vector3 at = default)
        {
            // The default position is the screen origin, which is enough for the attack clicks,
            // where the pointer's place is not used.
            Input.mousePosition = at;
            Input.ClickMouseButton(button);
            Play.Frames(0.6f);
        }

        /// <summary>
        /// An empty name returns the bar container itself, whose children are the slot objects,
        /// seven at level 3.
        /// </summary>
        private static Transform BarPart(string name) => GameObject.Find("GaldrSpellBar").transform.Find(name == "" ? "bar" : "bar/" + name);

        private static Vector3 Over(string slot)
        {
            var c = new Vector3[4];
            ((RectTransform)BarPart(slot)).GetWorldCorners(c);
            // GetWorldCorners fills bottom-left, top-left, top-right, bottom-right, so averaging
            // corners 0 and 2 gives the slot's centre.
            return (c[0] + c[2]) / 2f;
        }

        /// <summary>
        /// Harmony Traverse reads a private InventoryGui field by name, for example m_dragItem, the
        /// stack held on the cursor.
        /// </summary>
        private static T Drag<T>(string field) => Traverse.Create(InventoryGui.instance).Field<T>(field).Value;

        [Fact]
        public void GaldrRunesSetsTheHeldStaffsSpells()
        {
            // galdr_runes is run as a cheat command, so cheats are turned on here and off again at
            // the end.
            global::Console.m_cheat = true;
            // Since(mark) then yields only the console lines written during this test.
            int mark = World.Mark;
            // No staff is held yet, so this run only prints the refusal that is checked first at
            // 66.
            global::Console.instance.TryRunCommand("galdr_runes fireball");
            var staff = Play.HoldStaff();
            global::Console.instance.TryRunCommand("galdr_runes fireball,frost");
            Assert.Equal("fireball,frost", Slots(staff));
            // Spell ids split on spaces or commas, and an unknown id such as "bogus" is skipped,
            // leaving frost,heal.
            global::Console.instance.TryRunCommand("galdr_runes frost bogus,heal");
            Assert.Equal("frost,heal", Slots(staff));
            global::Console.instance.TryRunCommand("galdr_runes all");
            Assert.Equal(12, GaldrStaff.Slots(staff).Count);
            global::Console.instance.TryRunCommand("galdr_runes clear");
            Assert.Equal("", Slots(staff));
            // Take(3) checks the first three lines in order; the "all" output is not checked, only
            // the final "none" from clear.
            Assert.Equal(new[] { "Hold a Galdr Staff first.", "Galdr Staff spells: fireball, frost", "Galdr Staff spells: frost, heal" }, World.Since(mark).Take(3));
            Assert.Equal("Galdr Staff spells: none", World.Since(mark).Last());
            global::Console.m_cheat = false;
            Play.Reset();
        }

        [Fact]
        public void UsingARuneBindsItToTheHeldStaff()
        {
            var fireball = Rune("fireball");
            // With no staff in hand the rune is refused and stays in the bag.
            Use(fireball);
            Assert.Equal("Equip a Galdr Staff first", Play.LastMessage);
            Assert.Equal(1, Runes("fireball"));

            var staff = Play.HoldStaff(quality: 2);
            Use(fireball);
            Assert.Equal("Fireball placed in your Galdr Staff", Play.LastMessage);
            // Shield goes to the block rune, not into a spell slot, as 85 and 86 show.
            Use(Rune("shield"));
            // A stack of two blight runes binds the spell once and stores both runes as ammo; 88
            // shows all three rune kinds were used up.
            Use(Rune("blight", 2));
            Assert.Equal("fireball,blight", Slots(staff));
            Assert.Equal("shield", GaldrStaff.BlockRune(staff));
            Assert.Equal(2, GaldrStaff.Ammo(staff, "blight"));
            Assert.Equal(0, Runes("fireball") + Runes("shield") + Runes("blight"));
            Play.Reset();
        }

        [Fact]
        public void RuneRecipesFollowTheSettingsAndHideAdminOnlyOnesFromOthers()
        {
            var settings = PluginConfig.Spell["heal"];
            // Single throws if the heal rune has no recipe or has more than one.
            var recipe = ObjectDB.instance.m_recipes.Single(r => r.m_item.name == SpellRunes.PrefabFor("heal"));
            Assert.Equal("ArcaneAnvil_TW", recipe.m_craftingStation.name);
            // Reads the emission colour of the shared material on the first child MeshRenderer.
            Color Ink(string prefab) => ObjectDB.instance.GetItemPrefab(prefab).GetComponentInChildren<MeshRenderer>().sharedMaterial.GetColor("_EmissionColor");
            var tint = SpellIcons.ColourOf("heal") * 1.5f; // the scroll's ink strength, its alpha kept
            tint.a = 1f;
            // Compared through ToString, which rounds each channel, so float noise from the
            // multiply cannot fail an exact comparison.
            Assert.Equal(tint.ToString(), Ink(SpellRunes.PrefabFor("heal")).ToString());
            // The plain arcane scroll prefab keeps its own ink colour.
            Assert.Equal(new Color(0.3f, 0.6f, 1.5f), Ink("ArcaneScroll_BlackForest_TW"));
            string before = settings.RuneRecipe.Value;
            // The resources are rebuilt as soon as the value changes, and an unknown item name is
            // dropped: "Resin:3,NotAnItem:1" leaves only Resin:3.
            settings.RuneRecipe.Value = "Resin:3,NotAnItem:1";
            Assert.Equal("Resin:3", string.Join(",", recipe.m_resources.Select(r => r.m_resItem.name + ":" + r.m_amount)));
            settings.RuneRecipe.Value = before;

            // GetAvailableRecipes lists only known recipes, so this one is made known first.
            Play.Me.AddKnownRecipe(recipe);
            var seen = new System.Collections.Generic.List<Recipe>();
            // Under admin-only, an admin still sees the recipe; once PlayerIsAdmin is false it is
            // hidden.
            settings.AdminOnlyRune.Value = true;
            Play.Me.GetAvailableRecipes(ref seen);
            Assert.Contains(recipe, seen);
            SynchronizationManager.Instance.PlayerIsAdmin = false;
            Play.Me.GetAvailableRecipes(ref seen);
            Assert.DoesNotContain(recipe, seen);
            SynchronizationManager.Instance.PlayerIsAdmin = true;
            settings.AdminOnlyRune.Value = false;
            Traverse.Create(Play.Me).Field<System.Collections.Generic.HashSet<string>>("m_knownRecipes").Value.Remove(recipe.m_item.m_itemData.m_shared.m_name);
        }

        [Fact]
        public void ABindingThatCannotBeMadeIsRefusedAndTheRuneKept()
        {
            var staff = Play.HoldStaff("fireball,blight");
            // Blight starts one below its cap, so the next use can fill only one place.
            GaldrStaff.SetAmmo(staff, "blight", 9);
            GaldrStaff.SetBlockRune(staff, "shield");
            // The block rune is already shield, so a second Shield rune is refused.
            Use(Rune("shield"));
            Assert.Equal("Your Galdr Staff already holds Shield", Play.LastMessage);
            Use(Rune("blight", 3));
            // Of three blight runes on 9 ammo only one is taken: ammo caps at 10 and 2 runes stay
            // in the bag.
            Assert.Equal((10, 2), (GaldrStaff.Ammo(staff, "blight"), Runes("blight")));
            Use(Bag.GetAllItems().First(i => SpellRunes.SpellOf(i) == "blight"));
            Assert.Equal("That spell slot is full", Play.LastMessage);
            // Both slots of this staff already hold spells, so frost has nowhere to go.
            Use(Rune("frost"));
            Assert.Equal("No empty spell slot on your Galdr Staff", Play.LastMessage);
            // Every refused rune is still in the bag.
            Assert.Equal((1, 1, 2), (Runes("shield"), Runes("frost"), Runes("blight")));
            Play.Reset();
        }

        [Fact]
        public void TheSpellBarShowsTheSlotsSelectsAndTradesRunesWithTheCursor()
        {
            var staff = Play.HoldStaff("fireball,blight", 3);
            GaldrStaff.SetAmmo(staff, "blight", 2);
            var key = PluginConfig.SlotKeys[0];
            // Binds slot 0 to F1 so its key label reads "F1"; it is set back to None at 170.
            key.Value = new KeyboardShortcut(KeyCode.F1);
            Play.Frames(0.1f);
            Assert.True(GameObject.Find("GaldrSpellBar").activeSelf);
            Assert.Equal(7, BarPart("").childCount); // six slots at level 3 and the block slot
            Assert.Equal(SpellIcons.For("blight"), BarPart("dgm_slot_1/icon").GetComponent<Image>().sprite);
            // The label shows blight's ammo, 2.
            Assert.Equal("2", BarPart("dgm_slot_1/label").GetComponent<TMPro.TextMeshProUGUI>().text);
            Assert.Equal("F1", BarPart("dgm_slot_0/key").GetComponent<TMPro.TextMeshProUGUI>().text);
            // The enabled frame marks the selected slot, which is slot 0 at first.
            Assert.True(BarPart("dgm_slot_0/frame").GetComponent<Image>().enabled);

            float zoom = GameCamera.instance.m_distance;
            Input.Scroll(-0.1f);
            Play.Frames(0.1f);
            // Scrolling down selects slot 1 and leaves the camera distance as it was, so the
            // scroll goes to the bar and not to zoom.
            Assert.Equal((1, zoom), (SpellBook.SelectedSlot(staff), GameCamera.instance.m_distance));
            Input.Press(KeyCode.F1);
            Play.Frames(0.1f);
            Assert.Equal(0, SpellBook.SelectedSlot(staff));

            // Slots trade runes with the cursor only while the inventory is open.
            InventoryGui.instance.Show(null);
            Click(0, Over("dgm_slot_0"));
            // A left click lifts the slot's rune onto the cursor and empties slot 0.
            Assert.Equal(("fireball", ",blight"), (SpellRunes.SpellOf(Drag<ItemDrop.ItemData>("m_dragItem")), Slots(staff)));
            Click(0, Over("dgm_slot_0"));
            // A second left click puts it back, leaving the cursor empty and no fireball rune in
            // the bag.
            Assert.Equal((null, "fireball,blight", 0), (Drag<ItemDrop.ItemData>("m_dragItem"), Slots(staff), Runes("fireball")));
            Click(1, Over("dgm_slot_1"));
            // A right click on the blight slot removes the spell and puts its two ammo runes back
            // in the bag.
            Assert.Equal(("fireball", 2), (Slots(staff), Runes("blight")));
            InventoryGui.instance.Hide();
            key.Value = new KeyboardShortcut(KeyCode.None);
            Play.Reset();
            // After Play.Reset no spell bar is left in the scene.
            Assert.False(GameObject.Find("GaldrSpellBar") != null);
        }

        [Fact]
        public void TheBarRefusesADropAndReturnsRunesPastTheSlotCount()
        {
            var staff = Play.HoldStaff("fireball,frost,heal");
            Play.Frames(1.2f);
            // A default staff holds two spells here, so the third, heal, comes back as a rune.
            Assert.Equal(("fireball,frost", 1), (Slots(staff), Runes("heal")));

            var resin = Bag.AddItem("Resin", 5, 1, 0, 0L, "");
            InventoryGui.instance.Show(null);
            // SetupDragItem is private; it puts the resin stack on the cursor as if picked up from
            // the bag.
            AccessTools.Method(typeof(InventoryGui), "SetupDragItem").Invoke(InventoryGui.instance, new object[] { resin, Bag, 5 });
            Click(0, Over("dgm_slot_block"));
            Assert.Equal("Only Spell Runes fit in spell slots", Play.LastMessage);
            // The refused resin stays on the cursor and in the bag.
            Assert.Equal((resin, 5), (Drag<ItemDrop.ItemData>("m_dragItem"), Bag.CountItems("$item_resin")));
            // A click at a point away from the bar drops the held stack out of the bag.
            Click(0, new Vector3(100f, 600f));
            Assert.Equal((null, 0), (Drag<ItemDrop.ItemData>("m_dragItem"), Bag.CountItems("$item_resin")));
            InventoryGui.instance.Hide();
            Object.Destroy(Object.FindObjectsOfType<ItemDrop>().Single(d => d.m_itemData.m_shared.m_name == "$item_resin").gameObject); // dropped in front
            Play.Reset();
        }

        [Fact]
        public void AnAttackCastsTheSelectedSpellAndStartsItsCooldown()
        {
            Play.HoldStaff("frost");
            Armour();
            // Button 2 is the alt cast: eitr falls from 100 to about 80.
            Click(2);
            Assert.Equal(80f, Play.Me.GetEitr(), 1f);
            // true selects the alt cooldown; after the 0.6 s wait inside Click, between 0.5 and 2
            // s is left.
            Assert.InRange(SpellBook.CooldownLeft("frost", true), 0.5f, 2f);
            Click(2);
            // A click during the cooldown shows the seconds left and spends no eitr.
            Assert.Equal("Frost Shards: 1 s", Play.LastMessage);
            Assert.Equal(80f, Play.Me.GetEitr(), 1f);
            // Waits out the cooldown before the reset.
            Play.Frames(1.5f);
            Play.Reset();
        }

        [Fact]
        public void TheGateRefusesWithItsReasonAndAnEmptySlotSwings()
        {
            var staff = Play.HoldStaff("frost");
            Click(0);
            Assert.Equal("You need magic armour to channel the Galdr Staff", Play.LastMessage);
            Armour();
            PluginConfig.Spell["frost"].Enabled.Value = false;
            Click(0);
            Assert.Equal("That spell is turned off", Play.LastMessage);
            PluginConfig.Spell["frost"].Enabled.Value = true;
            GaldrStaff.SetSpells(staff, new[] { "root" });
            Click(0);
            Assert.Equal("Needs a level 3 Galdr Staff", Play.LastMessage);
            GaldrStaff.SetSpells(staff, new[] { "heal" });
            Click(2);
            Assert.Equal("This spell has no alt cast", Play.LastMessage);
            // None of these refusals spent any eitr, which is still 100.
            Assert.Equal(100f, Play.Me.GetEitr());

            GaldrStaff.SetSpells(staff, new[] { "frost" });
            Play.Me.UseEitr(85f);
            Click(2);
            // With 15 eitr, below the roughly 20 the frost alt cast cost at 201, nothing is spent
            // and no cooldown starts.
            Assert.Equal((0f, 15f), (SpellBook.CooldownLeft("frost", true), Play.Me.GetEitr()));

            GaldrStaff.SetSpells(staff, new string[0]);
            // A raw click with a short wait, so the attack is still running when it is checked.
            Input.ClickMouseButton(0);
            Play.Frames(0.1f);
            Assert.True(Play.Me.InAttack());
            // With no spells the staff swings with MeleeSkill and still spends no eitr.
            Assert.Equal((GaldrStaff.MeleeSkill, 15f), (staff.m_shared.m_skillType, Play.Me.GetEitr()));
            // Lets the swing finish before the reset.
            Play.Frames(1f);
            Play.Reset();
        }
    }
}
