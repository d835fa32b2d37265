using System.Collections.Generic;
using MIBENIX.Race;
using MIBENIX.UI;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;

namespace MIBENIX.Tests
{
    public class UiKitTests
    {
        public UiKitTests() => Engine.Reset();

        static RectTransform Screen()
        {
            new GameObject("EventSystem").AddComponent<EventSystem>();
            return (RectTransform)UiFactory.CreateCanvas("Menu", 5).transform;
        }

        [Fact]
        public void RowsAndButtonsAnswerThePointer()
        {
            var screen = Screen();
            var row = MenuRow.Create(screen, "MUSIC: 70%", new Vector2(-230f, 20f), new Vector2(460f, 56f), Ink.Hazard, 30);
            var start = MenuButton.Create(screen, "START RACE!", new Vector2(-560f, -300f), new Vector2(600f, 84f), Ink.Signal, 40);
            var heard = new List<string>();
            row.onHover = () => heard.Add("row hover");
            row.onClick = () => heard.Add("row click");
            start.onHover = () => heard.Add("start hover");
            start.onClick = () => heard.Add("start click");

            EventSystem.Hover(row.gameObject);
            EventSystem.Click(row.gameObject);
            EventSystem.Hover(start.gameObject);
            EventSystem.Click(start.gameObject);
            Assert.Equal(new[] { "row hover", "row click", "start hover", "start click" }, heard);

            row.SetText("MUSIC: 40%");
            var lines = ScreenReader.Lines();
            Assert.Contains("MUSIC: 40%", lines);
            Assert.Contains("START RACE!", lines);
        }

        [Fact]
        public void SelectedRowSlidesOutWhilePausedAndKeepsItsPlace()
        {
            var row = MenuRow.Create(Screen(), "RESUME", new Vector2(-230f, 20f), new Vector2(460f, 56f), Ink.Hazard, 30);
            Time.timeScale = 0f;
            row.SetSelected(true);
            Engine.Run(0.5f);

            var rt = (RectTransform)row.transform;
            Assert.Equal(new Vector2(-230f, 20f), rt.anchoredPosition);
            Assert.Equal(new Vector2(0f, 0.5f), rt.pivot);
            Assert.True(((RectTransform)rt.Find("Plate")).anchoredPosition.x > 10f);
        }

        [Fact]
        public void SettingRowStepsEachWay()
        {
            var row = SettingRow.Create(Screen(), "LAPS", new Vector2(-560f, 130f), new Vector2(600f, 58f), Ink.Hazard);
            var steps = new List<int>();
            row.onStepDir = steps.Add;
            row.SetValue("3");

            EventSystem.Click(row.transform.Find("Plate/Left").gameObject);
            EventSystem.Click(row.transform.Find("Plate/Right").gameObject);
            EventSystem.Click(row.gameObject);
            row.Step(-1);
            Assert.Equal(new[] { -1, 1, 1, -1 }, steps);
            Assert.Contains("LAPS   3", ScreenReader.Lines());
        }

        [Fact]
        public void MinimapDrawsTheClosedRouteInsideTheSquare()
        {
            // Three sides of a 200 x 100 rectangle; the fourth (x = 0) is only the closing segment.
            var route = new List<Vector3>();
            for (int i = 0; i <= 10; i++) route.Add(new Vector3(i * 20f, 0f, 0f));
            for (int i = 1; i <= 5; i++) route.Add(new Vector3(200f, 0f, i * 20f));
            for (int i = 9; i >= 0; i--) route.Add(new Vector3(i * 20f, 0f, 100f));

            var tex = TrackMinimap.Rasterise(route, 128, Ink.Black, 3);
            Assert.Equal(128, tex.width);
            Assert.Equal(128, tex.height);
            int minX = 128, maxX = -1, minY = 128, maxY = -1;
            for (int y = 0; y < 128; y++)
                for (int x = 0; x < 128; x++)
                {
                    var p = tex.GetPixel(x, y);
                    if (p.a < 0.5f) continue;
                    Assert.Equal(Ink.Black.r, p.r, 3);
                    minX = Mathf.Min(minX, x); maxX = Mathf.Max(maxX, x);
                    minY = Mathf.Min(minY, y); maxY = Mathf.Max(maxY, y);
                }
            // Fitted with a margin, twice as wide as tall, centred.
            Assert.InRange(minX, 4, 16);
            Assert.InRange(maxX, 111, 123);
            Assert.InRange(maxY - minY, (maxX - minX) / 2 - 3, (maxX - minX) / 2 + 3);
            Assert.InRange(minY + maxY, 124, 132);
            // The closing side is drawn, the inside and the corners are clear.
            Assert.True(tex.GetPixel(minX + 1, 64).a > 0.5f);
            Assert.Equal(0f, tex.GetPixel(64, 64).a);
            Assert.Equal(0f, tex.GetPixel(0, 0).a);
            Assert.Equal(0f, tex.GetPixel(127, 127).a);
        }

        [Fact]
        public void LoadingScreenHoldsTheCountdownAcrossTheSceneSwitchThenGoes()
        {
            SceneManager.RegisterPlaceholder("Menu", () => new GameObject("MenuStage"));
            SceneManager.RegisterPlaceholder("Track", () => new GameObject("TrackStage"));
            SceneManager.LoadScene("Menu");
            Engine.Frame();

            LoadingScreen.Load("Track", "HARBOUR");
            Assert.True(RaceManager.HoldCountdown);
            float t0 = Time.unscaledTime;
            for (int i = 0; i < 30 && SceneManager.GetActiveScene().name != "Track"; i++) Engine.Frame();
            Assert.NotNull(GameObject.Find("TrackStage"));
            Assert.Null(GameObject.Find("MenuStage"));
            // The cover came through the switch and still holds the new scene's countdown.
            Assert.Contains(ScreenReader.Lines(), l => l.StartsWith("HARBOUR"));
            Assert.True(RaceManager.HoldCountdown);

            while (RaceManager.HoldCountdown && Time.unscaledTime - t0 < 5f) Engine.Frame();
            Assert.InRange(Time.unscaledTime - t0, 1.6f, 1.7f);
            Engine.Run(0.5f);
            Assert.False(LoadingScreen.Busy);
            Assert.Null(GameObject.Find("LoadingScreen"));
            Assert.Empty(ScreenReader.Lines());
        }
    }
}
