/*
 * Adds sandbox features to the game. Awake binds the settings, registers the mod as client-side,
 * applies this assembly's Harmony patches, hooks SimulPicks if it is loaded, and creates a
 * persistent object holding the SandboxController. Start registers a mod menu whose toggles write
 * straight into the static config entries. The patches send Esc presses, map loads and player
 * deaths to the controller first. Data moves between these parts through the static config
 * entries, SandboxController.Instance, SandboxController.InSandbox and
 * SandboxController.CurrentMapKey.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnboundLib;
using UnboundLib.Utils.UI;
using UnityEngine;
using UnityEngine.Events;

namespace BetterSandbox
{
    [BepInDependency("com.willis.rounds.unbound")]
    [BepInDependency("pykess.rounds.plugins.moddingutils")]
    [BepInDependency("io.olavim.rounds.rwf", BepInDependency.DependencyFlags.SoftDependency)]
    // Optional: SimulPicks is switched off while in sandbox.
    [BepInDependency("com.redredrain.rounds.simulpicks", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInProcess("Rounds.exe")]
    [BepInPlugin(Guid, Name, Version)]
    public class BetterSandboxPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also used as the Harmony instance id and as the id passed to Unbound's client-side
        /// registration.
        /// </summary>
        public const string Guid = "com.bravilin.rounds.bettersandbox";
        public const string Name = "BetterSandbox";
        public const string Version = "2.2.5";

        /// <summary>
        /// Assigned in Awake, so SimulPicksGuard can log through it only after Awake has run.
        /// </summary>
        internal static BepInEx.Logging.ManualLogSource Log;

        /// <summary>
        /// Static so the patch classes can read the settings without holding the plugin instance;
        /// each is assigned once, in Awake.
        /// </summary>
        internal static ConfigEntry<KeyCode> MenuKey;
        internal static ConfigEntry<bool> SwitchMapWhenOneLeft;
        internal static ConfigEntry<bool> RandomCardEveryone;
        internal static ConfigEntry<bool> RandomCardLosers;
        internal static ConfigEntry<bool> KeepScoreWhenOneLeft;
        internal static ConfigEntry<bool> RoundPick;
        internal static ConfigEntry<bool> RoundCardEveryone;
        internal static ConfigEntry<bool> RoundCardLosers;

        private void Awake()
        {
            Log = Logger;

            // Bind returns the value already stored in the config file when the entry exists; F2
            // is used only when it does not.
            MenuKey = Config.Bind("Keys", "SandboxMenu", KeyCode.F2, "Sandbox only: opens and closes the sandbox menu.");

            SwitchMapWhenOneLeft = Config.Bind("Rounds", "SwitchMapWhenOneLeft", false,
                "Sandbox: when only one player (or team) is left standing, load a new map and bring everyone back.");

            KeepScoreWhenOneLeft = Config.Bind("Rounds", "KeepScoreWhenOneLeft", false,
                "Sandbox: when only one player (or team) is left standing, they win a point, like a normal game (points, rounds, victory). The score is kept while this is off.");

            RandomCardEveryone = Config.Bind("Rounds", "RandomCardForEveryoneWhenOneLeft", false,
                "Sandbox: every time only one player (or team) is left standing, everyone gets a random card.");
            RandomCardLosers = Config.Bind("Rounds", "RandomCardForLosersWhenOneLeft", false,
                "Sandbox: every time only one player (or team) is left standing, everyone who lost gets a random card.");

            // These three round-won options describe their effect only with KeepScoreWhenOneLeft
            // on; nothing here enforces that link.
            RoundPick = Config.Bind("Rounds", "CardPickWhenARoundIsWon", false,
                "Sandbox, with KeepScoreWhenOneLeft on: when a player wins a round, everyone who lost picks a card, like a normal game.");
            RoundCardEveryone = Config.Bind("Rounds", "RandomCardForEveryoneWhenARoundIsWon", false,
                "Sandbox, with KeepScoreWhenOneLeft on: when a player wins a round, everyone gets a random card.");
            RoundCardLosers = Config.Bind("Rounds", "RandomCardForLosersWhenARoundIsWon", false,
                "Sandbox, with KeepScoreWhenOneLeft on: when a player wins a round, everyone who lost gets a random card.");

            Unbound.RegisterClientSideMod(Guid);

            var harmony = new Harmony(Guid);
            // Applies every [HarmonyPatch]-attributed class in this assembly: the Esc, map-load
            // and player-death patches. SimulPicksGuard has no attribute, so it is patched by hand
            // on the next call.
            harmony.PatchAll(typeof(BetterSandboxPlugin).Assembly);

            // SimulPicks stays out while we're in sandbox.
            SimulPicksGuard.Install(harmony);

            // The host is kept across scene loads, so the controller and its state survive map
            // changes.
            var host = new GameObject(Name);
            DontDestroyOnLoad(host);
            host.AddComponent<SandboxController>();

            Logger.LogInfo($"{Name} {Version} loaded. In sandbox: {MenuKey.Value} = sandbox menu.");
        }

        private void Start()
        {
            // BuildMenu fills the menu's page; the click action passed before it does nothing.
            Unbound.RegisterMenu(Name, () => { }, BuildMenu, null, true);
        }

        private static void BuildMenu(GameObject menu)
        {
            // The out text component is discarded each time, and the number is the font size;
            // blank texts act as spacers.
            MenuHandler.CreateText(Name, menu, out var _, 60);
            MenuHandler.CreateText(" ", menu, out var _, 20);

            KeyButton("Sandbox Menu Key", MenuKey, menu);
            MenuHandler.CreateText("click it, then press the new key (Esc cancels)", menu, out var _, 20);

            MenuHandler.CreateText(" ", menu, out var _, 30);
            MenuHandler.CreateText("When one player is left (offline sandbox)", menu, out var _, 35);
            // Each toggle writes its entry as soon as it changes, so code that reads .Value sees
            // the new setting at once.
            MenuHandler.CreateToggle(SwitchMapWhenOneLeft.Value, "Switch Map", menu,
                v => SwitchMapWhenOneLeft.Value = v, 40);
            MenuHandler.CreateToggle(RandomCardEveryone.Value, "Everyone Gets A Random Card", menu,
                v => RandomCardEveryone.Value = v, 40);
            MenuHandler.CreateToggle(RandomCardLosers.Value, "Losers Get A Random Card", menu,
                v => RandomCardLosers.Value = v, 40);
            MenuHandler.CreateToggle(KeepScoreWhenOneLeft.Value, "Keep Score", menu,
                v => KeepScoreWhenOneLeft.Value = v, 40);

            MenuHandler.CreateText("When a player wins a round (Keep Score on)", menu, out var _, 30);
            MenuHandler.CreateToggle(RoundPick.Value, "Card Pick Phase", menu,
                v => RoundPick.Value = v, 35);
            MenuHandler.CreateToggle(RoundCardEveryone.Value, "Everyone Gets A Random Card", menu,
                v => RoundCardEveryone.Value = v, 35);
            MenuHandler.CreateToggle(RoundCardLosers.Value, "Losers Get A Random Card", menu,
                v => RoundCardLosers.Value = v, 35);
        }

        /// <summary>
        /// Makes a button that rebinds a key: a click shows a prompt and asks the controller to
        /// capture the next key into the entry, and the callback then shows the new key.
        /// </summary>
        private static void KeyButton(string label, ConfigEntry<KeyCode> entry, GameObject menu)
        {
            // The closures capture this variable before it is assigned, which is why each use is
            // null-checked.
            TMPro.TextMeshProUGUI tmp = null;
            var holder = MenuHandler.CreateButton($"{label}: {entry.Value}", menu, () =>
            {
                if (tmp != null) tmp.text = $"{label}: press a key...";
                SandboxController.Instance?.CaptureKey(entry, () =>
                {
                    if (tmp != null) tmp.text = $"{label}: {entry.Value}";
                });
            }, 30, false);
            // Inactive children are included, so the label is found even while the menu is hidden.
            tmp = holder.GetComponentInChildren<TMPro.TextMeshProUGUI>(true);
        }
    }

    // Esc is closing a sandbox menu, so don't also open the game's pause menu.
    [HarmonyPatch(typeof(EscapeMenuHandler), "Update")]
    internal static class EscapeMenuHandler_Update_Patch
    {
        /// <summary>
        /// Runs before other prefixes on this method. Returning false skips the game's Update for
        /// this frame, so the same Esc press that closes the hub does not also open the pause menu.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        private static bool Prefix()
        {
            var sandbox = SandboxController.Instance;
            // Takes over only when all three hold: a controller exists, Esc went down this frame,
            // and the hub is open.
            if (sandbox == null || !Input.GetKeyDown(KeyCode.Escape) || !sandbox.HubOpen)
                return true;

            sandbox.CloseHub();
            return false;
        }
    }

    // Keeps SimulPicks' pick-phase coroutines from running while we're in sandbox.
    internal static class SimulPicksGuard
    {
        private const string SimulPicksGuid = "com.redredrain.rounds.simulpicks";

        /// <summary>
        /// Filled only when SimulPicks and its State type are found; otherwise they stay null and
        /// ResetIfActive does nothing.
        /// </summary>
        private static System.Reflection.FieldInfo phaseActive;
        private static System.Reflection.FieldInfo localPickActive;
        private static System.Reflection.MethodInfo hardReset;

        internal static void Install(Harmony harmony)
        {
            // Without the plugin in the chainloader, nothing is patched and no reflection handles
            // are set.
            if (!BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey(SimulPicksGuid))
                return;

            // Each type is looked up by name and may come back null; the loop below handles a null
            // type per hook.
            var state = AccessTools.TypeByName("EveryonePicks.State");
            var leaverResilience = AccessTools.TypeByName("EveryonePicks.LeaverResilience");
            var plugin = AccessTools.TypeByName("EveryonePicks.EveryonePicksPlugin");

            var hooks = new[]
            {
                new KeyValuePair<Type, string>(state, "OnPickStart"),
                new KeyValuePair<Type, string>(state, "Barrier"),
                new KeyValuePair<Type, string>(leaverResilience, "ArmWatchdog"),
                new KeyValuePair<Type, string>(plugin, "Announce"),
            };

            // One prefix is shared by all four hooks, registered at first priority.
            var prefix = new HarmonyMethod(typeof(SimulPicksGuard), nameof(SkipInSandbox)) { priority = Priority.First };
            int patched = 0;
            foreach (var hook in hooks)
            {
                var method = hook.Key != null ? AccessTools.Method(hook.Key, hook.Value) : null;
                // SkipInSandbox assigns an IEnumerator to __result, so only methods with that
                // return type are patched; anything else is skipped with a warning.
                if (method == null || method.ReturnType != typeof(System.Collections.IEnumerator))
                {
                    BetterSandboxPlugin.Log.LogWarning($"SimulPicks has changed: couldn't find {hook.Key?.Name ?? "?"}.{hook.Value}, so it may still act in sandbox.");
                    continue;
                }
                try
                {
                    harmony.Patch(method, prefix: prefix);
                    patched++;
                }
                catch (Exception ex)
                {
                    BetterSandboxPlugin.Log.LogWarning($"Couldn't keep SimulPicks' {hook.Value} out of sandbox: {ex.Message}");
                }
            }

            // These handles are read even if some patches failed, since ResetIfActive needs only
            // the fields and HardReset.
            if (state != null)
            {
                phaseActive = AccessTools.Field(state, "phaseActive");
                localPickActive = AccessTools.Field(state, "localPickActive");
                hardReset = AccessTools.Method(state, "HardReset", new[] { typeof(string) });
            }

            // The count reports the hooks that were actually patched; for example, if Announce is
            // missing, this logs 3 of its 4.
            BetterSandboxPlugin.Log.LogInfo($"SimulPicks found: it stays out of sandbox ({patched} of its 4 hooks do nothing there).");
        }

        /// <summary>
        /// Outside sandbox this returns true and the original runs. Inside sandbox the original is
        /// skipped and its caller gets an empty enumerator, so a coroutine started from it ends at
        /// its first step.
        /// </summary>
        private static bool SkipInSandbox(ref System.Collections.IEnumerator __result)
        {
            if (!SandboxController.InSandbox) return true;
            __result = Nothing();
            return false;
        }

        private static System.Collections.IEnumerator Nothing()
        {
            yield break;
        }

        // If SimulPicks is still in a pick phase when we enter sandbox, reset it.
        internal static void ResetIfActive()
        {
            try
            {
                // Either flag being set counts as an active pick phase. Both are read as static
                // bool fields, and any reflection or cast error falls through to the catch and is
                // logged only at debug level.
                bool active = (phaseActive != null && (bool)phaseActive.GetValue(null))
                           || (localPickActive != null && (bool)localPickActive.GetValue(null));
                if (active && hardReset != null)
                {
                    // HardReset is static and takes a reason string.
                    hardReset.Invoke(null, new object[] { "BetterSandbox: entering sandbox" });
                    BetterSandboxPlugin.Log.LogInfo("SimulPicks was still in a pick phase; reset it for sandbox.");
                }
            }
            catch (Exception ex)
            {
                BetterSandboxPlugin.Log.LogDebug($"SimulPicks reset: {ex.Message}");
            }
        }
    }

    // Remembers the scene of the map being loaded, unless the level menu is drawing its previews.
    [HarmonyPatch(typeof(MapManager), "RPCA_LoadLevel")]
    internal static class MapManager_RPCA_LoadLevel_Patch
    {
        /// <summary>
        /// Harmony fills this parameter by name, so it must stay named sceneName to match the
        /// original method.
        /// </summary>
        private static void Prefix(string sceneName)
        {
            var levelMenu = ToggleLevelMenuHandler.instance;
            // The level menu loads levels to draw its previews, and skipping those keeps
            // CurrentMapKey on the map being played.
            if (levelMenu != null && levelMenu.isDrawingLevels)
                return;
            SandboxController.CurrentMapKey = sceneName;
        }
    }

    // Lets the sandbox handle a player's death first; the game's own handling is skipped when it did.
    [HarmonyPatch(typeof(GM_Test), "PlayerDied")]
    internal static class GM_Test_PlayerDied_Patch
    {
        /// <summary>
        /// OnPlayerDied returning true means the sandbox handled the death, so GM_Test.PlayerDied
        /// is skipped. With no controller, or a false result, the game handles the death as usual.
        /// </summary>
        private static bool Prefix(Player player)
        {
            var sandbox = SandboxController.Instance;
            if (sandbox != null && sandbox.OnPlayerDied(player))
                return false;
            return true;
        }
    }
}
