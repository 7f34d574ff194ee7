/*
 * Checks how sandbox actions behave when the game is put in online client or host mode. Request
 * calls the private RPCA_Request with a value of the private nested enum Act, parsed from its
 * name, so a test can send a request without a network. The first test shows card and map actions
 * going through the host while bots, kills and mode switches refuse; the second shows requests
 * ignored on a client and outside the sandbox.
 */
using System;
using System.Reflection;
using Xunit;

namespace BetterSandbox.Tests
{
    public class OnlineTests : Sandbox
    {
        private static void Request(string act, int playerID, string key)
        {
            var acts = typeof(SandboxController).GetNestedType("Act", BindingFlags.NonPublic);
            // Enum.Parse throws ArgumentException for a name that Act doesn't declare.
            Call<object>("RPCA_Request", (int)Enum.Parse(acts, act), playerID, key);
        }

        [Fact]
        public void ClientRequestsReachTheHostAndOfflineOnlyActionsRefuse()
        {
            Do("press Space", "press F2", "wait 1", "click ADD BOT", "wait 0.5", "online client");
            Do("click RANDOM CARD", "wait 0.5");
            // The hand holds just the one random card, so Hand(0) is its name.
            string given = Hand(0);
            Assert.Single(Players[0].data.currentCards);
            Do("click UNDO LAST CARD", "wait 0.5");
            Assert.True(Shows("- " + given.ToUpper()));
            Assert.Equal("", Hand(0));

            string map = MapManager.instance.currentMap.name;
            Do("click RANDOM MAP");
            Assert.True(Shows("ASKED THE HOST"));
            Do("wait 3");
            // The map changes only after the wait, once the host has acted on the request.
            Assert.NotEqual(map, MapManager.instance.currentMap.name);

            Do("click ADD BOT");
            Assert.True(Shows("BOTS ARE OFFLINE ONLY"));
            Do("click KILL EVERYONE");
            Assert.True(Shows("OFFLINE ONLY"));
            Assert.All(Players, p => Assert.False(p.data.dead));
            Do("click REMOVE ALL BOTS");
            Assert.True(Shows("OFFLINE ONLY"));
            // The bot remains, so there are still two players.
            Assert.Equal(2, Players.Count);

            Do("click GIVE CARDS...", "wait 0.2", "click Fireball", "wait 0.5");
            Assert.Equal("Fireball", Hand(0));
            Do("rightclick Fireball", "wait 0.5");
            Assert.Equal("", Hand(0));
            Do("click Fireball", "wait 0.5", "click CLEAR CARDS", "wait 0.5");
            Assert.Equal("", Hand(0));
            Do("click CLICK: GIVE CARD");
            Assert.True(Shows("HOST ONLY"));
            // The mode switch is refused, so give mode stays on.
            Assert.True(Controller.CardGiveMode);

            Do("click BACK", "wait 0.5", "click PICK MAP...", "wait 0.2", "click CLICK: LOAD MAP");
            Assert.True(Shows("HOST ONLY"));
            Assert.True(Shows("CLICK: LOAD MAP"));

            // The round rules stay offline only: a last one standing ends nothing online.
            BetterSandboxPlugin.KeepScoreWhenOneLeft.Value = true;
            Do("kill 2", "wait 2");
            Assert.DoesNotContain("Last one standing", Log);
        }

        [Fact]
        public void RequestsAreIgnoredOnAClientAndOutsideTheSandbox()
        {
            Do("press Space", "wait 0.2", "online client");
            Request("Give", 0, "Fireball");
            // On a client, the request changes nothing.
            Assert.Equal("", Hand(0));
            Do("online host");
            Request("Give", 0, "Fireball");
            Assert.Equal("Fireball", Hand(0));

            string map = MapManager.instance.currentMap.name;
            Do("leave");
            Request("Map", -1, "");
            Do("wait 3");
            // Once out of the sandbox, a map request leaves the map unchanged.
            Assert.Equal(map, MapManager.instance.currentMap.name);
        }
    }
}
