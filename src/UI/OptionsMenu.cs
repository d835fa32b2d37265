using System.Collections.Generic;
using MIBENIX.Core;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.UI;

namespace MIBENIX.UI
{
    /// <summary>
    /// The options overlay, opened from the main menu and the pause menu: one row for each
    /// <see cref="GameSettings"/> option. Up/down move, left/right (or a click) step the value,
    /// Esc or the gamepad's east button closes it. Runs on unscaled time, so it works paused.
    /// </summary>
    public class OptionsMenu : MonoBehaviour
    {
        public static bool IsOpen { get; private set; }
        /// <summary>The frame it closed on; the menus under it ignore that frame's keys.</summary>
        public static int ClosedFrame { get; private set; } = -1;

        /// <summary>
        /// The live overlay. It is cleared on close so that OnDestroy of a closed overlay cannot
        /// reset IsOpen for a newer one.
        /// </summary>
        static OptionsMenu _open;

        readonly List<SettingRow> _rows = new List<SettingRow>();
        /// <summary>
        /// Same length and order as _rows: entry i gives the text shown on row i.
        /// </summary>
        readonly List<System.Func<string>> _values = new List<System.Func<string>>();
        MenuRow _reset;
        System.Action _onClosed;
        /// <summary>
        /// Ranges from 0 to _rows.Count; the value _rows.Count selects RESET ALL.
        /// </summary>
        int _index;

        /// <summary>
        /// 0 is shown as UNLIMITED. A stored limit not in this list gets IndexOf -1, so right steps
        /// to Wrap(0, 6) = 0 and left to Wrap(-2, 6) = 4, which is 240.
        /// </summary>
        static readonly int[] FrameCaps = { 0, 30, 60, 120, 144, 240 };
        static readonly string[] AaNames = { "OFF", "FXAA", "SMAA", "MSAA x4" };
        static readonly string[] ShadowNames = { "OFF", "MEDIUM", "HIGH" };

        /// <summary>Opens the overlay; <paramref name="onClosed"/> runs when it closes.</summary>
        public static void Open(System.Action onClosed = null)
        {
            // A second call while the overlay is open is ignored, and its onClosed never runs.
            if (IsOpen) return;
            var go = new GameObject("OptionsMenu");
            _open = go.AddComponent<OptionsMenu>();
            _open._onClosed = onClosed;
            _open.Build();
            IsOpen = true;
        }

        void Close()
        {
            IsOpen = false;
            ClosedFrame = Time.frameCount;
            // Cleared before Destroy, which only takes effect later in the frame, so an overlay
            // opened from onClosed keeps IsOpen true.
            _open = null;
            Destroy(gameObject);
            // Runs last, after the static state is reset, so the callback may open the overlay
            // again.
            _onClosed?.Invoke();
        }

        void OnDestroy()
        {
            // Covers destruction without Close, for example with its scene, so IsOpen cannot stay
            // true.
            if (_open == this) { _open = null; IsOpen = false; }
        }

        // ------------------------------------------------------------------ rows

