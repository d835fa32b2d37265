using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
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
        /// <summary>
        /// The tests' PlayerPrefs live in a file of their own, whatever the environment holds, so a
        /// test run never touches the settings the player saved.
        /// </summary>
        [ModuleInitializer]
        internal static void OwnPlayerPrefs()
        {
            string path = Path.Combine(Path.GetTempPath(), "mibenix-tests-" + System.Environment.ProcessId + ".json");
            System.Environment.SetEnvironmentVariable("PLAYERPREFS_PATH", path);
            System.AppDomain.CurrentDomain.ProcessExit += (_, _) => File.Delete(path);
        }

        public static void Start(string scene = "MainMenu")
        {
            Engine.Reset();
            PlayerPrefs.DeleteAll();
            QuickRaceConfig.ResetToDefaults();
            MIBENIX.Race.RaceManager.HoldCountdown = false;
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

        /// <summary>A port nothing listens on, for a phone server of the test's own.</summary>
        public static int FreePort()
        {
            var l = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            l.Start();
            int port = ((System.Net.IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        public static List<string> Screen() => ScreenReader.Lines();

        public static bool Shows(string text) => Screen().Exists(l => l.Contains(text));
    }
}
