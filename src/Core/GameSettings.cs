using System;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.SceneManagement;
using MIBENIX.AudioSystems;
using MIBENIX.UI;

namespace MIBENIX.Core
{
    /// <summary>Persisted game options (PlayerPrefs). Auto-applies on boot and on every scene load.</summary>
    public static class GameSettings
    {
        /// <summary>Enumerated from the GPU at runtime, cached after the first read.</summary>
        static System.Collections.Generic.List<Resolution> _resolutions;
        /// <summary>Distinct modes with width ≥1024; falls back to the current resolution
        /// when the GPU reports nothing suitable.</summary>
        public static System.Collections.Generic.List<Resolution> Resolutions
        {
            get
            {
                // Cached for the process lifetime; monitor changes after the first read are not
                // picked up.
                if (_resolutions != null) return _resolutions;
                _resolutions = new System.Collections.Generic.List<Resolution>();
                var seen = new System.Collections.Generic.HashSet<(int, int)>();
                foreach (var r in Screen.resolutions)
                    if (r.width >= 1024 && seen.Add((r.width, r.height))) _resolutions.Add(r);
                if (_resolutions.Count == 0) _resolutions.Add(Screen.currentResolution);   // never empty
                return _resolutions;
            }
        }

        public static float Master { get => Get("opt_master", 1f); set => Set("opt_master", value); }
        public static float Music  { get => MusicPlayer.UserVolume; set => MusicPlayer.UserVolume = value; }
        public static float Effects { get => Get("opt_sfx", 1f); set => Set("opt_sfx", value); }
        public static float Engine  { get => Get("opt_engine", 1f); set => Set("opt_engine", value); }

        public static FullScreenMode WindowMode
        {
            get => (FullScreenMode)GetInt("opt_window", (int)FullScreenMode.FullScreenWindow);
            set => SetInt("opt_window", (int)value);
        }
        /// <summary>Chosen resolution "WxH" (from the available list); "" = native.</summary>
        public static string ResolutionKey { get => GetStr("opt_resk", ""); set => SetStr("opt_resk", value); }
        /// <summary>Index into <see cref="Aspects"/>; 0 = AUTO derives from the actual screen.</summary>
        public static int Aspect { get => GetInt("opt_aspect", 0); set => SetInt("opt_aspect", value); }
        /// <summary>Display aspect choices (AUTO matches the screen).</summary>
        public static readonly (string Name, float Ratio)[] Aspects = {
            ("AUTO", 0f), ("16:9", 16f / 9f), ("16:10", 1.6f), ("21:9", 21f / 9f), ("32:9", 32f / 9f), ("4:3", 4f / 3f) };

        public static bool VSync { get => GetInt("opt_vsync", 0) == 1; set => SetInt("opt_vsync", value ? 1 : 0); }
        /// <summary>0 = unlimited, else FPS cap (used when VSync is off).</summary>
        public static int FrameLimit { get => GetInt("opt_fps", 0); set => SetInt("opt_fps", value); }
        public static bool ShowFps { get => GetInt("opt_showfps", 0) == 1; set => SetInt("opt_showfps", value ? 1 : 0); }

        public enum Preset { Low, Medium, High, Ultra, Custom }
        public static Preset QualityPreset { get => (Preset)GetInt("opt_preset", (int)Preset.High); set => SetInt("opt_preset", (int)value); }
        /// <summary>0.5–1.0 (lower = faster, lower sharpness). Drives the URP renderScale.</summary>
        public static float RenderScale { get => Get("opt_rscale", 1f); set => Set("opt_rscale", value); }
        /// <summary>0 = off, 1 = FXAA, 2 = SMAA, 3 = MSAA ×4.</summary>
        public static int AntiAliasing { get => GetInt("opt_aa", 2); set => SetInt("opt_aa", value); }
        /// <summary>0 = off, 1 = medium, 2 = high.</summary>
        public static int Shadows { get => GetInt("opt_shadows", 2); set => SetInt("opt_shadows", value); }
        public static bool Bloom { get => GetInt("opt_bloom", 1) == 1; set => SetInt("opt_bloom", value ? 1 : 0); }
        /// <summary>Weather / atmosphere effects.</summary>
        public static bool Weather { get => GetInt("opt_weather", 1) == 1; set => SetInt("opt_weather", value ? 1 : 0); }

        /// <summary>Stores the preset and its quality values; Custom leaves the values as they are.</summary>
        public static void ApplyPreset(Preset p)
        {
            // The preset is stored even for Custom, which has no case below and so keeps the
            // current quality values.
            QualityPreset = p;
            switch (p)
            {
                case Preset.Low:    RenderScale = 0.70f; AntiAliasing = 1; Shadows = 0; Bloom = false; Weather = false; break;
                case Preset.Medium: RenderScale = 0.85f; AntiAliasing = 1; Shadows = 1; Bloom = true;  Weather = true;  break;
                case Preset.High:   RenderScale = 1.00f; AntiAliasing = 2; Shadows = 2; Bloom = true;  Weather = true;  break;
                case Preset.Ultra:  RenderScale = 1.00f; AntiAliasing = 3; Shadows = 2; Bloom = true;  Weather = true;  break;
            }
        }
        public static string ResolutionLabel(string key) => string.IsNullOrEmpty(key) ? "NATIVE" : key.Replace("x", " x ");

