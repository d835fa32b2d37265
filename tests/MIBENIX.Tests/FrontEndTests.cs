using System;
using System.Linq;
using MIBENIX.Core;
using MIBENIX.Net;
using MIBENIX.UI;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

namespace MIBENIX.Tests
{
    public class FrontEndTests : IDisposable
    {
        public void Dispose()
        {
            PhoneControllerServer.Stop();
            Environment.SetEnvironmentVariable("MIBENIX_PHONE_PORT", null);
        }

        static void Press(string key, int times = 1)
        {
            for (int i = 0; i < times; i++) TestGame.Press(key);
        }

        static GameObject Ui(string name) =>
            UnityEngine.Object.FindObjectsByType<RectTransform>().First(t => t.name == name).gameObject;

        static Image Picture(string name) => Ui(name).GetComponent<Image>();

        /// <summary>The filled part of a stat bar on the spec card, 0-1.</summary>
        static float Stat(string key) =>
            Ui("Bar_" + key).GetComponentsInChildren<Image>().First(i => i.type == Image.Type.Filled).fillAmount;

        static bool Loading(string text) => UnityEngine.Object.FindObjectsByType<LoadingScreen>()
            .SelectMany(l => l.GetComponentsInChildren<Text>()).Any(t => t.text == text);

        [Fact]
        public void MainMenuShowsTitleRowsAndTrackCardsAndMovesWithTheArrows()
        {
            TestGame.Start();
            var screen = TestGame.Screen();
            Assert.Contains("FULL   ///", screen);
            var rows = new[] { "QUICK RACE!", "VS MODE", "DRIFT MODE", "CAR SELECT", "OPTIONS", "QUIT" };
            Assert.Equal(rows, screen.Where(rows.Contains));
            foreach (var t in TrackCatalog.All) Assert.True(TestGame.Shows(t.display), t.display);
            // Each card carries its track's minimap.
            Assert.NotNull(Ui("Card0").transform.Find("Shape").GetComponent<Image>().sprite.texture);

            Press("downArrow");
            Press("enter");
            Assert.True(TestGame.Shows("TWO PLAYERS. ONE SCREEN. NO MERCY."));
            Assert.Empty(Engine.Errors);
        }

        [Fact]
        public void ThePadStepsThroughTheMenuWithTimeStopped()
        {
            TestGame.Start();
            Time.timeScale = 0f;
            var pad = UnityEngine.InputSystem.Gamepad.Add();
            for (int i = 0; i < 2; i++)
            {
                pad.Set("dpad/down", 1f);
                Engine.Run(0.3f);   // past the stick's repeat cooldown
                pad.Set("dpad/down", 0f);
                Engine.Frame();
            }
            pad.Set("buttonSouth", 1f);
            Engine.Frame();
            // Down twice is DRIFT MODE: its car select.
            Assert.True(QuickRaceConfig.FreeRoam);
            Assert.True(TestGame.Shows("PICK YOUR RIDE"));
        }

        [Fact]
        public void CarSelectFollowsCarsTrimsAndPaintsThenGoesToRaceSettings()
        {
            TestGame.Start();
            Press("enter");   // QUICK RACE!
            Assert.True(TestGame.Shows("MIBENIX 2.5T"));
            Assert.True(TestGame.Shows("FRONT-WHEEL DRIVE   ·   1500 KG   ·   230 KM/H"));
            Assert.True(TestGame.Shows("TRIM   2.5T   1/2"));
            Assert.Equal(0.7f, Stat("SPEED"), 3);

            Press("downArrow");   // the next trim of the family
            Assert.True(TestGame.Shows("TRIM   R   2/2"));
            Assert.True(TestGame.Shows("ALL-WHEEL DRIVE   ·   1540 KG   ·   250 KM/H"));
            Assert.Equal(0.8f, Stat("SPEED"), 3);

            Press("rightArrow");   // the coupe keeps its factory colour and has no trims
            Assert.True(TestGame.Shows("PLACEHOLDER COUPE"));
            Assert.Contains("FACTORY PAINT", TestGame.Screen());
            Assert.False(TestGame.Shows("TRIM   R"));
            Assert.Equal(0.5f, Stat("WEIGHT"), 3);

            Press("rightArrow");
            Assert.True(TestGame.Shows("PLACEHOLDER HATCH"));
            Assert.Contains("PAINT", TestGame.Screen());
            Press("e");
            Assert.Equal("SIGNAL RED", QuickRaceConfig.PaintName);
            Press("q", 2);   // wraps back round to the last paint
            Assert.Equal("WHITE", QuickRaceConfig.PaintName);

            Press("leftArrow", 2);   // back to the family, on the trim last used
            Assert.True(TestGame.Shows("TRIM   R   2/2"));
            Press("enter");
            Assert.True(TestGame.Shows("RACE SETTINGS"));
            Assert.Equal("MIBENIX_R", QuickRaceConfig.VehicleAssetName);

            // CAR SELECT on the main menu leads to the same panel.
            Press("escape");
            Press("escape");
            Press("downArrow", 3);
            Press("enter");
            Assert.True(TestGame.Shows("PICK YOUR RIDE"));
            Assert.Empty(Engine.Errors);
        }

