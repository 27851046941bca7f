using System.Collections.Generic;
using GaldrMagic.Staff;
using UnityEngine;

namespace GaldrMagic.Tests
{
    /// <summary>What the tests do as a player would, and the clean-up that leaves the shared world as it was.</summary>
    public static class Play
    {
        private static readonly List<GameObject> Spawned = new();

        public static Player Me => Player.m_localPlayer;

        public static void Frames(float seconds) => Engine.Run(seconds);

        /// <summary>A staff of that quality in the inventory, holding the spells, in the player's hands.</summary>
        public static ItemDrop.ItemData HoldStaff(string spells = "", int quality = 1)
        {
            var staff = Me.GetInventory().AddItem(GaldrStaff.PrefabName, 1, quality, 0, 0L, "");
            GaldrStaff.SetSpells(staff, Core.Parsing.ParseSpells(spells));
            Me.EquipItem(staff);
            return staff;
        }

        public static T Spawn<T>(string prefab, Vector3 position) where T : Component
        {
            var go = Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), position, Quaternion.identity);
            Spawned.Add(go);
            return go.GetComponent<T>();
        }

        public static string LastMessage => MessageHud.instance.LastCenterMessage();

        /// <summary>Back to a bare, whole player at the origin, with nothing spawned around.</summary>
        public static void Reset()
        {
            Me.UnequipAllItems();
            Me.GetInventory().RemoveAll();
            Me.SetHealth(Me.GetMaxHealth());
            Me.AddEitr(Me.GetMaxEitr());
            Me.transform.position = Vector3.zero;
            Me.transform.rotation = Quaternion.identity;
            foreach (var go in Spawned)
            {
                Object.Destroy(go);
            }
            Spawned.Clear();
            Frames(0.1f);
        }
    }
}
