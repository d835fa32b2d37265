// Stand-in for Unity's engine: what the stand-in player prints for `screen`. Not a Unity type. Written for the stand-in; not Unity's code.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace UnityEngine.UI
{
    /// <summary>
    /// The texts the screen shows: the Text of each sorting canvas (a root canvas, or a nested one with
    /// overrideSorting) by sortingOrder, each top to bottom on the 1920x1080 reference screen, texts on one
    /// line left to right; then the IMGUI labels. Texts that are disabled, transparent (colour or CanvasGroup),
    /// scaled to 0, off screen or outside a RectMask2D are left out; rich-text tags are removed.
    /// </summary>
    public static class ScreenReader
    {
        internal const float Width = 1920f, Height = 1080f;
        static readonly Regex s_Tags = new Regex(@"</?(b|i|color|size|material|quad)\b[^>]*>", RegexOptions.Compiled);

        internal static string StripTags(string s) => string.IsNullOrEmpty(s) ? s ?? "" : s_Tags.Replace(s, "");

        struct Item { public float x, y, size; public string text; }

        public static List<string> Lines()
        {
            var rects = new Dictionary<Transform, Rect>();
            var byCanvas = new Dictionary<Canvas, List<Item>>();
            var canvases = new List<Canvas>();
            foreach (Text t in Engine.FindAll(typeof(Text), false))
            {
                if (!t.isActiveAndEnabled) continue;
                var s = (t.supportRichText ? StripTags(t.text) : t.text).Replace("\r", "").TrimEnd();
                if (s.Trim().Length == 0) continue;

                // The canvases above the text: all enabled; the first that overrides sorting, else the topmost, sorts it.
                var path = new List<Canvas>();
                for (var p = t.transform; p != null; p = p.parent)
                    path.AddRange(p.GetComponents<Canvas>());
                if (path.Count == 0 || path.Any(c => !c.enabled)) continue;
                var sorter = path.FirstOrDefault(c => c.overrideSorting) ?? path[path.Count - 1];
                var top = path[path.Count - 1].transform;

                if (Alpha(t) < 0.01f || ScaledToZero(t.transform, top)) continue;
                var r = ScreenRect(t.transform, top, rects);
                if (!Overlaps(r, new Rect(0f, 0f, Width, Height)) || Masked(t.transform, top, r, rects)) continue;

                if (!byCanvas.TryGetValue(sorter, out var items)) { byCanvas[sorter] = items = new List<Item>(); canvases.Add(sorter); }
                items.Add(Place(t, r, s));
            }

            var lines = new List<string>();
            foreach (var canvas in canvases.OrderBy(c => c.sortingOrder))
            {
                var items = byCanvas[canvas].OrderByDescending(i => i.y).ThenBy(i => i.x).ToList();
                for (int start = 0; start < items.Count;)
                {
                    var head = items[start];
                    int end = start + 1;
                    while (end < items.Count && head.y - items[end].y < (head.size + items[end].size) * 0.25f) end++;
                    var row = items.Skip(start).Take(end - start).OrderBy(i => i.x).ToList();
                    if (row.Count == 1) lines.AddRange(row[0].text.Split('\n'));
                    else lines.Add(string.Join("   ", row.Select(i => i.text.Replace("\n", " "))));
                    start = end;
                }
            }
            lines.AddRange(Engine.GuiLabels);
            return lines;
        }

        /// <summary>Where the text's first line sits: its centre height and its left edge, from the alignment.</summary>
        static Item Place(Text t, Rect r, string s)
        {
            int a = (int)t.alignment;
            float size = Math.Max(1, t.fontSize);
            float w = t.preferredWidth;
            if (t.horizontalOverflow == HorizontalWrapMode.Wrap) w = Math.Min(w, r.width);
            float h = Math.Min(t.preferredHeight, r.height);
            float x = (a % 3) switch { 0 => r.xMin, 1 => r.center.x - w * 0.5f, _ => r.xMax - w };
            float y = (a / 3) switch { 0 => r.yMax - size * 0.5f, 1 => r.center.y + h * 0.5f - size * 0.5f, _ => r.yMin + h - size * 0.5f };
            return new Item { x = x, y = y, size = size, text = s };
        }

        static float Alpha(Text t)
        {
            float alpha = t.color.a;
            for (var p = t.transform; p != null; p = p.parent)
            {
                bool stop = false;
                foreach (var g in p.GetComponents<CanvasGroup>())
                    if (g.enabled) { alpha *= g.alpha; stop |= g.ignoreParentGroups; }
                if (stop) break;
            }
            return alpha;
        }

        static bool ScaledToZero(Transform t, Transform top)
        {
            for (var p = t; p != null && p != top; p = p.parent)
                if (Math.Abs(p.localScale.x) < 1e-6f || Math.Abs(p.localScale.y) < 1e-6f) return true;
            return false;
        }

        static bool Masked(Transform t, Transform top, Rect r, Dictionary<Transform, Rect> rects)
        {
            for (var p = t; p != null; p = p.parent)
            {
                foreach (var m in p.GetComponents<RectMask2D>())
                {
                    if (!m.enabled) continue;
                    var mr = ScreenRect(p, top, rects);
                    var pad = m.padding;
                    if (!Overlaps(r, Rect.MinMaxRect(mr.xMin + pad.x, mr.yMin + pad.y, mr.xMax - pad.z, mr.yMax - pad.w))) return true;
                }
                if (p == top) break;
            }
            return false;
        }

        static bool Overlaps(Rect a, Rect b) => a.xMin <= b.xMax && b.xMin <= a.xMax && a.yMin <= b.yMax && b.yMin <= a.yMax;

        /// <summary>The rect on the reference screen (origin bottom-left), from anchors, pivot, anchoredPosition and sizeDelta; scale and rotation ignored.</summary>
        static Rect ScreenRect(Transform t, Transform top, Dictionary<Transform, Rect> rects)
        {
            if (t == top || t.parent == null) return new Rect(0f, 0f, Width, Height);
            if (rects.TryGetValue(t, out var done)) return done;
            var parent = ScreenRect(t.parent, top, rects);
            var result = parent;
            if (t is RectTransform rt)
            {
                var aMin = parent.min + Vector2.Scale(parent.size, rt.anchorMin);
                var aMax = parent.min + Vector2.Scale(parent.size, rt.anchorMax);
                var size = aMax - aMin + rt.sizeDelta;
                var pivotAt = aMin + Vector2.Scale(aMax - aMin, rt.pivot) + rt.anchoredPosition;
                result = new Rect(pivotAt - Vector2.Scale(size, rt.pivot), size);
            }
            return rects[t] = result;
        }
    }
}
