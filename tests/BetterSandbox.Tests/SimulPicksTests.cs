/*
 * Checks that SimulPicks is kept inert inside the sandbox, and what happens when one of its hooks
 * cannot be located. The first test compares "pick" before and after "leave", then re-enters with
 * "sandbox" to see a live phase cleared. The second test hides one type from Harmony's
 * AccessTools.TypeByName while booting, then expects a warning and one fewer neutralized hook.
 */
using EveryonePicks;
using HarmonyLib;
using Xunit;

namespace BetterSandbox.Tests
{
    public class SimulPicksTests : Sandbox
    {
        public SimulPicksTests() : base("simulpicks") { }

        [Fact]
        public void HooksDoNothingInTheSandboxAndARunningPhaseIsResetOnEntering()
        {
            Assert.Contains("SimulPicks found: it stays out of sandbox (4 of its 4 hooks do nothing there).", Log);
            Do("pick", "wait 0.5");
            Assert.False(State.phaseActive);
            Assert.DoesNotContain("Everyone picks at once.", Log);

            // After "leave" the same "pick" does start a phase, so the earlier false result comes
            // from the sandbox.
            Do("leave", "pick", "wait 0.5");
            Assert.True(State.phaseActive);
            Assert.Contains("Everyone picks at once.", Log);
            Do("sandbox");
            Assert.False(State.phaseActive);
            Assert.Contains("SimulPicks was still in a pick phase; reset it for sandbox.", Log);
        }

        /// <summary>
        /// A Harmony prefix that returns false skips the original TypeByName and hands back
        /// __result (null) for this one name. Every other name returns true and resolves normally.
        /// </summary>
        private static bool NoLeaverResilience(string name, ref System.Type __result)
        {
            if (name != "EveryonePicks.LeaverResilience") return true;
            __result = null;
            return false;
        }

        [Fact]
        public void AMissingHookIsSkippedWithAWarning()
        {
            // A SimulPicks without its leaver watchdog.
            var harmony = new Harmony("tests.simulpicks");
            harmony.Patch(AccessTools.Method(typeof(AccessTools), nameof(AccessTools.TypeByName)),
                prefix: new HarmonyMethod(typeof(SimulPicksTests), nameof(NoLeaverResilience)));
            // Unpatching in finally keeps the hidden type from affecting later lookups, even if
            // Boot throws.
            try { Host.Boot(Cards, Maps, "simulpicks"); }
            finally { harmony.UnpatchAll("tests.simulpicks"); }
            Assert.Contains("SimulPicks has changed: couldn't find ?.ArmWatchdog, so it may still act in sandbox.", Log);
            Assert.Contains("(3 of its 4 hooks do nothing there)", Log);
            Do("pick", "wait 0.5");
            Assert.False(State.phaseActive);
        }
    }
}