        [Fact]
        public void RaceSettingsStepAndWrapAndStartTheChosenTrack()
        {
            TestGame.Start();
            Press("enter");
            Press("enter");
            Assert.True(TestGame.Shows("TRACK   BEACH"));
            var beach = Picture("TrackShape").sprite;
            Assert.NotNull(beach);

            Press("leftArrow");   // back from the first track wraps to the last
            Assert.True(TestGame.Shows("TRACK   CANDY"));
            Press("rightArrow", 2);
            Assert.True(TestGame.Shows("TRACK   ICE"));
            Assert.True(TestGame.Shows("ARCTIC MOUNTAIN CIRCUIT"));
            Assert.True(TestGame.Shows("SNOW / ICE / TARMAC"));
            Assert.NotSame(beach.texture, Picture("TrackShape").sprite.texture);
            Assert.True(Picture("TrackShape").enabled);

            Press("downArrow");
            Press("rightArrow");
            Assert.True(TestGame.Shows("AI CATCH-UP   OFF"));
            Press("downArrow");
            Press("rightArrow");   // 7 + 1 wraps to 1: one player needs someone to race
            Assert.True(TestGame.Shows("OPPONENTS   1"));
            Press("leftArrow");
            Assert.True(TestGame.Shows("OPPONENTS   7"));
            Press("downArrow");
            Press("rightArrow", 3);   // 3 -> 4 -> 5 -> 1
            Assert.True(TestGame.Shows("LAPS   1"));
            Press("leftArrow");
            Assert.True(TestGame.Shows("LAPS   5"));
            Press("downArrow");
            Press("leftArrow", 2);   // NORMAL -> ROOKIE -> INSANE
            Assert.True(TestGame.Shows("DIFFICULTY   INSANE"));
            Press("downArrow");
            Press("leftArrow");
            Assert.True(TestGame.Shows("POWER-UPS   OFF"));

            Press("downArrow");
            Press("enter");   // START RACE!
            Assert.True(LoadingScreen.Busy);
            Assert.True(Loading("ICE") && Loading("ARCTIC MOUNTAIN CIRCUIT"));
            Assert.Equal(("Ice", false, 7, 5, Difficulty.Insane, false),
                (QuickRaceConfig.TrackId, QuickRaceConfig.CatchUpEnabled, QuickRaceConfig.OpponentCount,
                 QuickRaceConfig.LapCount, QuickRaceConfig.Difficulty, QuickRaceConfig.PowerupsEnabled));
            Assert.Empty(Engine.Errors);
        }

        [Fact]
        public void HoveringStartRaceSelectsItNotTheTrackRow()
        {
            TestGame.Start();
            Press("enter");
            Press("enter");
            EventSystem.Hover(Ui("Button_START RACE!"));
            Press("enter");
            // On the TRACK row Enter would have stepped to the next track instead.
            Assert.True(LoadingScreen.Busy);
            Assert.Equal("Beach", QuickRaceConfig.TrackId);
            Assert.True(Loading("BEACH"));
        }

