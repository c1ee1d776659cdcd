// Stand-in for the game's own start-up and stage set-up: the one set of set-up calls that the
// example and the tests share (start a run from a list of items, place command essences, click a
// button, advance the frame clock). Not the game.
using System.Collections.Generic;
using System.Linq;
using RoR2;
using RoR2.Artifacts;
using RoR2.UI;
using TMPro;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.EventSystems;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace StandIns
{
    public static class GameHost
    {
        public const string LockIconPath = "Textures/MiscIcons/texUnlockIcon";

        // Three items per tier; the example leaves DefaultLacking out of the run.
        public static readonly (string name, ItemTier tier)[] DefaultItems =
        {
            ("Bandage", ItemTier.Tier1), ("Boots", ItemTier.Tier1), ("Lens", ItemTier.Tier1),
            ("Feather", ItemTier.Tier2), ("Magnet", ItemTier.Tier2), ("Shield", ItemTier.Tier2),
            ("Clock", ItemTier.Tier3), ("Crown", ItemTier.Tier3), ("Halo", ItemTier.Tier3),
        };
        public const string DefaultLacking = "Boots";

        public static void Advance(float seconds) { PlayerLoop.Advance(seconds); }

        // Ends the previous run (its objects are destroyed), fills the catalogs, brings up the player,
        // HUD and camera, then raises Run.onRunStartGlobal. A client run does not host the game.
        public static Run StartRun(IList<(string name, ItemTier tier)> items, string lacking, bool client)
        {
            if (CommandArtifactManager.commandCubePrefab == null) LoadGameAssets();
            NetworkServer.active = !client;
            foreach (GameObject go in GameObject.all.ToArray())
            {
                if (go.inScene && go.transform.parent == null && !go.keepOnLoad) Object.Destroy(go);
            }
            SceneManager.activeSceneName = "stage";

            ItemCatalog.itemDefs = items.Select((item, i) => new ItemDef { name = item.name, tier = item.tier, itemIndex = (ItemIndex)i }).ToArray();
            PickupCatalog.pickupDefs = ItemCatalog.itemDefs.Select(ItemPickup).ToArray();
            PickupTransmutationManager.groups = PickupCatalog.pickupDefs.GroupBy(d => d.itemTier)
                .Select(g => g.Select(d => d.pickupIndex).ToArray()).ToArray();

            Run run = new GameObject("Run").AddComponent<Run>();
            foreach (ItemDef def in ItemCatalog.itemDefs.Where(d => d.name != lacking)) run.availableItems.Add(def.itemIndex);

            CharacterMaster master = new GameObject("PlayerMaster").AddComponent<CharacterMaster>();
            master.inventory = master.gameObject.AddComponent<Inventory>();
            CharacterBody body = new GameObject("PlayerBody").AddComponent<CharacterBody>();
            body.master = master;
            body.inventory = master.inventory;
            body.gameObject.AddComponent<Interactor>();
            master.body = body;

            HUD hud = new GameObject("HUD").AddComponent<HUD>();
            hud.scoreboardPanel = Child("ScoreboardPanel", hud.transform);
            hud.mainContainer = Child("MainContainer", hud.transform);
            CameraRigController cam = new GameObject("CameraRig").AddComponent<CameraRigController>();
            cam.hud = hud;
            new GameObject("EventSystem").AddComponent<EventSystem>();
            LocalUserManager.firstLocalUser = new LocalUser { cachedBodyObject = body.gameObject, cachedMasterObject = master.gameObject, cameraRigController = cam };

            Run.Begin(run);
            return run;
        }

        public static PickupIndex Pickup(string name) { return PickupCatalog.pickupDefs.First(d => d.internalName == name).pickupIndex; }

        // A command essence that offers the run's items of one tier.
        public static PickupPickerController PlaceEssence(ItemTier tier, Vector3 position)
        {
            GameObject essence = Object.Instantiate(CommandArtifactManager.commandCubePrefab, null);
            essence.transform.position = position;
            PickupPickerController picker = essence.GetComponent<PickupPickerController>();
            picker.options = PickupCatalog.pickupDefs.Where(d => d.itemTier == tier && Run.instance.IsItemAvailable(d.itemIndex))
                .Select(d => new PickupPickerController.Option { pickup = new UniquePickup { pickupIndex = d.pickupIndex }, available = true }).ToArray();
            return picker;
        }

        // Clicks the active button of that name.
        public static void Click(string buttonName) { GameObject.Find(buttonName).GetComponent<Button>().onClick.Invoke(); }

        private static PickupDef ItemPickup(ItemDef item)
        {
            string icon = "tex" + item.name + "Icon";
            Addressables.assets[icon] = new Sprite(icon);
            return new PickupDef
            {
                pickupIndex = new PickupIndex((int)item.itemIndex),
                internalName = item.name,
                itemIndex = item.itemIndex,
                itemTier = item.tier,
                iconSpriteReference = new AssetReferenceT<Sprite>(icon),
                attemptGrant = (ref PickupDef.GrantContext context) =>
                {
                    context.body.inventory.GiveItem(item.itemIndex);
                    context.shouldNotify = true;
                },
            };
        }

        // The command cube and its picker panel (with a labelled CancelButton) as prefabs, and the lock icon.
        private static void LoadGameAssets()
        {
            Addressables.assets[LockIconPath] = new Sprite("texUnlockIcon");
            GameObject panel = new GameObject("PickupPickerPanel");
            panel.AddComponent<PickupPickerPanel>();
            GameObject cancel = Child("CancelButton", panel.transform);
            cancel.AddComponent<HGButton>();
            Child("Label", cancel.transform).AddComponent<TextMeshProUGUI>().text = "Cancel";
            GameObject cube = new GameObject("CommandCube");
            cube.AddComponent<NetworkUIPromptController>();
            cube.AddComponent<PickupPickerController>().panelPrefab = panel.AsPrefab();
            CommandArtifactManager.commandCubePrefab = cube.AsPrefab();
        }

        private static GameObject Child(string name, Transform parent)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(parent);
            return go;
        }
    }
}
