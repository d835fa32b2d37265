using System;
using MIBENIX.AudioSystems;
using MIBENIX.Core;
using MIBENIX.UI;
using UnityEngine;
using Xunit;

namespace MIBENIX.Tests
{
    public class MusicTests
    {
        static AudioSource[] Playing(MusicPlayer music)
            => Array.FindAll(music.GetComponentsInChildren<AudioSource>(), s => s.isPlaying);

        [Fact]
        public void MainMenuMusicSkipsStepsVolumeAndMovesOn()
        {
            TestGame.Start();
            Engine.Run(0.5f);
            var music = MusicPlayer.Instance;
            var first = music.Current;
            Assert.NotNull(first);
            Assert.True(music.ActiveSource.isPlaying);
            Assert.True(TestGame.Shows(first.title));

            // Tab skips with a crossfade: both sources play until the fade is done.
            TestGame.Press("tab");
            Assert.NotSame(first, music.Current);
            Assert.Equal(2, Playing(music).Length);
            Engine.Run(2.3f);
            Assert.Single(Playing(music));
            Assert.True(TestGame.Shows(music.Current.title));

            // M steps 70% -> 40% -> off -> 100% -> 70%, showing the card each time.
            foreach (var (step, shown) in new[] { (0.4f, "40%"), (0f, "MUTED"), (1f, "100%"), (0.7f, "70%") })
            {
                TestGame.Press("m");
                Engine.Run(0.3f);
                Assert.Equal(step, MusicPlayer.UserVolume, 3);
                Assert.Equal(step, music.ActiveSource.volume, 3);
                Assert.True(TestGame.Shows("NOW PLAYING  ·  " + shown), shown);
            }

            // A track that runs out moves on by itself (seeked near its end).
            var playing = music.Current;
            music.ActiveSource.time = music.ActiveSource.clip.length - 2.3f;
            Engine.Run(0.2f);
            Assert.NotSame(playing, music.Current);
        }

        [Fact]
        public void RaceTurnsItDownPauseMufflesItAndThePauseRowsSkipAndStep()
        {
            TestGame.Start(QuickRaceConfig.TrackScene);
            Engine.Run(1.2f);   // the first track's fade-in and the race level are done
            var music = MusicPlayer.Instance;
            var filter = music.ActiveSource.GetComponent<AudioLowPassFilter>();
            Assert.Equal(0.7f * 0.42f, music.ActiveSource.volume, 3);
            Assert.Equal(22000f, filter.cutoffFrequency, 0);

            TestGame.Press("escape");
            Engine.Run(0.8f);
            Assert.True(PauseMenu.IsPaused);
            Assert.Equal(0.7f * 0.6f, music.ActiveSource.volume, 3);
            Assert.InRange(filter.cutoffFrequency, 900f, 950f);

            var playing = music.Current;
            TestGame.Press("downArrow");
            TestGame.Press("downArrow");   // NEXT SONG
            TestGame.Press("enter");
            Assert.NotSame(playing, music.Current);
            TestGame.Press("downArrow");   // MUSIC: 70%
            TestGame.Press("enter");
            Assert.Equal(0.4f, MusicPlayer.UserVolume, 3);
            Assert.True(TestGame.Shows("MUSIC: 40%"));

            // M steps it on during the race; the row shows the new level when the menu opens again.
            TestGame.Press("escape");
            TestGame.Press("m");
            Assert.Equal(0f, MusicPlayer.UserVolume, 3);
            TestGame.Press("escape");
            Assert.True(TestGame.Shows("MUSIC: OFF"));
        }
    }
}
