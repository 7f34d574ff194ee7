/*
 * Drives the mod options page and the key-capture routine. The first test flips all seven round
 * toggles with real clicks and rebinds the menu key from F2 to F5; the second calls CaptureKey
 * directly and checks which presses it skips, that Escape cancels, and that the captured key is
 * not also handled as the menu key.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

namespace BetterSandbox.Tests
{
    public class OptionsTests : Sandbox
    {
        [Fact]
        public void OptionsMenuSetsTheRoundSettingsAndRebindsTheMenuKey()
        {
            Do("press Escape", "wait 0.2", "click MOD OPTIONS", "click BetterSandbox");
            Assert.True(Shows("Sandbox Menu Key: F2"));
            // Only active toggles in the same group as Switch Map are taken, so there must be
            // exactly seven.
            var toggles = Host.Find("Switch Map").transform.parent.parent.GetComponentsInChildren<Toggle>(false);
            Assert.Equal(7, toggles.Length);
            // Each setting starts off, so one click each turns all seven on.
            foreach (var toggle in toggles) EngineHost.Click(toggle.gameObject, PointerEventData.InputButton.Left);
            Assert.All(new[] { BetterSandboxPlugin.SwitchMapWhenOneLeft, BetterSandboxPlugin.RandomCardEveryone, BetterSandboxPlugin.RandomCardLosers,
                BetterSandboxPlugin.KeepScoreWhenOneLeft, BetterSandboxPlugin.RoundPick, BetterSandboxPlugin.RoundCardEveryone, BetterSandboxPlugin.RoundCardLosers },
                e => Assert.True(e.Value));

            Do("click Sandbox Menu Key");
            Assert.True(Shows("Sandbox Menu Key: press a key..."));
            Do("press F5");
            Assert.True(Shows("Sandbox Menu Key: F5"));
            Assert.Equal(KeyCode.F5, BetterSandboxPlugin.MenuKey.Value);
            Do("click BACK", "click CLOSE", "press F2", "wait 0.5");
            // After the rebind, F2 no longer opens the hub and F5 does.
            Assert.False(Controller.HubOpen);
            Do("press F5", "wait 0.5");
            Assert.True(Controller.HubOpen);
        }

        [Fact]
        public void CaptureSkipsMouseAndJoystickButtonsAndEscapeCancels()
        {
            // done counts callback runs; the callback runs once per finished capture, a cancelled
            // one included.
            int done = 0;
            Controller.CaptureKey(BetterSandboxPlugin.MenuKey, () => done++);
            Do("press Mouse0", "press JoystickButton0");
            Assert.Equal(0, done);
            Do("press Escape");
            Assert.Equal(1, done);
            // Mouse and joystick buttons don't end the capture; Escape ends it and leaves the key
            // at F2.
            Assert.Equal(KeyCode.F2, BetterSandboxPlugin.MenuKey.Value);

            // The key taken is not also acted on: the menu key bound again doesn't open the menu.
            Controller.CaptureKey(BetterSandboxPlugin.MenuKey, () => done++);
            Do("press F2", "wait 0.5");
            Assert.Equal(2, done);
            Assert.False(Controller.HubOpen);
        }
    }
}