        [Fact]
        public void VersusPicksTwoCarsSwapsControlsWithoutAClashAndShowsThePhoneCard()
        {
            PhoneControllerServer.Stop();
            Environment.SetEnvironmentVariable("MIBENIX_PHONE_PORT", TestGame.FreePort().ToString());
            TestGame.Start();
            var shadow = new GameObject("ContactShadow").transform;
            Press("downArrow");
            Press("enter");   // VS MODE
            Assert.True(TestGame.Shows("P1   MIBENIX 2.5T   KEYS: WASD   READY?"));
            Assert.True(TestGame.Shows("P2   MIBENIX R   KEYS: ARROWS   READY?"));
            Assert.Equal(2, UnityEngine.Object.FindObjectsByType<Transform>().Count(t => t.name == "PreviewHolder"));
            // The showroom's contact shadow stretches under both cars, once.
            Engine.Run(0.5f);
            Assert.Equal(1.9f, shadow.localScale.x, 3);

            Press("d");           // P1's carousel
            Press("leftArrow");   // P2's, round the end
            Assert.True(TestGame.Shows("P1   PLACEHOLDER COUPE"));
            Assert.True(TestGame.Shows("P2   PLACEHOLDER PICKUP"));
            Assert.Equal(("Placeholder_Coupe", "Placeholder_Pickup"),
                (QuickRaceConfig.VehicleAssetName, QuickRaceConfig.P2VehicleAssetName));

            // The phone card: the server's address as text and as a QR code, and its status.
            var url = PhoneControllerServer.Url;
            Assert.True(TestGame.Shows("WAITING FOR A PHONE..."));
            Assert.Equal(url == null ? "NO NETWORK" : url.Replace("https://", ""), Ui("Url").GetComponent<Text>().text);
            if (url != null) Assert.NotNull(Picture("Qr").sprite.texture);

            // READY on both goes on to race settings, where two players may race alone.
            Press("space");
            Assert.True(TestGame.Shows("P1   PLACEHOLDER COUPE   KEYS: WASD   READY!"));
            Press("enter");
            Assert.True(TestGame.Shows("OPPONENTS   6"));
            Press("downArrow", 2);
            Press("rightArrow");
            Assert.True(TestGame.Shows("OPPONENTS   0"));
            Press("escape");
            Assert.True(TestGame.Shows("P1   PLACEHOLDER COUPE   KEYS: WASD   READY?"));

            // F1/F2 step each player's controls past any that would clash with the other's.
            Press("f1");   // past ARROWS (P2's) and the whole keyboard
            Assert.True(TestGame.Shows("P1   PLACEHOLDER COUPE   GAMEPAD 1"));
            Press("f2");
            Assert.True(TestGame.Shows("P2   PLACEHOLDER PICKUP   KEYBOARD"));
            Press("f1", 4);   // GAMEPAD 2, PHONE 1, PHONE 2, then past both halves and the keyboard
            Assert.True(TestGame.Shows("P1   PLACEHOLDER COUPE   GAMEPAD 1"));

            Press("escape");   // back to the main menu, without the second car
            Assert.True(TestGame.Shows("QUICK RACE!"));
            Assert.Equal(1, UnityEngine.Object.FindObjectsByType<Transform>().Count(t => t.name == "PreviewHolder"));
            Assert.Empty(Engine.Errors);
        }

        [Fact]
        public void OptionsOpenEscBacksOutOfEachPanelAndQuitEndsThePlayer()
        {
            TestGame.Start();
            Press("upArrow", 2);   // up from the top wraps round: QUIT, then OPTIONS
            Press("enter");
            Assert.True(OptionsMenu.IsOpen);
            Press("escape");
            Assert.False(OptionsMenu.IsOpen);
            Assert.True(TestGame.Shows("QUICK RACE!"));

            Press("upArrow", 4);   // OPTIONS -> QUICK RACE!
            Press("enter");
            Press("enter");
            Press("escape");
            Assert.True(TestGame.Shows("PICK YOUR RIDE"));
            Press("escape");
            Assert.True(TestGame.Shows("QUICK RACE!"));
            Assert.False(TestGame.Shows("PICK YOUR RIDE"));

            Press("upArrow");   // QUICK RACE! -> QUIT
            Press("enter");
            Assert.True(Engine.QuitRequested);
            Assert.Empty(Engine.Errors);
        }
    }
}
