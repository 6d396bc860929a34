using HarmonyLib;
using StandIn;
using System;
using System.IO;
using System.Linq;
using TheForest.Utils;
using UnityEngine;
using Xunit;

namespace LogCapacity.Tests
{
    public class PluginTests
    {
        /// <summary>
        /// Only the controller's count; the stash is checked separately through
        /// CustomComponent.stashCount.
        /// </summary>
        private static Int32 Held => World.Controller._heldCount;

        [Fact]
        public void LoadWritesTheSettingsPatchesAndLogsTheBanner()
        {
            Host.Start();
            String settings = File.ReadAllText(Host.ConfigFilePath);
            // One "# Setting type" line per config entry, so adding or removing a setting changes
            // this twelve.
            Assert.Equal(12, settings.Split('\n').Count(l => l.StartsWith("# Setting type")));
            Assert.Contains("[UIPos, WIP requires relaunch]", settings);
            Assert.Contains("LogCapacityAmount = 100", settings);
            Assert.Contains("AwaitLog = 0.8", settings);
            // Sorted by name so the check holds whatever order the patches are applied in.
            Assert.Equal(new[] { "GetMaxAmountOf", "Lift", "OnEnable", "UpdateBoltEntity" },
                Harmony.GetAllPatchedMethods().Select(m => m.Name).OrderBy(n => n));
            Assert.Contains("[Info   : LogCarryAmountFix] Loaded LogCarryAmountFix 1.5.1 by SollaLin & QuaneVia", Host.LoadOutput);
        }

        [Fact]
        public void CarriesUpToTheLimitAndRaisesHeldOnlyMaximums()
        {
            Host.Start();
            Host.Lift(78, 4);
            Assert.False(World.Lift(78));
            Assert.False(World.Lift(395));
            // Nothing of item 1 is held, so its maximum is not raised.
            Assert.Equal(0, LocalPlayer.Inventory.GetMaxAmountOf(1));

            // A fresh start, so the four held above do not count toward this limit.
            Host.Start();
            Assert.Equal(2, LocalPlayer.Inventory.GetMaxAmountOf(640));
            Host.Lift(395, 4);

            Host.Start(() => LogCapacity.ToggleMaxLogCapacity.Value = false);
            // With the maximum switch off, six can be lifted, more than the four above.
            Host.Lift(78, 6);
        }

        [Fact]
        public void StashesTheSurplusAndGivesItBack()
        {
            Host.Start(() => LogCapacity.LogsInHand.Value = 2);
            Host.Lift(78, 4);
            // One frame moves the surplus: four lifted, two kept in hand, two stashed.
            World.Frames(1);
            Assert.Equal(2, Held);
            Assert.Equal(2, CustomComponent.stashCount);

            // Fully empty hands skip the delay: one is equipped in the next frame, then topped up.
            World.Drop();
            World.Drop();
            World.Frames(2);
            Assert.Equal(1, Held);
            World.Frames(1);
            Assert.Equal(2, Held);
            Assert.Equal(0, CustomComponent.stashCount);

            // Another item lifted before the re-equip is not topped up from the stash, which
            // comes back as its own item.
            Host.Start(() => LogCapacity.LogsInHand.Value = 2);
            Host.Lift(78, 4);
            World.Frames(1);
            World.Drop();
            World.Drop();
            // A different item lifted while the stash still waits to be re-equipped.
            Host.Lift(577, 1);
            World.Frames(1);
            Assert.Equal(1, Held);
            World.Drop();
            // Item 78 comes back only after the other item is dropped, at the full two.
            World.Frames(3);
            Assert.Equal(78, World.Controller._heldItemId);
            Assert.Equal(2, Held);
        }

        [Fact]
        public void LimitCountsTheStashAndTheHands()
        {
            Host.Start(() => LogCapacity.LogsInHand.Value = 2);
            Host.Lift(78, 4);
            World.Frames(1);
            // The limit of four is two in hand plus two stashed, so this is refused although the
            // hands hold two.
            Assert.False(World.Lift(78));
            Assert.Equal(2, Held);
        }

        [Fact]
        public void FailedLiftPutsTheOldCountBack()
        {
            Host.Start();
            // The controller is set directly so the failed lift has a count to restore.
            World.Controller._heldItemId = 1;
            World.Controller._heldCount = 3;
            Assert.False(World.Lift(1));
            Assert.Equal(3, Held);
        }

        [Fact]
        public void WaterCancelsAPendingReequip()
        {
            Host.Start(() => LogCapacity.LogsInHand.Value = 1);
            Host.Lift(78, 2);
            World.Frames(1);
            World.Drop();
            World.Frames(1);
            World.Water(true);
            // Ten frames show the re-equip is cancelled, not just delayed.
            World.Frames(10);
            Assert.Equal(0, Held);

            World.Water(false);
            // Leaving the water restarts it with the same two-frame timing as empty hands.
            World.Frames(2);
            Assert.Equal(1, Held);
            Assert.Equal(0, CustomComponent.stashCount);
        }

