// Usage: dotnet run --project example -- [--client] ITEM...
// Loads CommandQueue and both plug-ins, starts a run, turns AutoPickup on with its button, queues the
// named items through CommandQueue's buttons, places one essence per item beside the player, and
// prints the inventory, the queues and every CommandQueue button's icon.
using System;
using System.Linq;
using BepInEx.Bootstrap;
using CommandQueue;
using CommandQueueAutoPickup;
using CommandQueueNewGameFix;
using RoR2;
using RoR2.UI;
using StandIns;
using UnityEngine;
using UnityEngine.UI;

bool client = args.Contains("--client");
string[] items = args.Where(a => a != "--client").ToArray();

Chainloader.Start(typeof(CommandQueuePlugin), typeof(AutoPickupPlugin), typeof(NewGameFixPlugin));
GameHost.StartRun(GameHost.DefaultItems, GameHost.DefaultLacking, client);
GameHost.Advance(2.5f);
GameHost.Click("CQAutoPickupToggle");
for (int i = 0; i < items.Length; i++)
{
    GameHost.Click(items[i]);
    GameHost.PlaceEssence(PickupCatalog.GetPickupDef(GameHost.Pickup(items[i])).itemTier, new Vector3(1f + 0.5f * i, 0f, 0f));
}
GameHost.Advance(5f);

Inventory inventory = LocalUserManager.GetFirstLocalUser().cachedMasterObject.GetComponent<Inventory>();
Console.WriteLine("Inventory: " + string.Join(", ", ItemCatalog.allItems.Where(i => inventory.GetItemCount(i) > 0)
    .Select(i => ItemCatalog.GetItemDef(i).name + " x" + inventory.GetItemCount(i))));
Console.WriteLine("Queues: " + string.Join(", ", QueueManager.mainQueues.Select(q => q.Key + "=" + q.Value.Count)));
foreach (MPButton button in GameObject.Find("CommandQueueContainer").GetComponentsInChildren<MPButton>(true))
{
    Console.WriteLine("Button " + button.name + ": icon " + (button.GetComponent<ChildLocator>().FindChild("Icon").GetComponent<Image>().sprite?.name ?? "(none)"));
}
