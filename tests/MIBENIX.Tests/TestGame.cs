using System.Collections.Generic;
using MIBENIX.Core;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using UnityPlayer;

namespace MIBENIX.Tests
{
    /// <summary>Starts the game as the stand-in player does, from a clean engine and clean settings.</summary>
    static class TestGame
    {
        public static void Start(string scene = "MainMenu")
        {
            Engine.Reset();
            PlayerPrefs.DeleteAll();
            QuickRaceConfig.ResetToDefaults();
            PlaceholderScenes.Register();
            Engine.Boot(scene, typeof(QuickRaceConfig).Assembly);
            Engine.Frame();
        }

        /// <summary>Keys down for one frame, then up, as the player's press command.</summary>
        public static void Press(params string[] keys)
        {
            foreach (var k in keys) Keyboard.current.Set(k, true);
            Engine.Frame();
            foreach (var k in keys) Keyboard.current.Set(k, false);
            Engine.Frame();
        }

        public static List<string> Screen() => ScreenReader.Lines();

        public static bool Shows(string text) => Screen().Exists(l => l.Contains(text));
    }
}
