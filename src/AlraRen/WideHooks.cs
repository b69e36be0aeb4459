/*
 * Harmony hooks that bend the game's inventory, hotbar, chest, grave and save code to a player
 * inventory wider than 8 columns. The player's width is set when the player awakes. Key presses
 * for slots 9 to 12, key labels and the hotbar list are extended past the eighth cell. Grave
 * containers are loaded at 12 columns and then narrowed. Player and inventory saves are bracketed
 * by Wide.Parking calls, and on load parked items are restored before Wide.SlotRows runs. Each
 * hook hands its real work to Wide.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using TMPro;
using UnityEngine;

namespace AlraRen
{
    [HarmonyPatch]
    internal static class WideHooks
    {
        /// <summary>
        /// Set after the first failure of the chest-window fit, which turns that hook off for the
        /// rest of the run.
        /// </summary>
        static bool chestBroken;

        [HarmonyPostfix]
        [HarmonyPriority(Priority.High)]
        [HarmonyPatch(typeof(Player), "Awake")]
        static void Awake(Player __instance)
        {
            // When the add-on is off, the game's own width is left as it is.
            if (Wide.On()) __instance.m_inventory.m_width = Wide.Columns;
        }

        [HarmonyPrefix]
        [HarmonyPriority(900)]
        [HarmonyPatch(typeof(Humanoid), "DropInvalidItems")]
        static void Drop(Humanoid __instance)
        {
            if (!(__instance is Player player) || player != Player.m_localPlayer) return;
            var inventory = player.GetInventory();
            if (inventory != null) Wide.Fit(inventory, inventory.m_width);
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Player), "Update")]
        static void Keys(Player __instance)
        {
            if (__instance != Player.m_localPlayer || !Wide.On()) return;
            int width = __instance.GetInventory().m_width;
            // TakeInput is called at most once per frame, and only if a wide-slot key was pressed.
            // The same answer then serves every pressed slot.
            bool? input = null;
            // Slots beyond the current width are skipped: at width 10 only slots 9 and 10 are
            // read.
            for (int slot = 9; slot <= width && slot <= 12; slot++)
            {
                if (!Wide.Pressed(slot)) continue;
                if (input == null) input = __instance.TakeInput();
                if (input == true) __instance.UseHotbarItem(slot);
            }
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(HotkeyBar), "UpdateIcons")]
        static void Labels(HotkeyBar __instance)
        {
            if (!Wide.On()) return;
            var elements = __instance.m_elements;
            if (elements == null || elements.Count <= 8) return;
            bool pad = ZInput.IsGamepadActive();
            // Element i is hotbar cell i+1, so elements 8 to 11 carry the labels of keys 9 to 12.
            for (int i = 8; i < elements.Count; i++)
            {
                var go = elements[i].m_go;
                var binding = go ? go.transform.Find("binding")?.GetComponent<TMP_Text>() : null;
                if (!binding) continue;
                // With a gamepad active the labels are blank.
                string text = pad ? "" : Wide.Label(Wide.KeyFor(i + 1));
                // Assigning only on a difference keeps unchanged labels from being reset every
                // frame.
                if (binding.text != text) binding.text = text;
            }
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(InventoryGrid), "UpdateGui")]
        static void GridLabels(InventoryGrid __instance, Player player)
        {
            // Only the grid that shows this player's own inventory gets labels, not chests.
            if (!player || !Wide.On() || __instance.m_inventory == null || __instance.m_inventory != player.GetInventory()) return;
            var elements = __instance.m_elements;
            int width = __instance.m_inventory.GetWidth();
            // In row 0, index i is column i+1. Labels start at column 9 and stop at the width or
            // the element count, whichever is lower.
            for (int i = 8; i < width && i < elements.Count; i++)
            {
                var element = elements[i];
                var binding = element ? element.transform.Find("binding")?.GetComponent<TMP_Text>() : null;
                if (!binding) continue;
                string text = Wide.Label(Wide.KeyFor(i + 1));
                if (binding.text != text) binding.text = text;
            }
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Inventory), "GetHotbar")]
        static void Radial(Inventory __instance, bool includeEmpty, List<ItemDrop.ItemData> __result)
        {
            if (!includeEmpty || __result == null || !Player.m_localPlayer || __instance != Player.m_localPlayer.GetInventory()) return;
            // Fills the list with row-0 cells from its current length up to the width, capped at
            // 12. A list of 8 at width 12 gains cells 8 to 11, empty ones as null.
            for (int x = __result.Count; x < __instance.m_width && x < 12; x++)
                __result.Add(__instance.GetItemAt(x, 0));
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(InventoryGui), "UpdateContainer")]
        static void Chest(InventoryGui __instance)
        {
            if (chestBroken) return;
            try { Wide.ContainerView.Fit(__instance); }
            catch (Exception e)
            {
                chestBroken = true;
                Wide.Log("Chest window not fitted to wide containers: " + e.Message);
            }
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(TombStone), "Setup")]
        static void Buried(TombStone __instance)
        {
            // A failure is logged each time but does not disable the hook, unlike the chest
            // window.
            try { Wide.Graves.Buried(__instance); }
            catch (Exception e) { Wide.Log("Grave width not kept: " + e.Message); }
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(Container), "Load")]
        static void Opening(Container __instance, out int __state)
        {
            __state = 0;
            var view = __instance.m_nview;
            var zdo = view ? view.GetZDO() : null;
            var inventory = __instance.m_inventory;
            // Only tombstone containers narrower than 12 are widened, and only when the object's
            // data revision differs from the last one loaded, which is when Load will read new
            // contents.
            if (zdo == null || inventory == null || inventory.m_width >= 12 || zdo.DataRevision == __instance.m_lastRevision || !__instance.GetComponent<TombStone>()) return;
            // Storing the old width marks the container for the postfix. Zero means nothing was
            // changed.
            __state = inventory.m_width;
            inventory.m_width = 12;
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Container), "Load")]
        static void Grave(Container __instance, int __state)
        {
            if (__state == 0) return;
            var inventory = __instance.m_inventory;
            // The final width comes from Wide.Graves.Width, given the larger of the old width and
            // the container's own m_width together with the loaded items.
            if (inventory != null) inventory.m_width = Wide.Graves.Width(Math.Max(__state, __instance.m_width), inventory.m_inventory);
        }

        [HarmonyPrefix]
        [HarmonyPriority(Priority.First)]
        [HarmonyPatch(typeof(Player), "Save")]
        static void Saving(Player __instance)
        {
            Wide.Parking.Saver = __instance;
        }

        /// <summary>
        /// A finalizer runs even when Save throws, so Parking.After and clearing Saver are never
        /// skipped.
        /// </summary>
        [HarmonyFinalizer]
        [HarmonyPatch(typeof(Player), "Save")]
        static void Saved()
        {
            Wide.Parking.After();
            Wide.Parking.Saver = null;
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(Inventory), "Save")]
        static void Writing(Inventory __instance)
        {
            Wide.Parking.Before(__instance);
        }

        /// <summary>
        /// Pairs with Before on every exit from Inventory.Save, including exceptions.
        /// </summary>
        [HarmonyFinalizer]
        [HarmonyPatch(typeof(Inventory), "Save")]
        static void Written()
        {
            Wide.Parking.After();
        }

        [HarmonyPostfix]
        [HarmonyPriority(900)]
        [HarmonyPatch(typeof(Player), "Load")]
        static void Loaded(Player __instance)
        {
            var inventory = __instance.GetInventory();
            if (inventory == null) return;
            int back = Wide.Parking.Restore(inventory.m_inventory);
            if (back > 0) Wide.Log(back + " item(s) of columns 9-12 back in their cells.");
        }

        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        [HarmonyPatch(typeof(Player), "Load")]
        static void Settled(Player __instance)
        {
            Wide.SlotRows.Loaded(__instance);
        }
    }
}
