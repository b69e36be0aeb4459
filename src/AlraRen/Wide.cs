/*
 * The widening itself, called by Plugin and WideHooks. Columns is the width the player's inventory
 * should have; Tick and Reset bring the local player to it, and Fit moves items of lost columns to
 * free cells or drops them beside the player. ContainerView widens the chest panel, Graves keeps a
 * grave as wide as its items, Parking hides columns 9-12 from a save, and SlotRows settles a loaded
 * player.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace AlraRen
{
    internal static class Wide
    {
        /// <summary>
        /// Harmless defaults until Plugin.Awake points them at the settings: off, 8 columns, the
        /// default keys, no log.
        /// </summary>
        internal static Func<bool> On = () => false;
        internal static Func<int> Wanted = () => 8;
        internal static Func<int, KeyCode> KeyFor = Default;
        internal static Action<string> Log = _ => { };
        internal static Harmony Patcher;

        /// <summary>When off, the game's own 8 columns.</summary>
        internal static int Columns { get { return On() ? Mathf.Clamp(Wanted(), 8, 12) : 8; } }

        internal static KeyCode Default(int slot)
        {
            switch (slot)
            {
                case 9: return KeyCode.Alpha9;
                case 10: return KeyCode.Alpha0;
                case 11: return KeyCode.Minus;
                case 12: return KeyCode.Equals;
                default: return KeyCode.None;
            }
        }

        internal static bool Pressed(int slot)
        {
            return ZInput.GetKeyDown(KeyFor(slot));
        }

        /// <summary>The text on a cell: "9", "0", "-", "=" rather than the key names.</summary>
        internal static string Label(KeyCode key)
        {
            switch (key)
            {
                case KeyCode.Alpha9: return "9";
                case KeyCode.Alpha0: return "0";
                case KeyCode.Minus: return "-";
                case KeyCode.Equals: return "=";
                case KeyCode.None: return "";
                default: return key.ToString();
            }
        }

        /// <summary>Items at column width or beyond go to the first free cell inside it, else to the ground.</summary>
        internal static void Fit(Inventory inventory, int width)
        {
            foreach (var item in inventory.m_inventory.ToArray())
            {
                if (item.m_gridPos.x < width) continue;
                if (Free(inventory, width, out Vector2i cell)) item.m_gridPos = cell;
                else Player.m_localPlayer.DropItem(inventory, item);
            }
        }

        /// <summary>The first empty cell left of the given column, row by row.</summary>
        static bool Free(Inventory inventory, int width, out Vector2i cell)
        {
            for (int y = 0; y < inventory.GetHeight(); y++)
                for (int x = 0; x < width; x++)
                    if (inventory.GetItemAt(x, y) == null) { cell = new Vector2i(x, y); return true; }
            cell = default;
            return false;
        }

        internal static void Tick()
        {
            Follow(Columns);
        }

        internal static void Reset()
        {
            Follow(8);
        }

        /// <summary>Only a change of width touches the items, so an unchanged frame costs nothing.</summary>
        static void Follow(int width)
        {
            var player = Player.m_localPlayer;
            if (player && player.GetInventory().m_width != width) Resize(player.GetInventory(), width);
        }

        static void Resize(Inventory inventory, int width)
        {
            inventory.m_width = width;
            Fit(inventory, width);
        }

        internal static class ContainerView
        {
            /// <summary>The panel's width at 8 columns, read the first time.</summary>
            static float? narrow;

            internal static void Fit(InventoryGui gui)
            {
                var panel = gui.m_container;
                if (narrow == null) narrow = panel.sizeDelta.x;
                var container = gui.m_currentContainer;
                int extra = container ? Math.Max(0, container.m_inventory.GetWidth() - 8) : 0;
                panel.sizeDelta = new Vector2(narrow.Value + extra * gui.m_containerGrid.m_elementSpace, panel.sizeDelta.y);
            }
        }

        internal static class Graves
        {
            internal static void Buried(TombStone stone)
            {
                var inventory = stone.GetComponent<Container>().m_inventory;
                inventory.m_width = Width(inventory.m_width, inventory.m_inventory);
            }

            /// <summary>Wide enough for the rightmost item, never past 12.</summary>
            internal static int Width(int width, List<ItemDrop.ItemData> items)
            {
                foreach (var item in items) width = Math.Max(width, item.m_gridPos.x + 1);
                return Math.Min(width, 12);
            }
        }

        /// <summary>
        /// While a player is saved, items of columns 9-12 sit in free cells of columns 1-8, so a game
        /// without the add-on still finds them. Their real cell rides in the item's custom data.
        /// </summary>
        internal static class Parking
        {
            const string Mark = "NumberRow.Cell";
            internal static Player Saver;
            static readonly List<ItemDrop.ItemData> parked = new List<ItemDrop.ItemData>();

            internal static void Before(Inventory inventory)
            {
                if (!Saver || inventory != Saver.GetInventory()) return;
                foreach (var item in inventory.m_inventory)
                {
                    // An item with no free cell stays where it is.
                    if (item.m_gridPos.x < 8 || !Free(inventory, 8, out Vector2i cell)) continue;
                    item.m_customData[Mark] = item.m_gridPos.x + "," + item.m_gridPos.y;
                    item.m_gridPos = cell;
                    parked.Add(item);
                }
            }

            /// <summary>Runs after both Inventory.Save and Player.Save; the second call finds nothing.</summary>
            internal static void After()
            {
                Restore(parked);
                parked.Clear();
            }

            internal static int Restore(List<ItemDrop.ItemData> items)
            {
                int back = 0;
                foreach (var item in items)
                {
                    if (!item.m_customData.TryGetValue(Mark, out string cell)) continue;
                    var xy = cell.Split(',');
                    item.m_gridPos = new Vector2i(int.Parse(xy[0]), int.Parse(xy[1]));
                    item.m_customData.Remove(Mark);
                    back++;
                }
                return back;
            }
        }

        internal static class SlotRows
        {
            internal static void Loaded(Player player)
            {
                Resize(player.GetInventory(), Columns);
            }
        }
    }
}
