/*
 * Drives the auto-pickup plug-in through Session's single loaded process and GameHost's runs, then
 * checks the inventory, the queues, the objects left in the scene and the lines printed. Most
 * tests queue Lens by clicking its button, place a matching essence one unit away and advance the
 * clock. FaultyEssence adds a hook fault chosen by Session.FaultMode to exercise the display gate.
 * The timing tests count log lines between clock steps, so the amounts of time advanced carry the
 * expectations.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using System.Text.RegularExpressions;
using CommandQueue;
using CommandQueueAutoPickup;
using RoR2;
using RoR2.UI;
using StandIns;
using TMPro;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class AutoPickupTests
    {
        /// <summary>
        /// One unit along x; with RangeBonus at zero this is within reach, while 3.5 units is not
        /// (see the range test).
        /// </summary>
        private static readonly Vector3 Beside = new Vector3(1f, 0f, 0f);

        // A client run with Lens queued beside an essence whose display chain throws (see Session.FaultMode).
        private static PickupPickerController FaultyEssence(int faultMode)
        {
            Session.StartRun(client: true);
            Session.FaultMode = faultMode;
            // Puts Lens at the head of the White queue, which matches the Tier1 essence placed
            // next.
            GameHost.Click("Lens");
            return GameHost.PlaceEssence(ItemTier.Tier1, Beside);
        }

        /// <summary>
        /// Escaped so the text is matched literally; only this run's output is counted, because
        /// Session.StartRun swaps in a fresh log.
        /// </summary>
        private static int Occurrences(string text) { return Regex.Matches(Session.Log, Regex.Escape(text)).Count; }

        [Fact]
        public void Load_BindsBothSettingsWithTheirDefaults()
        {
            // Session binds these keys with defaults true and 5, and a repeated Bind returns the
            // entry bound first, so false and 0 show the plug-in bound them first with its own
            // defaults.
            Assert.False(Session.EnabledAtLoad);
            Assert.Equal(0f, Session.RangeBonusAtLoad);
            Assert.Contains("[Info   : CommandQueue.AutoPickup] [CommandQueue.AutoPickup] Loaded v1.5.0", Session.LoadLog);
        }

        [Fact]
        public void ToggleButton_IsAddedOnceBesideTheQueuesAndFlipsEnabled()
        {
            Session.StartRun(enabled: false);
            // Gives the button time to be added before it is looked up; Single fails on zero
            // buttons as well as on two.
            GameHost.Advance(2.1f);
            HGButton toggle = Object.FindObjectsOfType<HGButton>().Single(b => b.name == "CQAutoPickupToggle");
            // The toggle and the queue container share one parent.
            Assert.Equal(GameObject.Find("CommandQueueContainer").transform.parent, toggle.transform.parent);
            Assert.Equal("AutoPickup OFF", toggle.GetComponentInChildren<TextMeshProUGUI>().text);

            GameHost.Click("CQAutoPickupToggle");
            Assert.True(Session.Enabled.Value);
            Assert.Equal("AutoPickup ON", toggle.GetComponentInChildren<TextMeshProUGUI>().text);
            // Later frames must not add a second toggle.
            GameHost.Advance(4.5f);
            Assert.Single(Object.FindObjectsOfType<HGButton>(), b => b.name == "CQAutoPickupToggle");
        }

        [Fact]
        public void Host_GrantsQueueHeadsStraightIntoTheInventory()
        {
            // A host run: the expected result is items going straight into the inventory, with no
            // picker or dropped pickup left behind.
            Session.StartRun();
            GameHost.Click("Lens");
            GameHost.Click("Feather");
            GameHost.PlaceEssence(ItemTier.Tier1, Beside);
            GameHost.PlaceEssence(ItemTier.Tier2, Beside);
            GameHost.Advance(0.5f);

            Assert.Equal(1, Session.Count("Lens"));
            Assert.Equal(1, Session.Count("Feather"));
            // Both essences were matched within half a second, so each queue is empty and neither
            // essence nor any ground pickup remains.
            Assert.All(QueueManager.mainQueues.Values, Assert.Empty);
            Assert.Empty(Object.FindObjectsOfType<PickupPickerController>());
            Assert.Empty(Object.FindObjectsOfType<GenericPickupController>());
            Assert.Contains("[Message] PlayerMaster picked up Feather x1", Session.Log);
            Assert.Contains("direct-granted Feather (Green) straight into the inventory", Session.Log);
        }

        [Fact]
        public void Client_OpensTheEssenceAndGrabsTheDrop()
        {
            // A client run does not host the game, so here the essence is opened and its drop
            // picked up, and the log names that path.
            Session.StartRun(client: true);
            GameHost.Click("Lens");
            GameHost.PlaceEssence(ItemTier.Tier1, Beside);
            GameHost.Advance(0.5f);

            Assert.Equal(1, Session.Count("Lens"));
            Assert.Empty(QueueManager.mainQueues[ItemTier.Tier1]);
            Assert.Contains("force-picked up chosen item Lens", Session.Log);
        }

        [Fact]
        public void Status_SaysWhyNothingTriggers()
        {
            Session.StartRun();
            // Nothing is queued yet, so the status names empty queues and the CommandQueue version
            // it found.
            GameHost.Advance(0.1f);
            Assert.Contains("QUEUES ARE EMPTY (bridge: CommandQueue v1.0.0.0", Session.Log);

            GameHost.Click("Lens");
            // A Green essence against a White head, so the status explains the tier mismatch.
            GameHost.PlaceEssence(ItemTier.Tier2, Beside);
            GameHost.Advance(0.1f);
            Assert.Contains("White head=Lens not offered. NOTE: this essence only offers Green item(s), but you queued: White", Session.Log);

            // With the body gone, the status reports that there is no local player.
            Object.Destroy(LocalUserManager.GetFirstLocalUser().cachedBodyObject);
            GameHost.Advance(0.1f);
            Assert.Contains("waiting — no local player found", Session.Log);
        }

        [Fact]
        public void Range_IsTheInteractDistanceWidenedByRangeBonus()
        {
            Session.StartRun();
            GameHost.Click("Lens");
            GameHost.PlaceEssence(ItemTier.Tier1, new Vector3(3.5f, 0f, 0f));
            GameHost.Advance(0.5f);
            // At 3.5 units with no bonus, Lens is not granted; a bonus of 0.5 brings the same
            // essence into reach, so the plain reach is below 3.5 and the widened reach is at
            // least 3.5.
            Assert.Equal(0, Session.Count("Lens"));
            Assert.Contains("waiting — 0 essence(s) in interact range", Session.Log);

            Session.RangeBonus.Value = 0.5f;
            GameHost.Advance(0.5f);
            Assert.Equal(1, Session.Count("Lens"));
        }

        [Fact]
        public void Gate_SwallowsAnInnerFaultAndReopensThePanel()
        {
            // Fault mode 1 throws before the original display runs, so the chain builds no panel.
            // The gate has to log the fault and build the panel under the HUD's main container,
            // bound to this essence, while the queued Lens stays in place.
            PickupPickerController essence = FaultyEssence(1);
            GameHost.Advance(0.1f);

            Assert.Contains("OnDisplayBegin chain threw in a downstream hook", Session.Log);
            Assert.Contains("recreated the panel manually", Session.Log);
            PickupPickerPanel panel = Object.FindObjectOfType<HUD>().mainContainer.GetComponentInChildren<PickupPickerPanel>();
            Assert.Same(essence, panel.pickerController);
            Assert.Single(QueueManager.mainQueues[ItemTier.Tier1]);
        }

        // Loads a copy of the plug-in as if CommandQueue were not installed.
        private class WithoutCommandQueue : AssemblyLoadContext
        {
            /// <summary>
            /// Throwing for CommandQueue makes any use of its types inside this copy fail.
            /// Returning null for every other name defers them to the default context, so shared
            /// types such as the hook delegate are the same ones the test uses.
            /// </summary>
            protected override Assembly Load(AssemblyName name)
            {
                if (name.Name == "CommandQueue") throw new FileNotFoundException(name.FullName);
                return null;
            }
        }

        [Fact]
        public void Gate_LetsTheEssenceOpenWithoutCommandQueue()
        {
            // Auto-pickup is off, so only the test's own interaction through the player's
            // Interactor opens the essence.
            Session.StartRun(client: true, enabled: false);
            System.Type plugin = new WithoutCommandQueue().LoadFromAssemblyPath(typeof(AutoPickupPlugin).Assembly.Location)
                .GetType(typeof(AutoPickupPlugin).FullName);
            // The private gate from the isolated copy is registered as a hook. The finally block
            // removes it, because the hook list is static and would otherwise reach every later
            // test.
            var gate = (On.RoR2.PickupPickerController.hook_OnDisplayBegin)System.Delegate.CreateDelegate(typeof(On.RoR2.PickupPickerController.hook_OnDisplayBegin),
                plugin.GetMethod("HandleDisplayBeginGate", BindingFlags.NonPublic | BindingFlags.Static));
            On.RoR2.PickupPickerController.OnDisplayBegin += gate;
            try
            {
                PickupPickerController essence = GameHost.PlaceEssence(ItemTier.Tier1, Beside);
                LocalUserManager.GetFirstLocalUser().cachedBodyObject.GetComponent<Interactor>().AttemptInteraction(essence.gameObject);
            }
            finally
            {
                On.RoR2.PickupPickerController.OnDisplayBegin -= gate;
            }
            // A panel appearing shows that the gate still called on, even though CommandQueue
            // could not be loaded.
            Assert.NotNull(Object.FindObjectOfType<PickupPickerPanel>());
        }

        [Fact]
        public void Gate_LeavesASubmissionInProgressAlone()
        {
            // Fault mode 2 throws after the original display has run, so the submission already
            // started must go on: no panel is left and Lens is granted once.
            FaultyEssence(2);
            GameHost.Advance(0.5f);

            Assert.Contains("an auto-submission is in progress despite the downstream crash", Session.Log);
            Assert.Null(Object.FindObjectOfType<PickupPickerPanel>());
            Assert.Equal(1, Session.Count("Lens"));
        }

        [Fact]
        public void Cooldown_RetriesAnEssenceThatSurvivedOnlyAfterOneSecond()
        {
            FaultyEssence(1);
            // The first attempt comes at once. By 0.9 s there is still only one attempt, and by
            // 1.2 s there is a second, so the retry gap is above 0.9 s and at most 1.2 s.
            GameHost.Advance(0.9f);
            Assert.Equal(1, Occurrences("using classic path"));
            Assert.Contains("White head=Lens MATCH", Session.Log);

            GameHost.Advance(0.3f);
            Assert.Equal(2, Occurrences("using classic path"));
        }

        [Fact]
        public void PendingGrab_ExpiresAfterTenSeconds()
        {
            PickupPickerController essence = FaultyEssence(1);
            // One attempt at the faulty essence leaves Lens awaiting a ground drop; the essence is
            // then destroyed so that nothing else can grant it.
            GameHost.Advance(0.05f);
            Session.FaultMode = 0;
            Object.Destroy(essence.gameObject);
            GameHost.Advance(5f);
            Assert.Contains("awaiting ground item(s): Lens", Session.Log);

            // At 10.55 s after the attempt the pending grab has lapsed, so a Lens dropped beside
            // the player is not picked up.
            GameHost.Advance(5.5f);
            GenericPickupController.CreatePickup(GameHost.Pickup("Lens"), Beside);
            GameHost.Advance(0.5f);
            Assert.Equal(0, Session.Count("Lens"));
        }
    }
}
