/*
 * Drives the sandbox through scripted steps (key presses, waits, clicks on buttons by their label,
 * online modes) and then checks the players, teams, cards, scores, log lines and messages on
 * screen that result. RwfBarTests passes "rwf" to the base class and expects 16 teams, while
 * TeamTests, built without it, expects two. Private reads the controller's non-public fields so a
 * test can set scores directly before a removal.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using ModdingUtils.AIMinion.Extensions;
using Photon.Pun;
using UnityEngine;
using Xunit;

namespace BetterSandbox.Tests
{
    // A component the bots mod puts on its bots.
    public class BotBrain : MonoBehaviour { }

    public class BotTests : Sandbox
    {
        /// <summary>
        /// Looks the field up by name on SandboxController; a wrong name makes GetField return
        /// null, so GetValue throws a NullReferenceException, and a wrong T makes the cast throw.
        /// </summary>
        private static T Private<T>(string name) => (T)typeof(SandboxController).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(Controller);

        [Fact]
        public void BotsPanelAddsListsRemovesKillsAndRespawns()
        {
            // The panel already counts three bots when the fourth click comes, and it refuses that
            // click because four players is the limit.
            Do("press Space", "press F2", "wait 1", "click ADD BOT", "click ADD BOT", "click ADD BOT", "click ADD BOT", "wait 0.5");
            Assert.True(Shows("FULL (4 PLAYERS)"));
            // Player 3's card shows that removing player 2 shifts later players down one id and
            // their cards move with them.
            Give(3, "Fireball");
            Do("click BOTS (3)", "wait 0.5", "click BOT 2", "wait 0.5");
            Assert.True(Shows("BOT 2 REMOVED"));
            Assert.Equal(new[] { 0, 1, 2 }, Players.Select(p => p.playerID));
            // Teams follow the new ids: 0, 1, 2 alternate as 0, 1, 0.
            Assert.Equal(new[] { 0, 1, 0 }, Players.Select(p => p.teamID));
            Assert.Equal("Fireball", Players[2].data.currentCards.Single().cardName);
            // The card bar shows the first two letters of the moved card, and the emptied fourth
            // bar is cleared.
            Assert.Equal("Fi", Bar(2));
            Assert.Equal("", Bar(3));

            Do("click KILL EVERYONE");
            Assert.True(Shows("3 PLAYERS KILLED"));
            Assert.All(Players, p => Assert.True(p.data.dead));
            Do("click KILL EVERYONE");
            Assert.True(Shows("NOBODY TO KILL"));
            // After 2.5 seconds everyone has come back without a click.
            Do("wait 2.5");
            Assert.All(Players, p => Assert.False(p.data.dead));

            Do("kill 1", "click RESPAWN EVERYONE", "wait 1");
            Assert.True(Shows("EVERYONE RESPAWNED"));
            Assert.All(Players, p => Assert.False(p.data.dead));

            Do("click REMOVE ALL BOTS", "wait 0.3");
            Assert.True(Shows("2 BOTS REMOVED"));
            Do("click REMOVE ALL BOTS");
            Assert.True(Shows("NO BOTS"));
            // As host, adding a bot is refused.
            Do("online host", "click ADD BOT", "wait 0.2");
            Assert.True(Shows("BOTS ARE OFFLINE ONLY"));
        }

        [Fact]
        public void RenumberingMovesScoresAndKeepsOrDropsTheTarget()
        {
            Do("press Space", "press F2", "wait 1", "click ADD BOT", "click ADD BOT", "click ADD BOT", "wait 0.5");
            Private<Dictionary<int, int>>("teamPoints")[0] = 1;
            Private<Dictionary<int, int>>("teamPoints")[1] = 2;
            Controller.SetTarget(2);
            // Removing player 1 (labelled BOT 2) moves player 2 down to 1, so the target follows
            // it and is kept.
            Assert.Equal("BOT 2 REMOVED", Controller.RemoveBot(1));
            Assert.Equal(1, Controller.Target().playerID);
            // Player 3 brought team 0's point to team 1; player 4 brought team 1's two to team 0.
            Assert.Equal(new Dictionary<int, int> { [0] = 2, [1] = 1 }, Private<Dictionary<int, int>>("teamPoints"));

            Controller.SetTarget(2);
            // This time the target itself is removed, so the target falls back to player 0.
            Controller.RemoveBot(2);
            Assert.Equal(0, Controller.Target().playerID);
        }

        [Fact]
        public void IsBotChecksTheMinionMarkTheBotComponentsAndRemoteInput()
        {
            Do("press Space", "wait 0.2");
            var p = Players[0];
            Assert.False(SandboxController.IsBot(p));
            p.data.GetAdditionalData().isAIMinion = true;
            Assert.True(SandboxController.IsBot(p));
            p.data.GetAdditionalData().isAIMinion = false;
            var brain = p.gameObject.AddComponent<BotBrain>();
            Assert.True(SandboxController.IsBot(p));
            // DestroyImmediate removes the component at once, so the next check sees only the
            // remote-input mark.
            Object.DestroyImmediate(brain);
            p.data.input.controlledElseWhere = true;
            Assert.True(SandboxController.IsBot(p));
            // Online, remote input means a real remote player, so the same mark no longer counts
            // as a bot.
            Do("online host");
            Assert.False(SandboxController.IsBot(p));
            Do("online off");
        }

        [Fact]
        public void PlayerNamesAreNumberedWhenOneOwnerHasTwoPlayers()
        {
            Do("press Space", "wait 0.2");
            PhotonNetwork.LocalPlayer.NickName = " alice ";
            try
            {
                // The nickname is trimmed and upper-cased.
                Assert.Equal("ALICE", SandboxController.PlayerName(Players[0]));
                PlayerAssigner.instance.StartCoroutine(PlayerAssigner.instance.CreatePlayer(null, false));
                // Once one owner has two players, both get numbered names in place of the shared
                // nickname.
                Assert.Equal(new[] { "PLAYER 1", "PLAYER 2" }, Players.Select(SandboxController.PlayerName));
            }
            finally { PhotonNetwork.LocalPlayer.NickName = ""; }
        }

        [Fact]
        public void WatchRespawnsAPlayerWhoDidNotSpawn()
        {
            Do("press Escape", "press Space", "press Escape", "wait 1");
            Assert.False(Players[0].data.isPlaying);
            // By 2.5 seconds in all, the watch has logged the player and put them back into play.
            Do("wait 1.5");
            Assert.Contains("PLAYER 1 didn't spawn properly", Log);
            Assert.True(Players[0].data.isPlaying);
        }
    }

    public class RwfBarTests : Sandbox
    {
        public RwfBarTests() : base("rwf") { }

        private static int Bars => CardBars.Length;

        [Fact]
        public void MorePlayersThanBarsRebuildsAndRefillsThem()
        {
            // With rwf there are 16 teams, against two without it.
            Assert.Equal(16, TeamCount());
            Do("press Space", "press F2", "wait 1", "click ADD BOT", "click ADD BOT", "wait 1");
            // Three players still fit the four bars, so none are rebuilt yet.
            Assert.Equal(4, Bars);
            Do("click RANDOM CARD", "click ADD BOT", "click ADD BOT", "wait 1");
            Assert.Equal(5, Bars);
            Assert.Contains("Card bars rebuilt for 5 players.", Log);
            // The card given before the rebuild is shown again: there is one active card button
            // across all bars.
            Assert.Equal(1, CardBarHandler.instance.GetComponentsInChildren<CardBarButton>(false).Length);
            Do("click REMOVE ALL BOTS", "wait 1");
            // With only the local player left, one bar remains.
            Assert.Equal(1, Bars);
        }
    }

    public class TeamTests : Sandbox
    {
        [Fact]
        public void WithoutRwfTeamsAlternateInTwo()
            => Assert.Equal(2, TeamCount());
    }
}