        void Build()
        {
            var canvas = UiFactory.CreateCanvas("OptionsCanvas", 80);
            canvas.transform.SetParent(transform, false);
            var root = (RectTransform)canvas.transform;
            var c = new Vector2(0.5f, 0.5f);
            UiFactory.Panel(root, "Dim", Vector2.zero, Vector2.one, c, Vector2.zero, Vector2.zero,
                new Color(0.02f, 0.02f, 0.05f, 0.9f), null);
            var title = Ink.Text(root, "Title", "OPTIONS", Ink.Headline, 96, Ink.Hazard, TextAnchor.MiddleLeft,
                c, c, new Vector2(-880f, 440f), new Vector2(700f, 120f));
            Ink.Letter(title, 3f);

            Add("MASTER", () => Percent(GameSettings.Master), d => GameSettings.Master = Step01(GameSettings.Master, d));
            Add("MUSIC", () => Percent(GameSettings.Music), d => GameSettings.Music = Step01(GameSettings.Music, d));
            Add("EFFECTS", () => Percent(GameSettings.Effects), d => GameSettings.Effects = Step01(GameSettings.Effects, d));
            Add("ENGINE", () => Percent(GameSettings.Engine), d => GameSettings.Engine = Step01(GameSettings.Engine, d));
            Add("WINDOW", () => GameSettings.WindowMode == FullScreenMode.Windowed ? "WINDOWED" : "FULLSCREEN", _ =>
            {
                GameSettings.WindowMode = GameSettings.WindowMode == FullScreenMode.Windowed
                    ? FullScreenMode.FullScreenWindow : FullScreenMode.Windowed;
                GameSettings.ApplyDisplay();
            });
            Add("ASPECT", () => GameSettings.Aspects[Mathf.Clamp(GameSettings.Aspect, 0, GameSettings.Aspects.Length - 1)].Name, d =>
            {
                GameSettings.Aspect = Wrap(GameSettings.Aspect + d, GameSettings.Aspects.Length);
                // Resolution keys are listed per aspect, so the old choice is dropped.
                GameSettings.ResolutionKey = "";
                GameSettings.ApplyDisplay();
            });
            Add("RESOLUTION", () => GameSettings.ResolutionLabel(GameSettings.ResolutionKey), d =>
            {
                var keys = GameSettings.ResolutionKeys(GameSettings.Aspect);
                // With no keys for this aspect the key is kept; this also avoids Wrap with n = 0.
                if (keys.Count == 0) return;
                // A key not in the list (IndexOf -1) steps right to keys[0]; with 3 keys, left
                // gives Wrap(-2, 3) = 1.
                GameSettings.ResolutionKey = keys[Wrap(keys.IndexOf(GameSettings.ResolutionKey) + d, keys.Count)];
                GameSettings.ApplyDisplay();
            });
            Add("VSYNC", () => OnOff(GameSettings.VSync), _ => GameSettings.VSync = !GameSettings.VSync);
            Add("FRAME CAP", () => GameSettings.FrameLimit <= 0 ? "UNLIMITED" : GameSettings.FrameLimit.ToString(),
                d => GameSettings.FrameLimit = FrameCaps[Wrap(System.Array.IndexOf(FrameCaps, GameSettings.FrameLimit) + d, FrameCaps.Length)]);
            Add("SHOW FPS", () => OnOff(GameSettings.ShowFps), _ => GameSettings.ShowFps = !GameSettings.ShowFps);
            Add("PRESET", () => GameSettings.QualityPreset.ToString().ToUpperInvariant(),
                d => GameSettings.ApplyPreset((GameSettings.Preset)Wrap((int)GameSettings.QualityPreset + d, 5)));
            Add("RENDER SCALE", () => Percent(GameSettings.RenderScale), d => Quality(() =>
                GameSettings.RenderScale = Mathf.Clamp(Mathf.Round((GameSettings.RenderScale + d * 0.05f) * 20f) / 20f, 0.5f, 1f)));
            Add("ANTI-ALIASING", () => AaNames[Mathf.Clamp(GameSettings.AntiAliasing, 0, AaNames.Length - 1)],
                d => Quality(() => GameSettings.AntiAliasing = Wrap(GameSettings.AntiAliasing + d, AaNames.Length)));
            Add("SHADOWS", () => ShadowNames[Mathf.Clamp(GameSettings.Shadows, 0, ShadowNames.Length - 1)],
                d => Quality(() => GameSettings.Shadows = Wrap(GameSettings.Shadows + d, ShadowNames.Length)));
            Add("BLOOM", () => OnOff(GameSettings.Bloom), _ => Quality(() => GameSettings.Bloom = !GameSettings.Bloom));
            Add("WEATHER", () => OnOff(GameSettings.Weather), _ => Quality(() => GameSettings.Weather = !GameSettings.Weather));
            Add("SPEED LINES", () => OnOff(GameSettings.SpeedLines), _ => GameSettings.SpeedLines = !GameSettings.SpeedLines);
            Add("UNITS", () => GameSettings.SpeedUnit, _ => GameSettings.Mph = !GameSettings.Mph);
            Add("CAMERA SHAKE", () => Percent(GameSettings.CameraShake),
                d => GameSettings.CameraShake = Mathf.Clamp(GameSettings.CameraShake + d * 0.25f, 0f, 1.5f));
            Add("FOV", () => (GameSettings.FovOffset > 0f ? "+" : "") + Mathf.RoundToInt(GameSettings.FovOffset),
                d => GameSettings.FovOffset = Mathf.Clamp(GameSettings.FovOffset + d * 5f, -10f, 20f));
            Add("CAMERA DISTANCE", () => $"x{GameSettings.CameraDistance:0.0}",
                d => GameSettings.CameraDistance = Mathf.Clamp(Mathf.Round((GameSettings.CameraDistance + d * 0.1f) * 10f) / 10f, 0.8f, 1.4f));

            // Two columns of eleven, then RESET ALL under the right one.
            for (int i = 0; i < _rows.Count; i++)
                ((RectTransform)_rows[i].transform).anchoredPosition = new Vector2(i < 11 ? -900f : 40f, 330f - (i % 11) * 62f);
            // RESET ALL takes slot 11 of the right column (y = 330 - 682 = -352), below its last
            // row slot. A 23rd row would sit on row 11 at y = 330.
            _reset = MenuRow.Create(root, "RESET ALL", new Vector2(40f, 330f - 11 * 62f), new Vector2(560f, 54f), Ink.Signal, 28);
            // Taken after the last Add, so RESET ALL's index is the one just past the rows.
            int resetIndex = _rows.Count;
            _reset.onHover = () => { _index = resetIndex; Refresh(); };
            _reset.onClick = ResetAll;

            Ink.Text(root, "Hint", "[UP/DOWN] MOVE     [LEFT/RIGHT] CHANGE     [ESC] BACK", Ink.Body, 24, Ink.Paper,
                TextAnchor.MiddleCenter, new Vector2(0.5f, 0f), new Vector2(0.5f, 0f), new Vector2(0f, 50f), new Vector2(1200f, 40f));
            Refresh();

            void Add(string label, System.Func<string> value, System.Action<int> step)
            {
                var row = SettingRow.Create(root, label, Vector2.zero, new Vector2(860f, 54f), Ink.Hazard);
                int i = _rows.Count;
                // Every step reapplies all settings and rewrites every row, since a preset changes
                // other rows' values.
                row.onStepDir = d => { step(d); GameSettings.ApplyAll(); Refresh(); };
                row.onHover = () => { _index = i; Refresh(); };
                _rows.Add(row);
                _values.Add(value);
            }
        }

