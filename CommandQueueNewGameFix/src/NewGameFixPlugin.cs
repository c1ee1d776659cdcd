using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using RoR2;
using RoR2.UI;
using UnityEngine;
using UnityEngine.UI;

namespace CommandQueueNewGameFix
{
    // Soft-depends on CommandQueue: if it is present it is loaded first.
    [BepInPlugin("com.ror2modding.commandqueue-newgamefix", "CommandQueue.NewGameFix", VERSION)]
    [BepInDependency("com.calrator.commandqueue", BepInDependency.DependencyFlags.SoftDependency)]
    public class NewGameFixPlugin : BaseUnityPlugin
    {
        // Pickups whose async view has been handed an asset reference.
        private static readonly HashSet<GameObject> s_asyncAssigned = new HashSet<GameObject>();

        public const string VERSION = "1.0.3";

        public static NewGameFixPlugin Instance { get; private set; }

        private static ManualLogSource s_logger;

        // PickupDef.GetIconAODR(bool, Action<Sprite>, Action<Sprite>):
        // resolves iconSprite from the addressables pool. Only present on game builds
        // that use the async icon pipeline.
        private static MethodInfo s_getIconAODR;
        private static bool s_newIconPipeline;

        // Session flags.
        private static bool s_backfillStarted; // one background backfill per session
        private static int s_backfilledCount;
        private static bool s_backfillDone;
        private static HUD s_hud;
        private static Transform s_container; // cached CommandQueueContainer
        private static Sprite s_lockIcon;     // cached lock icon
        private static bool s_repairActive;   // one repair coroutine per session

        public void Awake()
        {
            Instance = this;
            s_logger = Logger;

            DetectFeatures();
            LogInfo($"Loaded v{VERSION} (async icon pipeline: {s_newIconPipeline})");
        }

        private void DetectFeatures()
        {
            s_getIconAODR = typeof(PickupDef).GetMethod("GetIconAODR", BindingFlags.Public | BindingFlags.Instance, null, new[] { typeof(bool), typeof(Action<Sprite>), typeof(Action<Sprite>) }, null);
            s_newIconPipeline = s_getIconAODR != null;
        }

        public void OnEnable()
        {
            if (!s_newIconPipeline)
            {
                // Game build without the async icon pipeline: nothing to repair. Stay idle.
                LogInfo("This game build does not use the async icon pipeline — nothing to fix. Staying idle.");
                return;
            }

            Run.onRunStartGlobal += OnRunStart;
            // This also runs once at enable, outside OnRunStart, so a run already in progress is
            // covered.
            StartCoroutine(WatchForCommandQueueUI());
        }

        public void OnDisable()
        {
            Run.onRunStartGlobal -= OnRunStart;
        }

        // Resets the per-session state, then starts the background backfill for
        // still-empty PickupDefs and a watcher that refills empty CommandQueue buttons
        // once CommandQueue has built its UI for this run.
        private void OnRunStart(Run run)
        {
            s_backfillStarted = false;
            s_backfillDone = false;
            s_backfilledCount = 0;
            // AsyncImage objects from the previous run are forgotten, so the new run's slots can
            // be assigned again.
            s_asyncAssigned.Clear();
            StartCoroutine(EnsureBackfill());
            StartCoroutine(WatchForCommandQueueUI());
        }

        private IEnumerator EnsureBackfill()
        {
            // The flag is reset in OnRunStart, so the backfill runs at most once per run.
            if (s_backfillStarted) yield break;
            s_backfillStarted = true;

            Queue<PickupDef> todo = new Queue<PickupDef>();
            foreach (PickupDef def in PickupCatalog.allPickups)
            {
                // A pickup that already has iconSprite is skipped. Only empty ones are resolved,
                // so a sprite set earlier is never replaced.
                if (def != null && !def.iconSprite) todo.Enqueue(def);
            }
            LogInfo($"Backfill: {todo.Count} pickup(s) without a direct icon sprite");

            // At most 32 synchronous resolves run per frame. For example, 100 empty pickups take 4
            // frames: 32, 32, 32 and then 4.
            const int perFrame = 32;
            while (todo.Count > 0)
            {
                for (int i = 0; i < perFrame && todo.Count > 0; i++)
                {
                    // Each resolve blocks the main thread until the sprite has loaded.
                    if (TryResolveIcon(todo.Dequeue())) s_backfilledCount++;
                }
                yield return null;
            }

            // RepairOneButton reads this flag. Once it is set, buttons stop resolving icons
            // themselves.
            s_backfillDone = true;
            LogInfo($"Backfill done: resolved {s_backfilledCount} icon(s)");

            // If CommandQueue's UI is already up, fix the buttons that had to wait for this.
            if (FindContainer()) StartCoroutine(RepairPass());
        }

