/*
 * Covers entering the sandbox and the hub menu's open and close rules. EnteringTests checks the
 * bottom hint, the emptied help lines under GM_Test's SandboxHelp, and BottomHint's fade timing.
 * MenuTests checks the menu key, Escape, the route through the pause menu, and the input lock
 * while typing. Help throws if the named line is missing.
 */
using System.Linq;
using TMPro;
using UnboundLib;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace BetterSandbox.Tests
{
    public class EnteringTests : Sandbox
    {
        private static GameObject Help(string name) => GM_Test.instance.transform.Find("SandboxHelp/" + name).gameObject;

        [Fact]
        public void EnteringShowsTheHintHidesTheGamesHelpAndTurnsTheSwitchesOff()
        {
            // The switch is set on so the test can show that entering turns it back off.
            BetterSandboxPlugin.KeepScoreWhenOneLeft.Value = true;
            // The hint shows once first, so the second visit must show it again.
            Do("wait 0.5");
            Assert.True(Shows("PRESS F2 TO OPEN SANDBOX MENU"));
            Do("leave", "sandbox", "wait 0.5");
            Assert.False(BetterSandboxPlugin.KeepScoreWhenOneLeft.Value);
            Assert.True(Shows("PRESS F2 TO OPEN SANDBOX MENU"));
            foreach (var line in new[] { "ChatHelp", "CardHelp" })
            {
                var text = Help(line).GetComponentInChildren<TMP_Text>(true);
                Assert.Equal("", text.text);
                Assert.False(text.enabled);
                Assert.False(Help(line).GetComponent<Image>().enabled);
                // Each help line's text is emptied and disabled and its background image is
                // hidden, but its Key image stays on.
                Assert.True(Help(line).transform.Find("Key").GetComponent<Image>().enabled);
            }
            Do("wait 7");
            // The hint has faded by seven seconds in.
            Assert.False(Shows("PRESS F2 TO OPEN SANDBOX MENU"));
        }

        [Fact]
        public void HelpBarRuleHidesOnlyOpaqueDarkGraphics()
        {
            var line = new GameObject("Line", typeof(RectTransform));
            line.transform.SetParent(Help("ChatHelp").transform.parent, false);
            line.AddComponent<Image>().color = new Color(0.2f, 0.2f, 0.2f, 0.1f);
            var text = new GameObject("Text", typeof(RectTransform));
            text.transform.SetParent(line.transform, false);
            text.AddComponent<TextMeshProUGUI>().text = "press y to chat";
            var grey = new GameObject("Grey", typeof(RectTransform));
            grey.transform.SetParent(line.transform, false);
            grey.AddComponent<Image>().color = new Color(0.5f, 0.5f, 0.5f, 1f);
            var red = new GameObject("Red");
            red.transform.SetParent(line.transform, false);
            red.AddComponent<SpriteRenderer>().color = new Color(1f, 0f, 0f, 1f);

            Do("wait 0.5");
            Assert.True(line.GetComponent<Image>().enabled);
            Assert.True(grey.GetComponent<Image>().enabled);
            // The faint line (alpha 0.1) and the mid-grey image stay on, while the solid red
            // sprite is turned off.
            Assert.False(red.GetComponent<SpriteRenderer>().enabled);
        }

        [Fact]
        public void HintFadeOnlyGetsShorter()
        {
            var hint = new BottomHint();
            hint.Show("HELLO", null);
            hint.Hide(0.6f);
            Do("wait 0.3");
            // A longer Hide doesn't extend the fade: 0.6 s from the first call, the hint is gone
            // despite Hide(5).
            hint.Hide(5f);
            Do("wait 0.35");
            hint.Tick();
            Assert.False(hint.Visible);

            hint.Show("HELLO", null);
            hint.Hide(5f);
            Do("wait 0.1");
            // A shorter Hide cuts the fade: 0.1 s from now, so the hint is gone by the check.
            hint.Hide(0.1f);
            Do("wait 0.15");
            hint.Tick();
            Assert.False(hint.Visible);
        }
    }

    public class MenuTests : Sandbox
    {
        /// <summary>
        /// This key must match the plugin Guid that the menu uses in lockInputBools.
        /// </summary>
        private const string Guid = "com.bravilin.rounds.bettersandbox";

        [Fact]
        public void MenuKeyOpensAndClosesAndEscapeClosesWithoutThePauseMenu()
        {
            Do("press F2", "wait 1");
            foreach (var panel in new[] { "SANDBOX", "CARDS", "BOTS", "WHEN ONE PLAYER IS LEFT" }) Assert.True(Shows(panel), panel);
            Assert.Contains("  MAP: ", Screen);
            // While the menu is open, input is locked under the Guid; closing releases it.
            Assert.True(Unbound.lockInputBools[Guid]);

            Do("press F2", "wait 0.5");
            Assert.False(Shows("CARDS"));
            Assert.False(Unbound.lockInputBools[Guid]);

            Do("press F2", "wait 0.5", "press Escape", "wait 0.5");
            Assert.False(Shows("CARDS"));
            // Escape closes the menu without opening the pause menu.
            Assert.False(EscapeMenuHandler.isEscMenu);
            Assert.False(Shows("RESUME"));
        }

        [Fact]
        public void EscapeReachesThePauseMenuWhoseSandboxButtonOpensOurs()
        {
            Do("press Escape");
            Assert.True(EscapeMenuHandler.isEscMenu);
            Assert.True(Shows("RESUME"));
            Do("click SANDBOX", "wait 1");
            // The pause menu's SANDBOX button closes the pause menu and opens the hub.
            Assert.False(EscapeMenuHandler.isEscMenu);
            Assert.True(Shows("CARDS"));

            Do("press Escape", "wait 0.5", "leave", "press Escape");
            // After leaving, Escape no longer shows the SANDBOX button.
            Assert.False(Shows("SANDBOX"));
        }

        [Fact]
        public void TypingBlocksLetterKeysButNotFunctionKeys()
        {
            BetterSandboxPlugin.MenuKey.Value = KeyCode.M;
            Do("typing on", "press M", "wait 0.5");
            // While typing, a letter key doesn't open the menu.
            Assert.False(Shows("CARDS"));
            Do("typing off", "press M", "wait 0.5");
            Assert.True(Shows("CARDS"));

            BetterSandboxPlugin.MenuKey.Value = KeyCode.F5;
            Do("typing on", "press F5", "wait 0.5");
            // The menu is still open from M, so CARDS vanishing shows that F5 closed it even while
            // typing.
            Assert.False(Shows("CARDS"));
        }

        [Fact]
        public void MenuKeyDoesNothingOutsideTheSandbox()
        {
            Do("leave", "press F2", "wait 0.5");
            // Outside the sandbox, the menu key opens nothing.
            Assert.False(Shows("CARDS"));
        }
    }
}
