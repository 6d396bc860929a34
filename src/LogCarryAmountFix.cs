/*
 * Plugin entry point that patches the game and keeps a persistent hidden object whose
 * CustomComponent runs each frame. That component moves any held count above the hand limit into a
 * static stash counter and refills the hands from it. After a delay, or once the hands are empty,
 * it equips one stashed item again. It also drives the held-log models and an on-screen counter.
 * The static constructor binds every config entry before Load reads them. LogPatcher builds the
 * counter panel when the GPS tracker system is enabled.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;
using Il2CppInterop.Runtime.Injection;
using System;
using System.Collections.Generic;
using TheForest;
using TheForest.Items.Inventory;
using TheForest.Items.Special;
using TheForest.Utils;
using TMPro;
using UnityEngine;

namespace LogCapacity
{
    [BepInPlugin(GUID, NAME, VERSION)]
    public class LogCapacity : BasePlugin
    {
        public const string GUID = "QuaneVia.LogCarryAmountFix";
        public const string NAME = "LogCarryAmountFix";
        public const string VERSION = "1.5.1";
        public const string AUTHOR = "SollaLin & QuaneVia";

        /// <summary>
        /// The file sits under the BepInEx config path, and the true argument saves defaults when
        /// the file is created.
        /// </summary>
        internal static ConfigFile configFile;

        internal static ConfigEntry<int> MaxLogCapacity;
        internal static ConfigEntry<int> LogsInHand;
        internal static ConfigEntry<Boolean> ToggleMaxLogCapacity;
        internal static ConfigEntry<Boolean> StoreLogs;
        internal static ConfigEntry<KeyCode> StoreLogsKey;
        internal static ConfigEntry<Boolean> ToggleUI;
        internal static ConfigEntry<Boolean> LegacyLogHack;
        internal static ConfigEntry<Boolean> LogToConsole;
        internal static ConfigEntry<Boolean> ToggleLogCapacity;
        internal static ConfigEntry<float> awaitGiveLog;
        internal static ConfigEntry<float> UIPOSX;
        internal static ConfigEntry<float> UIPOSY;

        internal static ManualLogSource DLog;
        private static bool loggedVisibilityFailure;
        private static bool loggedExtraVisualFailure;
        private static bool dumpedHierarchy;
        /// <summary>
        /// The controller the clone models were built for. Finding a different controller rebuilds
        /// them.
        /// </summary>
        private static Construction.Anim.LogVisibilityController extraVisualsOwner;
        /// <summary>
        /// Clones made by BuildExtraLogVisuals, destroyed and rebuilt together when the owner
        /// changes.
        /// </summary>
        private static readonly List<ExtraLogVisual> extraVisuals = new List<ExtraLogVisual>();

        public override void Load()
        {
            // DLog is already set here, because the static constructor runs before Load.
            Logger.Sources.Add(DLog);

            Harmony.CreateAndPatchAll(typeof(LogPatcher));
            Harmony.CreateAndPatchAll(typeof(MaxAmountPatch));
            Harmony.CreateAndPatchAll(typeof(LiftPatch));
            Harmony.CreateAndPatchAll(typeof(BoltSyncPatch));

            // The type must be registered with IL2CPP before AddComponent<CustomComponent> can
            // create it.
            ClassInjector.RegisterTypeInIl2Cpp<CustomComponent>();
            GameObject gameObject = new GameObject("CustomGameObject");
            // HideAndDontSave together with DontDestroyOnLoad keeps the host object, and so
            // Update, alive across scene loads.
            gameObject.hideFlags = HideFlags.HideAndDontSave;
            gameObject.AddComponent<CustomComponent>();
            UnityEngine.Object.DontDestroyOnLoad(gameObject);

            Log.LogInfo("Loaded " + NAME + " " + VERSION + " by " + AUTHOR);
        }

        static LogCapacity()
        {
            configFile = new ConfigFile(System.IO.Path.Combine(Paths.ConfigPath, "LogCarryAmountFix.cfg"), true);

            // BepInEx clamps values outside an AcceptableValueRange, so the cap is at least 2 and
            // at most 100.
            MaxLogCapacity = configFile.Bind<int>("General", "LogCapacityAmount", 4, new ConfigDescription("Max amount of logs you can carry", new AcceptableValueRange<int>(2, 100)));
            // At 4, BuildExtraLogVisuals makes two clones per holder, for slots 2 and 3.
            LogsInHand = configFile.Bind<int>("General", "LogsInHand", 4, new ConfigDescription("How many logs are held in hand before the rest go to the stash", new AcceptableValueRange<int>(1, 4)));
            ToggleMaxLogCapacity = configFile.Bind<bool>("General", "MaxLogCapacity", true, new ConfigDescription("Limits"));
            StoreLogs = configFile.Bind<bool>("General", "StoreLogs", false, new ConfigDescription("Makes it possible to store logs"));
            StoreLogsKey = configFile.Bind<KeyCode>("General", "StoreLogsKey", KeyCode.Keypad6, new ConfigDescription("Key For Storing Logs"));
            ToggleUI = configFile.Bind<bool>("General", "LogCounterUI", true, new ConfigDescription("Log Counter On Screen"));
            LegacyLogHack = configFile.Bind<bool>("General", "Loghack method", false, new ConfigDescription("Different Log types not supported, Only recommended if experiencing problems"));
            LogToConsole = configFile.Bind<bool>("General", "ShowLogs", false, new ConfigDescription("Logs will be displayed in the console", null, "Advanced"));
            ToggleLogCapacity = configFile.Bind<bool>("Advanced", "LogCapacity", true, new ConfigDescription("The entire Mod", null, "Advanced"));
            // Seconds that Update waits, with empty hands, before GiveLog, unless AreEmpty forces
            // it sooner.
            awaitGiveLog = configFile.Bind<float>("Advanced", "AwaitLog", 0.8f, new ConfigDescription("Delay against voiding logs", new AcceptableValueRange<float>(0, 1), "Advanced"));
            UIPOSX = configFile.Bind<float>("UIPos, WIP requires relaunch", "X Position", 540, new ConfigDescription("defines the x position of logs UI", new AcceptableValueRange<float>(-500, 666), "Advanced"));
            UIPOSY = configFile.Bind<float>("UIPos, WIP requires relaunch", "Y Position", 160, new ConfigDescription("defines the z position of logs UI", new AcceptableValueRange<float>(-50, 590), "Advanced"));

            DLog = new ManualLogSource("DLog");
        }

        /// <summary>
        /// Walks fixed child indices, 6 under the player object and then 8. It returns null rather
        /// than throwing when either level has too few children.
        /// </summary>
        private static Construction.Anim.LogVisibilityController GetLogVisibilityController()
        {
            GameObject localPlayer = LocalPlayer.GameObject;
            if (localPlayer == null || localPlayer.transform.childCount <= 6)
            {
                return null;
            }

            Transform playerModel = localPlayer.transform.GetChild(6);
            if (playerModel.childCount <= 8)
            {
                return null;
            }

            return playerModel.GetChild(8).gameObject.GetComponent<Construction.Anim.LogVisibilityController>();
        }

        internal static void SetLogVisibility(Boolean show)
        {
            try
            {
                Construction.Anim.LogVisibilityController controller = GetLogVisibilityController();
                if (controller == null)
                {
                    return;
                }

                // Indices 0 to 3 each call SetAdditionalLogVisibility with the same value. Index 4
                // does nothing. Indices 5 to 8 toggle child 1 of the override's child with that
                // index, when it exists.
                for (int i = 0; i < 9; i++)
                {
                    if (i < 4)
                    {
                        controller.SetAdditionalLogVisibility(show);
                    }
                    else if (i > 4)
                    {
                        GameObject holdOverride = controller._heldLogVisibilityOverride;
                        if (holdOverride == null || holdOverride.transform.childCount <= i)
                        {
                            continue;
                        }

                        Transform logHolder = holdOverride.transform.GetChild(i);
                        if (logHolder.childCount > 1)
                        {
                            logHolder.GetChild(1).gameObject.SetActive(show);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Exceptions are swallowed so the frame loop continues, and only the first one is
                // logged.
                if (loggedVisibilityFailure)
                {
                    return;
                }

                loggedVisibilityFailure = true;
                DLog.LogWarning("Could not update extra log visibility: " + e.Message);
            }
        }

        internal static void UpdateExtraLogVisuals(int heldCount)
        {
            try
            {
                Construction.Anim.LogVisibilityController controller = GetLogVisibilityController();
                if (controller == null || controller._heldLogVisibilityOverride == null)
                {
                    return;
                }

                // The first call, and any call after the controller object changes, rebuilds the
                // clones.
                if (controller != extraVisualsOwner)
                {
                    BuildExtraLogVisuals(controller);
                }

                foreach (ExtraLogVisual visual in extraVisuals)
                {
                    if (visual.Clone == null || visual.Source == null)
                    {
                        continue;
                    }

                    // A clone shows only while the count exceeds its slot and its template is
                    // shown. With heldCount 3, the slot 2 clone shows and the slot 3 clone stays
                    // hidden.
                    Boolean shouldShow = heldCount > visual.Slot && visual.Source.activeSelf;
                    if (visual.Clone.activeSelf != shouldShow)
                    {
                        visual.Clone.SetActive(shouldShow);
                    }
                }
            }
            catch (Exception e)
            {
                if (loggedExtraVisualFailure)
                {
                    return;
                }

                loggedExtraVisualFailure = true;
                DLog.LogWarning("Could not update logs 3+ in hand: " + e.Message);
            }
        }

        private struct ExtraLogVisual
        {
            public GameObject Clone;
            public GameObject Source;
            public Int32 Slot;
        }

        /// <summary>
        /// Destroys any earlier clones, then clones child 1 of each override child that has at
        /// least two children.
        /// </summary>
        private static void BuildExtraLogVisuals(Construction.Anim.LogVisibilityController controller)
        {
            foreach (ExtraLogVisual visual in extraVisuals)
            {
                if (visual.Clone != null)
                {
                    UnityEngine.Object.Destroy(visual.Clone);
                }
            }
            extraVisuals.Clear();
            extraVisualsOwner = controller;

            if (LogToConsole.Value && !dumpedHierarchy)
            {
                dumpedHierarchy = true;
                DumpHierarchy(controller._heldLogVisibilityOverride.transform, 0);
            }

            Transform overrideRoot = controller._heldLogVisibilityOverride.transform;
            for (Int32 i = 0; i < overrideRoot.childCount; i++)
            {
                Transform logHolder = overrideRoot.GetChild(i);
                if (logHolder.childCount < 2)
                {
                    continue;
                }

                Transform logMeshHolder = logHolder.GetChild(0);
                Transform templateLog = logHolder.GetChild(1);
                // The gap from child 0 to child 1 is repeated past the template. The slot 2 clone
                // sits one gap beyond child 1, and the slot 3 clone two gaps beyond it.
                Vector3 logSpacing = templateLog.localPosition - logMeshHolder.localPosition;

                // LogsInHand is read only here, so a changed value takes effect when the clones
                // are next rebuilt.
                for (Int32 slot = 2; slot < LogsInHand.Value; slot++)
                {
                    GameObject clone = UnityEngine.Object.Instantiate(templateLog.gameObject, logHolder);
                    clone.name = string.Format("{0}_Log{1}", NAME, slot + 1);
                    clone.transform.localPosition = templateLog.localPosition + logSpacing * (slot - 1);
                    clone.transform.localRotation = templateLog.localRotation;
                    clone.transform.localScale = templateLog.localScale;
                    // Clones start hidden, and UpdateExtraLogVisuals decides when each one shows.
                    clone.SetActive(false);

                    extraVisuals.Add(new ExtraLogVisual
                    {
                        Clone = clone,
                        Source = templateLog.gameObject,
                        Slot = slot
                    });
                }
            }

            DLogInfo("Created " + extraVisuals.Count + " extra held log models", false);
        }

        /// <summary>
        /// Stops below depth 3, so at most four levels are printed, indented two spaces per level.
        /// </summary>
        private static void DumpHierarchy(Transform t, Int32 depth)
        {
            DLog.LogInfo(new string(' ', depth * 2) + t.name + " active=" + t.gameObject.activeSelf +
                " children=" + t.childCount);
            if (depth >= 3)
            {
                return;
            }
            for (Int32 i = 0; i < t.childCount; i++)
            {
                DumpHierarchy(t.GetChild(i), depth + 1);
            }
        }

        /// <summary>
        /// With rateLimit set, a message gets through only on frames whose count is a multiple of
        /// 15.
        /// </summary>
        internal static void DLogInfo(String message, Boolean rateLimit)
        {
            if (!LogToConsole.Value)
            {
                return;
            }
            if (rateLimit && Time.frameCount % 15 != 0)
            {
                return;
            }
            DLog.LogInfo(message);
        }
    }

    /// <summary>
    /// Per-frame driver of the stash. Its static fields are shared with the patches and with
    /// LogPatcher.
    /// </summary>
    public class CustomComponent : MonoBehaviour
    {
        /// <summary>
        /// Items held beyond the hands. LiftPatch adds this to the held count when checking the
        /// cap.
        /// </summary>
        internal static Int32 stashCount;
        /// <summary>
        /// Set by the first store-key press and cleared by the next. While it is set, Update skips
        /// stashing, refilling and giving.
        /// </summary>
        private Boolean isLogsStored;
        private static Int32 lastHeldCount;
        /// <summary>
        /// A give is pending. timerGiveLog counts seconds toward awaitGiveLog, and forceGiveLog
        /// makes the next frame give at once.
        /// </summary>
        private Boolean shouldGiveLog;
        private Boolean forceGiveLog;
        private Single timerGiveLog;
        /// <summary>
        /// In legacy mode this is passed each frame to the console's _loghack as "on" or "off".
        /// </summary>
        private static Boolean infinitewood;
        /// <summary>
        /// The last item id seen with a nonzero held count. It stays set after the hands empty.
        /// </summary>
        private static Int32 helditem;
        // The item the stash holds, so that it comes back as the same item.
        private static Int32 stashitem;
        private Boolean loggedMissingController;
        internal static GameObject panel;
        internal static TextMeshProUGUI LogText;

        public CustomComponent(IntPtr ptr) : base(ptr) { }

        private void Update()
        {
            if (!LocalPlayer.IsInWorld || !LogCapacity.ToggleLogCapacity.Value)
            {
                return;
            }

            HeldOnlyItemController controller = GetController();
            if (controller == null)
            {
                if (!loggedMissingController)
                {
                    loggedMissingController = true;
                    LogCapacity.DLog.LogWarning("HeldOnlyItemController was not available. Carry changes are paused until it exists.");
                }
                return;
            }

            if (LogCapacity.LegacyLogHack.Value && DebugConsole.Instance != null)
            {
                DebugConsole.Instance._loghack(infinitewood ? "on" : "off");
            }

            Int32 heldCount = controller._heldCount;

            if (LogCapacity.StoreLogs.Value && Input.GetKeyDown(LogCapacity.StoreLogsKey.Value))
            {
                StoreLog(controller, heldCount);
            }

            if (isLogsStored)
            {
                LogCapacity.UpdateExtraLogVisuals(heldCount);
                return;
            }

            // Legacy mode keeps only one item in hand and stashes the rest.
            Int32 logsInHand = LogCapacity.LegacyLogHack.Value ? 1 : LogCapacity.LogsInHand.Value;

            if (heldCount >= 1)
            {
                helditem = controller._heldItemId;
            }

            // The surplus over the hand limit moves to the stash. With logsInHand 4 and heldCount
            // 6, the stash gains 2 and the hands keep 4. A surplus of another item than the stash
            // holds stays in hand.
            if (heldCount > logsInHand && (stashCount == 0 || helditem == stashitem))
            {
                LogCapacity.DLogInfo("stash " + (heldCount - logsInHand), false);
                stashitem = helditem;
                stashCount += heldCount - logsInHand;
                controller._heldCount = logsInHand;
                heldCount = logsInHand;
            }
            else if (!LogCapacity.LegacyLogHack.Value && heldCount >= 1 && heldCount < logsInHand && stashCount > 0 &&
                     controller._heldItemId == stashitem)
            {
                Int32 refill = Math.Min(logsInHand - heldCount, stashCount);
                LogCapacity.DLogInfo("unstash " + refill, false);
                stashCount -= refill;
                heldCount += refill;
                controller._heldCount = heldCount;
            }

            // Extra visibility is only switched on here, when the count changes to two or more.
            // Dropping to one switches it off below.
            if (heldCount != lastHeldCount)
            {
                if (heldCount >= 2)
                {
                    LogCapacity.SetLogVisibility(true);
                }
                lastHeldCount = heldCount;
            }

            LogCapacity.UpdateExtraLogVisuals(heldCount);

            if (heldCount == 1)
            {
                if (infinitewood)
                {
                    infinitewood = false;
                }
                LogCapacity.SetLogVisibility(false);
            }
            else if (LogCapacity.LegacyLogHack.Value && !infinitewood && stashCount > 0 && !controller.HasItem && !InWater())
            {
                infinitewood = true;
                stashCount--;
            }
            else if (!LogCapacity.LegacyLogHack.Value && stashCount > 0 && heldCount < 1 && !InWater())
            {
                LogCapacity.DLogInfo("default", true);
                shouldGiveLog = true;
            }

            // Entering water cancels a pending give and resets its timer.
            if (shouldGiveLog && InWater())
            {
                shouldGiveLog = false;
                forceGiveLog = false;
                timerGiveLog = 0f;
            }

            if (shouldGiveLog)
            {
                timerGiveLog += Time.deltaTime;
                // With a delay of 0.8 the give fires about 0.8 s after the hands empty. If
                // AreEmpty holds first, forceGiveLog makes it fire on the next frame.
                if (timerGiveLog >= LogCapacity.awaitGiveLog.Value || forceGiveLog)
                {
                    GiveLog();
                    timerGiveLog = 0f;
                    shouldGiveLog = false;
                    forceGiveLog = false;
                }
                else if (AreEmpty())
                {
                    forceGiveLog = true;
                }
            }

            // The counter shows stash plus hand, with a suffix from WoodType. At zero the panel is
            // hidden.
            Int32 logCount = stashCount + heldCount;
            if (logCount >= 1)
            {
                if (LogCapacity.ToggleUI.Value && LogText != null && panel != null)
                {
                    LogText.SetText(logCount.ToString() + WoodType(helditem));
                    panel.SetActive(true);
                }
                LogCapacity.DLogInfo(logCount.ToString() + WoodType(helditem), true);
            }
            else if (panel != null)
            {
                panel.SetActive(false);
            }
        }

        /// <summary>
        /// The first press moves the whole held count into the stash, sets the hand to one and
        /// removes that one item from the inventory. The next press only clears the flag, after
        /// which Update's give path equips stashed items again. For example, holding 3 with an
        /// empty stash leaves a stash of 3.
        /// </summary>
        private void StoreLog(HeldOnlyItemController controller, Int32 heldCount)
        {
            // Another item than the stash holds is not stored.
            if (!isLogsStored && (stashCount == 0 || helditem == stashitem))
            {
                isLogsStored = true;
                LogCapacity.DLogInfo("In heldCount = " + heldCount, false);
                stashCount += heldCount;
                stashitem = helditem;
                controller._heldCount = 1;
                LogCapacity.SetLogVisibility(false);
                PlayerInventory inventory = LocalPlayer.Inventory;
                inventory.RemoveItem(helditem, 1, false, true, true, inventory.HeldOnlyItemController.HeldItem, true);
            }
            else if (isLogsStored)
            {
                isLogsStored = false;
            }
        }

        private void GiveLog()
        {
            // The count drops only if the equip succeeds. A failed equip leaves the stash for a
            // later give.
            if (LocalPlayer.Inventory.TryEquip(stashitem, false, false, false))
            {
                stashCount--;
            }
        }

        private static Boolean InWater()
        {
            PlayerAnimatorControl anim = LocalPlayer.AnimControl;
            return LocalPlayer.IsUnderwater || (anim != null && anim.IsSwimming);
        }

        /// <summary>
        /// True only when both hands are empty, the inventory can take two of the held item, the
        /// inventory toggle is not blocked, the player is not underwater, and the equip state is no
        /// weapon with empty hands.
        /// </summary>
        private static Boolean AreEmpty()
        {
            PlayerInventory inventory = LocalPlayer.Inventory;
            return inventory.IsRightHandEmpty() && inventory.IsLeftHandEmpty() && inventory.HasRoomFor(helditem, 2) &&
                   !inventory.IsInventoryToggleBlocked() && !LocalPlayer.IsUnderwater &&
                   inventory._currentEquipState == PlayerInventory.HandEquipState.NoWeaponAndHandsEmpty;
        }

        /// <summary>
        /// Gives the suffix the counter shows for an item id. Ids not listed give " null".
        /// </summary>
        private static String WoodType(Int32 itemId)
        {
            switch (itemId)
            {
                case 78:
                case 406:
                case 408:
                case 409:
                    return " Logs";
                case 395:
                case 576:
                case 577:
                case 578:
                    return " Planks";
                case 640:
                    return " Stones";
                default:
                    return " null";
            }
        }

        private static HeldOnlyItemController GetController()
        {
            PlayerInventory inventory = LocalPlayer.Inventory;
            if (inventory == null || inventory.HeldOnlyItemController == null)
            {
                return null;
            }
            // Null when the inventory or its held-only controller is missing. Otherwise it is cast
            // to the concrete type whose fields Update changes.
            return inventory.HeldOnlyItemController.TryCast<HeldOnlyItemController>();
        }
    }

    [HarmonyPatch(typeof(Sons.Gameplay.GPS.GPSTrackerSystem), "OnEnable")]
    internal static class LogPatcher
    {
        [HarmonyPostfix]
        private static void OnEnablePostfix()
        {
            LogCapacity.DLog.LogInfo("IN From GPS OnEnablePostfix");
            // The panel is built once. A later OnEnable retries if the HUD object was not found
            // yet.
            if (CustomComponent.panel == null)
            {
                loadUI();
            }
        }

        private static void loadUI()
        {
            if (LogCapacity.LogToConsole.Value)
            {
                LogCapacity.DLog.LogInfo("IN loadUI");
            }

            // With the counter off, no panel is built, and Update's null checks skip all of the
            // UI.
            if (!LogCapacity.ToggleUI.Value)
            {
                return;
            }

            GameObject hud = GameObject.Find("ToggleableHUD");
            if (hud == null)
            {
                return;
            }

            CustomComponent.panel = new GameObject("LogCountUi");
            CustomComponent.panel.transform.SetParent(hud.transform);
            // The panel sits 460 units below the HUD origin. The text position comes from the UI
            // config entries, which are read only here.
            CustomComponent.panel.transform.localPosition = new Vector3(0f, -460f, 0f);

            GameObject logCountText = new GameObject("LogCountText");
            CustomComponent.LogText = logCountText.AddComponent<TextMeshProUGUI>();
            CustomComponent.LogText.SetText("LogCount");
            CustomComponent.LogText.fontSize = 36;
            logCountText.transform.SetParent(CustomComponent.panel.transform);
            CustomComponent.LogText.rectTransform.localPosition = new Vector3(LogCapacity.UIPOSX.Value, LogCapacity.UIPOSY.Value, 0f);
            // The panel starts hidden, and Update shows it once at least one item is counted.
            CustomComponent.panel.SetActive(false);
        }
    }
}