        /// <summary>Labels of enumerated modes matching the chosen aspect: 0 = AUTO (native first,
        /// then every mode), else modes within 5% of the selected ratio.</summary>
        public static System.Collections.Generic.List<string> ResolutionKeys(int aspect)
        {
            var l = new System.Collections.Generic.List<string>();
            if (aspect <= 0) l.Add("");   // native first in AUTO
            // An index past the end of Aspects falls back to 0 and lists every mode, but unlike
            // AUTO gets no native entry.
            float ratio = aspect > 0 && aspect < Aspects.Length ? Aspects[aspect].Ratio : 0f;
            foreach (var r in Resolutions)
                if (ratio <= 0f || Mathf.Abs(((float)r.width / r.height) - ratio) <= ratio * 0.05f)
                    l.Add($"{r.width}x{r.height}");
            return l;
        }

        /// <summary>Parse a "WxH" key back into its two components.</summary>
        static bool ParseKey(string key, out int w, out int h)
        {
            w = h = 0;
            // A key such as "1920x1080" splits into two parts; anything else, including the empty
            // native key, fails and leaves w and h at 0.
            var p = string.IsNullOrEmpty(key) ? null : key.Split('x');
            // When parsing fails part way, w may already be set; callers only use the values on
            // true.
            return p != null && p.Length == 2 && int.TryParse(p[0], out w) && int.TryParse(p[1], out h);
        }

        public static bool SpeedLines { get => GetInt("opt_speedlines", 1) == 1; set => SetInt("opt_speedlines", value ? 1 : 0); }
        public static bool Mph { get => GetInt("opt_mph", 0) == 1; set => SetInt("opt_mph", value ? 1 : 0); }
        public static float CameraShake { get => Get("opt_shake", 1f); set => Set("opt_shake", value); }
        /// <summary>FOV offset for the follow cams (0 = none).</summary>
        public static float FovOffset { get => Get("opt_fov", 0f); set => Set("opt_fov", value); }
        /// <summary>Camera distance multiplier for the follow cams (1 = default).</summary>
        public static float CameraDistance { get => Get("opt_camdist", 1f); set => Set("opt_camdist", value); }
        /// <summary>Speed display unit label — KM/H default, MPH opt-in (kph stays internal).</summary>
        public static string SpeedUnit => Mph ? "MPH" : "KM/H";
        /// <summary>kph converted for display per the unit setting (kph itself never changes).</summary>
        public static int DisplaySpeed(float kph) => Mathf.RoundToInt(Mph ? kph * 0.621371f : kph);

        /// <summary>Restore every option to defaults (music volume goes back to 70%) and re-apply.</summary>
        public static void ResetAll()
        {
            string[] keys = { "opt_master", "opt_sfx", "opt_engine", "opt_window", "opt_resk", "opt_aspect",
                              "opt_vsync", "opt_fps", "opt_showfps", "opt_preset", "opt_rscale", "opt_aa", "opt_shadows",
                              "opt_bloom", "opt_weather", "opt_speedlines", "opt_mph", "opt_shake", "opt_fov", "opt_camdist" };
            // Deleted keys fall back to the defaults in their getters on next read.
            foreach (var k in keys) Safe(() => PlayerPrefs.DeleteKey(k));
            // Music volume is not kept under an opt_ key here, so it is reset by assignment rather
            // than deletion.
            Music = 0.7f;
            // Also persists the deletions, which DeleteKey alone does not flush.
            Safe(PlayerPrefs.Save);   // one flush, not one per key
            // Display is re-applied before the rest so the window mode and resolution defaults
            // take effect too; ApplyDisplay itself does nothing in the Editor.
            ApplyDisplay();
            ApplyAll();
        }

        /// <summary>Hooks scene loads and applies the settings once at startup.</summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Boot()
        {
            // The handler is never removed, so every scene load re-applies audio, frame pacing and
            // quality; Boot runs once per domain load, so it is added only once there.
            SceneManager.sceneLoaded += (_, __) => ApplyAll();
            // Skip the display switch when an explicit resolution (-screen-width) was passed
            // on the command line; the other settings are still applied via ApplyAll.
            bool cliPinned = System.Array.IndexOf(System.Environment.GetCommandLineArgs(),
                "-screen-width") >= 0;
            // Batch mode and the Editor also skip the display switch; the other settings still
            // apply below.
            if (!Application.isBatchMode && !Application.isEditor && !cliPinned) ApplyDisplay();
            ApplyAll();
        }

