/*
 * Checks the rules that run when one team is left: points, round and game wins, random cards,
 * holding the dead, and recovery when the round end throws. Score reads the small round counter
 * text. JoinWithBots joins, opens the hub and adds bots, so player 1 is the human and the bots
 * follow. Point and round limits come from the Arms race handler's settings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnboundLib.GameModes;
using Xunit;

namespace BetterSandbox.Tests
{
    public class RoundTests : Sandbox
    {
        private static string Score => UIHandler.instance.transform.Find("Canvas/RoundCounterSmall").GetComponent<TMPro.TMP_Text>().text;

        private void JoinWithBots(int bots)
        {
            Do("press Space", "press F2", "wait 1");
            for (int i = 0; i < bots; i++) Do("click ADD BOT");
        }

        [Fact]
        public void LastTeamStandingScoresGivesCardsAndWinsARoundWithAPick()
        {
            JoinWithBots(1);
            // Each click turns one switch on; F2 then closes the hub.
            Do("click KEEP SCORE", "wait 0.5", "click CARD PICK PHASE", "click EVERYONE GETS A RANDOM CARD", "press F2", "wait 2");
            Assert.True(BetterSandboxPlugin.KeepScoreWhenOneLeft.Value && BetterSandboxPlugin.RoundPick.Value && BetterSandboxPlugin.RandomCardEveryone.Value);

            Do("kill 1", "wait 0.5");
            Assert.True(Players[0].data.dead);
            // Killing player 1 leaves only the bot's team 1 standing.
            Assert.Contains("Last one standing: team 1.", Log);
            Do("wait 6");
            Assert.Equal("ROUNDS 0-0 OF 5  POINTS 0-1", Score);
            Assert.All(Players, p => Assert.False(p.data.dead));
            // After the round end, the bot has one point, everyone is revived, and each player got
            // one random card.
            Assert.All(Players, p => Assert.Single(p.data.currentCards));

            // A second point reaches the round limit, so team 1 wins the round and points reset;
            // player 1 gets a second random card and then picks one, holding 3.
            Do("kill 1", "wait 12");
            Assert.Contains("Player 1 picked", Log);
            Assert.Equal(3, Players[0].data.currentCards.Count);
            Assert.Equal("ROUNDS 0-1 OF 5  POINTS 0-0", Score);

            Do("press F2", "wait 1", "click RESET SCORE");
            Assert.True(Shows("SCORE RESET"));
            Assert.Equal("ROUNDS 0-0 OF 5  POINTS 0-0", Score);
        }

        [Fact]
        public void APointCanWinTheRoundAndTheGameAtTheLimits()
        {
            var settings = GameModeManager.GetHandler("Arms race").Settings;
            settings["pointsToWinRound"] = 1;
            settings["roundsToWinGame"] = 1;
            JoinWithBots(1);
            // With both limits at 1, killing player 2 wins a round and the game for team 0 at
            // once.
            Do("click KEEP SCORE", "press F2", "wait 2", "kill 2", "wait 3.5");
            Assert.Contains("Team 0 won the game (1 rounds); the score starts over.", Log);
            Assert.Equal("VICTORY!", UIHandler.instance.transform.Find("Canvas/ScreenText").GetComponent<TMPro.TMP_Text>().text);
            Do("wait 6");
            Assert.Equal("ROUNDS 0-0 OF 1  POINTS 0-0", Score);

            settings.Clear();
            settings["pointsToWinRound"] = "three";
            // With no usable values, the limits fall back to 2 points and 5 rounds; a string that
            // isn't a number counts as unusable.
            Assert.Equal(2, SandboxController.PointsToWinRound);
            Assert.Equal(5, SandboxController.RoundsToWinGame);
        }

        [Fact]
        public void NoPointWhenNobodyIsLeftStanding()
        {
            JoinWithBots(0);
            Do("click KEEP SCORE", "kill 1", "wait 6");
            // With no bots, killing the only player leaves nobody, so nobody scores.
            Assert.Contains("Last one standing: nobody.", Log);
            Assert.DoesNotContain("wins a point", Log);
        }

        [Fact]
        public void RandomCardsForEveryoneAndForTheLosers()
        {
            JoinWithBots(1);
            int[] Counts() => Players.Select(p => p.data.currentCards.Count).ToArray();
            // With team 0 as the winner, the second flag gives everyone one card and the third
            // gives each loser one more: (true, true) gives 1 and 2 cards.
            Call<object>("GiveRandomCards", 0, true, true);
            Assert.Equal(new[] { 1, 2 }, Counts());
            Call<object>("GiveRandomCards", 0, false, true);
            Assert.Equal(new[] { 1, 3 }, Counts());
            Call<object>("GiveRandomCards", 0, true, false);
            Assert.Equal(new[] { 2, 4 }, Counts());
            Call<object>("GiveRandomCards", 0, false, false);
            Assert.Equal(new[] { 2, 4 }, Counts());
        }

        [Fact]
        public void TheDeadAreHeldWhileASwitchIsOnAndRevivedWhenAllAreOff()
        {
            // Player 3 is the second bot; with SWITCH MAP on, the dead are held, and turning it
            // off revives them.
            JoinWithBots(2);
            Do("click SWITCH MAP", "press F2", "wait 1", "kill 3", "wait 3");
            Assert.True(Players[2].data.dead);
            Do("press F2", "wait 1", "click SWITCH MAP", "wait 2.5");
            Assert.False(Players[2].data.dead);
        }

        private static bool thrown;
        /// <summary>
        /// A Harmony prefix that returns true lets the original run, so only the first
        /// RevivePlayers call fails.
        /// </summary>
        private static bool ThrowOnce() { if (thrown) return true; thrown = true; throw new InvalidOperationException("test"); }

        [Fact]
        public void ARoundEndThatThrowsBringsEveryoneBack()
        {
            var harmony = new Harmony("tests.roundend");
            thrown = false;
            harmony.Patch(AccessTools.Method(typeof(PlayerManager), "RevivePlayers"), prefix: new HarmonyMethod(typeof(RoundTests), nameof(ThrowOnce)));
            // The finally block removes the patch so that later tests revive normally.
            try
            {
                JoinWithBots(1);
                Do("click KEEP SCORE", "press F2", "wait 2");
                Do("kill 2", "wait 6");
                Assert.Contains("The round end stopped part-way; bringing everyone back.", Log);
                Assert.All(Players, p => Assert.False(p.data.dead));
            }
            finally { harmony.UnpatchAll("tests.roundend"); }
        }
    }
}
