/*
 * Lets the player's held-only item controller hold more than two of an item. MaxAmountPatch raises
 * the reported maximum to two for the item being controlled. LiftPatch lets a lift go past two,
 * and refuses it at the configured cap, counting the stash that CustomComponent keeps.
 * BoltSyncPatch caps the count only while UpdateBoltEntity runs.
 */
using HarmonyLib;
using System;
using TheForest.Items.Inventory;
using TheForest.Items.Special;
using TheForest.Utils;

namespace LogCapacity
{
    [HarmonyPatch(typeof(PlayerInventory), nameof(PlayerInventory.GetMaxAmountOf))]
    internal static class MaxAmountPatch
    {
        /// <summary>
        /// Only results below two are raised, and only for the item the controller reports it is
        /// controlling: 1 becomes 2, and 3 is left alone.
        /// </summary>
        private static void Postfix(PlayerInventory __instance, Int32 itemId, ref Int32 __result)
        {
            if (!LogCapacity.ToggleLogCapacity.Value || __result >= 2)
            {
                return;
            }

            IHeldOnlyItemController active = __instance?.HeldOnlyItemController;
            if (active != null && active.Controlling(itemId))
            {
                __result = 2;
            }
        }
    }

    [HarmonyPatch(typeof(HeldOnlyItemController), nameof(HeldOnlyItemController.Lift))]
    internal static class LiftPatch
    {
        // Carry up to MaxLogCapacity individually instead of stacks of two.
        private static Boolean Prefix(HeldOnlyItemController __instance, Int32 itemId, ref Boolean __result, out Int32 __state)
        {
            // -1 tells Postfix to leave the count alone. It covers every early return, including
            // the refusal below, because Harmony still runs postfixes when a prefix skips the
            // original.
            __state = -1;
            if (!LogCapacity.ToggleLogCapacity.Value || LogCapacity.LegacyLogHack.Value || !LocalPlayer.IsInWorld)
            {
                return true;
            }

            IHeldOnlyItemController active = LocalPlayer.Inventory?.HeldOnlyItemController;
            if (active == null || active.Pointer != __instance.Pointer)
            {
                return true;
            }

            Int32 oldCount = __instance._heldCount;
            if (oldCount >= 1 && __instance._heldItemId != itemId)
            {
                return true;
            }

            Int32 total = CustomComponent.stashCount + oldCount;
            // With the cap at 4, a stash of 2 and 2 in hand total 4, so the lift is refused.
            if (LogCapacity.ToggleMaxLogCapacity.Value && total >= LogCapacity.MaxLogCapacity.Value)
            {
                __result = false;
                return false;
            }

            // With two or more held, the original runs as if only one were held.
            if (oldCount >= 2)
            {
                __state = oldCount;
                __instance._heldCount = 1;
            }

            return true;
        }

        private static void Postfix(HeldOnlyItemController __instance, Boolean __result, Int32 __state)
        {
            if (__state < 0)
            {
                return;
            }
            // On success the restored count includes the lifted item: 3 held becomes 4. A failed
            // lift keeps 3.
            __instance._heldCount = __result ? __state + 1 : __state;
        }
    }

    [HarmonyPatch(typeof(HeldOnlyItemController), nameof(HeldOnlyItemController.UpdateBoltEntity))]
    internal static class BoltSyncPatch
    {
        // Clamp the count sent through bolt synchronisation so synced clients
        // keep seeing a two-log held state instead of the real value.
        private static void Prefix(HeldOnlyItemController __instance, out Int32 __state)
        {
            __state = __instance._heldCount;
            if (__state > 2)
            {
                __instance._heldCount = 2;
            }
        }

        private static void Postfix(HeldOnlyItemController __instance, Int32 __state)
        {
            if (__state > 2)
            {
                __instance._heldCount = __state;
            }
        }
    }
}
