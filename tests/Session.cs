/*
 * Loads the three plug-ins once, in the given order, and captures what they print. Each test then
 * gets a fresh run with the auto-pickup settings reset and a new log. All tests share these
 * statics, the catalogs and Console output, so they must run one at a time.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using CommandQueue;
using CommandQueueAutoPickup;
using CommandQueueNewGameFix;
using RoR2;
using StandIns;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    // The plug-ins load once per process, as in the game; each test starts a new run and reads
    // what was printed since.
    internal static class Session
    {
        /// <summary>
        /// Everything printed while the plug-ins loaded, captured before any test replaces the log.
        /// </summary>
        public static readonly string LoadLog;
        public static readonly ConfigEntry<bool> Enabled;
        public static readonly ConfigEntry<float> RangeBonus;
        public static readonly bool EnabledAtLoad;
        public static readonly float RangeBonusAtLoad;

        // 1: a mod loaded after CommandQueue throws in its OnDisplayBegin hook before calling on;
        // 2: it throws after. The AutoPickup gate registers later, so it runs outside that hook.
        public static int FaultMode;
        private static StringWriter log = new StringWriter();

        static Session()
        {
            Console.SetOut(log);
            Chainloader.Start(typeof(CommandQueuePlugin), typeof(AutoPickupPlugin), typeof(NewGameFixPlugin));
            LoadLog = log.ToString();
            ConfigFile config = UnityEngine.Object.FindObjectOfType<AutoPickupPlugin>().Config;
            // If the plug-in already bound these keys, these Binds return its entries and the
            // defaults given here are ignored.
            Enabled = config.Bind("AutoPickup", "Enabled", true, "");
            RangeBonus = config.Bind("AutoPickup", "RangeBonus", 5f, "");
            // Read at once, before any run changes the settings.
            EnabledAtLoad = Enabled.Value;
            RangeBonusAtLoad = RangeBonus.Value;
            On.RoR2.PickupPickerController.OnDisplayBegin += (orig, self, nupc, localUser, cam) =>
            {
                if (FaultMode == 1) throw new InvalidOperationException("faulty mod");
                orig(self, nupc, localUser, cam);
                if (FaultMode == 2) throw new InvalidOperationException("faulty mod");
            };
            GameHost.Advance(2.5f);
        }

        public static string Log { get { return log.ToString(); } }

        public static void StartRun(bool client = false, bool enabled = true, params (string, ItemTier)[] extraItems)
        {
            FaultMode = 0;
            // Auto-pickup stays off for the last frames of the previous run and for the start of
            // the new one; it is set to the requested value only once the new run has begun.
            Enabled.Value = false;
            RangeBonus.Value = 0f;
            GameHost.Advance(0.05f);
            // A fresh log, so Log and Occurrences see only this run's output.
            log = new StringWriter();
            Console.SetOut(log);
            GameHost.StartRun(GameHost.DefaultItems.Concat(extraItems).ToArray(), GameHost.DefaultLacking, client);
            Enabled.Value = enabled;
        }

        public static int Count(string item)
        {
            // Counts items in the local player's master inventory, looked up by item name through
            // the pickup catalog.
            Inventory inventory = LocalUserManager.GetFirstLocalUser().cachedMasterObject.GetComponent<Inventory>();
            return inventory.GetItemCount(PickupCatalog.GetPickupDef(GameHost.Pickup(item)).itemIndex);
        }
    }
}
