/*
 * Exercises the map picker and the controller's map logic: loading a clicked map, the on/off mode,
 * random choice, label format, the load timeout and unfreezing players. Current reads the loaded
 * map's name, and RandomMapKey calls the controller's private method by name with
 * MapManager.instance, so both read game state that earlier steps change.
 */
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;

namespace BetterSandbox.Tests
{
    public class MapTests : Sandbox
    {
        private static string Current => MapManager.instance.currentMap.name;

        private static string RandomMapKey()
            => Call<string>("RandomMapKey", MapManager.instance);

        [Fact]
        public void MapMenuLoadsTogglesAndGoesBack()
        {
            string start = Current;
            // First throws if Maps holds no map other than the current one.
            string other = Maps.First(m => m != start);
            Do("press Space", "press F2", "wait 1", "click PICK MAP...", "wait 0.2");
            Assert.True(Shows("CLICK A MAP"));
            Assert.False(Shows("ToggleAll"));
            // The menu's previews load every map, but the heading keeps the map loaded before.
            Assert.Equal(start, SandboxController.CurrentMapKey);

            Do("click " + other, "wait 0.1");
            Assert.False(Shows("CLICK A MAP"));
            // While the clicked load is still under way, ChangeMap returns LOADING MAP... instead
            // of starting another.
            Assert.Equal("LOADING MAP...", Controller.ChangeMap(null));
            Do("wait 3");
            Assert.Equal(other, Current);
            Assert.Equal(other, SandboxController.CurrentMapKey);
            Assert.Contains("Changed map to " + SandboxController.MapLabel(other) + ".", Log);
            var p = PlayerManager.instance.players[0];
            // After the change the player is playing and alive again.
            Assert.True(p.data.isPlaying && !p.data.dead);

            Do("press F2", "wait 1", "click PICK MAP...", "wait 0.2", "click CLICK: LOAD MAP", "click " + start);
            // In on/off mode, clicking the start map only marks it OFF and loads nothing.
            Assert.True(Shows(start.ToUpper() + " (OFF)"));
            Assert.Equal(other, Current);
            Do("click CLICK: TURN ON/OFF", "click RANDOM MAP", "wait 3");
            // The random map must differ from the one loaded.
            Assert.NotEqual(other, Current);

            Do("press F2", "wait 1", "click PICK MAP...", "wait 0.2", "click BACK", "wait 0.5");
            Assert.True(Shows("PICK MAP..."));
        }

        [Fact]
        public void MapThatDoesNotLoadUnfreezesThePlayers()
        {
            Do("press Space", "wait 0.2");
            Controller.ChangeMap("Nowhere");
            Do("wait 11");
            // The log shows the map name in upper case, so NOWHERE is swapped for MAP before
            // matching; the 11 s wait passes the 10 s limit.
            Assert.Contains("MAP didn't finish loading within 10 seconds.", Log.Replace("NOWHERE", "MAP"));
            // Reads PlayerVelocity's private simulated field by reflection; true means the player
            // moves again.
            Assert.True((bool)typeof(PlayerVelocity).GetField("simulated", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(PlayerManager.instance.players[0].data.playerVel));
        }

        [Fact]
        public void RandomMapAvoidsTheCurrentOneUnlessItIsTheOnlyOne()
        {
            for (int i = 0; i < 20; i++) Assert.NotEqual(Current, RandomMapKey());
            MapManager.instance.levels = new[] { Current };
            // With only one level left, the current map is the only choice and is returned.
            Assert.Equal(Current, RandomMapKey());
        }

        [Fact]
        public void MapLabelReplacesUnderscoresAndCapsAtTwentyCharacters()
        {
            Assert.Equal("FOREST 01", SandboxController.MapLabel("Forest_01"));
            // "a_very_long_map_name_indeed" becomes "A VERY LONG MAP NAME INDEED"; its first 19
            // characters plus "." give 20.
            Assert.Equal("A VERY LONG MAP NAM.", SandboxController.MapLabel("a_very_long_map_name_indeed"));
            Assert.Equal("A RANDOM MAP", SandboxController.MapLabel(null));
        }

        [Fact]
        public void RestoreUnfreezesOnlyWhatIsStillFrozen()
        {
            Do("press Space", "wait 0.2");
            // When nobody is frozen, restoring logs nothing.
            Call<object>("RestorePlayers", false);
            Assert.DoesNotContain("still frozen", Log);
            PlayerManager.instance.players[0].data.input.enabled = false;
            Call<object>("RestorePlayers", false);
            Assert.Contains("PLAYER 1 was still frozen after the map change", Log);
            // Disabling input makes player 1 count as frozen, so restoring logs it and turns input
            // back on.
            Assert.True(PlayerManager.instance.players[0].data.input.enabled);
        }
    }
}
