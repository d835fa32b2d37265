using MIBENIX.AudioSystems;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using Xunit;

namespace MIBENIX.Tests
{
    public class MusicTests
    {
        public MusicTests()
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
        public void PlaysSkipsStepsVolumeAndMovesOn()
        {
            SceneManager.RegisterPlaceholder("MainMenu", () => { });
            Engine.Boot("MainMenu", typeof(MusicPlayer).Assembly);
            Engine.Frame();
            var music = MusicPlayer.Instance;
            var first = music.Current;
            Assert.NotNull(first);
            Assert.True(music.ActiveSource.isPlaying);
            Engine.Run(0.5f);
            Assert.Contains(UnityEngine.UI.ScreenReader.Lines(), l => l.Contains(first.title));

            // Tab skips with a crossfade: both sources play until the fade is done.
            Engine.Run(2.5f);
            Press("tab");
            Assert.NotSame(first, music.Current);
            Assert.Equal(2, Object.FindObjectsByType<AudioSource>().Length);
            Assert.All(Object.FindObjectsByType<AudioSource>(), s => Assert.True(s.isPlaying));
            Engine.Run(2.5f);
            Assert.Single(System.Array.FindAll(Object.FindObjectsByType<AudioSource>(), s => s.isPlaying));

            // M steps 70% -> 40% and pokes the card.
            Press("m");
            Assert.Equal(0.4f, MusicPlayer.UserVolume, 3);

            // A track that runs out moves on by itself.
            var playing = music.Current;
            Engine.Run(music.ActiveSource.clip.length);
            Assert.NotSame(playing, music.Current);
        }
    }
}
