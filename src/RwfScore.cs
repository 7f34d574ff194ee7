using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx.Bootstrap;
using RWF;

namespace BetterSandbox
{
    /// <summary>
    /// Score displays and card bars through RWF.
    /// Everything RWF is called by is turned into a method call only when RWF is loaded, so
    /// this runs without it.
    /// </summary>
    internal static class RwfScore
    {
        /// <summary>
        /// Checked on every call by plugin GUID, so RWF being loaded later is still seen.
        /// </summary>
        private static bool Loaded { get { return Chainloader.PluginInfos.ContainsKey("io.olavim.rounds.rwf"); } }

        /// <summary>
        /// <paramref name="roundWon"/> picks RWF's round-end animation instead of its score one.
        /// </summary>
        public static IEnumerator Sequence(Dictionary<int, int> points, Dictionary<int, int> rounds, int team, bool roundWon)
        {
            // Sequence is not an iterator itself, so this throws at the call rather than at the
            // first MoveNext.
            if (!Loaded) throw new InvalidOperationException("RoundsWithFriends isn't loaded");
            return SequenceImpl(points, rounds, team, roundWon);
        }

        /// <summary>
        /// RWF's own small round counter.
        /// </summary>
        public static void ShowCounter(Dictionary<int, int> points, Dictionary<int, int> rounds)
        {
            // When RWF is absent, callers get an exception rather than a silent no-op, so they
            // must check or catch.
            if (!Loaded) throw new InvalidOperationException("RoundsWithFriends isn't loaded");
            ShowCounterImpl(points, rounds);
        }

        /// <summary>
        /// Rebuilds RWF's card bars.
        /// </summary>
        public static void RebuildCardBars()
        {
            if (!Loaded) throw new InvalidOperationException("RoundsWithFriends isn't loaded");
            RebuildCardBarsImpl();
        }

        /// <summary>
        /// NoInlining keeps every RWF type inside the Impl methods, so those types are only
        /// resolved when an Impl first runs, after the Loaded check.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void RebuildCardBarsImpl()
        {
            RWF.CardBarHandlerExtensions.Rebuild(CardBarHandler.instance);
        }

        /// <summary>
        /// RWF.RWFMod.instance.MaxTeams.
        /// </summary>
        public static int MaxTeams()
        {
            if (!Loaded) throw new InvalidOperationException("RoundsWithFriends isn't loaded");
            return MaxTeamsImpl();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static int MaxTeamsImpl()
        {
            return RWF.RWFMod.instance.MaxTeams;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static IEnumerator SequenceImpl(Dictionary<int, int> points, Dictionary<int, int> rounds, int team, bool roundWon)
        {
            return roundWon
                ? PointVisualizer.instance.DoWinSequence(points, rounds, team)
                : PointVisualizer.instance.DoSequence(points, rounds, team);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void ShowCounterImpl(Dictionary<int, int> points, Dictionary<int, int> rounds)
        {
            UIHandler.instance.ShowRoundCounterSmall(points, rounds);
        }
    }
}
