// Stand-in for the CommandQueue mod that both plug-ins extend: its queues (QueueManager), its
// OnDisplayBegin hook that submits the queued item an opened essence offers, and its queue UI
// under the HUD's scoreboard panel. Written from what the plug-ins read; not the mod.
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using RoR2;
using RoR2.UI;
using UnityEngine;
using UnityEngine.UI;

namespace CommandQueue
{
    public static class QueueManager
    {
        public class QueueEntry
        {
            public PickupIndex pickupIndex;
        }

        // One queue per tier, the same instance for the whole process.
        public static readonly Dictionary<ItemTier, List<QueueEntry>> mainQueues = new Dictionary<ItemTier, List<QueueEntry>>
        {
            { ItemTier.Tier1, new List<QueueEntry>() },
            { ItemTier.Tier2, new List<QueueEntry>() },
            { ItemTier.Tier3, new List<QueueEntry>() },
        };

        public static void Enqueue(PickupIndex pickupIndex)
        {
            mainQueues[PickupCatalog.GetPickupDef(pickupIndex).itemTier].Add(new QueueEntry { pickupIndex = pickupIndex });
        }

        public static void Pop(ItemTier tier) { mainQueues[tier].RemoveAt(0); }
    }

    [BepInPlugin("com.queueauthor.commandqueue", "CommandQueue", "1.0.0")]
    public class CommandQueuePlugin : BaseUnityPlugin
    {
        private static readonly Color Unavailable = new Color(0.3f, 0.3f, 0.3f);

        public void Awake()
        {
            Run.onRunStartGlobal += OnRunStart;
            On.RoR2.PickupPickerController.OnDisplayBegin += SubmitQueuedChoice;
        }

        private static void SubmitQueuedChoice(On.RoR2.PickupPickerController.orig_OnDisplayBegin orig, PickupPickerController self, NetworkUIPromptController nupc, LocalUser localUser, CameraRigController cam)
        {
            foreach (KeyValuePair<ItemTier, List<QueueManager.QueueEntry>> queue in QueueManager.mainQueues)
            {
                if (queue.Value.Count == 0 || !self.IsChoiceAvailable(queue.Value[0].pickupIndex)) continue;
                PickupIndex head = queue.Value[0].pickupIndex;
                QueueManager.Pop(queue.Key);
                self.SubmitChoice(head);
                return;
            }
            orig(self, nupc, localUser, cam);
        }

        // A new run starts with empty queues and a new queue UI.
        private static void OnRunStart(Run run)
        {
            foreach (List<QueueManager.QueueEntry> queue in QueueManager.mainQueues.Values) queue.Clear();
            HUD hud = FindObjectOfType<HUD>();
            Transform container = Child("CommandQueueContainer", hud.scoreboardPanel.transform);
            foreach (ItemTier tier in QueueManager.mainQueues.Keys)
            {
                Transform grid = Child("Grid", Child(tier + "QueueContainer", container));
                grid.gameObject.AddComponent<GridLayoutGroup>();
                foreach (ItemDef item in ItemCatalog.allItems.Select(ItemCatalog.GetItemDef).Where(d => d.tier == tier))
                {
                    PickupDef pickup = PickupCatalog.GetPickupDef(PickupCatalog.FindPickupIndex(item.itemIndex));
                    Transform button = Child(pickup.internalName, grid);
                    Image icon = Child("Icon", button).gameObject.AddComponent<Image>();
                    icon.sprite = pickup.iconSprite;
                    if (!run.IsItemAvailable(item.itemIndex)) icon.color = Unavailable;
                    button.gameObject.AddComponent<ChildLocator>().transformPairs = new[] { new ChildLocator.NameTransformPair { name = "Icon", transform = icon.transform } };
                    button.gameObject.AddComponent<MPButton>().onClick.AddListener(() => QueueManager.Enqueue(pickup.pickupIndex));
                }
            }
        }

        private static Transform Child(string name, Transform parent)
        {
            Transform child = new GameObject(name).transform;
            child.SetParent(parent);
            return child;
        }
    }
}