        void ResetAll()
        {
            GameSettings.ResetAll();
            Refresh();
        }

        void Refresh()
        {
            for (int i = 0; i < _rows.Count; i++)
            {
                _rows[i].SetValue(_values[i]());
                _rows[i].SetSelected(i == _index);
            }
            _reset.SetSelected(_index == _rows.Count);
        }

        /// <summary>A quality value changed by hand no longer matches a preset.</summary>
        static void Quality(System.Action change)
        {
            change();
            GameSettings.QualityPreset = GameSettings.Preset.Custom;
        }

        /// <summary>
        /// The result stays in 0..n-1 even for negative input: Wrap(-1, 6) = 5. n must not be 0.
        /// </summary>
        static int Wrap(int i, int n) => ((i % n) + n) % n;
        /// <summary>
        /// Rounds to tenths within 0..1. For example, 0.73 + 0.1 = 0.83, which rounds to 0.8.
        /// </summary>
        static float Step01(float v, int d) => Mathf.Clamp01(Mathf.Round((v + d * 0.1f) * 10f) / 10f);
        static string Percent(float v) => v <= 0f ? "OFF" : $"{Mathf.RoundToInt(v * 100f)}%";
        static string OnOff(bool on) => on ? "ON" : "OFF";

        // ------------------------------------------------------------------ input

        void Update()
        {
            var kb = Keyboard.current;
            var gp = Gamepad.current;
            bool Pressed(ButtonControl key, ButtonControl alt, ButtonControl pad)
                => (key != null && key.wasPressedThisFrame) || (alt != null && alt.wasPressedThisFrame) || (pad != null && pad.wasPressedThisFrame);
            int count = _rows.Count + 1;
            if (Pressed(kb?.upArrowKey, kb?.wKey, gp?.dpad.up)) { _index = Wrap(_index - 1, count); Refresh(); }
            if (Pressed(kb?.downArrowKey, kb?.sKey, gp?.dpad.down)) { _index = Wrap(_index + 1, count); Refresh(); }
            int dir = Pressed(kb?.leftArrowKey, kb?.aKey, gp?.dpad.left) ? -1 : Pressed(kb?.rightArrowKey, kb?.dKey, gp?.dpad.right) ? 1 : 0;
            bool confirm = Pressed(kb?.enterKey, kb?.spaceKey, gp?.buttonSouth);
            // A left/right step on a row takes precedence over confirm in that frame. Left/right
            // on RESET ALL does nothing.
            if (_index < _rows.Count && dir != 0) _rows[_index].Step(dir);
            else if (confirm) { if (_index < _rows.Count) _rows[_index].Step(1); else ResetAll(); }
            if (Pressed(kb?.escapeKey, null, gp?.buttonEast)) Close();
        }
    }
}