        // Resolves one pickup's sprite from the addressables pool and stores it on the PickupDef.
        private static bool TryResolveIcon(PickupDef def)
        {
            try
            {
                // The arguments match the (bool, Action<Sprite>, Action<Sprite>) signature checked
                // in DetectFeatures. The returned handle is reached through reflection and blocked
                // on with WaitForCompletion.
                object op = s_getIconAODR.Invoke(def, new object[] { true, null, null });
                if (op == null) return false;
                Sprite sprite = op.GetType().GetMethod("WaitForCompletion").Invoke(op, null) as Sprite;
                if (sprite != null)
                {
                    def.iconSprite = sprite;
                    return true;
                }
            }
            catch (Exception ex)
            {
                LogWarn($"Failed to resolve icon for '{def?.internalName}': {ex.Message}");
            }
            return false;
        }

        // ------------------------------------------------------------------
        // Icon repair: find empty buttons in the CommandQueue UI and fill them.
        // ------------------------------------------------------------------

        // Waits for the HUD, then for CommandQueue's container under it.
        // Only CommandQueue builds that container, so if it never shows up,
        // CommandQueue simply isn't installed.
        private IEnumerator WatchForCommandQueueUI()
        {
            // The HUD only exists in runs; give up after 120 attempts one second apart.
            int attempts = 0;
            // Each missing HUD costs one second, so the wait is about 120 seconds at most. A HUD
            // cached from an earlier run that has since been destroyed counts as missing, so the
            // loop looks for the new one.
            while (!s_hud && attempts++ < 120)
            {
                HUD found = FindObjectOfType<HUD>();
                if (found != null) s_hud = found;
                else yield return new WaitForSeconds(1f);
            }
            if (!s_hud)
            {
                LogInfo("No HUD found — CommandQueue UI is not active, repair pass disabled.");
                yield break;
            }

            attempts = 0;
            // The container is polled 240 times, half a second apart, so about 120 seconds in all.
            while (!FindContainer() && attempts++ < 240)
            {
                yield return new WaitForSeconds(0.5f);
            }
            if (!FindContainer()) yield break;

            LogInfo("CommandQueue container found, starting icon repair.");
            StartCoroutine(RepairPass());
        }

        // Locates the container CommandQueue builds under the HUD and caches it.
        private bool FindContainer()
        {
            // The cached Transform is checked with Unity's null test. A destroyed container
            // compares as null, so the lookup runs again.
            if (s_container != null) return true;

            // GameObject.Find only finds active objects. The HUD tree search is the fallback.
            GameObject byName = GameObject.Find("CommandQueueContainer"); // exact name
            if (byName != null) { s_container = byName.transform; return true; }

            Transform found;
            if (s_hud != null && FindChildByName(s_hud.transform, "CommandQueueContainer", out found))
            {
                s_container = found;
                return true;
            }
            return false;
        }

        // Long-lived repair pass: repairs every empty button it can find, including icons
        // that only become available later. Stops after more than 30 consecutive frames
        // without a single change.
        private IEnumerator RepairPass()
        {
            // The flag is cleared in finally, so a stopped or finished pass lets a later trigger
            // start a new one.
            if (s_repairActive) yield break; // only one repair pass per session
            s_repairActive = true;
            int totalFixed = 0;
            try
            {
                int idleFrames = 0;
                // 14400 iterations at most. Waits on a missing container take one second each and
                // also count toward the cap.
                for (int frame = 0; frame < 14400; frame++) // hard cap
                {
                    if (!FindContainer())
                    {
                        // The cache is cleared so the next FindContainer call searches again
                        // instead of returning the old Transform.
                        s_container = null; // container is gone — find it again
                        yield return new WaitForSeconds(1f);
                        continue;
                    }

                    int fixedCount = RepairAllIcons();
                    totalFixed += fixedCount;
                    if (fixedCount == 0)
                    {
                        // The pass ends on the 31st frame in a row with no assignment.
                        if (++idleFrames > 30) break;
                        yield return null;
                    }
                    else
                    {
                        idleFrames = 0;
                        yield return null;
                    }
                }
            }
            finally
            {
                s_repairActive = false;
            }
            LogInfo($"IconFix repair finished: {totalFixed} button icon(s) assigned");
        }

