// Stand-in for the engine's modules that the plug-ins use: UI (UnityEngine.UI, TMPro), events,
// the event system, networking flags and lists, the active scene, and the asset store behind
// asset references and their load handles. Plain, not the engine.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public class UnityEvent
    {
        private readonly List<UnityAction> listeners = new List<UnityAction>();

        public void AddListener(UnityAction call) { listeners.Add(call); }

        public void Invoke()
        {
            foreach (UnityAction call in listeners.ToArray()) call();
        }
    }
}

namespace UnityEngine.UI
{
    using UnityEngine.Events;

    public class Image : MonoBehaviour
    {
        public Sprite sprite;
        public Color color = Color.white;
    }

    public class Button : MonoBehaviour
    {
        public ButtonClickedEvent onClick = new ButtonClickedEvent();

        public class ButtonClickedEvent : UnityEvent { }
    }

    public class GridLayoutGroup : MonoBehaviour { }
}

namespace UnityEngine.EventSystems
{
    public class EventSystem : MonoBehaviour
    {
        public static EventSystem current { get; private set; }
        public GameObject currentSelectedGameObject { get; private set; }

        private void OnEnable() { current = this; }

        public void SetSelectedGameObject(GameObject selected) { currentSelectedGameObject = selected; }
    }
}

namespace UnityEngine.Networking
{
    public static class NetworkServer
    {
        // True while this process hosts the game; the host sets it.
        public static bool active;
    }

    public class PlayerController
    {
        public GameObject gameObject;
    }

    public static class ClientScene
    {
        public static List<PlayerController> localPlayers = new List<PlayerController>();
    }

    public class NetworkIdentity : MonoBehaviour
    {
        public bool isLocalPlayer;
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name;
    }

    public static class SceneManager
    {
        internal static string activeSceneName = "title";

        public static Scene GetActiveScene() { return new Scene { name = activeSceneName }; }
    }
}

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    public struct AsyncOperationHandle<T>
    {
        private readonly Func<T> load;

        internal AsyncOperationHandle(Func<T> load) { this.load = load; }

        // Blocks until the asset has loaded.
        public T WaitForCompletion() { return load(); }
    }
}

namespace UnityEngine.AddressableAssets
{
    using UnityEngine.ResourceManagement.AsyncOperations;

    public static class Addressables
    {
        // The asset store: every asset the game ships, by its key.
        internal static readonly Dictionary<string, Object> assets = new Dictionary<string, Object>();

        public static AsyncOperationHandle<T> LoadAssetAsync<T>(string key) where T : Object
        {
            return new AsyncOperationHandle<T>(() => assets.TryGetValue(key, out Object asset) ? asset as T : null);
        }
    }

    public class AssetReferenceT<T> where T : Object
    {
        public readonly string key;

        public AssetReferenceT(string key) { this.key = key; }

        public AsyncOperationHandle<T> LoadAssetAsync() { return Addressables.LoadAssetAsync<T>(key); }
    }
}

namespace TMPro
{
    public class TextMeshProUGUI : UnityEngine.MonoBehaviour
    {
        public string text;
    }
}
