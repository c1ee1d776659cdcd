/*
 * A plugin that, while its config toggle is on, watches for command essences within the local
 * player's interact range and spends one on the head item of a CommandQueue queue whenever that
 * essence offers it. Three coroutines started in OnEnable drive everything: one injects and
 * relabels an ON/OFF button next to the CommandQueue container, one scans once per frame, and one
 * installs an OnDisplayBegin hook after two seconds. The queues are reached through
 * GetLiveMainQueues and cached in static fields that every path shares. On the host the item is
 * granted straight into the inventory after the queue is popped. Otherwise the essence is
 * interacted with normally, and the resulting ground drop is picked up later through the
 * pending-grab list.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using RoR2;
using RoR2.UI;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace CommandQueueAutoPickup
{
    /// <summary>
    /// The soft dependency lets BepInEx load this plugin after CommandQueue when it is present, and
    /// still load it when it is absent, so every path checks for the assembly itself.
    /// </summary>
    [BepInPlugin("com.wellelix.commandqueue-autopickup", "CommandQueue.AutoPickup", VERSION)]
    [BepInDependency("com.queueauthor.commandqueue", BepInDependency.DependencyFlags.SoftDependency)]
    public class AutoPickupPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Used both in the plugin attribute and in the load message written by Awake.
        /// </summary>
        public const string VERSION = "1.5.0";

        /// <summary>
        /// Static copy of the plugin's logger so the static helpers can log; it is null until Awake
        /// runs, and LogInfo and LogWarn drop messages in that case through the null-conditional
        /// call.
        /// </summary>
        private static ManualLogSource s_logger;
        /// <summary>
        /// Stays null when Awake finds no Config, and every reader checks for null: the scan loop
        /// then treats the feature as off, and the button shows OFF and ignores clicks.
        /// </summary>
        private static ConfigEntry<bool> s_enabled;
        /// <summary>
        /// Read each tick in TryAutoPickup and added to the interactor's range; a null entry counts
        /// as 0.
        /// </summary>
        private static ConfigEntry<float> s_rangeBonus;

        // Marker name for the toggle button; guarantees we never add a duplicate one.
        private const string BUTTON_MARKER = "CQAutoPickupToggle";

        // Seconds before the same essence may be triggered again, and the longer wait after a failed attempt.
        private const float TRIGGER_COOLDOWN_SECONDS = 1f;
        /// <summary>
        /// When AttemptInteraction throws on an essence, this replaces the normal one-second
        /// cooldown for that essence.
        /// </summary>
        private const float TRIGGER_RETRY_BACKOFF_SECONDS = 3f;

        // Injected toggle button and per-panel trigger cooldown.
        private static GameObject s_toggleButton;
        /// <summary>
        /// Keys are essence GameObjects and values are the Time.time after which that essence may
        /// trigger again; TryAutoPickup removes keys whose objects were destroyed before each scan.
        /// </summary>
        private static readonly Dictionary<GameObject, float> s_triggerCooldown = new Dictionary<GameObject, float>();
        private static float s_activityUntil = 0f;

        // Items submitted through the classic path; once the drop appears nearby it is picked up via
        // interactor.AttemptInteraction. Entries expire after PENDING_GRAB_TIMEOUT_SECONDS.
        private static readonly List<PendingGrab> s_pendingGrabs = new List<PendingGrab>();
        // Drops already claimed by a pending grab, so two grabs never race on the same drop.
        private static readonly HashSet<GameObject> s_claimedPickups = new HashSet<GameObject>();
        // Pending-grab expiry in seconds (submitted but the drop never appeared in range).
        private const float PENDING_GRAB_TIMEOUT_SECONDS = 10f;

        // diagnostics state
        private static string s_lastStatus;
        /// <summary>
        /// Both branches of AutoPickupLoop share this flag, so whichever message is logged first
        /// suppresses the other until the feature is switched off, which resets it.
        /// </summary>
        private static bool s_scannerAnnounced;

        private const float IDLE_SCAN_INTERVAL = 0.05f;
        private const float ACTIVE_WINDOW_SECONDS = 2.5f;

        // Queue bridge to the running CommandQueue instance.
        private static IDictionary s_liveMainQueues;
        /// <summary>
        /// Kept with the queues so PopLiveQueue and EnqueueLive call methods on the same manager
        /// type the dictionary came from; while it is null, both do nothing and the direct grant
        /// falls back to the classic path.
        /// </summary>
        private static Type s_liveQueueManagerType;
        /// <summary>
        /// Appears in status lines so a user can see which bridge the queue counts were read
        /// through.
        /// </summary>
        private static string s_bridgeDescription = "not resolved";
        /// <summary>
        /// Keeps RegisterDisplayGate from adding the OnDisplayBegin hook a second time if its
        /// coroutine is started again.
        /// </summary>
        private static bool s_gateRegistered;

        /// <summary>
        /// The order here fixes the order of every snapshot, so when several queue heads are
        /// offered by one essence, White is chosen before Green and Green before Red.
        /// </summary>
        private static readonly ItemTier[] ALL_TIERS = new ItemTier[] { ItemTier.Tier1, ItemTier.Tier2, ItemTier.Tier3 };

        // --------------------------------------------------------------- lifecycle

        public void Awake()
        {
            // Assigned first so the log helpers work even if Config turns out to be missing below.
            s_logger = Logger;
            // Without a config, the entries stay unbound and the coroutines started in OnEnable
            // behave as if the feature were switched off.
            if (Config == null)
            {
                return;
            }
            // Defaults to false, so nothing is picked up automatically until the user turns the
            // feature on, either here or with the injected button.
            s_enabled = Config.Bind("AutoPickup", "Enabled", false,
                "While enabled: command essences («эссенция управления») you stand next to are picked up automatically when the queue for their tier has items");
            // A value of 0 keeps the scan range at the interactor's own distance plus the fixed
            // 0.1 m margin added in TryAutoPickup.
            s_rangeBonus = Config.Bind("AutoPickup", "RangeBonus", 0f,
                "Extra range added on top of the normal interact distance, in meters (0 = exactly like pressing E)");
            LogInfo("Loaded v" + VERSION);
        }

        /// <summary>
        /// The three coroutines are started even when CommandQueue is missing, because each one
        /// checks for the assembly on every pass and starts working once it shows up.
        /// </summary>
        public void OnEnable()
        {
            if (!IsCommandQueueLoaded())
            {
                LogWarn("CommandQueue is not installed — the extension has nothing to extend and stays idle.");
            }
            StartCoroutine(WatchForPanel());
            StartCoroutine(AutoPickupLoop());
            StartCoroutine(RegisterDisplayGate());
        }

        /// <summary>
        /// Every message carries the same prefix so this plugin's lines can be picked out of a
        /// shared log.
        /// </summary>
        private static void LogInfo(string msg) { s_logger?.LogInfo("[CommandQueue.AutoPickup] " + msg); }
        private static void LogWarn(string msg) { s_logger?.LogWarning("[CommandQueue.AutoPickup] " + msg); }

        // logs a status only when it CHANGES — the fast loop may call this every tick
        private static void LogStatus(string status)
        {
            // A status repeated on consecutive ticks, for example "waiting — 0 essence(s) in
            // interact range" twice, is written once; it is logged again only after a different
            // status has been logged in between.
            if (status != s_lastStatus) { s_lastStatus = status; LogInfo(status); }
        }

        // --------------------------------------------------------------- queue bridge

        private static bool IsCommandQueueLoaded()
        {
            // Matches the simple assembly name case-insensitively; the scan loop calls this every
            // frame and the button watcher every two seconds, and each call walks all loaded
            // assemblies.
            foreach (Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (string.Equals(asm.GetName().Name, "CommandQueue", StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }

        // The queues of the CommandQueue instance that is actually running. With several CommandQueue
        // assemblies loaded, the one whose plugin type has live instances wins.
        private static IDictionary GetLiveMainQueues()
        {
            // A resolved dictionary is reused for the rest of the session; while resolution fails,
            // s_liveMainQueues stays null and every call repeats the full search.
            if (s_liveMainQueues != null) return s_liveMainQueues;

            // Each name check is wrapped on its own so that one assembly that can't report its
            // name doesn't stop the search.
            List<Assembly> candidates = new List<Assembly>();
            foreach (Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                try
                {
                    if (string.Equals(asm.GetName().Name, "CommandQueue", StringComparison.OrdinalIgnoreCase))
                        candidates.Add(asm);
                }
                catch { }
            }

            Assembly live = null;
            // With exactly one candidate, it is used without the instance check below.
            if (candidates.Count == 1)
            {
                live = candidates[0];
            }
            else if (candidates.Count > 1)
            {
                // With several candidates, the first one in load order that has at least one live
                // object of its plugin type wins; the others are only logged.
                LogWarn(candidates.Count + " CommandQueue assemblies loaded — detecting the live one");
                foreach (Assembly asm in candidates)
                {
                    Type pluginType = null;
                    try
                    {
                        Type[] types;
                        try
                        {
                            // GetTypes can fail on assemblies with unresolvable references; the
                            // exception still carries the types that did load, with null slots
                            // removed below.
                            types = asm.GetTypes();
                        }
                        catch (ReflectionTypeLoadException ex)
                        {
                            types = ex.Types.Where(t => t != null).ToArray();
                        }
                        // The first BaseUnityPlugin subclass found is taken as that assembly's
                        // plugin type.
                        pluginType = types.FirstOrDefault(t => t.IsSubclassOf(typeof(BaseUnityPlugin)));
                    }
                    catch
                    {
                        continue;
                    }
                    if (pluginType == null) continue;

                    int instances = 0;
                    try
                    {
                        // Resources.FindObjectsOfTypeAll counts every loaded object of the type,
                        // so an instance count above zero marks the assembly that actually created
                        // its plugin.
                        instances = Resources.FindObjectsOfTypeAll(pluginType).Length;
                    }
                    catch { }
                    LogInfo("  candidate v" + asm.GetName().Version + ": plugin " + pluginType.FullName + ", instantiated objects: " + instances);
                    // The live == null check keeps the first assembly with instances, even if a
                    // later candidate also has some.
                    if (instances > 0 && live == null) live = asm;
                }
            }

            if (live != null)
            {
                try
                {
                    // The bridge needs a type named CommandQueue.QueueManager with a public static
                    // field mainQueues whose value implements IDictionary; anything less throws
                    // into the catch and falls through to the direct reference.
                    Type managerType = live.GetType("CommandQueue.QueueManager");
                    FieldInfo queuesField = managerType?.GetField("mainQueues", BindingFlags.Public | BindingFlags.Static);
                    IDictionary queues = queuesField?.GetValue(null) as IDictionary;
                    if (queues == null) throw new MissingMemberException("mainQueues not found in " + live.FullName);
                    s_liveMainQueues = queues;
                    s_liveQueueManagerType = managerType;
                    s_bridgeDescription = live.GetName().Name + " v" + live.GetName().Version;
                    LogInfo("queue bridge attached to the RUNNING mod: " + s_bridgeDescription);
                    return queues;
                }
                catch (Exception ex)
                {
                    LogWarn("bridge failed (" + ex.Message + ") — falling back to direct reference");
                }
            }

            try
            {
                // The compile-time reference binds to whichever CommandQueue assembly this plugin
                // was resolved against; if reading it throws, the catch marks the bridge
                // unresolved and returns null, so the next call searches again.
                s_liveMainQueues = CommandQueue.QueueManager.mainQueues;
                s_liveQueueManagerType = typeof(CommandQueue.QueueManager);
                s_bridgeDescription = "direct reference";
                // More than one candidate reaching this point means none had live instances or the
                // reflection failed, so the queues read here may not belong to the running plugin.
                if (candidates.Count > 1)
                {
                    LogWarn("could not determine the live CommandQueue — remove duplicate CommandQueue plugin folders if queues look empty!");
                }
                else
                {
                    LogInfo("queue bridge attached (single instance): " + (candidates.Count == 1 ? candidates[0].GetName().Version.ToString() : "none loaded yet"));
                }
                return s_liveMainQueues;
            }
            catch
            {
                s_bridgeDescription = "unresolved";
                return null;
            }
        }

        /// <summary>
        /// SnapshotQueues returns one entry per tier in ALL_TIERS order, or an empty list when the
        /// queues are null. A tier that can't be read gets count 0 and head PickupIndex.none.
        /// </summary>
        private static List<LiveTierInfo> SnapshotQueues(IDictionary queues)
        {
            // Callers rely on the empty list for missing queues: QueueSignature turns it into
            // "(empty)", and QueueSummary reports zeros.
            List<LiveTierInfo> snapshot = new List<LiveTierInfo>();
            if (queues == null) return snapshot;
            foreach (ItemTier tier in ALL_TIERS)
            {
                object queue = null;
                try
                {
                    // Keys are boxed ItemTier values; a missing key or an indexer exception leaves
                    // queue null, and the tier is then reported with count 0.
                    queue = queues[tier];
                }
                catch { }
                // A queue value must implement IList; any other type is treated as empty.
                IList list = queue as IList;
                int count = list != null ? list.Count : 0;
                PickupIndex head = PickupIndex.none;
                if (count > 0)
                {
                    try
                    {
                        object entry = list[0];
                        if (entry != null)
                        {
                            // The head's PickupIndex is read from a field named pickupIndex on the
                            // first entry, found by reflection; a missing field leaves head at
                            // none while count stays positive, and TryAutoPickup skips that tier.
                            FieldInfo indexField = entry.GetType().GetField("pickupIndex");
                            if (indexField != null) head = (PickupIndex)indexField.GetValue(entry);
                        }
                    }
                    catch { }
                }
                snapshot.Add(new LiveTierInfo { tier = tier, count = count, head = head });
            }
            return snapshot;
        }

        private static string QueueSummary(List<LiveTierInfo> snapshot)
        {
            // FirstOrDefault on the struct yields a zeroed LiveTierInfo for a missing tier, so an
            // empty snapshot reads "White=0, Green=0, Red=0".
            return "White=" + snapshot.FirstOrDefault(t => t.tier == ItemTier.Tier1).count
                + ", Green=" + snapshot.FirstOrDefault(t => t.tier == ItemTier.Tier2).count
                + ", Red=" + snapshot.FirstOrDefault(t => t.tier == ItemTier.Tier3).count;
        }

        /// <summary>
        /// Returns null both when the catalog has no PickupDef for the index and when the lookup
        /// throws, so callers only need to check HasValue.
        /// </summary>
        private static ItemTier? DefTier(PickupIndex idx)
        {
            try
            {
                PickupDef def = PickupCatalog.GetPickupDef(idx);
                if (def == null) return null;
                return def.itemTier;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Collects the distinct tiers of the available options in option order; unavailable
        /// options are skipped, and an exception partway through returns the tiers gathered so far.
        /// </summary>
        private static List<ItemTier> GetCubeTiers(PickupPickerController picker)
        {
            List<ItemTier> tiers = new List<ItemTier>();
            try
            {
                foreach (PickupPickerController.Option option in picker.options ?? Array.Empty<PickupPickerController.Option>())
                {
                    if (!option.available) continue;
                    ItemTier? tier = DefTier(option.pickup.pickupIndex);
                    if (tier.HasValue && !tiers.Contains(tier.Value)) tiers.Add(tier.Value);
                }
            }
            catch { }
            return tiers;
        }

        /// <summary>
        /// Counts every available option but samples only the first maxSamples. For example, 12
        /// options with 8 available and maxSamples 5 give "8 of 12 option(s) available; first: "
        /// followed by five index(tier) pairs.
        /// </summary>
        private static string DescribeCube(PickupPickerController picker, int maxSamples = 5)
        {
            try
            {
                PickupPickerController.Option[] options = picker.options ?? Array.Empty<PickupPickerController.Option>();
                if (options.Length == 0) return "options not populated yet";
                int available = 0;
                int samples = 0;
                StringBuilder sampleText = new StringBuilder();
                foreach (PickupPickerController.Option option in options)
                {
                    if (!option.available) continue;
                    available++;
                    if (samples >= maxSamples) continue;
                    if (sampleText.Length > 0) sampleText.Append(", ");
                    PickupIndex index = option.pickup.pickupIndex;
                    string tierName = "?";
                    ItemTier? tier = DefTier(index);
                    if (tier.HasValue) tierName = TierName(tier.Value);
                    sampleText.Append(index).Append('(').Append(tierName).Append(')');
                    samples++;
                }
                return available + " of " + options.Length + " option(s) available"
                    + (sampleText.Length > 0 ? "; first: " + sampleText : "");
            }
            catch
            {
                return "options unreadable";
            }
        }

        private static GameObject GetCommandPanelPrefab()
        {
            try
            {
                // The panel prefab of the command cube serves as a fingerprint: TryAutoPickup only
                // considers pickers that use this same prefab, and EnsureToggleButton clones its
                // button from it.
                GameObject cubePrefab = RoR2.Artifacts.CommandArtifactManager.commandCubePrefab;
                if (cubePrefab == null) return null;
                return cubePrefab.GetComponent<PickupPickerController>()?.panelPrefab;
            }
            catch
            {
                return null;
            }
        }

        // --------------------------------------------------------------- display-pipeline gate

        private static IEnumerator RegisterDisplayGate()
        {
            // The gate is installed once, two seconds after OnEnable, by wrapping
            // PickupPickerController.OnDisplayBegin through the hook event.
            yield return new WaitForSeconds(2f);
            if (s_gateRegistered) yield break;
            try
            {
                On.RoR2.PickupPickerController.OnDisplayBegin += HandleDisplayBeginGate;
                s_gateRegistered = true;
                LogInfo("display-pipeline gate is active — auto-submissions are now protected from crashes in other mods' OnDisplayBegin hooks (e.g. LookingGlass)");
            }
            catch (Exception ex)
            {
                LogWarn("could not register the display-pipeline gate: " + ex.Message);
            }
        }

        /// <summary>
        /// Exceptions thrown by the wrapped chain are logged and not rethrown, so its caller
        /// continues as if the display began normally; the steps below decide whether the picker
        /// still has to be opened by hand.
        /// </summary>
        private static void HandleDisplayBeginGate(On.RoR2.PickupPickerController.orig_OnDisplayBegin orig, PickupPickerController self, NetworkUIPromptController nupc, LocalUser localUser, CameraRigController cam)
        {
            // The signature is taken before orig runs, because the comparison is only meaningful
            // against the state before any downstream hook could pop the queue. Without CommandQueue
            // the signature can't be read, and orig still runs.
            string signatureBefore = null;
            try
            {
                signatureBefore = QueueSignature();
            }
            catch { }
            Exception fault = null;
            try
            {
                // orig runs the remaining hook chain and the game's own OnDisplayBegin.
                orig(self, nupc, localUser, cam);
            }
            catch (Exception ex)
            {
                fault = ex;
                LogWarn("OnDisplayBegin chain threw in a downstream hook - suppressed so the pipeline can continue. Fault: " + ex.GetType().Name + ": " + ex.Message + " | first frame: " + FirstFrame(ex.StackTrace));
            }
            // When the chain completes normally, there is nothing to repair.
            if (fault == null) return;

            bool queueChanged = false;
            try
            {
                // A different signature after the fault means something changed the queue counts
                // or heads during the call, which this code takes as an auto-submission that
                // already happened, so no panel is opened over it.
                queueChanged = QueueSignature() != signatureBefore;
            }
            catch { }
            if (queueChanged)
            {
                LogInfo("gate: an auto-submission is in progress despite the downstream crash - nothing else to do");
                return;
            }

            bool panelOpen = false;
            try
            {
                // panelInstance is a private field read by reflection; a non-null value means the
                // original got far enough to open the picker itself.
                FieldInfo panelField = typeof(PickupPickerController).GetField("panelInstance", BindingFlags.Instance | BindingFlags.NonPublic);
                panelOpen = panelField != null && (panelField.GetValue(self) as GameObject) != null;
            }
            catch { }
            if (panelOpen) return;

            // Only when the chain threw, the queues are unchanged and no panel exists does the
            // picker get rebuilt, so the user can still choose by hand.
            if (TryOpenPickerPanel(self, cam))
            {
                LogInfo("gate: a downstream hook crashed before the picker could open - recreated the panel manually, manual selection restored");
            }
        }

        private static string FirstFrame(string stack)
        {
            // Keeps only the first line of the stack trace and caps it at 220 characters plus an
            // ellipsis; a trace that starts with a newline has newline == 0 and is used whole
            // before the cap.
            if (string.IsNullOrEmpty(stack)) return "(no stack trace)";
            int newline = stack.IndexOf('\n');
            string frame = (newline > 0 ? stack.Substring(0, newline) : stack).Trim();
            if (frame.Length <= 220) return frame;
            return frame.Substring(0, 220) + "…";
        }

        /// <summary>
        /// Only the count and head of each tier go into the string, for example
        /// "White=2@&lt;head&gt;|Green=0|Red=1@&lt;head&gt;", so a change that leaves every count
        /// and head the same is not detected.
        /// </summary>
        private static string QueueSignature()
        {
            // Calls GetLiveMainQueues, so the first signature taken can also trigger the bridge
            // search.
            List<LiveTierInfo> snapshot = SnapshotQueues(GetLiveMainQueues());
            if (snapshot.Count == 0) return "(empty)";
            List<string> parts = new List<string>(snapshot.Count);
            foreach (LiveTierInfo info in snapshot)
            {
                parts.Add(TierName(info.tier) + "=" + info.count + (info.count > 0 ? "@" + info.head : ""));
            }
            return string.Join("|", parts);
        }

        /// <summary>
        /// Opens the picker UI outside the normal display path and wires it up through reflection.
        /// It returns false only when the prefab is null or a step throws, and true even when the
        /// panel has no PickupPickerPanel component.
        /// </summary>
        private static bool TryOpenPickerPanel(PickupPickerController self, CameraRigController cam)
        {
            try
            {
                GameObject panelPrefab = self.panelPrefab;
                if (panelPrefab == null)
                {
                    LogWarn("gate: cannot open the picker - panelPrefab is null");
                    return false;
                }
                Transform parent = null;
                try
                {
                    // The panel goes under the HUD's main container; without a camera or HUD,
                    // parent stays null and the panel is instantiated at the scene root.
                    parent = cam != null ? cam.hud.mainContainer.transform : null;
                }
                catch { }
                GameObject panel = Instantiate(panelPrefab, parent);
                try
                {
                    // A rebirth picker panel opened in the scene named "meridian" has dialog box
                    // creation turned off on its settings controller; any failure here is ignored
                    // and the panel is still used.
                    if (panel.name.ToLower().Contains("rebirthpickerpanel") && SceneManager.GetActiveScene().name == "meridian")
                    {
                        SettingsPanelController settings = panel.GetComponentInChildren<SettingsPanelController>();
                        if (settings != null) settings.ToggleDialogBoxCreation(false);
                    }
                }
                catch { }

                // The private fields are set with null-conditional calls, so a field that no
                // longer exists is skipped silently rather than aborting the re-creation.
                typeof(PickupPickerController).GetField("panelInstance", BindingFlags.Instance | BindingFlags.NonPublic)?.SetValue(self, panel);
                PickupPickerPanel panelController = panel.GetComponent<PickupPickerPanel>();
                if (panelController != null)
                {
                    typeof(PickupPickerController).GetField("panelInstanceController", BindingFlags.Instance | BindingFlags.NonPublic)?.SetValue(self, panelController);
                    panelController.pickerController = self;
                    FieldInfo dropTableField = typeof(PickupPickerController).GetField("excludedItemsDropTable", BindingFlags.Instance | BindingFlags.NonPublic);
                    // The drop table is copied from the panel only when the controller has none,
                    // so an existing value is kept.
                    if (dropTableField != null && dropTableField.GetValue(self) == null)
                    {
                        dropTableField.SetValue(self, panelController.excludedItemsDropTable);
                    }
                    // Option buttons are built from the controller's current options, so the
                    // rebuilt panel offers the same choices the essence had.
                    panelController.SetPickupOptions(self.options);
                }

                // OnPanelDestroyed is bound to this controller as the destroy callback, so
                // destroying the rebuilt panel notifies the same controller.
                MethodInfo panelDestroyed = typeof(PickupPickerController).GetMethod("OnPanelDestroyed", BindingFlags.Instance | BindingFlags.NonPublic);
                Action<OnDestroyCallback> onDestroyed = null;
                if (panelDestroyed != null)
                {
                    onDestroyed = (Action<OnDestroyCallback>)panelDestroyed.CreateDelegate(typeof(Action<OnDestroyCallback>), self);
                }
                OnDestroyCallback.AddCallback(panel, onDestroyed);
                return true;
            }
            catch (Exception ex)
            {
                LogWarn("gate: panel re-creation failed (" + ex.GetType().Name + ": " + ex.Message + ")");
                return false;
            }
        }

        // ---------------------------------------------------------------------
        // Coroutine / toggle button
        // ---------------------------------------------------------------------

        private IEnumerator WatchForPanel()
        {
            // Runs every two seconds for the plugin's lifetime; a destroyed button makes
            // s_toggleButton compare equal to null, so a recreated CommandQueue panel gets a new
            // button on the next pass.
            while (true)
            {
                if (IsCommandQueueLoaded())
                {
                    try
                    {
                        EnsureToggleButton();
                    }
                    catch (Exception ex)
                    {
                        // A failed injection is logged and the loop keeps running, so it is
                        // retried two seconds later.
                        LogWarn("Button injection failed: " + ex.Message);
                    }
                }

                yield return new WaitForSeconds(2f);
            }
        }

        private static void EnsureToggleButton()
        {
            // Already injected in this menu — just keep its label in sync.
            if (s_toggleButton != null)
            {
                // Also keeps the label in step with config changes made outside the button.
                UpdateButtonVisual(s_toggleButton);
                return;
            }

            // Adopt an existing injected button by its marker name; duplicates are destroyed.
            try
            {
                // Marker-named buttons left from earlier injections are searched for: the first
                // one found is kept and every other one is destroyed, so at most one survives.
                GameObject adopted = null;
                foreach (HGButton hg in UnityEngine.Object.FindObjectsOfType<HGButton>())
                {
                    if (hg == null || hg.gameObject.name != BUTTON_MARKER) continue;
                    if (adopted == null) adopted = hg.gameObject; else Destroy(hg.gameObject);
                }
                if (adopted != null)
                {
                    s_toggleButton = adopted;
                    UpdateButtonVisual(adopted);
                    LogInfo("Adopted existing AutoPickup button");
                    return;
                }
            }
            catch { }

            // Locate the CommandQueue container, directly or under a HUD's scoreboard panel.
            GameObject container = null;
            // GameObject.Find only returns active objects, so a hidden container is searched for
            // again under each HUD's scoreboard panel below.
            try { container = GameObject.Find("CommandQueueContainer"); } catch { container = null; }
            if (container == null)
            {
                foreach (HUD hud in UnityEngine.Object.FindObjectsOfType<HUD>())
                {
                    GameObject strip = hud?.scoreboardPanel;
                    if (strip != null)
                    {
                        Transform found = FindDescendantByName(strip.transform, "CommandQueueContainer");
                        if (found != null) { container = found.gameObject; break; }
                    }
                }
            }
            // The button is placed in the container's parent, so a container without a parent ends
            // this pass and the next pass retries.
            if (container == null || container.transform.parent == null) return;

            Transform panel = container.transform.parent;

            // Passing true includes inactive children, so a marker button hidden inside the panel
            // is reused instead of duplicated.
            foreach (Transform child in panel.GetComponentsInChildren<Transform>(true))
            {
                if (child != null && child.name == BUTTON_MARKER)
                {
                    s_toggleButton = child.gameObject;
                    UpdateButtonVisual(s_toggleButton);
                    return;
                }
            }

            // The prototype button comes from the command picker prefab; until that prefab is
            // loaded, nothing is created and the watcher retries.
            GameObject prefab = GetCommandPanelPrefab();
            if (prefab == null) return;

            try
            {
                // Prefer the panel's CancelButton as prototype; fall back to any HGButton from the prefab.
                HGButton[] nativeButtons = prefab.GetComponentsInChildren<HGButton>(true);
                HGButton prototype = null;
                foreach (HGButton hg in nativeButtons)
                {
                    if (hg != null && hg.name == "CancelButton") { prototype = hg; break; }
                }
                if (prototype == null)
                {
                    foreach (HGButton hg in nativeButtons)
                    {
                        if (hg != null) { prototype = hg; break; }
                    }
                }
                if (prototype == null) { LogWarn("Could not find a prototype button in the command picker panel"); return; }

                // The clone takes over the prototype's look and components, and the marker name
                // set next is what the adopt and search steps above look for.
                GameObject go = Instantiate(prototype.gameObject, panel);
                go.name = BUTTON_MARKER;
                RectTransform rt = go.GetComponent<RectTransform>();
                if (rt != null)
                {
                    // Top-right strip of the panel, stretched to its anchors.
                    rt.anchorMin = new Vector2(0.667f, 0.93f);
                    // The anchors cover the right third (0.667 to 1) and the top 7 % (0.93 to 1)
                    // of the parent; zero position and size make the button fill exactly that box.
                    rt.anchorMax = new Vector2(1f, 1f);
                    rt.anchoredPosition = Vector2.zero;
                    rt.sizeDelta = Vector2.zero;
                }

                HGButton hgButton = go.GetComponent<HGButton>();
                // Replace the cloned events so only our toggle listens.
                hgButton.onSelect = new UnityEvent();
                hgButton.onDeselect = new UnityEvent();
                hgButton.onClick = new Button.ButtonClickedEvent();
                hgButton.onClick.AddListener(ToggleAutoPickup);

                UpdateButtonVisual(go);
                // Stored last, so an exception earlier in this block leaves s_toggleButton null
                // and the next pass retries from the start.
                s_toggleButton = go;
                LogInfo("AutoPickup toggle button added to the CommandQueue panel (game button style)");
            }
            catch (Exception ex)
            {
                LogWarn("Failed to create the toggle button: " + ex.Message);
            }
        }

        private static void SetButtonText(GameObject buttonGo, string text)
        {
            try
            {
                // When a LanguageTextMeshController is present, only its token is changed and the
                // TextMeshPro label is left alone; otherwise the first TextMeshPro label gets the
                // text directly.
                LanguageTextMeshController languageText = buttonGo.GetComponentInChildren<LanguageTextMeshController>();
                if (languageText != null)
                {
                    languageText.token = text;
                    return;
                }
                TextMeshProUGUI label = buttonGo.GetComponentInChildren<TextMeshProUGUI>();
                if (label != null) label.text = text;
            }
            catch { }
        }

        private static void ToggleAutoPickup()
        {
            // With no config entry, a click changes nothing and logs nothing.
            if (s_enabled == null) return;
            // The scan loop reads this same entry every frame, so the change takes effect on the
            // next tick.
            s_enabled.Value = !s_enabled.Value;
            UpdateButtonVisual(s_toggleButton);

            // Drop the EventSystem selection so the button doesn't stay focused-highlighted after a click.
            try
            {
                EventSystem es = EventSystem.current;
                if (es != null) es.SetSelectedGameObject(null);
            }
            catch { }

            LogInfo("AutoPickup " + (s_enabled.Value ? "ENABLED" : "disabled") + " by button");
        }

        private static void UpdateButtonVisual(GameObject buttonGo)
        {
            if (buttonGo == null) return;
            // A missing config entry shows "AutoPickup OFF", which matches the scan loop treating
            // it as disabled.
            SetButtonText(buttonGo, s_enabled != null && s_enabled.Value ? "AutoPickup ON" : "AutoPickup OFF");
        }

        // Depth-first name search across the whole hierarchy.
        private static Transform FindDescendantByName(Transform root, string name)
        {
            // Searches depth-first in child order and returns the first match; root itself is
            // never compared, and enumerating a Transform includes inactive children.
            foreach (Transform child in root)
            {
                if (child.name == name) return child;
                Transform found = FindDescendantByName(child, name);
                if (found != null) return found;
            }
            return null;
        }

        // ---------------------------------------------------------------------
        // Direct grant (host only)
        // ---------------------------------------------------------------------

        private static bool PopLiveQueue(ItemTier tier)
        {
            try
            {
                // Requires a public static Pop on the bridged manager type. It returns true
                // whenever the call doesn't throw, which says nothing about whether an item was
                // actually removed.
                MethodInfo pop = s_liveQueueManagerType?.GetMethod("Pop", BindingFlags.Public | BindingFlags.Static);
                if (pop == null) return false;
                pop.Invoke(null, new object[] { tier });
                return true;
            }
            catch (Exception ex)
            {
                LogWarn("live queue Pop failed: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Used only to put the head back after a failed grant; errors are logged and swallowed, so
        /// the caller still falls back to the classic path.
        /// </summary>
        private static void EnqueueLive(PickupIndex idx)
        {
            try
            {
                MethodInfo enqueue = s_liveQueueManagerType?.GetMethod("Enqueue", BindingFlags.Public | BindingFlags.Static);
                if (enqueue != null) enqueue.Invoke(null, new object[] { idx });
            }
            catch (Exception ex)
            {
                LogWarn("live queue Enqueue failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Grants the queue head on the host without opening the picker. The order is validate,
        /// pop, then grant, so an exception from the grant steps can re-enqueue the item popped
        /// just before. A false result always means the caller should try the classic interaction.
        /// </summary>
        private static bool TryDirectGrant(GameObject cubeGO, CharacterBody body, ItemTier tier, PickupIndex head)
        {
            if (cubeGO == null || body == null) return false;

            PickupDef pickupDef = PickupCatalog.GetPickupDef(head);
            // Checked before popping, so a pickup that can't be granted leaves the queue
            // untouched.
            if (pickupDef == null || pickupDef.attemptGrant == null)
            {
                LogWarn("direct grant: no valid PickupDef/attemptGrant for " + head + " — falling back to the classic path");
                return false;
            }
            if (!PopLiveQueue(tier))
            {
                LogWarn("direct grant: could not pop the live queue (" + TierName(tier) + ") — falling back to the classic path");
                return false;
            }

            // Only the pickup index is set on the unique pickup; its other fields keep their
            // defaults.
            UniquePickup pickup = new UniquePickup { pickupIndex = head };
            PickupDef.GrantContext context = new PickupDef.GrantContext
            {
                body = body,
                position = cubeGO.transform.position,
                rotation = Quaternion.identity,
                uniquePickup = pickup
            };
            try
            {
                // attemptGrant receives the context by reference and may set shouldNotify, which
                // is read two steps later to decide on the pickup message.
                pickupDef.attemptGrant(ref context);
                if (body.inventory != null)
                {
                    body.OnPickup(CharacterBody.PickupClass.Item);
                }
                if (context.shouldNotify && body.master != null)
                {
                    GenericPickupController.SendPickupMessage(body.master, pickup, 1);
                }
                // Destroying the essence consumes it, so no picker panel or ground item follows a
                // direct grant.
                Destroy(cubeGO);
            }
            catch (Exception ex)
            {
                // Re-enqueueing here undoes the earlier pop, so the queue shows the item as still
                // wanted.
                EnqueueLive(head);
                LogWarn("direct grant of " + head + " failed: " + ex.Message + " — rolled back to the queue, using the classic path");
                return false;
            }
            LogInfo("direct-granted " + head + " (" + TierName(tier) + ") straight into the inventory; essence consumed, no ground item");
            return true;
        }

        // ---------------------------------------------------------------------
        // Auto-trigger by interactor range
        // ---------------------------------------------------------------------

        private IEnumerator AutoPickupLoop()
        {
            // One pass per frame, because the loop yields null before each pass. The disabled
            // branch also clears pending grabs, so drops submitted earlier are no longer
            // auto-grabbed once the feature is off.
            while (true)
            {
                yield return null;
                if (s_enabled == null || !s_enabled.Value)
                {
                    s_scannerAnnounced = false;
                    if (s_pendingGrabs.Count > 0) ClearPendingGrabs();
                }
                else if (!IsCommandQueueLoaded())
                {
                    if (!s_scannerAnnounced)
                    {
                        s_scannerAnnounced = true;
                        LogInfo("waiting — CommandQueue assembly not found yet");
                    }
                }
                else
                {
                    if (!s_scannerAnnounced)
                    {
                        s_scannerAnnounced = true;
                        LogStatus("scanner active — looking for essences in range");
                        try
                        {
                            // The queues are read first, so the description names the bridge they resolved.
                            string queuesNow = QueueSummary(SnapshotQueues(GetLiveMainQueues()));
                            LogInfo("queue bridge → " + s_bridgeDescription + " | queues now: " + queuesNow);
                        }
                        catch (Exception ex)
                        {
                            LogWarn("queue bridge announcement failed: " + ex.Message);
                        }
                    }
                    try
                    {
                        // Any exception from the tick is logged with its stack and the loop
                        // continues, so a persistent fault is logged again every frame.
                        TryAutoPickup();
                    }
                    catch (Exception ex)
                    {
                        LogWarn("AutoPickup tick failed: " + ex.Message + "\n" + (ex.StackTrace ?? "(no stack trace)"));
                    }
                }
            }
        }

        /// <summary>
        /// One scan pass: find the local interactor, serve pending ground grabs, then look for
        /// in-range command essences and spend at most one on a matching queue head. When nothing
        /// is triggered, a diagnostic status is built and logged only if it changed.
        /// </summary>
        private static void TryAutoPickup()
        {
            Interactor interactor;
            string failReason;
            if (!GetLocalInteractor(out interactor, out failReason))
            {
                LogStatus("waiting — " + failReason);
                return;
            }
            if (interactor == null || interactor.gameObject == null)
            {
                LogStatus("waiting — Interactor reference is stale (respawn / scene change?)");
                return;
            }
            CharacterBody localBody = ResolveLocalBody();
            // Pending grabs are served before the essence scan, so a drop from an earlier trigger
            // can be picked up in the same tick that may trigger another essence.
            TryGrabPending(interactor);

            // Example: a maxInteractionDistance of 3 and a bonus of 0 give 3 + 0 + 0.1 = 3.1 m; a
            // reported distance below 1 is raised to 1, giving 1.1 m.
            float range = Mathf.Max(interactor.maxInteractionDistance, 1f) + (s_rangeBonus?.Value ?? 0f) + 0.1f;
            Vector3 origin = interactor.transform.position;

            // drop cooldown entries of destroyed essences
            foreach (GameObject key in new List<GameObject>(s_triggerCooldown.Keys))
            {
                // Destroyed essences compare equal to null through Unity's overload; the keys are
                // copied first because the dictionary can't be changed while it is enumerated.
                if (key == null) s_triggerCooldown.Remove(key);
            }

            GameObject panelPrefab = GetCommandPanelPrefab();
            if (panelPrefab == null)
            {
                LogStatus("enabled, but the command cube prefab is not loaded yet — nothing to do");
                return;
            }

            PickupPickerController[] pickers;
            try
            {
                // FindObjectsOfType returns only active objects, and the activeInHierarchy check
                // below filters again.
                pickers = UnityEngine.Object.FindObjectsOfType<PickupPickerController>();
            }
            catch (Exception ex)
            {
                LogStatus("error while scanning for essences: " + ex.Message);
                return;
            }

            int inRange = 0;
            bool triggered = false;
            PickupPickerController firstInRange = null;
            // One snapshot serves the whole pass; that is enough because the loop stops after the
            // first essence it triggers.
            List<LiveTierInfo> queues = SnapshotQueues(GetLiveMainQueues());
            foreach (PickupPickerController picker in pickers)
            {
                // Only pickers that use the command cube's panel prefab count, which keeps other
                // picker interactables out of the scan.
                if (picker == null || !picker.gameObject.activeInHierarchy || picker.panelPrefab != panelPrefab) continue;
                if (Vector3.Distance(origin, picker.transform.position) > range) continue;
                inRange++;
                if (firstInRange == null) firstInRange = picker;

                float cooldownUntil;
                // An essence on cooldown still counts toward inRange and firstInRange, so the
                // status reflects it while it waits.
                if (s_triggerCooldown.TryGetValue(picker.gameObject, out cooldownUntil) && Time.time < cooldownUntil) continue;

                ItemTier? tier = null;
                PickupIndex head = PickupIndex.none;
                // The first tier, in White, Green, Red order, whose head the essence offers is
                // chosen; for example, if both the White and the Red heads are offered, the White
                // head is used.
                foreach (LiveTierInfo info in queues)
                {
                    if (info.count == 0 || info.head == PickupIndex.none) continue;
                    bool offered = false;
                    try
                    {
                        offered = picker.IsChoiceAvailable(info.head);
                    }
                    catch { }
                    if (offered)
                    {
                        tier = info.tier;
                        head = info.head;
                        break;
                    }
                }
                if (!tier.HasValue || picker == null || picker.gameObject == null) continue;

                // The cooldown is set before any attempt, so even a failed direct grant waits one
                // second before the same essence is tried again.
                s_triggerCooldown[picker.gameObject] = Time.time + TRIGGER_COOLDOWN_SECONDS;
                s_activityUntil = Time.time + ACTIVE_WINDOW_SECONDS;

                bool granted = false;
                // The direct grant runs only while hosting; clients always take the classic
                // interaction.
                if (NetworkServer.active)
                {
                    // Falls back to a CharacterBody on the interactor's own GameObject when no
                    // local body was resolved.
                    CharacterBody body = localBody ?? (interactor != null ? interactor.GetComponent<CharacterBody>() : null);
                    if (body == null || body.inventory == null)
                    {
                        LogWarn("direct grant skipped (local CharacterBody not resolved) — falling back to the classic path");
                    }
                    else
                    {
                        granted = TryDirectGrant(picker.gameObject, body, tier.Value, head);
                    }
                }

                if (!granted)
                {
                    LogInfo("using classic path (reason: " + (NetworkServer.active ? "direct grant returned false" : "not hosting / client") + ")");
                    try
                    {
                        // On success, the chosen head is recorded as a pending grab below so
                        // TryGrabPending can pick up the matching ground drop on later ticks.
                        interactor.AttemptInteraction(picker.gameObject);
                    }
                    catch (Exception ex)
                    {
                        // A throwing essence is held back for three seconds instead of one, and
                        // the loop moves on to other essences in range during the same pass.
                        s_triggerCooldown[picker.gameObject] = Time.time + TRIGGER_RETRY_BACKOFF_SECONDS;
                        string failingFrame = "";
                        string stack = ex.StackTrace ?? "";
                        int newline = stack.IndexOf('\n');
                        if (newline > 0) failingFrame = stack.Substring(0, newline).Trim();
                        LogWarn("trigger attempt on the essence threw (" + ex.GetType().Name + ": " + ex.Message + ") — a hook from another mod is likely crashing the display pipeline; retrying this cube in a few seconds." + (failingFrame != "" ? " Failing frame: " + failingFrame : ""));
                        continue;
                    }
                    // Realtime is used so the ten-second expiry in TryGrabPending counts real
                    // seconds and isn't stretched by pauses or time scale.
                    s_pendingGrabs.Add(new PendingGrab { index = head, createdRealtime = Time.realtimeSinceStartup });
                    LogInfo("Auto-picked up a command essence (classic path) — submitting queued item " + head + " (" + TierName(tier.Value) + "); will force-grab it off the ground");
                }
                // Stopping after the first trigger limits each tick to one essence, so heads
                // consumed by that trigger are re-read from fresh queues on the next tick.
                triggered = true;
                break;
            }

            if (triggered) return;

            // The status is rebuilt every untriggered tick, but LogStatus writes it only when its
            // text differs from the last status.
            StringBuilder status = new StringBuilder();
            status.Append("waiting — ").Append(inRange).Append(" essence(s) in interact range");
            int queuedTotal = 0;
            List<string> queuedParts = new List<string>();
            foreach (LiveTierInfo info in queues)
            {
                if (info.count > 0)
                {
                    queuedTotal += info.count;
                    queuedParts.Add(TierName(info.tier) + "=" + info.count);
                }
            }
            if (queuedParts.Count == 0)
            {
                status.Append("; QUEUES ARE EMPTY (bridge: ").Append(s_bridgeDescription).Append(" — add items first: Tab → Command Queue → click item buttons)");
            }
            else
            {
                status.Append(" [queues: ").Append(string.Join(", ", queuedParts)).Append("] (bridge: ").Append(s_bridgeDescription).Append(')');
            }

            // The detailed cube and head comparison is added only when an essence is in range and
            // at least one queue holds items.
            if (firstInRange != null && queuedTotal > 0)
            {
                status.Append(". cube: ").Append(DescribeCube(firstInRange, 5));
                List<string> heads = new List<string>();
                foreach (LiveTierInfo info in queues)
                {
                    if (info.count == 0 || info.head == PickupIndex.none) continue;
                    bool offered = false;
                    try
                    {
                        offered = firstInRange.IsChoiceAvailable(info.head);
                    }
                    catch { }
                    heads.Add(TierName(info.tier) + " head=" + info.head + (offered ? " MATCH" : " not offered"));
                }
                status.Append("; your heads: ").Append(string.Join("; ", heads));

                List<ItemTier> cubeTiers = GetCubeTiers(firstInRange);
                HashSet<ItemTier> queuedTiers = new HashSet<ItemTier>();
                foreach (LiveTierInfo info in queues)
                {
                    if (info.count > 0) queuedTiers.Add(info.tier);
                }
                // The hint appears only when the essence offers at least one tier and none of its
                // tiers has queued items.
                if (!cubeTiers.Any(t => queuedTiers.Contains(t)) && cubeTiers.Count > 0)
                {
                    status.Append(". NOTE: this essence only offers ").Append(string.Join("/", cubeTiers.Select(TierName)))
                        .Append(" item(s), but you queued: ").Append(string.Join("/", queuedTiers.Select(TierName)))
                        .Append(" — queue an item of the essence's color (or wait for a matching essence)");
                }
            }

            string pending = PendingSummary();
            // PendingSummary returns null when nothing is pending, so the suffix is left out
            // entirely.
            if (pending != null) status.Append("; awaiting ground item(s): ").Append(pending);
            LogStatus(status.ToString());
        }

        /// <summary>
        /// Only the three tiers in ALL_TIERS get names; every other tier is shown as "?".
        /// </summary>
        private static string TierName(ItemTier tier)
        {
            switch (tier)
            {
                case ItemTier.Tier1: return "White";
                case ItemTier.Tier2: return "Green";
                case ItemTier.Tier3: return "Red";
                default: return "?";
            }
        }

        /// <summary>
        /// Tries the first local user's cached body, then its master's body, then the bodies or
        /// masters of ClientScene's local players; returns null if none resolves.
        /// </summary>
        private static CharacterBody ResolveLocalBody()
        {
            try
            {
                LocalUser localUser = LocalUserManager.GetFirstLocalUser();
                if (localUser != null)
                {
                    if (localUser.cachedBodyObject != null)
                    {
                        CharacterBody body = localUser.cachedBodyObject.GetComponent<CharacterBody>();
                        if (body != null) return body;
                    }
                    if (localUser.cachedMasterObject != null)
                    {
                        CharacterMaster master = localUser.cachedMasterObject.GetComponent<CharacterMaster>();
                        CharacterBody body = master != null ? master.GetBody() : null;
                        if (body != null) return body;
                    }
                }
            }
            catch { }

            try
            {
                foreach (UnityEngine.Networking.PlayerController player in ClientScene.localPlayers)
                {
                    if (player == null || player.gameObject == null) continue;
                    CharacterBody body = player.gameObject.GetComponent<CharacterBody>();
                    if (body != null) return body;
                    CharacterMaster master = player.gameObject.GetComponent<CharacterMaster>();
                    CharacterBody masterBody = master != null ? master.GetBody() : null;
                    if (masterBody != null) return masterBody;
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Looks for an interactor on the first local user's body and master objects, then on
        /// ClientScene's local players, then on any NetworkIdentity marked as the local player. On
        /// success, failReason is left as "unknown", and callers read it only after a false return.
        /// </summary>
        private static bool GetLocalInteractor(out Interactor interactor, out string failReason)
        {
            interactor = null;
            failReason = "unknown";
            try
            {
                LocalUser localUser = LocalUserManager.GetFirstLocalUser();
                if (localUser != null)
                {
                    foreach (GameObject go in new GameObject[] { localUser.cachedBodyObject, localUser.cachedMasterObject })
                    {
                        if (go == null) continue;
                        interactor = FindInteractor(go);
                        if (interactor != null) return true;
                    }
                }
            }
            catch { }

            try
            {
                List<UnityEngine.Networking.PlayerController> players = ClientScene.localPlayers;
                if (players != null)
                {
                    for (int i = 0; i < players.Count; i++)
                    {
                        UnityEngine.Networking.PlayerController player = players[i];
                        if (player == null || player.gameObject == null) continue;
                        interactor = FindInteractor(player.gameObject);
                        if (interactor != null) return true;
                    }
                }
            }
            catch { }

            try
            {
                foreach (NetworkIdentity identity in UnityEngine.Object.FindObjectsOfType<NetworkIdentity>())
                {
                    // Only objects whose NetworkIdentity reports isLocalPlayer are considered, so
                    // other players' interactors are never used.
                    if (identity == null || !identity.isLocalPlayer || identity.gameObject == null) continue;
                    interactor = FindInteractor(identity.gameObject);
                    if (interactor != null) return true;
                }
            }
            catch { }

            failReason = "no local player found (tried LocalUserManager, ClientScene.localPlayers, NetworkIdentity scan) — not in a run yet?";
            return false;
        }

        private static Interactor FindInteractor(GameObject playerObject)
        {
            try
            {
                // Checks the object itself, then the body of a CharacterMaster on it, then the
                // object's children; any exception yields null.
                Interactor interactor = playerObject.GetComponent<Interactor>();
                if (interactor != null) return interactor;
                CharacterMaster master = playerObject.GetComponent<CharacterMaster>();
                CharacterBody body = master != null ? master.GetBody() : null;
                if (body != null)
                {
                    interactor = body.GetComponent<Interactor>();
                    if (interactor != null) return interactor;
                    interactor = body.GetComponentInChildren<Interactor>();
                    if (interactor != null) return interactor;
                }
                return playerObject.GetComponentInChildren<Interactor>();
            }
            catch
            {
                return null;
            }
        }

        // ---------------------------------------------------------------------
        // Pending ground-item grabs
        // ---------------------------------------------------------------------

        private static void TryGrabPending(Interactor interactor)
        {
            // Matches ground drops with the items submitted through the classic path and interacts
            // with the nearest available one for each pending entry.
            if (interactor == null || interactor.gameObject == null) return;
            // Uses the same clock as PendingGrab.createdRealtime so the age comparison below is
            // consistent.
            float now = Time.realtimeSinceStartup;

            // expire stale entries
            for (int e = s_pendingGrabs.Count - 1; e >= 0; e--)
            {
                // Example: an entry created at 100.0 s is removed at 110.5 s because 10.5 exceeds
                // the 10 s timeout; the loop runs backwards so RemoveAt doesn't skip entries.
                if (now - s_pendingGrabs[e].createdRealtime > PENDING_GRAB_TIMEOUT_SECONDS) s_pendingGrabs.RemoveAt(e);
            }
            foreach (GameObject claimed in new List<GameObject>(s_claimedPickups))
            {
                // Claims on destroyed drops are released, so the claimed set only holds drops that
                // still exist.
                if (claimed == null) s_claimedPickups.Remove(claimed);
            }
            if (s_pendingGrabs.Count == 0) return;

            GenericPickupController[] drops;
            try
            {
                drops = UnityEngine.Object.FindObjectsOfType<GenericPickupController>();
            }
            catch { return; }
            if (drops.Length == 0) return;

            // Iterating backwards keeps RemoveAt(i) and Insert(i) from shifting the lower indices
            // that are still to be processed.
            for (int i = s_pendingGrabs.Count - 1; i >= 0; i--)
            {
                PickupIndex wanted = s_pendingGrabs[i].index;
                GenericPickupController drop = null;
                float bestDistance = float.MaxValue;
                foreach (GenericPickupController candidate in drops)
                {
                    // Already claimed drops are skipped, so two pending entries for the same index
                    // pick up two different drops.
                    if (candidate == null || !candidate.gameObject.activeInHierarchy || s_claimedPickups.Contains(candidate.gameObject)) continue;
                    if (candidate.pickupIndex != wanted) continue;
                    bool available = false;
                    try
                    {
                        // Only drops that report Available for this interactor are eligible; a
                        // failing check counts as unavailable.
                        available = candidate.GetInteractability(interactor) == Interactability.Available;
                    }
                    catch { }
                    if (!available) continue;
                    float d = Vector3.Distance(interactor.transform.position, candidate.transform.position);
                    if (d >= bestDistance) continue;
                    bestDistance = d;
                    drop = candidate;
                }
                if (drop == null || drop.gameObject == null) continue;
                // The drop is claimed and the entry removed before interacting, so later entries
                // in this pass can't select the same drop.
                s_claimedPickups.Add(drop.gameObject);
                s_pendingGrabs.RemoveAt(i);
                try
                {
                    interactor.AttemptInteraction(drop.gameObject);
                    LogInfo("force-picked up chosen item " + wanted + " (pending left: " + s_pendingGrabs.Count + ")");
                }
                catch (Exception ex)
                {
                    s_claimedPickups.Remove(drop.gameObject);
                    // A failed interaction releases the claim and puts the entry back at its old
                    // position with a fresh timestamp, which restarts its ten-second timeout.
                    s_pendingGrabs.Insert(i, new PendingGrab { index = wanted, createdRealtime = now });
                    LogWarn("force-pickup of " + wanted + " failed: " + ex.Message + "\n" +
                            (ex.StackTrace ?? "(no stack trace)"));
                }
            }
        }

        /// <summary>
        /// Empties both collections together so no claim outlives the pending grabs it was made
        /// for.
        /// </summary>
        private static void ClearPendingGrabs()
        {
            s_pendingGrabs.Clear();
            s_claimedPickups.Clear();
        }

        private static string PendingSummary()
        {
            if (s_pendingGrabs.Count == 0) return null;
            List<string> names = new List<string>();
            foreach (IGrouping<PickupIndex, PendingGrab> g in s_pendingGrabs.GroupBy(p => p.index))
            {
                // Entries for the same index are merged into one name with a count; for example,
                // two pending entries for X and one for Y give "X x2, Y".
                names.Add(g.Key + (g.Count() > 1 ? " x" + g.Count() : ""));
            }
            return string.Join(", ", names);
        }

        // Snapshot of one tier's queue: its length and head item.
        private struct LiveTierInfo
        {
            public ItemTier tier;
            public int count;
            /// <summary>
            /// PickupIndex.none when the tier is empty or its first entry couldn't be read.
            /// </summary>
            public PickupIndex head;
        }

        // A queued item submitted through the classic path, awaiting its ground drop.
        private struct PendingGrab
        {
            public PickupIndex index;
            /// <summary>
            /// Time.realtimeSinceStartup at submission, or at the latest failed force-pickup,
            /// compared against PENDING_GRAB_TIMEOUT_SECONDS.
            /// </summary>
            public float createdRealtime;
        }
    }
}