        // Fills every still-empty button under the container and returns how many icons
        // were assigned. Children of the container named "<tier>QueueContainer" hold the
        // buttons of one item tier.
        private int RepairAllIcons()
        {
            int fixedCount = 0;
            foreach (Transform tierObj in s_container)
            {
                if (!tierObj.name.EndsWith("QueueContainer")) continue;
                // For example, "TierBQueueContainer" gives "TierB". That name must parse as an
                // ItemTier, or the child is skipped.
                string tierName = tierObj.name.Substring(0, tierObj.name.Length - "QueueContainer".Length);
                ItemTier tier;
                if (!Enum.TryParse(tierName, out tier)) continue;

                // Item grid = the GridLayoutGroup child with the most MPButtons.
                Transform grid = tierObj;
                // If no GridLayoutGroup child has any buttons, grid stays the tier container
                // itself.
                int best = 0;
                foreach (Transform child in tierObj)
                {
                    if (child.GetComponent<GridLayoutGroup>() == null) continue;
                    int n = child.GetComponentsInChildren<MPButton>(true).Length;
                    if (n > best) { best = n; grid = child; }
                }

                // Build the candidate image list from the Icon children of the grid's
                // MPButtons. Fall back to a full recursive Icon search when none are found.
                List<Image> items = null;
                try
                {
                    MPButton[] btns = grid.GetComponentsInChildren<MPButton>(true);
                    if (btns.Length > 0)
                    {
                        items = new List<Image>();
                        foreach (MPButton b in btns)
                        {
                            // Buttons whose parent is the tier container are not slots, so they do
                            // not take a position in the mapping.
                            if (b.transform.parent == tierObj) continue; // skip buttons directly under the tier container
                            Image img = GetButtonIconImage(b);
                            if (img != null) items.Add(img);
                        }
                    }
                }
                catch { items = null; }
                if (items == null || items.Count == 0)
                {
                    items = new List<Image>();
                    CollectIconImages(tierObj, items);
                }
                if (items.Count == 0) continue;

                PickupIndex[] options = GetItemOptionsForTier(tier);
                // With no options for this tier, its slots are left as they are. RepairPass calls
                // this again on the next frame.
                if (options == null || options.Length == 0) continue;

                // Diagnostics: pickup count vs. the slot count. A duplicate inside the
                // pickup list would break the positional mapping below — log it.
                try
                {
                    // Distinct uses PickupIndex equality. A duplicate shifts every later slot onto
                    // the wrong pickup.
                    int dupes = options.Length - options.Distinct().Count();
                    PickupDef first = PickupCatalog.GetPickupDef(options[0]);
                    PickupDef last = PickupCatalog.GetPickupDef(options[options.Length - 1]);
                    LogInfo($"Tier {tier}: grid images={items.Count}, items={options.Length}" +
                            (dupes > 0 ? $"  *** {dupes} duplicate(s) in the item list ***" : "") +
                            $", first='{first?.internalName}', last='{last?.internalName}'");
                }
                catch { }

                // Slot i is filled from options[i], so the grid's button order has to match the
                // order of the pickup list. A slot past the end of either list stays untouched.
                for (int i = 0; i < items.Count && i < options.Length; i++)
                {
                    Image img = items[i];
                    // Only null sprites are filled. A slot that already shows any sprite,
                    // including one set on an earlier frame, is never overwritten.
                    if (img == null || img.sprite != null) continue;

                    PickupDef pickupDef = PickupCatalog.GetPickupDef(options[i]);
                    if (RepairOneButton(img, pickupDef)) fixedCount++;
                }
            }
            return fixedCount;
        }

        // The slot icon is the "Icon" child registered in the button's ChildLocator.
        private static Image GetButtonIconImage(MPButton button)
        {
            try
            {
                ChildLocator loc = button.GetComponent<ChildLocator>();
                if (loc == null) return null;
                Transform icon = loc.FindChild("Icon");
                return icon?.GetComponent<Image>();
            }
            catch { return null; }
        }

