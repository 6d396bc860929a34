// Stand-in for the game's world and frame loop: the example and the tests enter it, act as the
// player and run its frames.
using Construction.Anim;
using Sons.Gameplay.GPS;
using System;
using System.Collections.Generic;
using System.Linq;
using TheForest;
using TheForest.Items.Inventory;
using TheForest.Items.Special;
using TheForest.Utils;
using TMPro;
using UnityEngine;

namespace StandIn
{
    public static class World
    {
        private static HashSet<KeyCode> nextKeys = new HashSet<KeyCode>();

        public static HeldOnlyItemController Controller => (HeldOnlyItemController)LocalPlayer.Inventory.HeldOnlyItemController;

        /// <summary>
        /// Loads the world as a scene: what an earlier one left is destroyed, but for persistent
        /// objects.
        /// </summary>
        public static void Enter()
        {
            foreach (GameObject old in GameObject.All.Where(g => !g.persistent && g.transform.parentless).ToList())
            {
                UnityEngine.Object.Destroy(old);
            }

            // The player model's child 6 holds, at its child 8, the log visibility controller with
            // nine holders of a mesh and a template log each.
            GameObject player = NewChild(null, "Player", 7);
            Transform model = player.transform.GetChild(6);
            for (Int32 i = 0; i < 9; i++)
            {
                NewChild(model, "ModelChild" + i, 0);
            }
            LogVisibilityController controller = model.GetChild(8).gameObject.AddComponent<LogVisibilityController>();
            controller._heldLogVisibilityOverride = NewChild(model.GetChild(8), "HeldLogOverride", 9);
            foreach (Transform holder in controller._heldLogVisibilityOverride.transform.children)
            {
                NewChild(holder, "LogMesh", 0);
                NewChild(holder, "Log", 0).transform.localPosition = new Vector3(0f, 0.3f, 0f);
                holder.GetChild(1).gameObject.SetActive(false);
            }

            LocalPlayer.GameObject = player;
            LocalPlayer.Inventory = new PlayerInventory();
            LocalPlayer.AnimControl = new PlayerAnimatorControl();
            LocalPlayer.IsUnderwater = false;
            DebugConsole.Instance = new DebugConsole();
            LocalPlayer.IsInWorld = true;

            new GameObject("ToggleableHUD");
            new GameObject("GPSTracker").AddComponent<GPSTrackerSystem>();
        }

        private static GameObject NewChild(Transform parent, String name, Int32 children)
        {
            GameObject gameObject = new GameObject(name);
            gameObject.transform.SetParent(parent);
            for (Int32 i = 0; i < children; i++)
            {
                NewChild(gameObject.transform, name + "Child" + i, 0);
            }
            return gameObject;
        }

        public static Boolean Lift(Int32 itemId)
        {
            return Controller.Lift(itemId);
        }

        public static void Drop()
        {
            LocalPlayer.Inventory.RemoveItem(Controller._heldItemId, 1, false, true, true, Controller.HeldItem, true);
        }

        public static void Water(Boolean on)
        {
            LocalPlayer.IsUnderwater = on;
            LocalPlayer.AnimControl.IsSwimming = on;
        }

        // The key is down during the next frame.
        public static void Press(KeyCode key)
        {
            nextKeys.Add(key);
        }

        public static void Frames(Int32 count, Single seconds = 0.1f)
        {
            for (Int32 i = 0; i < count; i++)
            {
                Time.frameCount++;
                // Every frame lasts exactly the given seconds, whereas Unity measures deltaTime
                // from real time.
                Time.deltaTime = seconds;
                Input.KeysDown = nextKeys;
                nextKeys = new HashSet<KeyCode>();
                Controller.UpdateBoltEntity();
                // Update goes to every behaviour that is not destroyed, even on inactive objects,
                // whereas Unity updates only enabled behaviours on active objects.
                foreach (MonoBehaviour behaviour in GameObject.All.SelectMany(g => g.components.OfType<MonoBehaviour>()).ToList())
                {
                    if (!behaviour.destroyed)
                    {
                        behaviour.Send("Update");
                    }
                }
                Input.KeysDown = new HashSet<KeyCode>();
            }
        }

        /// <summary>
        /// One line of what the game shows: the hands, the sync, the HUD's counter, the log models
        /// in hand past the two templates, and the console's loghack.
        /// </summary>
        public static String Status()
        {
            HeldOnlyItemController held = Controller;
            String counter = "none";
            foreach (Transform panel in GameObject.Find("ToggleableHUD").transform.children)
            {
                foreach (Transform child in panel.children)
                {
                    TextMeshProUGUI text = child.gameObject.GetComponent<TextMeshProUGUI>();
                    if (text != null)
                    {
                        Vector3 at = text.rectTransform.localPosition;
                        counter = "\"" + text.text + "\" " + (panel.gameObject.activeSelf ? "shown" : "hidden") + " at " + at.x + "," + at.y;
                    }
                }
            }

            Transform holders = LocalPlayer.GameObject.transform.GetChild(6).GetChild(8).gameObject.GetComponent<LogVisibilityController>()._heldLogVisibilityOverride.transform;
            List<GameObject> models = holders.children.SelectMany(h => h.children.Skip(2)).Select(t => t.gameObject).ToList();

            return "held " + held._heldItemId + " x" + held._heldCount + " | max " + LocalPlayer.Inventory.GetMaxAmountOf(held._heldItemId) +
                " | synced " + held.SyncedCount + " | counter " + counter + " | models " + models.Count(m => m.activeSelf) + " of " + models.Count +
                " | loghack " + (DebugConsole.Instance.LogHack ? "on" : "off");
        }
    }
}
