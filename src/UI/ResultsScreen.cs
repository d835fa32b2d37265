using MIBENIX.Core;
using UnityEngine;
using UnityEngine.InputSystem;

namespace MIBENIX.UI
{
    /// <summary>
    /// The results scene: the field as the race ended, from <see cref="RaceResults"/>, one line a
    /// racer with the humans' lines marked, and in versus the winner. Enter, Esc or the gamepad's
    /// south button goes back to the main menu. With no results it lists nobody.
    /// </summary>
    public class ResultsScreen : MonoBehaviour
    {
        void Start() { Build(); }

        void Build()
        {
            var canvas = UiFactory.CreateCanvas("ResultsCanvas", 20);
            canvas.transform.SetParent(transform, false);
            var t = canvas.transform;
            var c = new Vector2(0.5f, 0.5f);
            UiFactory.Panel(t, "Dim", Vector2.zero, Vector2.one, c, Vector2.zero, Vector2.zero, Ink.Night, null);

            var title = Ink.Text(t, "Title", "RESULTS", Ink.Headline, 120, Ink.Hazard, TextAnchor.MiddleCenter,
                c, c, new Vector2(0f, 420f), new Vector2(1200f, 150f));
            Ink.Letter(title, 3f);
            title.rectTransform.localRotation = Quaternion.Euler(0f, 0f, -3f);

            string track = RaceResults.HasResults ? RaceResults.TrackName.ToUpperInvariant() : "NO RESULTS";
            if (RaceResults.HasResults && RaceResults.Versus) track += $"   ·   P{RaceResults.VersusWinner} WINS!";
            var strip = Ink.Panel(t, "TrackStrip", c, c, new Vector2(0f, 300f), new Vector2(900f, 54f), Ink.Paper, true, 4f, 6f, false);
            Ink.Text(strip.root, "Track", track, Ink.Body, 30, Ink.Black, TextAnchor.MiddleCenter,
                c, c, Vector2.zero, new Vector2(880f, 54f));

            int row = 0;
            if (RaceResults.HasResults)
            {
                foreach (var e in RaceResults.Entries)
                {
                    // The humans' lines stand out in hazard yellow.
                    var line = Ink.Panel(t, "Line_" + e.position, c, c, new Vector2(0f, 200f - row++ * 64f),
                        new Vector2(1100f, 54f), e.isPlayer ? Ink.Hazard : Ink.Paper, false, 3f, 5f, false);
                    string time = e.finished ? Clock(e.totalTime) : "DNF";
                    string best = e.bestLap > 0f ? Clock(e.bestLap) : "--";
                    Ink.Text(line.root, "Text", $"{e.position}{PauseMenu.Suffix(e.position)}   {e.racerName}   {time}   BEST LAP {best}",
                        Ink.Body, 30, Ink.Black, TextAnchor.MiddleCenter, c, c, Vector2.zero, new Vector2(1080f, 54f));
                }
            }

            Ink.Text(t, "Hint", "[ENTER] CONTINUE", Ink.Body, 24,
                new Color(Ink.Paper.r, Ink.Paper.g, Ink.Paper.b, 0.8f), TextAnchor.MiddleCenter,
                new Vector2(0.5f, 0f), new Vector2(0.5f, 0f), new Vector2(0f, 70f), new Vector2(1000f, 40f));
        }

        /// <summary>Minutes, seconds and hundredths: 1:05.32.</summary>
        static string Clock(float seconds) => $"{(int)(seconds / 60f)}:{seconds % 60f:00.00}";

        void Update()
        {
            // Keys under the loading card that brought this scene in are not for it.
            if (LoadingScreen.Busy) return;
            Keyboard kb = Keyboard.current;
            Gamepad gp = Gamepad.current;
            if ((kb != null && (kb.enterKey.wasPressedThisFrame || kb.escapeKey.wasPressedThisFrame)) ||
                (gp != null && gp.buttonSouth.wasPressedThisFrame))
                LoadingScreen.Load("MainMenu", null, null);
        }
    }
}
