using System;
using UnityEngine;

namespace MIBENIX.Core
{
    /// <summary>
    /// Static description of a quick-race, set by the menu and read when the race scene loads.
    /// </summary>
    public static class QuickRaceConfig
    {
        /// <summary>
        /// These initial values are repeated in ResetToDefaults; change both together or a reset
        /// will differ from a fresh session.
        /// </summary>
        public static string VehicleAssetName = "MIBENIX_25T";
        public static Color PaintColor = new Color(0.72f, 0.74f, 0.77f);
        public static string PaintName = "Silver";

        /// <summary>The chosen TrackCatalog id — decides which track (and scene) loads.
        /// TrackName / TrackScene are derived views of it.</summary>
        public static string TrackId = "Beach";
        /// <summary>Display name of the chosen track, derived from <see cref="TrackId"/> via the TrackCatalog.</summary>
        public static string TrackName => TrackCatalog.Get(TrackId).display;
        /// <summary>Scene containing that track, derived from <see cref="TrackId"/> via the TrackCatalog.</summary>
        public static string TrackScene => TrackCatalog.Get(TrackId).scene;
        /// <summary>Opponents you race against (yourself excluded).</summary>
        public static int OpponentCount = 7;
        public static int LapCount = 3;
        public static Difficulty Difficulty = Difficulty.Normal;
        public static bool PowerupsEnabled = true;
        public static bool TrafficEnabled = false;
        public static TimeOfDay TimeOfDayMode = TimeOfDay.Night;

        /// <summary>True when this is a rematch started from the results screen.</summary>
        public static bool IsRematch = false;

        /// <summary>When enabled, the player's car drives itself instead of taking input.</summary>
        public static bool AutopilotPlayer = false;

        /// <summary>Catch-up rubber-banding toward the field leader.</summary>
        public static bool CatchUpEnabled = true;

        /// <summary>How many local human players: 1 = solo, 2 = split-screen.</summary>
        public static int PlayerCount = 1;
        /// <summary>Control scheme for player 1.</summary>
        public static ControlScheme P1Controls = ControlScheme.Any;
        /// <summary>Control scheme for player 2. See <see cref="SanitiseVersusControls"/>.</summary>
        public static ControlScheme P2Controls = ControlScheme.KeyboardRight;

        /// <summary>2nd player's paint color.</summary>
        public static Color P2PaintColor = new Color(0.58f, 0.055f, 0.06f);
        /// <summary>The 2nd player's own car.</summary>
        public static string P2VehicleAssetName = "MIBENIX_R";
        /// <summary>Total racers on the grid = opponents + the human player(s).</summary>
        public static int TotalRacers => OpponentCount + PlayerCount;
        /// <summary>True when this is a 2-player race.</summary>
        public static bool Versus => PlayerCount >= 2;

        /// <summary>Resolves clashing control schemes for a 2-player race so both players
        /// end up on distinct inputs (e.g. opposite keyboard halves).</summary>
        public static void SanitiseVersusControls()
        {
            // Solo races keep whatever schemes were picked; only two-player races get rewritten.
            if (!Versus) return;
            // This is read before Any is turned into KeyboardRight, so a P2 of Any counts as the
            // keyboard half it becomes in the whole-keyboard check below.
            bool p2Keyboard = P2Controls == ControlScheme.KeyboardLeft
                              || P2Controls == ControlScheme.KeyboardRight || P2Controls == ControlScheme.Any;
            if (P2Controls == ControlScheme.Any)
                P2Controls = ControlScheme.KeyboardRight;

            // P1 is reassigned when it is Any, duplicates P2, or holds the whole keyboard while P2
            // holds one half.
            if (P1Controls == ControlScheme.Any
                || P1Controls == P2Controls
                || (P1Controls == ControlScheme.Keyboard && p2Keyboard))
            {
                // P2 KeyboardLeft gives P1 KeyboardRight. P2 KeyboardRight or Keyboard gives P1
                // KeyboardLeft. A gamepad or phone on P2 gives P1 the whole Keyboard.
                P1Controls = P2Controls == ControlScheme.KeyboardLeft ? ControlScheme.KeyboardRight
                    : P2Controls == ControlScheme.KeyboardRight || P2Controls == ControlScheme.Keyboard ? ControlScheme.KeyboardLeft
                    : ControlScheme.Keyboard;
            }
            // P2 on the whole keyboard while P1 holds one half: give P2 the other half.
            if (P2Controls == ControlScheme.Keyboard && (P1Controls == ControlScheme.KeyboardLeft || P1Controls == ControlScheme.KeyboardRight))
                P2Controls = P1Controls == ControlScheme.KeyboardLeft
                    ? ControlScheme.KeyboardRight : ControlScheme.KeyboardLeft;
        }

        /// <summary>Display label for <see cref="ControlScheme"/>.</summary>
        public static string SchemeLabel(ControlScheme s) => s switch
        {
            ControlScheme.Any => "ANY",
            ControlScheme.Keyboard => "KEYBOARD",
            ControlScheme.KeyboardLeft => "KEYS: WASD",
            ControlScheme.KeyboardRight => "KEYS: ARROWS",
            ControlScheme.Gamepad1 => "GAMEPAD 1",
            ControlScheme.Gamepad2 => "GAMEPAD 2",
            ControlScheme.Phone1 => "PHONE 1",
            ControlScheme.Phone2 => "PHONE 2",
            _ => s.ToString().ToUpperInvariant()
        };

        /// <summary>Back to default settings. Static fields otherwise last for the whole session.</summary>
        public static void ResetToDefaults()
        {
            // Values match the field initializers, so the menu returns to its first-launch state.
            VehicleAssetName = "MIBENIX_25T";
            PaintColor = new Color(0.72f, 0.74f, 0.77f);
            PaintName = "Silver";
            TrackId = "Beach";
            OpponentCount = 7;
            LapCount = 3;
            Difficulty = Difficulty.Normal;
            PowerupsEnabled = true;
            TrafficEnabled = false;
            CatchUpEnabled = true;
            AutopilotPlayer = false;
            // FreeRoam has no initializer and starts false; it is set here so a previous free-roam
            // session does not carry over.
            FreeRoam = false;
            TimeOfDayMode = TimeOfDay.Night;
            IsRematch = false;
            PlayerCount = 1;
            P1Controls = ControlScheme.Any;
            P2Controls = ControlScheme.KeyboardRight;
            P2PaintColor = new Color(0.58f, 0.055f, 0.06f);
            P2VehicleAssetName = "MIBENIX_R";
        }

        /// <summary>Free-roam "Drive the Track" mode.</summary>
        public static bool FreeRoam;
    }
}
