// Small working replacement for the UnboundLib mod, written from its callers: the mod plugin
// with its mod options menu, the card and level lists, networking to the host, the game-mode
// hooks and settings. Not UnboundLib's code.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using Photon.Pun;
using TMPro;
using UnboundLib.Utils;
using UnboundLib.Utils.UI;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace UnboundLib
{
    [BepInPlugin("com.willis.rounds.unbound", "UnboundLib", "3.2.0")]
    public class Unbound : BaseUnityPlugin
    {
        public static IDictionary<string, bool> lockInputBools = new Dictionary<string, bool>();
        private static GameObject modOptions, modList;

        private void Awake()
        {
            lockInputBools.Clear();
            CardManager.Load();
            LevelManager.Load();
            GameModes.GameModeManager.Load();
            gameObject.AddComponent<ToggleCardsMenuHandler>();
            gameObject.AddComponent<ToggleLevelMenuHandler>();
            BuildModOptions();
        }

        // Only matters for checking mods between players, which one machine has no need of.
        public static void RegisterClientSideMod(string GUID) { }

        // A button in the mod options menu; its menu is built on the first click.
        public static void RegisterMenu(string name, UnityAction buttonAction, Action<GameObject> guiAction, GameObject parentForMenu = null, bool showInPauseMenu = false)
        {
            var menu = Ui.Panel(modOptions.transform, name + "Menu");
            var content = Ui.Panel(menu.transform, "Content");
            Ui.Button(menu.transform, "BACK", () => { menu.SetActive(false); modList.SetActive(true); });
            menu.SetActive(false);
            bool built = false;
            Ui.Button(modList.transform, name, () =>
            {
                if (!built) { built = true; guiAction(content); }
                buttonAction?.Invoke();
                modList.SetActive(false);
                menu.SetActive(true);
            });
        }

        // The mod options menu, opened from the pause menu's MOD OPTIONS button.
        private static void BuildModOptions()
        {
            modOptions = new GameObject("ModOptions", typeof(RectTransform));
            modOptions.AddComponent<Canvas>();
            modList = Ui.Panel(modOptions.transform, "List");
            Ui.Button(modList.transform, "CLOSE", () => modOptions.SetActive(false));
            modOptions.SetActive(false);

            var resume = UIHandler.instance?.transform.Find("Canvas/EscapeMenu/Main/Group/Resume");
            if (resume == null) return;
            Ui.Button(resume.parent, "MOD OPTIONS", () =>
            {
                UIHandler.instance.GetComponentInChildren<EscapeMenuHandler>(true).ToggleEsc();
                modList.SetActive(true);
                modOptions.SetActive(true);
            });
        }
    }

    // Builds the plain UI pieces the replacement's menus are made of.
    internal static class Ui
    {
        internal static GameObject Panel(Transform parent, string name)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            return go;
        }

        internal static TextMeshProUGUI Text(Transform parent, string text, int fontSize = 30)
        {
            var t = Panel(parent, "Text").AddComponent<TextMeshProUGUI>();
            t.text = text;
            t.fontSize = fontSize;
            return t;
        }

        internal static GameObject Button(Transform parent, string label, UnityAction onClick)
        {
            var go = Panel(parent, label);
            go.AddComponent<Image>();
            var b = go.AddComponent<Button>();
            if (onClick != null) b.onClick.AddListener(onClick);
            Text(go.transform, label);
            return go;
        }
    }
}

namespace UnboundLib.Extensions
{
    public static class PlayerExtensions
    {
        public static int colorID(this Player player) => player.teamID;
    }
}

namespace UnboundLib.Networking
{
    [AttributeUsage(AttributeTargets.Method)]
    public class UnboundRPC : Attribute { }

    public static class NetworkingManager
    {
        // Sends the call to the other clients. On this one machine the other client is the
        // host, so the [UnboundRPC] method runs here as the master client.
        public static void RPC_Others(Type targetType, string methodName, params object[] data)
        {
            var method = targetType.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)
                .FirstOrDefault(m => m.Name == methodName && m.GetCustomAttribute<UnboundRPC>() != null);
            if (method == null) return;
            bool wasMaster = PhotonNetwork.IsMasterClient;
            PhotonNetwork.IsMasterClient = true;
            try { method.Invoke(null, data); }
            finally { PhotonNetwork.IsMasterClient = wasMaster; }
        }
    }
}

namespace UnboundLib.GameModes
{
    public class GameModeHandler
    {
        public Dictionary<string, object> Settings = new Dictionary<string, object>();
    }

    public static class GameModeManager
    {
        private static readonly Dictionary<string, GameModeHandler> handlers = new Dictionary<string, GameModeHandler>();
        private static readonly Dictionary<string, List<Func<GameModeHandler, IEnumerator>>> hooks = new Dictionary<string, List<Func<GameModeHandler, IEnumerator>>>();

        public static GameModeHandler CurrentHandler { get; private set; }

        internal static void Load()
        {
            handlers.Clear();
            hooks.Clear();
            handlers["Arms race"] = new GameModeHandler { Settings = { ["pointsToWinRound"] = 2, ["roundsToWinGame"] = 5 } };
            handlers["Sandbox"] = new GameModeHandler();
            CurrentHandler = handlers["Sandbox"];
        }

        public static GameModeHandler GetHandler(string id) => handlers.TryGetValue(id, out var h) ? h : null;

        public static void AddHook(string key, Func<GameModeHandler, IEnumerator> action)
        {
            if (!hooks.TryGetValue(key, out var list)) hooks[key] = list = new List<Func<GameModeHandler, IEnumerator>>();
            list.Add(action);
        }

        // Runs every hook registered under the key, one after the other.
        public static IEnumerator TriggerHook(string key)
        {
            if (!hooks.TryGetValue(key, out var list)) yield break;
            foreach (var hook in list.ToList()) yield return hook(CurrentHandler);
        }
    }
}
