/*
 * Builds its HUD canvas once in Start, then on every frame copies the state of
 * DriftSession.Instance into it. Update must run only after Build, since it writes straight into
 * the Text, RectTransform and CanvasGroup fields that Build fills. Score, car name and speed are
 * plain text copies. The combo group fades with unscaled frame time and pops in scale when the
 * multiplier changes, using _lastMult and _chainPop across frames. The banked flash and the
 * car-change toast are driven only by how long ago the session's BankedAt and CarChangedAt stamps
 * were set, measured against Time.time.
 */
using MIBENIX.Core;
using MIBENIX.Race;
using UnityEngine;
using UnityEngine.UI;

namespace MIBENIX.UI
{
    /// <summary>
    /// HUD for DRIFT MODE: combo counter (chain, multiplier, bank
    /// pop), the car being driven, total and best-chain scoreboard, speed
    /// readout and controls hints. Refreshes every frame from <see cref="DriftSession"/>.
    /// </summary>
    public class DriftHud : MonoBehaviour
    {
        Canvas _canvas;
        Text _car;
        Text _total, _best;
        Text _chain, _mult, _flash;
        Text _speed;
        Text _toast;
        RectTransform _chainRoot, _flashRoot, _toastRoot;
        CanvasGroup _chainGroup, _flashGroup, _toastGroup;
        /// <summary>
        /// Multiplier seen on the previous chaining frame. It is reset to 1 whenever no chain is
        /// running, so a fresh chain that starts at x1 does not pop, while one that starts above x1
        /// does.
        /// </summary>
        int _lastMult = 1;
        /// <summary>
        /// Pop amount from 0 to 1. It is set to 1 on a multiplier change and decays at 4 per
        /// second, so a pop lasts 0.25 s and scales the chain up to at most 1.25.
        /// </summary>
        float _chainPop;

        void Start() { Build(); }