        [Fact]
        public void StoreKeyStashesTheHandsAndBringsThemBack()
        {
            Host.Start(() => LogCapacity.StoreLogs.Value = true);
            Host.Lift(78, 3);
            World.Press(KeyCode.Keypad6);
            World.Frames(5);
            Assert.Equal(0, Held);
            Assert.Equal(3, CustomComponent.stashCount);

            World.Press(KeyCode.Keypad6);
            World.Frames(3);
            Assert.Equal(3, Held);
            Assert.Equal(0, CustomComponent.stashCount);
        }

        [Fact]
        public void CounterShowsStashAndHandsOnTheHud()
        {
            Host.Start(() => LogCapacity.UIPOSX.Value = 100);
            Host.Lift(78, 1);
            World.Frames(1);
            // X comes from UIPOSX; the text counts stash and hands together.
            Assert.Contains("counter \"1 Logs\" shown at 100,160", World.Status());

            Host.Start();
            Host.Lift(640, 1);
            World.Frames(1);
            Assert.Contains("counter \"1 Stones\" shown", World.Status());
            World.Drop();
            World.Frames(1);
            // The counter keeps its last text once hidden.
            Assert.Contains("counter \"1 Stones\" hidden", World.Status());

            Host.Start(() => LogCapacity.ToggleUI.Value = false);
            Assert.Contains("counter none", World.Status());
        }

        [Fact]
        public void ModelsInHandFollowTheHeldCount()
        {
            Host.Start();
            String[] models = Enumerable.Range(0, 4).Select(i =>
            {
                Host.Lift(78, 1);
                World.Frames(1);
                // The fifth " | " field of the status holds the model count.
                return World.Status().Split(" | ")[4];
            }).ToArray();
            // No models at one or two held, nine at three and eighteen at four.
            Assert.Equal(new[] { "models 0 of 18", "models 0 of 18", "models 9 of 18", "models 18 of 18" }, models);

            // The second log's template is switched off at one held.
            Transform secondLog = LocalPlayer.GameObject.transform.GetChild(6).GetChild(8).GetChild(0).GetChild(5).GetChild(1);
            Assert.True(secondLog.gameObject.activeSelf);
            World.Drop();
            World.Drop();
            World.Drop();
            World.Frames(1);
            Assert.False(secondLog.gameObject.activeSelf);

            Host.Start(() => LogCapacity.LogsInHand.Value = 2);
            Host.Lift(78, 1);
            World.Frames(1);
            // With two allowed in hand, no extra models are built.
            Assert.Contains("models 0 of 0", World.Status());
        }

        [Fact]
        public void SyncSendsAtMostTwo()
        {
            Host.Start();
            Host.Lift(78, 4);
            World.Frames(1);
            // Four are held but at most two are sent.
            Assert.Equal(2, World.Controller.SyncedCount);
            Assert.Equal(4, Held);
        }

        [Fact]
        public void LegacyLoghackKeepsOneInHand()
        {
            Host.Start(() => LogCapacity.LegacyLogHack.Value = true);
            Host.Lift(78, 2);
            Assert.False(World.Lift(78));
            World.Frames(1);
            Host.Lift(78, 1);
            World.Frames(1);
            Assert.Equal(1, Held);
            // One in hand and two in the stash.
            Assert.Equal(2, CustomComponent.stashCount);

            World.Drop();
            World.Frames(2);
            Assert.EndsWith("loghack on", World.Status());
            Assert.Equal(1, CustomComponent.stashCount);

            Host.Lift(78, 1);
            World.Frames(2);
            Assert.EndsWith("loghack off", World.Status());
        }

        [Fact]
        public void SwitchesTurnTheModOffAndItsMessagesOn()
        {
            Host.Start(() => LogCapacity.ToggleLogCapacity.Value = false);
            Host.Lift(408, 2);
            Assert.False(World.Lift(408));
            Assert.Equal(1, LocalPlayer.Inventory.GetMaxAmountOf(395));

            Host.Start(() =>
            {
                LogCapacity.LogToConsole.Value = true;
                LogCapacity.LogsInHand.Value = 3;
            });
            Host.Lift(78, 4);
            // Only this frame's output is captured, so load messages cannot match.
            String output = Host.Capture(() => World.Frames(1));
            Assert.Contains("[Info   : DLog] stash 1", output);
            // Four lifted with three allowed in hand leaves one stashed.
            Assert.Contains("HeldLogOverride active=True children=9", output);
        }
    }
}
