/*
 * Checks the rune glyphs lit on the staff model in three places: in the local player's hand, on
 * another client's player built from synced ZDO values, and on a dropped staff. It also checks the
 * slot spin and the eye colour when a spell is selected. Lit collects the materials of the enabled
 * glyph renderers, and the lists are sorted by name before comparing so their order does not
 * matter.
 */
using System.Linq;
using GaldrMagic.Core;
using GaldrMagic.Staff;
using GaldrMagic.UI;
using UnityEngine;
using Xunit;

namespace GaldrMagic.Tests
{
    [Collection("world")]
    public class StaffVisualsTests
    {
        public StaffVisualsTests(World world) { }

        // The glyphs lit on the rune faces of the staff under root.
        private static Material[] Lit(Component root) =>
            root.GetComponentInChildren<RuneView>().transform.Find(StaffVisuals.RunesName)
                .GetComponentsInChildren<Renderer>().Where(r => r.enabled).Select(r => r.sharedMaterial).ToArray();

        /// <summary>
        /// The Kenaz and Isa glyph materials, the set expected for a staff holding fireball and
        /// frost.
        /// </summary>
        private static readonly Material[] FireballAndFrost = { StaffVisuals.GlyphMaterial(Rune.Kenaz), StaffVisuals.GlyphMaterial(Rune.Isa) };

        [Fact]
        public void TheRunesLightOnTheStaffInHandForOtherClientsAndWhenDropped()
        {
            var staff = Play.HoldStaff("fireball,frost", 3);
            Play.Frames(0.5f);
            Assert.Equal(FireballAndFrost.OrderBy(m => m.name), Lit(Play.Me).OrderBy(m => m.name));

            var other = Play.Spawn<Player>("Player", new Vector3(5, 0, 0));
            var theirs = other.GetComponent<ZNetView>().GetZDO();
            // An owner id one past this session makes the spawned player count as another
            // client's.
            theirs.SetOwner(ZDOMan.GetSessionID() + 1);
            var mine = Play.Me.GetComponent<ZNetView>().GetZDO();
            theirs.Set("RightItem", mine.GetInt("RightItem"));
            // Copies the held item and the rune keys as another client would sync them, so only
            // the ZDO drives that player's glyphs.
            theirs.Set(RuneSync.ZdoKey, mine.GetString(RuneSync.ZdoKey));
            theirs.Set(RuneSync.SlotsKey, mine.GetInt(RuneSync.SlotsKey));
            Play.Frames(0.5f);
            Assert.Equal(FireballAndFrost.OrderBy(m => m.name), Lit(other).OrderBy(m => m.name));

            // The dropped staff must keep the same lit glyphs.
            Play.Me.DropItem(Play.Me.GetInventory(), staff, 1);
            Play.Frames(0.5f);
            var dropped = Object.FindObjectsOfType<ItemDrop>().Single(i => i.m_itemData.m_dropPrefab.name == GaldrStaff.PrefabName);
            Assert.Equal(FireballAndFrost.OrderBy(m => m.name), Lit(dropped).OrderBy(m => m.name));
            Object.Destroy(dropped.gameObject);
            Play.Reset();
        }

        [Fact]
        public void SelectingASpellSpinsTheSlotsAndTurnsTheEyeToItsColour()
        {
            Play.HoldStaff("fireball,frost", 3);
            Play.Frames(0.5f);
            var view = Play.Me.GetComponentInChildren<RuneView>().transform;
            var slot = view.Find(StaffVisuals.RunesName).GetChild(0);
            // The first slot's rotation at rest, before any selection.
            var rest = slot.localRotation;

            ZInput.Scroll(-1f);
            Play.Frames(0.4f);
            // 0.4 s after the scroll the slot is mid-spin, so its rotation differs from rest.
            Assert.NotEqual(rest, slot.localRotation);
            // After the spin ends, the eye light takes the selected spell's colour.
            Play.Frames(1.5f);
            var spell = Magic.SpellBook.Selected(GaldrStaff.Wielded(Play.Me));
            Assert.NotNull(spell);
            Assert.Equal(SpellIcons.ColourOf(spell), view.Find(StaffVisuals.EyeName).Find("dgm_eyelight").GetComponent<Light>().color);
            var accent = view.Find(StaffVisuals.AccentsName).Find(StaffVisuals.AccentPrefix + spell);
            // Not every spell has an accent; when one is found it must be active and at full
            // scale.
            if (accent != null)
            {
                Assert.True(accent.gameObject.activeSelf);
                Assert.Equal(Vector3.one, accent.localScale);
            }
            Play.Reset();
        }
    }
}