        public static void ApplyDisplay()
        {
            if (Application.isEditor) return;   // never resize the Editor PlayMode window
            var mode = WindowMode;
            if (ParseKey(ResolutionKey, out int w, out int h))
                Screen.SetResolution(w, h, mode);
            else
            {
                var n = Screen.currentResolution;
                // With no parsed key, windowed mode uses 75% of the desktop size, e.g. 2560x1440
                // becomes 1920x1080, so the window fits inside the screen.
                if (mode == FullScreenMode.Windowed)
                    Screen.SetResolution(Mathf.RoundToInt(n.width * .75f), Mathf.RoundToInt(n.height * .75f), mode);
                else
                    Screen.SetResolution(n.width, n.height, mode);
            }
        }

        /// <summary>Audio + frame pacing + quality, applied to the current scene.</summary>
        public static void ApplyAll()
        {
            // Batch mode skips the listener volume but still applies the rest.
            if (!Application.isBatchMode) AudioListener.volume = Master;
            // Frame pacing — VSync is ignored while the -s60shot capture flag is present.
            bool capturing = System.Array.IndexOf(System.Environment.GetCommandLineArgs(),
                "-s60shot") >= 0;
            bool vsyncOn = VSync && !capturing;
            QualitySettings.vSyncCount = vsyncOn ? 1 : 0;
            // VSync and a frame cap are exclusive: with VSync on, -1 lets the display rate pace
            // frames; a FrameLimit of 0 or below also means -1, i.e. no cap.
            Application.targetFrameRate = vsyncOn || FrameLimit <= 0 ? -1 : FrameLimit;

            // URP quality knobs on the active pipeline asset, outside the Editor only,
            // so the asset is never mutated during Editor PlayMode.
            var urp = GraphicsSettings.currentRenderPipeline as UniversalRenderPipelineAsset;
            if (urp != null && !Application.isEditor)
            {
                // Clamped here because the stored value is whatever was last set; a saved 0.3
                // renders at 0.5.
                urp.renderScale = Mathf.Clamp(RenderScale, 0.5f, 1f);
                // Only Ultra (3) turns on MSAA; FXAA and SMAA are per-camera post effects set
                // below, so every other value keeps the asset at one sample.
                urp.msaaSampleCount = AntiAliasing == 3 ? 4 : 1;
                // Shadows 0 zeroes the shadow distance and the cameras below also stop rendering
                // shadows; 1 gives 90 and 2 gives 220 world units.
                urp.shadowDistance = Shadows == 0 ? 0f : Shadows == 1 ? 90f : 220f;
            }
            foreach (var cam in UnityEngine.Object.FindObjectsByType<Camera>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            {
                var data = cam.GetUniversalAdditionalCameraData();
                if (data == null) continue;
                // Any value outside 1 and 2, including 3 (MSAA), turns post-process AA off so it
                // does not stack with MSAA.
                data.antialiasing = AntiAliasing switch { 1 => AntialiasingMode.FastApproximateAntialiasing,
                    2 => AntialiasingMode.SubpixelMorphologicalAntiAliasing, _ => AntialiasingMode.None };
                data.renderShadows = Shadows > 0;
            }
            if (!Application.isEditor)   // never change the Editor PlayMode volume profiles
            foreach (var vol in UnityEngine.Object.FindObjectsByType<Volume>(FindObjectsInactive.Include, FindObjectsSortMode.None))
                if (vol.sharedProfile != null && vol.sharedProfile.TryGet<Bloom>(out var bl)) bl.active = Bloom;

            // Refresh any live atmosphere so weather changes show without a scene load.
            foreach (var ta in UnityEngine.Object.FindObjectsByType<TrackAtmosphere>(FindObjectsInactive.Include, FindObjectsSortMode.None))
                ta.Refresh();

            var fps = UnityEngine.Object.FindAnyObjectByType<FpsCounter>();
            // Only one counter is created; when the option is off, the first one found is
            // destroyed.
            if (ShowFps && fps == null) new GameObject("FpsCounter").AddComponent<FpsCounter>();
            else if (!ShowFps && fps != null) UnityEngine.Object.Destroy(fps.gameObject);
        }

        /// <summary>
        /// Every accessor swallows PlayerPrefs failures: reads return the default and writes are
        /// dropped silently.
        /// </summary>
        static float Get(string k, float d) { try { return PlayerPrefs.GetFloat(k, d); } catch { return d; } }
        static int GetInt(string k, int d) { try { return PlayerPrefs.GetInt(k, d); } catch { return d; } }
        /// <summary>
        /// Each setter saves at once, so a change made from the options menu survives a crash;
        /// ResetAll avoids this to flush only once.
        /// </summary>
        static void Set(string k, float v) => Safe(() => { PlayerPrefs.SetFloat(k, v); PlayerPrefs.Save(); });
        static string GetStr(string k, string d) { try { return PlayerPrefs.GetString(k, d); } catch { return d; } }
        static void SetStr(string k, string v) => Safe(() => { PlayerPrefs.SetString(k, v); PlayerPrefs.Save(); });
        static void SetInt(string k, int v) => Safe(() => { PlayerPrefs.SetInt(k, v); PlayerPrefs.Save(); });
        static void Safe(Action a) { try { a(); } catch { } }
    }
}
