// Stand-in for the game (RoR2, RoR2.Artifacts): item and pickup catalogs, tier groups, the run,
// the local user with body and master, interaction, command essences and dropped pickups.
// Plain, written from what the plug-ins call; not the game.
using System;
using System.Collections.Generic;
using System.Linq;
using RoR2.UI;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace RoR2
{
    public enum ItemTier { Tier1, Tier2, Tier3, Lunar, Boss, NoTier }

    public enum ItemIndex { None = -1 }

    public class ItemDef
    {
        public string name;
        public ItemTier tier;
        public ItemIndex itemIndex;
    }

    public static class ItemCatalog
    {
        internal static ItemDef[] itemDefs = new ItemDef[0];

        public static IEnumerable<ItemIndex> allItems { get { return itemDefs.Select(d => d.itemIndex); } }

        public static ItemDef GetItemDef(ItemIndex index) { return index >= 0 && (int)index < itemDefs.Length ? itemDefs[(int)index] : null; }
    }

    public struct PickupIndex : IEquatable<PickupIndex>
    {
        public static readonly PickupIndex none = new PickupIndex(-1);
        public readonly int value;

        public PickupIndex(int value) { this.value = value; }

        public static bool operator ==(PickupIndex a, PickupIndex b) { return a.value == b.value; }
        public static bool operator !=(PickupIndex a, PickupIndex b) { return a.value != b.value; }
        public bool Equals(PickupIndex other) { return value == other.value; }
        public override bool Equals(object obj) { return obj is PickupIndex other && Equals(other); }
        public override int GetHashCode() { return value; }
        public override string ToString() { return PickupCatalog.GetPickupDef(this)?.internalName ?? "None"; }
    }

    public struct UniquePickup
    {
        public PickupIndex pickupIndex;
    }

    public class PickupDef
    {
        public PickupIndex pickupIndex;
        public string internalName;
        public ItemIndex itemIndex;
        public ItemTier itemTier;
        public Sprite iconSprite;
        public AssetReferenceT<Sprite> iconSpriteReference;
        public AttemptGrantDelegate attemptGrant;

        public delegate void AttemptGrantDelegate(ref GrantContext context);

        public struct GrantContext
        {
            public CharacterBody body;
            public Vector3 position;
            public Quaternion rotation;
            public UniquePickup uniquePickup;
            public bool shouldNotify;
        }

        // The async icon pipeline: a handle that loads the icon from the asset store.
        public AsyncOperationHandle<Sprite> GetIconAODR(bool loadNow, Action<Sprite> onLoaded, Action<Sprite> onFailed)
        {
            return iconSpriteReference.LoadAssetAsync();
        }
    }

    public static class PickupCatalog
    {
        internal static PickupDef[] pickupDefs = new PickupDef[0];

        public static IEnumerable<PickupDef> allPickups { get { return pickupDefs; } }

        public static PickupDef GetPickupDef(PickupIndex index) { return index.value >= 0 && index.value < pickupDefs.Length ? pickupDefs[index.value] : null; }

        public static PickupIndex FindPickupIndex(ItemIndex itemIndex)
        {
            return pickupDefs.FirstOrDefault(d => d.itemIndex == itemIndex)?.pickupIndex ?? PickupIndex.none;
        }

        // This catalog holds item pickups only, none that stands for a whole tier.
        public static PickupIndex FindPickupIndex(ItemTier tier) { return PickupIndex.none; }
    }

    public static class PickupTransmutationManager
    {
        internal static PickupIndex[][] groups = new PickupIndex[0][];

        public static PickupIndex[] GetGroupFromPickupIndex(PickupIndex index) { return groups.FirstOrDefault(g => g.Contains(index)); }
    }

    public static class LegacyResourcesAPI
    {
        public static T Load<T>(string path) where T : UnityEngine.Object { return Addressables.LoadAssetAsync<T>(path).WaitForCompletion(); }
    }

    public class Run : MonoBehaviour
    {
        public static event Action<Run> onRunStartGlobal;
        internal readonly HashSet<ItemIndex> availableItems = new HashSet<ItemIndex>();

        public static Run instance { get; private set; }

        public bool IsItemAvailable(ItemIndex index) { return availableItems.Contains(index); }

        internal static void Begin(Run run)
        {
            instance = run;
            onRunStartGlobal?.Invoke(run);
        }
    }

    public class LocalUser
    {
        public GameObject cachedBodyObject;
        public GameObject cachedMasterObject;
        public CameraRigController cameraRigController;
    }

    public static class LocalUserManager
    {
        internal static LocalUser firstLocalUser;

        public static LocalUser GetFirstLocalUser() { return firstLocalUser; }
    }

    public class CameraRigController : MonoBehaviour
    {
        public HUD hud;
    }

    public class Inventory : MonoBehaviour
    {
        private readonly Dictionary<ItemIndex, int> stacks = new Dictionary<ItemIndex, int>();

        public void GiveItem(ItemIndex index, int count = 1) { stacks[index] = GetItemCount(index) + count; }

        public int GetItemCount(ItemIndex index) { return stacks.TryGetValue(index, out int count) ? count : 0; }
    }

    public class CharacterMaster : MonoBehaviour
    {
        internal CharacterBody body;
        public Inventory inventory;

        public CharacterBody GetBody() { return body; }
    }

    public class CharacterBody : MonoBehaviour
    {
        public enum PickupClass { Item, Equipment }

        public Inventory inventory;
        public CharacterMaster master;

        // The game's pickup effects (sound, stats refresh) have no stand-in.
        public void OnPickup(PickupClass pickupClass) { }
    }

    public enum Interactability { Disabled, ConditionsNotMet, Available }

    public interface IInteractable
    {
        Interactability GetInteractability(Interactor activator);
        void OnInteractionBegin(Interactor activator);
    }

    public class Interactor : MonoBehaviour
    {
        public float maxInteractionDistance = 3f;

        public void AttemptInteraction(GameObject target)
        {
            IInteractable interactable = target != null ? target.GetComponent<IInteractable>() : null;
            if (interactable != null && interactable.GetInteractability(this) == Interactability.Available) interactable.OnInteractionBegin(this);
        }
    }

    public class NetworkUIPromptController : MonoBehaviour { }

    public class PickupDropTable : UnityEngine.Object { }

    // A dropped pickup; taking it grants it to the taker's body.
    public class GenericPickupController : MonoBehaviour, IInteractable
    {
        public PickupIndex pickupIndex;

        public static GenericPickupController CreatePickup(PickupIndex pickupIndex, Vector3 position)
        {
            GameObject go = new GameObject("GenericPickup");
            go.transform.position = position;
            GenericPickupController pickup = go.AddComponent<GenericPickupController>();
            pickup.pickupIndex = pickupIndex;
            return pickup;
        }

        public Interactability GetInteractability(Interactor activator) { return Interactability.Available; }

        public void OnInteractionBegin(Interactor activator)
        {
            PickupDef.GrantContext context = new PickupDef.GrantContext
            {
                body = activator.GetComponent<CharacterBody>(),
                position = transform.position,
                rotation = Quaternion.identity,
                uniquePickup = new UniquePickup { pickupIndex = pickupIndex }
            };
            PickupCatalog.GetPickupDef(pickupIndex).attemptGrant(ref context);
            if (context.shouldNotify) SendPickupMessage(context.body.master, context.uniquePickup, 1);
            Destroy(gameObject);
        }

        public static void SendPickupMessage(CharacterMaster master, UniquePickup pickup, int count)
        {
            Console.WriteLine("[Message] " + master.name + " picked up " + pickup.pickupIndex + " x" + count);
        }
    }

    // A command essence: opening it shows the picker panel, a choice drops that item.
    public class PickupPickerController : MonoBehaviour, IInteractable
    {
        public GameObject panelPrefab;
        public Option[] options = new Option[0];
        private GameObject panelInstance;
        private PickupPickerPanel panelInstanceController;
        private PickupDropTable excludedItemsDropTable;

        public struct Option
        {
            public UniquePickup pickup;
            public bool available;
        }

        public bool IsChoiceAvailable(PickupIndex pickupIndex) { return options.Any(o => o.available && o.pickup.pickupIndex == pickupIndex); }

        public Interactability GetInteractability(Interactor activator) { return Interactability.Available; }

        // Opening runs the display hooks, newest outermost, around the original.
        public void OnInteractionBegin(Interactor activator)
        {
            LocalUser user = LocalUserManager.GetFirstLocalUser();
            On.RoR2.PickupPickerController.Run((self, nupc, localUser, cam) => self.OnDisplayBegin(nupc, localUser, cam),
                this, GetComponent<NetworkUIPromptController>(), user, user?.cameraRigController);
        }

        private void OnDisplayBegin(NetworkUIPromptController nupc, LocalUser localUser, CameraRigController cam)
        {
            panelInstance = Instantiate(panelPrefab, cam.hud.mainContainer.transform);
            panelInstanceController = panelInstance.GetComponent<PickupPickerPanel>();
            panelInstanceController.pickerController = this;
            if (excludedItemsDropTable == null) excludedItemsDropTable = panelInstanceController.excludedItemsDropTable;
            panelInstanceController.SetPickupOptions(options);
            OnDestroyCallback.AddCallback(panelInstance, OnPanelDestroyed);
        }

        private void OnPanelDestroyed(OnDestroyCallback callback)
        {
            panelInstance = null;
            panelInstanceController = null;
        }

        // Drops the chosen item where the essence stands; the essence is used up.
        public void SubmitChoice(PickupIndex pickupIndex)
        {
            if (!IsChoiceAvailable(pickupIndex)) return;
            GenericPickupController.CreatePickup(pickupIndex, transform.position);
            Destroy(panelInstance);
            Destroy(gameObject);
        }
    }

    public class ChildLocator : MonoBehaviour
    {
        public NameTransformPair[] transformPairs = new NameTransformPair[0];

        public struct NameTransformPair
        {
            public string name;
            public Transform transform;
        }

        public Transform FindChild(string childName) { return transformPairs.FirstOrDefault(p => p.name == childName).transform; }
    }

    public class OnDestroyCallback : MonoBehaviour
    {
        private Action<OnDestroyCallback> callback;

        public static OnDestroyCallback AddCallback(GameObject gameObject, Action<OnDestroyCallback> callback)
        {
            OnDestroyCallback component = gameObject.AddComponent<OnDestroyCallback>();
            component.callback = callback;
            return component;
        }

        private void OnDestroy() { callback?.Invoke(this); }
    }
}

namespace RoR2.Artifacts
{
    public static class CommandArtifactManager
    {
        public static GameObject commandCubePrefab;
    }
}
