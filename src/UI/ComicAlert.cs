/*
 * A single lazily created alert object shows a large card with a kicker, title and caption over a
 * spinning burst, animated on unscaled time. Show creates the host GameObject on first use and
 * hands the text to Play. Play builds the canvas once, fills the texts and colours, resets the
 * timer and shows the canvas. Update then drives scale, slide-out, tilt, burst spin and alpha
 * until the fade completes and the canvas is hidden again. A negative timer marks the idle state,
 * and calling Show while an alert is running replaces its text and restarts the animation.
 */
using UnityEngine;
using UnityEngine.UI;
using static UnityEngine.Object;

namespace MIBENIX.UI
{
    // Big flat-card alert with an expanding hit burst — the "WINNER" pop from the
    // reference board, reusable for boost / win / podium / caution.
    public class ComicAlert : MonoBehaviour
    {
        public static void Show(string kicker, string title, string caption, Color colour, float hold = 2.2f)
        {
            // A destroyed instance compares equal to null under Unity's object comparison, so a
            // fresh host is created in that case.
            if (_instance == null) _instance = new GameObject("ComicAlert").AddComponent<ComicAlert>();
            _instance.Play(kicker, title, caption, colour, hold);
        }

        private void Build()
        {
            _canvas = UiFactory.CreateCanvas("ComicAlertCanvas", 40);
            _canvas.transform.SetParent(transform, false);
            var mid = new Vector2(0.5f, 0.5f);

            // One root so "enlarge" is a single scale on a single transform.
            var rootGo = new GameObject("Alert", typeof(RectTransform));
            rootGo.transform.SetParent(_canvas.transform, false);
            _root = (RectTransform)rootGo.transform;
            _root.anchorMin = _root.anchorMax = mid;
            _root.anchoredPosition = new Vector2(0f, 200f);
            _group = rootGo.AddComponent<CanvasGroup>();
            // With raycasts off, the alert never swallows clicks meant for UI underneath it.
            _group.blocksRaycasts = false;

            var burst = Ink.Burst(_root, "Burst", mid, Vector2.zero, 560f, Ink.Hazard);
            _burst = burst.Item2.rectTransform;
            _burstRim = burst.Item1.rectTransform;
            _burstFill = burst.Item2;

            _strip = Ink.Panel(_root, "Strip", mid, mid, Vector2.zero, new Vector2(900f, 120f),
                Ink.Black, true, 6f, 12f, false);
            _title = Ink.Letter(Ink.Text(_strip.root, "Title", "", Ink.Headline, 104, Ink.Paper,
                TextAnchor.MiddleCenter, mid, mid, new Vector2(0f, 4f), new Vector2(880f, 120f)), 4f);
            _title.resizeTextForBestFit = true; _title.resizeTextMinSize = 50; _title.resizeTextMaxSize = 104;
            _kicker = Ink.Letter(Ink.Text(_root, "Kicker", "", Ink.Headline, 46, Ink.Paper,
                TextAnchor.MiddleCenter, mid, mid, new Vector2(0f, 104f), new Vector2(800f, 60f)), 2f);
            _caption = Ink.Letter(Ink.Text(_root, "Caption", "", Ink.Headline, 34, Ink.Paper,
                TextAnchor.MiddleCenter, mid, mid, new Vector2(0f, -96f), new Vector2(1000f, 50f)), 3f);
        }

        private void Play(string kicker, string title, string caption, Color colour, float hold)
        {
            // The canvas and its children are built only on the first Play, and later calls reuse
            // them.
            if (_canvas == null) Build();
            _kicker.text = kicker;
            _title.text = title;
            _caption.text = caption;
            // The strip is the colour darkened to 35 percent over black, so pure red (1,0,0,1)
            // becomes (0.35,0,0,1).
            _strip.fill.color = colour * 0.35f + Color.black * 0.65f;
            _strip.border.color = Ink.Black;
            _burstFill.color = colour;
            // Zeroing the timer restarts the slam even when an alert is already mid-animation.
            _hold = hold; _t = 0f;
            _canvas.gameObject.SetActive(true);
        }

        private void Update()
        {
            // A negative timer means idle, so no per-frame work is done between alerts.
            if (_t < 0f || _canvas == null) return;
            _t += Time.unscaledDeltaTime;
            // pin runs from 0 to 1 over the first 0.18 s, and fade runs from 0 to 1 over the 0.3 s
            // after the hold. With the default 2.2 s hold, fade is 0.5 at 2.35 s and reaches 1 at
            // 2.5 s.
            float pin = Mathf.Clamp01(_t / 0.18f);
            float fade = Mathf.Clamp01((_t - _hold) / 0.3f);
            // The slam: oversized at birth, settling to full size within 180ms,
            // then a gentle pulse that dies out as it leaves.
            float scale = pin < 1f ? Mathf.Lerp(2.2f, 1f, pin * pin) : 1f + 0.04f * Mathf.Sin(_t * 9f) * (1f - fade);
            _root.localScale = Vector3.one * scale;
            // It leaves sideways to the left.
            _root.anchoredPosition = new Vector2(-2200f * fade * fade, 200f);
            // The card keeps a constant 3° lean with a slow ±1.2° wobble on top.
            _root.localRotation = Quaternion.Euler(0, 0, -3f + Mathf.Sin(_t * 2f) * 1.2f);
            // The burst and its rim turn together at 25° per second.
            _burst.localRotation = _burstRim.localRotation = Quaternion.Euler(0, 0, _t * 25f);
            _group.alpha = 1f - fade;
            // Setting the timer back to -1 parks Update until the next Play.
            if (fade >= 1f) { _t = -1f; _canvas.gameObject.SetActive(false); }
        }
        static ComicAlert _instance;
        Canvas _canvas;
        RectTransform _root, _burst, _burstRim;
        Image _burstFill;
        Text _kicker, _title, _caption;
        Ink.Box _strip;
        CanvasGroup _group;
        float _t = -1f, _hold;
    }
}
