using System;
using System.Collections.Generic;

namespace MIBENIX.Core
{
    [Serializable]
    public class RaceResultEntry
    {
        public string racerName;
        public int position;
        public bool isPlayer;
        public float totalTime;
        public float bestLap;
        public bool finished;
        public float driftScore;
    }

    /// <summary>Results handed from the race scene to the results scene via static data.</summary>
    public static class RaceResults
    {
        /// <summary>
        /// Shared static list, so it survives scene loads until Clear replaces it.
        /// </summary>
        public static List<RaceResultEntry> Entries = new List<RaceResultEntry>();
        public static string TrackName = "";
        public static int PlayerPosition = 1;
        /// <summary>True when this was a local 2-player split-screen race.</summary>
        public static bool Versus = false;
        /// <summary>Which human finished ahead in a versus race.</summary>
        public static int VersusWinner;
        /// <summary>
        /// An empty or null list both count as no results.
        /// </summary>
        public static bool HasResults => Entries != null && Entries.Count > 0;
        /// <summary>
        /// Assigns a new list, so a reference held elsewhere keeps its old entries. TrackName,
        /// PlayerPosition, Versus and VersusWinner keep their last values.
        /// </summary>
        public static void Clear() { Entries = new List<RaceResultEntry>(); }
    }
}
