/*
 * Tests UI building blocks on a freshly reset engine. One test checks that a selected menu row
 * slides its inner plate while time is paused, yet keeps its own anchored position and left-middle
 * pivot. The other rasterises a rectangular route into a minimap texture and checks its size, ink
 * colour, fitted bounds, centring and the drawn closing segment.
 */
using System.Collections.Generic;
using MIBENIX.UI;
using UnityEngine;
using UnityEngine.EventSystems;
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
        public void SelectedRowSlidesOutWhilePausedAndKeepsItsPlace()
        {
            var row = MenuRow.Create(Screen(), "RESUME", new Vector2(-230f, 20f), new Vector2(460f, 56f), Ink.Hazard, 30);
            // Time is paused, so the slide can only advance during the 0.5 s run if the row
            // animates on unscaled time.
            Time.timeScale = 0f;
            row.SetSelected(true);
            Engine.Run(0.5f);

            var rt = (RectTransform)row.transform;
            Assert.Equal(new Vector2(-230f, 20f), rt.anchoredPosition);
            Assert.Equal(new Vector2(0f, 0.5f), rt.pivot);
            // A plate offset beyond 10 shows that the slide happened inside the row, not by moving
            // the row itself.
            Assert.True(((RectTransform)rt.Find("Plate")).anchoredPosition.x > 10f);
        }

        [Fact]
        public void MinimapDrawsTheClosedRouteInsideTheSquare()
        {
            // Three sides of a 200 x 100 rectangle; the fourth (x = 0) is only the closing segment.
            var route = new List<Vector3>();
            // The route has 11 points along z = 0, 5 up the side at x = 200, and 10 back along z =
            // 100 ending at (0, 0, 100). Nothing runs back down x = 0.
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
            // The route is 200 by 100, so the fitted shape should be about twice as wide as tall.
            // A sum of minY and maxY near 128 means it is centred on row 64.
            Assert.InRange(maxX, 111, 123);
            Assert.InRange(maxY - minY, (maxX - minX) / 2 - 3, (maxX - minX) / 2 + 3);
            Assert.InRange(minY + maxY, 124, 132);
            // The closing side is drawn, the inside and the corners are clear.
            Assert.True(tex.GetPixel(minX + 1, 64).a > 0.5f);
            Assert.Equal(0f, tex.GetPixel(64, 64).a);
            Assert.Equal(0f, tex.GetPixel(0, 0).a);
            Assert.Equal(0f, tex.GetPixel(127, 127).a);
        }
    }
}