        // Repairs one empty button image and returns true when an icon was assigned.
        private static bool RepairOneButton(Image img, PickupDef pickupDef)
        {
            // A null def returns false, so the slot stays empty and is tried again on the next
            // frame.
            if (pickupDef == null) return false; // pickups not available yet — retried later

            // A grayish color tint (g below 0.6, or r ≈ b with r < 0.7) marks a slot
            // that is not available — use the lock icon.
            if (img.color.g < 0.6f || (Mathf.Abs(img.color.r - img.color.b) < 0.01f && img.color.r < 0.7f))
            {
                Sprite lockIconSprite = GetLockIcon();
                if (lockIconSprite != null) { img.sprite = lockIconSprite; return true; }
                // If the lock icon failed to load, a null result is not cached, so every call
                // tries to load it again.
                return false; // lock icon missing — leave the slot empty
            }

            // Slots with an AsyncImage get the asset reference / direct sprite handed over once.
            GameObject go = img.gameObject;
            AsyncImage asyncImage;
            if (go.TryGetComponent(out asyncImage))
            {
                // Each AsyncImage gets the reference only once per run, because the set is cleared
                // in OnRunStart. Without this check, a slot still loading would be reassigned
                // every frame and keep counting as fixed, so RepairPass would never reach its idle
                // limit.
                if (s_asyncAssigned.Contains(go)) return false; // assigned before, still empty
                asyncImage.SetAssetOrDirectReference(pickupDef.iconSpriteReference, pickupDef.iconSprite);
                s_asyncAssigned.Add(go);
                return true;
            }

            // Resolve the sprite now if the background backfill has not finished yet.
            if (s_backfillDone || ResolveIconNow(pickupDef))
            {
                Sprite sprite = pickupDef.iconSprite;
                if (sprite != null) { img.sprite = sprite; return true; }
            }
            return false;
        }

        private static bool ResolveIconNow(PickupDef def)
        {
            if (!s_newIconPipeline) return false;
            return TryResolveIcon(def);
        }

        // Lock icon for grayish slots; loaded once and cached.
        private static Sprite GetLockIcon()
        {
            if (s_lockIcon != null) return s_lockIcon;
            // The first non-null load is cached. Calls after that return it without loading again.
            try { s_lockIcon = LegacyResourcesAPI.Load<Sprite>("Textures/MiscIcons/texUnlockIcon"); }
            catch (Exception ex) { LogWarn($"Could not load lock icon: {ex.Message}"); }
            return s_lockIcon;
        }

        // Positional mapping: the buttons of one tier container are matched in order
        // against this list — the tier's transmutation group, or else all items of the tier.
        private static PickupIndex[] GetItemOptionsForTier(ItemTier tier)
        {
            try
            {
                // The transmutation group of the tier's pickup comes first. The item catalog is
                // used only when that group is null or empty.
                PickupIndex[] group = PickupTransmutationManager.GetGroupFromPickupIndex(PickupCatalog.FindPickupIndex(tier));
                if (group != null && group.Length > 0) return group;

                // This keeps catalog order and drops items that have no pickup, so positions line
                // up only with the slots the UI actually built.
                return ItemCatalog.allItems
                    .Select(ItemCatalog.GetItemDef)
                    .Where(itemDef => itemDef != null && itemDef.tier == tier)
                    .Select(itemDef => PickupCatalog.FindPickupIndex(itemDef.itemIndex))
                    .Where(pickupIndex => pickupIndex != PickupIndex.none)
                    .ToArray();
            }
            catch (Exception ex)
            {
                LogWarn($"GetItemOptionsForTier({tier}) failed: {ex.Message}");
                return null;
            }
        }

        // Collects every Image on a child named "Icon".
        private static void CollectIconImages(Transform root, List<Image> result)
        {
            foreach (Transform child in root)
            {
                if (child.name == "Icon")
                {
                    Image img = child.GetComponent<Image>();
                    if (img != null) result.Add(img);
                }
                // The search recurses into every child, including an Icon itself, so nested Icon
                // images are collected in depth-first order.
                CollectIconImages(child, result);
            }
        }

        private static bool FindChildByName(Transform root, string name, out Transform result)
        {
            result = null;
            foreach (Transform child in root)
            {
                if (child.name == name) { result = child; return true; }
                // This is a depth-first search that returns the first match found.
                if (FindChildByName(child, name, out result)) return true;
            }
            return false;
        }

        // ------------------------------------------------------------------

        private static void LogInfo(string msg) => s_logger?.LogInfo(msg);
        private static void LogWarn(string msg) => s_logger?.LogWarning(msg);
    }
}