        void Build()
        {
            // The canvas is parented under this object with worldPositionStays false, so it keeps
            // its own local layout.
            _canvas = UiFactory.CreateCanvas("DriftHUD", 20);
            _canvas.transform.SetParent(transform, false);
            var t = _canvas.transform;

            // ----- title banner -----
            var title = Ink.Panel(t, "Mode", new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(40f, -36f),
                new Vector2(360f, 58f), Ink.Hazard, true, 5f, 7f, false);
            Ink.Text(title.root, "T", "DRIFT MODE", Ink.Headline, 44, Ink.Black, TextAnchor.MiddleCenter,
                new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(0f, 2f), new Vector2(340f, 58f));

            // ----- current car name -----
            var car = Ink.Panel(t, "Car", new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(52f, -110f),
                new Vector2(420f, 70f), Ink.Paper, false, 4f, 6f, true);
            Ink.Text(car.root, "Label", "DRIVING", Ink.Body, 18, Ink.Steel, TextAnchor.UpperLeft,
                new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(14f, -6f), new Vector2(300f, 22f));
            _car = Ink.Text(car.root, "Name", "", Ink.Headline, 38, Ink.Black, TextAnchor.LowerLeft,
                Vector2.zero, Vector2.zero, new Vector2(14f, 4f), new Vector2(400f, 44f));
            // Best fit shrinks long car names from 38 down to 20 so they stay inside the 400-wide
            // box.
            _car.resizeTextForBestFit = true;
            _car.resizeTextMinSize = 20;
            _car.resizeTextMaxSize = 38;

            // ----- scoreboard -----
            var score = Ink.Panel(t, "Score", new Vector2(1f, 1f), new Vector2(1f, 1f), new Vector2(-40f, -36f),
                new Vector2(330f, 118f), Ink.Night, false, 4f, 6f, false);
            Ink.Text(score.root, "TL", "TOTAL", Ink.Body, 20, Ink.Hazard, TextAnchor.UpperLeft,
                new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(16f, -8f), new Vector2(200f, 24f));
            _total = Ink.Text(score.root, "Total", "0", Ink.Numbers, 48, Ink.Paper, TextAnchor.UpperRight,
                new Vector2(1f, 1f), new Vector2(1f, 1f), new Vector2(-16f, -4f), new Vector2(300f, 56f));
            Ink.Text(score.root, "BL", "BEST CHAIN", Ink.Body, 20, Ink.Cyan, TextAnchor.LowerLeft,
                Vector2.zero, Vector2.zero, new Vector2(16f, 10f), new Vector2(200f, 24f));
            _best = Ink.Text(score.root, "Best", "0", Ink.Numbers, 30, Ink.Cyan, TextAnchor.LowerRight,
                new Vector2(1f, 0f), new Vector2(1f, 0f), new Vector2(-16f, 6f), new Vector2(200f, 36f));

            // ----- the chain: points, multiplier, banked flash, toasts -----
            var chainGo = new GameObject("Chain", typeof(RectTransform));
            chainGo.transform.SetParent(t, false);
            _chainRoot = (RectTransform)chainGo.transform;
            _chainRoot.anchorMin = _chainRoot.anchorMax = new Vector2(0.5f, 1f);
            _chainRoot.anchoredPosition = new Vector2(0f, -150f);
            _chainGroup = chainGo.AddComponent<CanvasGroup>();

            _chain = Ink.Letter(Ink.Text(_chainRoot, "Points", "", Ink.Headline, 84, Ink.Paper,
                TextAnchor.MiddleCenter, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero,
                new Vector2(700f, 100f)), 4f);

            var mult = Ink.Panel(_chainRoot, "Mult", new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                new Vector2(0f, -72f), new Vector2(120f, 46f), Ink.Signal, true, 4f, 5f, false);
            _mult = Ink.Text(mult.root, "X", "x1", Ink.Headline, 36, Ink.Paper, TextAnchor.MiddleCenter,
                new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(0f, 1f), new Vector2(120f, 46f));

            // The flash has its own root so Update can slide its position upward without moving
            // the chain.
            var flashGo = new GameObject("Flash", typeof(RectTransform));
            flashGo.transform.SetParent(t, false);
            _flashRoot = (RectTransform)flashGo.transform;
            _flashRoot.anchorMin = _flashRoot.anchorMax = new Vector2(0.5f, 1f);
            _flashRoot.anchoredPosition = new Vector2(0f, -250f);
            _flashGroup = flashGo.AddComponent<CanvasGroup>();
            _flash = Ink.Letter(Ink.Text(_flashRoot, "F", "", Ink.Headline, 56, Ink.Hazard,
                TextAnchor.MiddleCenter, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero,
                new Vector2(700f, 70f)), 3f);

            var toastGo = new GameObject("Toast", typeof(RectTransform));
            toastGo.transform.SetParent(t, false);
            _toastRoot = (RectTransform)toastGo.transform;
            _toastRoot.anchorMin = _toastRoot.anchorMax = new Vector2(0.5f, 0.5f);
            _toastRoot.anchoredPosition = new Vector2(0f, 120f);
            _toastGroup = toastGo.AddComponent<CanvasGroup>();
            var tbox = Ink.Panel(_toastRoot, "Box", new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                Vector2.zero, new Vector2(620f, 84f), Ink.Hazard, true, 6f, 9f, false);
            _toast = Ink.Text(tbox.root, "T", "", Ink.Headline, 54, Ink.Black, TextAnchor.MiddleCenter,
                new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(0f, 2f), new Vector2(600f, 84f));
            _toast.resizeTextForBestFit = true;
            _toast.resizeTextMinSize = 28;
            _toast.resizeTextMaxSize = 54;

            // ----- speed readout -----
            _speed = Ink.Letter(Ink.Text(t, "Speed", "0", Ink.Numbers, 110, Ink.Paper, TextAnchor.LowerRight,
                new Vector2(1f, 0f), new Vector2(1f, 0f), new Vector2(-150f, 30f), new Vector2(300f, 120f)), 4f);
            // The unit label text is read once here; Update only rewrites the number beside it.
            Ink.Letter(Ink.Text(t, "Kmh", GameSettings.SpeedUnit, Ink.Headline, 36, Ink.Hazard,
                TextAnchor.LowerLeft, new Vector2(1f, 0f), new Vector2(1f, 0f), new Vector2(-40f, 44f),
                new Vector2(110f, 44f)), 2f);

            var hints = Ink.Panel(t, "Hints", Vector2.zero, Vector2.zero, new Vector2(40f, 30f),
                new Vector2(560f, 40f), Ink.Night, false, 3f, 4f, false);
            Ink.Text(hints.root, "T", "[Q/E] CHANGE CAR   [R] RESET   [ESC] MENU", Ink.Body, 22, Ink.Paper,
                TextAnchor.MiddleCenter, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero,
                new Vector2(560f, 40f));

            // All three groups start hidden. The chain fades in through MoveTowards, while the
            // flash and toast alphas are recomputed from their ages every frame.
            _chainGroup.alpha = _flashGroup.alpha = _toastGroup.alpha = 0f;
        }

