using MIBENIX.Core;
using MIBENIX.UI;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace MIBENIX.Tests
{
    public class OptionsTests
    {
        public OptionsTests()
        {
            Engine.Reset();
            PlayerPrefs.DeleteAll();
        }

        static void Press(string key)
        {
            Keyboard.current.Set(key, true);
            Engine.Frame();
            Keyboard.current.Set(key, false);
            Engine.Frame();
        }

        [Fact]
        public void SteppingRowsChangesSettingsAndEscCloses()
        {
            OptionsMenu.Open();
            Engine.Frame();
            Assert.True(OptionsMenu.IsOpen);
            Assert.Contains(UnityEngine.UI.ScreenReader.Lines(), l => l.Contains("MASTER") && l.Contains("100%"));

            // Works paused: the first row is MASTER, left steps it down by a tenth.
            Time.timeScale = 0f;
            Press("leftArrow");
            Assert.Equal(0.9f, GameSettings.Master, 3);
            Assert.Equal(0.9f, PlayerPrefs.GetFloat("opt_master"), 3);

            // Down to SHOW FPS (the tenth row): on puts the counter up.
            for (int i = 0; i < 9; i++) Press("downArrow");
            Press("enter");
            Assert.True(GameSettings.ShowFps);
            Assert.NotNull(Object.FindAnyObjectByType<FpsCounter>());

            // A preset sets its group; a quality value changed by hand makes it custom.
            Press("downArrow");
            Press("leftArrow");
            Assert.Equal(GameSettings.Preset.Medium, GameSettings.QualityPreset);
            Assert.Equal(0.85f, GameSettings.RenderScale, 3);
            Press("downArrow");
            Press("rightArrow");
            Assert.Equal(GameSettings.Preset.Custom, GameSettings.QualityPreset);

            Keyboard.current.Set("escape", true);
            Engine.Frame();
            Assert.False(OptionsMenu.IsOpen);
            Assert.Equal(Time.frameCount, OptionsMenu.ClosedFrame);
            Keyboard.current.Set("escape", false);
            Engine.Frame();
            Assert.Null(GameObject.Find("OptionsMenu"));
        }
    }
}
