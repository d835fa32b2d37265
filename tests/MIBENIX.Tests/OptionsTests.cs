using System;
using System.IO;
using MIBENIX.Core;
using MIBENIX.UI;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityPlayer;
using Xunit;

namespace MIBENIX.Tests
{
    public class OptionsTests : IDisposable
    {
        // A file of this test's own, so another run on the machine cannot write between a save and a restart.
        readonly string _prefs = Path.Combine(Path.GetTempPath(), "mibenix-options-" + Guid.NewGuid().ToString("N") + ".json");
        readonly string _oldPrefs = Environment.GetEnvironmentVariable("PLAYERPREFS_PATH");

        public OptionsTests() => Environment.SetEnvironmentVariable("PLAYERPREFS_PATH", _prefs);

        public void Dispose()
        {
            PlayerPrefs.DeleteAll();   // nothing of this test's options is left for the next
            Environment.SetEnvironmentVariable("PLAYERPREFS_PATH", _oldPrefs);
            File.Delete(_prefs);
        }

        static void Press(string key, int times = 1)
        {
            for (int i = 0; i < times; i++) TestGame.Press(key);
        }

        static void OpenFromMainMenu()
        {
            Press("downArrow", 4);   // QUICK RACE! -> OPTIONS
            Press("enter");
            Assert.True(OptionsMenu.IsOpen);
        }

        [Fact]
        public void MainMenuOptionsChangeTheGameAndAreKeptForTheNextStart()
        {
            TestGame.Start();
            OpenFromMainMenu();
            Assert.True(TestGame.Shows("MASTER   100%"));
            Press("leftArrow");
            Assert.True(TestGame.Shows("MASTER   90%"));

            // SHOW FPS (the tenth row) puts the counter on the screen.
            Press("downArrow", 9);
            Press("enter");
            Engine.Run(0.6f);
            Assert.True(TestGame.Shows("SHOW FPS   ON"));
            Assert.True(TestGame.Shows("60 FPS"));

            // A preset sets its group; a quality value changed by hand makes it custom.
            Press("downArrow");
            Press("leftArrow");
            Assert.True(TestGame.Shows("PRESET   MEDIUM"));
            Assert.True(TestGame.Shows("RENDER SCALE   85%"));
            Assert.True(TestGame.Shows("SHADOWS   MEDIUM"));
            Press("downArrow");
            Press("rightArrow");
            Assert.True(TestGame.Shows("PRESET   CUSTOM"));

            // UNITS (six rows further) to MPH; Esc hands the keys back to the main menu.
            Press("downArrow", 6);
            Press("enter");
            Assert.True(TestGame.Shows("UNITS   MPH"));
            Keyboard.current.Set("escape", true);
            Engine.Frame();
            Assert.False(OptionsMenu.IsOpen);
            Assert.Equal(Time.frameCount, OptionsMenu.ClosedFrame);
            Keyboard.current.Set("escape", false);
            Engine.Frame();
            Assert.False(TestGame.Shows("CAMERA DISTANCE"));
            Press("upArrow", 4);
            Press("enter");
            Assert.True(TestGame.Shows("PICK YOUR RIDE"));
            Assert.True(TestGame.Shows("143 MPH"));

            // The player started again with the same prefs file.
            Engine.Reset();
            PlaceholderScenes.Register();
            Engine.Boot("MainMenu", typeof(QuickRaceConfig).Assembly);
            Engine.Frame();
            OpenFromMainMenu();
            foreach (var shown in new[] { "MASTER   90%", "SHOW FPS   ON", "PRESET   CUSTOM", "RENDER SCALE   90%", "UNITS   MPH" })
                Assert.True(TestGame.Shows(shown), shown);
            Assert.NotNull(UnityEngine.Object.FindAnyObjectByType<FpsCounter>());
        }

        [Fact]
        public void PauseMenuOptionsOpenOverItAndEscGoesBackToIt()
        {
            TestGame.Start(QuickRaceConfig.TrackScene);
            Press("escape");
            Assert.True(PauseMenu.IsPaused);
            Press("downArrow", 4);   // RESUME -> OPTIONS
            Press("enter");
            Assert.True(OptionsMenu.IsOpen);
            var screen = TestGame.Screen();
            int paused = screen.FindIndex(l => l.Contains("PAUSED")), master = screen.FindIndex(l => l.Contains("MASTER"));
            Assert.InRange(paused, 0, master - 1);   // drawn over the pause menu

            // Works paused: the first row steps at timeScale 0.
            Press("leftArrow");
            Assert.True(TestGame.Shows("MASTER   90%"));

            Press("escape");
            Assert.False(OptionsMenu.IsOpen);
            Assert.True(PauseMenu.IsPaused);
            Assert.True(TestGame.Shows("PAUSED"));
            Press("escape");   // the pause menu has the keys again: Esc resumes
            Assert.False(PauseMenu.IsPaused);
        }
    }
}