        /// <summary>
        /// Rounds to the nearest integer and formats with culture group separators, so 12345.6
        /// becomes "12,346" under en-US.
        /// </summary>
        static string Fmt(float v) { return Mathf.RoundToInt(v).ToString("N0"); }

        void Update()
        {
            var s = DriftSession.Instance;
            // Nothing is drawn until a session exists and Build has created the canvas.
            if (s == null || _canvas == null) return;
            float now = Time.time;
            // Fades and pop decay use unscaled time, so they keep moving even when timeScale is 0.
            float dt = Time.unscaledDeltaTime;

            _car.text = s.CarName.ToUpperInvariant();
            _total.text = Fmt(s.Total);
            _best.text = Fmt(s.Best);
            _speed.text = s.Car != null ? GameSettings.DisplaySpeed(s.Car.SpeedKph).ToString() : "0";

            // combo counter
            _chainGroup.alpha = Mathf.MoveTowards(_chainGroup.alpha, s.Chaining ? 1f : 0f, dt * 6f);
            if (s.Chaining)
            {
                _chain.text = Fmt(s.Chain);
                _mult.text = "x" + s.Multiplier;
                if (s.Multiplier != _lastMult)
                {
                    _chainPop = 1f;
                    _lastMult = s.Multiplier;
                }
            }
            else _lastMult = 1;
            _chainPop = Mathf.MoveTowards(_chainPop, 0f, dt * 4f);
            _chainRoot.localScale = Vector3.one * (1f + _chainPop * 0.25f);

            // banked flash
            float since = now - s.BankedAt;
            // The flash stays fully opaque until 1.2 s and then fades linearly over the last 0.4
            // s; at since = 1.4 the alpha is (1.6 − 1.4) / 0.4 = 0.5.
            _flashGroup.alpha = since < 1.6f ? Mathf.Clamp01((1.6f - since) / 0.4f) : 0f;
            if (since < 1.6f)
            {
                _flash.text = s.LastWasCrash ? "CRASHED! CHAIN LOST" : "+" + Fmt(s.LastBanked);
                _flash.color = s.LastWasCrash ? Ink.Signal : Ink.Hazard;
                // The flash drifts upward 30 units per second, so it has risen 48 units by the
                // time it vanishes at 1.6 s.
                _flashRoot.anchoredPosition = new Vector2(0f, -250f + since * 30f);
            }

            // car-change toast
            float age = now - s.CarChangedAt;
            // Same fade shape as the flash but with a 1.8 s life: opaque until 1.4 s, then fading
            // out over 0.4 s.
            _toastGroup.alpha = age < 1.8f ? Mathf.Clamp01((1.8f - age) / 0.4f) : 0f;
            if (age < 1.8f)
            {
                _toast.text = s.CarName.ToUpperInvariant();
                // Punch-in effect that starts at 1.4 scale and settles to 1 over the first 0.15 s;
                // at age 0.075 the scale is 1.2.
                _toastRoot.localScale = Vector3.one * (age < 0.15f ? Mathf.Lerp(1.4f, 1f, age / 0.15f) : 1f);
            }
        }
    }
}
