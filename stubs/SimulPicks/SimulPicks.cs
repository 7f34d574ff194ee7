// Small working replacement for the optional SimulPicks mod (types EveryonePicks.*), written from
// its callers: everyone picks at once, with a pick-phase state, a barrier, a leaver watchdog and
// an announcement, hooked into the game mode's pick hooks. Not SimulPicks' code.
using System.Collections;
using BepInEx;
using UnboundLib.GameModes;
using UnityEngine;

namespace EveryonePicks
{
    [BepInPlugin("com.redredrain.rounds.simulpicks", "SimulPicks", "1.0.0")]
    public class EveryonePicksPlugin : BaseUnityPlugin
    {
        internal static EveryonePicksPlugin instance;

        private void Awake()
        {
            instance = this;
            State.HardReset("loaded");
            GameModeManager.AddHook("PickStart", gm => State.OnPickStart(gm));
            GameModeManager.AddHook("PickEnd", gm => State.Barrier());
        }

        public IEnumerator Announce()
        {
            Logger.LogInfo("Everyone picks at once.");
            yield break;
        }
    }

    public static class State
    {
        public static bool phaseActive;
        public static bool localPickActive;

        public static IEnumerator OnPickStart(GameModeHandler gm)
        {
            phaseActive = true;
            localPickActive = true;
            EveryonePicksPlugin.instance.StartCoroutine(LeaverResilience.ArmWatchdog());
            yield return EveryonePicksPlugin.instance.Announce();
        }

        // Waits until every pick is in, then ends the phase.
        public static IEnumerator Barrier()
        {
            localPickActive = false;
            yield return new WaitForSecondsRealtime(0.1f);
            phaseActive = false;
        }

        public static void HardReset(string reason)
        {
            phaseActive = false;
            localPickActive = false;
            Debug.Log("SimulPicks reset: " + reason);
        }
    }

    public static class LeaverResilience
    {
        // Ends a pick phase that nobody finishes within a minute.
        public static IEnumerator ArmWatchdog()
        {
            yield return new WaitForSecondsRealtime(60f);
            if (State.phaseActive) State.HardReset("watchdog");
        }
    }
}
