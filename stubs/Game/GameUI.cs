// Stand-in for the game's UI (RoR2.UI) and its generated hook events (On.RoR2): the HUD, the
// game's buttons, the picker panel, the async image, and the OnDisplayBegin hook chain.
// Plain, written from what the plug-ins call; not the game.
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Events;
using UnityEngine.UI;

namespace RoR2.UI
{
    public class HUD : MonoBehaviour
    {
        public GameObject scoreboardPanel;
        public GameObject mainContainer;
    }

    public class MPButton : Button { }

    public class HGButton : MPButton
    {
        public UnityEvent onSelect = new UnityEvent();
        public UnityEvent onDeselect = new UnityEvent();
    }

    public class LanguageTextMeshController : MonoBehaviour
    {
        public string token;
    }

    public class PickupPickerPanel : MonoBehaviour
    {
        public PickupPickerController pickerController;
        public PickupDropTable excludedItemsDropTable;

        public PickupPickerController.Option[] shownOptions { get; private set; }

        public void SetPickupOptions(PickupPickerController.Option[] options) { shownOptions = options; }
    }

    public class SettingsPanelController : MonoBehaviour
    {
        // The stand-in's panels open no dialog boxes.
        public void ToggleDialogBoxCreation(bool value) { }
    }

    // Shows a sprite in the Image beside it: a direct sprite at once, else the referenced asset a
    // moment later, once its load completes. A new call cancels a load still running.
    public class AsyncImage : MonoBehaviour
    {
        public void SetAssetOrDirectReference(AssetReferenceT<Sprite> reference, Sprite direct)
        {
            StopAllCoroutines();
            if (direct != null) GetComponent<Image>().sprite = direct;
            else StartCoroutine(Load(reference));
        }

        private IEnumerator Load(AssetReferenceT<Sprite> reference)
        {
            yield return new WaitForSeconds(0.2f);
            GetComponent<Image>().sprite = reference.LoadAssetAsync().WaitForCompletion();
        }
    }
}

namespace On.RoR2
{
    using global::RoR2;

    public static class PickupPickerController
    {
        public delegate void orig_OnDisplayBegin(global::RoR2.PickupPickerController self, NetworkUIPromptController nupc, LocalUser localUser, CameraRigController cam);
        public delegate void hook_OnDisplayBegin(orig_OnDisplayBegin orig, global::RoR2.PickupPickerController self, NetworkUIPromptController nupc, LocalUser localUser, CameraRigController cam);

        private static readonly List<hook_OnDisplayBegin> hooks = new List<hook_OnDisplayBegin>();

        public static event hook_OnDisplayBegin OnDisplayBegin
        {
            add { hooks.Add(value); }
            remove { hooks.Remove(value); }
        }

        // Each hook wraps the chain before it, so the newest hook runs outermost.
        internal static void Run(orig_OnDisplayBegin original, global::RoR2.PickupPickerController self, NetworkUIPromptController nupc, LocalUser localUser, CameraRigController cam)
        {
            orig_OnDisplayBegin chain = original;
            foreach (hook_OnDisplayBegin hook in hooks)
            {
                orig_OnDisplayBegin inner = chain;
                chain = (s, n, l, c) => hook(inner, s, n, l, c);
            }
            chain(self, nupc, localUser, cam);
        }
    }
}
