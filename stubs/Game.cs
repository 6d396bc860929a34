// Stand-in for the survival game's own types that the plug-in reads and patches. Plain rules only:
// held-only items are carried in the hands, two logs or one of the others at a time.
using Il2CppInterop.Runtime.InteropTypes;
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using TheForest.Items.Special;
using UnityEngine;

namespace TheForest
{
    public class DebugConsole : Il2CppObjectBase
    {
        public static DebugConsole Instance { get; internal set; }

        public Boolean LogHack { get; private set; }

        public void _loghack(String onoff)
        {
            LogHack = onoff == "on";
        }
    }

    public class PlayerAnimatorControl : Il2CppObjectBase
    {
        public Boolean IsSwimming { get; internal set; }
    }
}

namespace TheForest.Utils
{
    public static class LocalPlayer
    {
        public static Boolean IsInWorld { get; internal set; }
        public static GameObject GameObject { get; internal set; }
        public static TheForest.Items.Inventory.PlayerInventory Inventory { get; internal set; }
        public static PlayerAnimatorControl AnimControl { get; internal set; }
        public static Boolean IsUnderwater { get; internal set; }
    }
}

namespace TheForest.Items.Special
{
    /// <summary>
    /// As in generated interop code, the interface is a wrapper class.
    /// </summary>
    public abstract class IHeldOnlyItemController : Il2CppObjectBase
    {
        internal static readonly Int32[] LogIds = { 78, 406, 408, 409 };
        internal static readonly Int32[] OtherIds = { 395, 576, 577, 578, 640 };

        public abstract Int32 HeldItem { get; }

        public Boolean Controlling(Int32 itemId)
        {
            return LogIds.Contains(itemId) || OtherIds.Contains(itemId);
        }
    }

    public class HeldOnlyItemController : IHeldOnlyItemController
    {
        private readonly TheForest.Items.Inventory.PlayerInventory inventory;
        public Int32 _heldCount;
        public Int32 _heldItemId;

        internal HeldOnlyItemController(TheForest.Items.Inventory.PlayerInventory inventory)
        {
            this.inventory = inventory;
        }

        public Boolean HasItem => _heldCount > 0;
        public override Int32 HeldItem => HasItem ? _heldItemId : 0;

        // The last count sent to other players.
        public Int32 SyncedCount { get; private set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public Boolean Lift(Int32 itemId)
        {
            if ((_heldCount >= 1 && _heldItemId != itemId) || _heldCount >= inventory.GetMaxAmountOf(itemId))
            {
                return false;
            }
            _heldItemId = itemId;
            _heldCount++;
            return true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateBoltEntity()
        {
            SyncedCount = _heldCount;
        }
    }
}

namespace TheForest.Items.Inventory
{
    public class PlayerInventory : Il2CppObjectBase
    {
        public enum HandEquipState
        {
            NoWeaponAndHandsEmpty,
            HoldingItem
        }

        private readonly HeldOnlyItemController held;

        public PlayerInventory()
        {
            held = new HeldOnlyItemController(this);
        }

        public IHeldOnlyItemController HeldOnlyItemController => held;
        public HandEquipState _currentEquipState => held.HasItem ? HandEquipState.HoldingItem : HandEquipState.NoWeaponAndHandsEmpty;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public Int32 GetMaxAmountOf(Int32 itemId)
        {
            return IHeldOnlyItemController.LogIds.Contains(itemId) ? 2 : held.Controlling(itemId) ? 1 : 0;
        }

        // The flags are taken as the game takes them; this stand-in does not use them.
        public Boolean RemoveItem(Int32 itemId, Int32 amount, Boolean flag1, Boolean flag2, Boolean flag3, Int32 heldItem, Boolean flag4)
        {
            if (!held.HasItem || held._heldItemId != itemId)
            {
                return false;
            }
            held._heldCount = Math.Max(0, held._heldCount - amount);
            return true;
        }

        public Boolean TryEquip(Int32 itemId, Boolean flag1, Boolean flag2, Boolean flag3)
        {
            if (held.HasItem)
            {
                return false;
            }
            held._heldItemId = itemId;
            held._heldCount = 1;
            return true;
        }

        public Boolean HasRoomFor(Int32 itemId, Int32 amount)
        {
            return amount <= GetMaxAmountOf(itemId);
        }

        public Boolean IsRightHandEmpty()
        {
            return !held.HasItem;
        }

        public Boolean IsLeftHandEmpty()
        {
            return !held.HasItem;
        }

        public Boolean IsInventoryToggleBlocked()
        {
            return false;
        }
    }
}

namespace Construction.Anim
{
    public class LogVisibilityController : MonoBehaviour
    {
        public GameObject _heldLogVisibilityOverride;

        public void SetAdditionalLogVisibility(Boolean show)
        {
            for (Int32 i = 0; i < 5; i++)
            {
                _heldLogVisibilityOverride.transform.GetChild(i).GetChild(1).gameObject.SetActive(show);
            }
        }
    }
}

namespace Sons.Gameplay.GPS
{
    public class GPSTrackerSystem : MonoBehaviour
    {
        public Boolean Tracking { get; private set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnEnable()
        {
            Tracking = true;
        }
    }
}
