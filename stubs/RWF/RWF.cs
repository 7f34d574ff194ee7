// Small working replacement for the RWF (Rounds With Friends) mod, written from its callers: its
// team count, one card bar a player, and its score sequences and counter for any number of
// teams. Not RWF's code.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using UnityEngine;

namespace RWF
{
    [BepInPlugin("io.olavim.rounds.rwf", "RoundsWithFriends", "2.2.0")]
    public class RWFMod : BaseUnityPlugin
    {
        public static RWFMod instance;
        public int MaxTeams = 16;

        // More players than the game's four.
        private void Awake()
        {
            instance = this;
            PlayerAssigner.instance.maxPlayers = 16;
        }
    }

    public static class CardBarHandlerExtensions
    {
        // One bar a player now in the game.
        public static void Rebuild(this CardBarHandler instance)
            => instance.Build(System.Math.Max(1, PlayerManager.instance.players.Count));
    }

    public static class PointVisualizerExtensions
    {
        public static IEnumerator DoSequence(this PointVisualizer instance, Dictionary<int, int> teamPoints, Dictionary<int, int> teamRounds, int winnerTeamID)
            => UIHandler.instance.Announce($"POINT TO TEAM {winnerTeamID + 1}: {Tally(teamPoints)}", 1f);

        public static IEnumerator DoWinSequence(this PointVisualizer instance, Dictionary<int, int> teamPoints, Dictionary<int, int> teamRounds, int winnerTeamID)
            => UIHandler.instance.Announce($"ROUND TO TEAM {winnerTeamID + 1}: {Tally(teamRounds)}", 1.5f);

        internal static string Tally(Dictionary<int, int> byTeam) => string.Join(" ", byTeam.OrderBy(kv => kv.Key).Select(kv => $"T{kv.Key + 1}={kv.Value}"));
    }

    public static class UIHandlerExtensions
    {
        public static void ShowRoundCounterSmall(this UIHandler instance, Dictionary<int, int> teamPoints, Dictionary<int, int> teamRounds)
            => instance.ShowCounter($"ROUNDS {PointVisualizerExtensions.Tally(teamRounds)}  POINTS {PointVisualizerExtensions.Tally(teamPoints)}");
    }
}
