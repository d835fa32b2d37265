/*
 * Runs two race-wide timed events on a singleton that is created the first time it is needed. The
 * first is a low-gravity spell that ramps the vehicle controller's shared gravity scale. The
 * second is a weather storm that puts a grip modifier on cars, spawns a particle atmosphere and
 * blends the fog toward the weather's values. The Start methods set countdowns and apply modifiers
 * to the cars found at that moment. Update counts down, eases the gravity scale and a 0–1 weather
 * blend, writes the fog and calls UpdateTint, which drives a global colour-grading volume from
 * whichever effect is stronger. The End methods and OnDestroy clear modifiers from the last car
 * snapshot, and OnDestroy also restores gravity and fog.
 */
using System.Collections.Generic;
using MIBENIX.AudioSystems;
using MIBENIX.Core;
using MIBENIX.UI;
using MIBENIX.Vehicle;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace MIBENIX.Powerups
{
    /// <summary>
    /// Race-wide chaos events: a gradual global gravity change and global weather
    /// events that lower every car's grip through a modifier while the storm runs.
    /// </summary>
    public class GlobalChaos : MonoBehaviour
    {
        static GlobalChaos _instance;
        public static GlobalChaos Instance
        {
            get
            {
                // Callers never get null here. Unity's overloaded == also treats a destroyed
                // instance as null, so a fresh GameObject is built once the old one is gone.
                if (_instance == null) _instance = new GameObject("GlobalChaos").AddComponent<GlobalChaos>();
                return _instance;
            }
        }

        /// <summary>
        /// These static reads never create the instance; with no GlobalChaos alive they report
        /// inactive.
        /// </summary>
        public static bool LowGravityActive => _instance != null && _instance._gravLeft > 0f;
        public static bool WeatherActive => _instance != null && _instance._weatherLeft > 0f;
        public static string WeatherName => _instance != null ? _instance._weather.name : "";

        // ---- Low gravity ---------------------------------------------------
        float _gravScale = 1f;
        float _gravLeft;
        float _gravTotal;
        /// <summary>
        /// This is the scale the ramp heads for. UpdateTint also measures its gravity amount
        /// against it, so it keeps its last value after a spell ends.
        /// </summary>
        float _gravTarget = 0.42f;
        ParticleSystem _debris;
        /// <summary>
        /// Filled by Cars(). The End methods and OnDestroy clear modifiers only from whatever the
        /// most recent Cars() call found.
        /// </summary>
        readonly List<ArcadeVehicleController> _cars = new List<ArcadeVehicleController>();

        // ---- Weather -------------------------------------------------------
        public struct WeatherType
        {
            public string name;
            public string particles;
            public string caption;
            public float grip;
            public float fogMul;
            public Color fog;
            public Color tint;
        }

        /// <summary>
        /// Indexed by StartWeather's type argument. grip is the value handed to each car's
        /// modifier, fogMul scales the captured fog density, and tint feeds the colour filter.
        /// </summary>
        public static readonly WeatherType[] Weathers = new WeatherType[]
        {
            new WeatherType { name = "BLIZZARD", particles = "snow", grip = 0.80f, fogMul = 5f,
                              fog = new Color(0.86f, 0.90f, 0.96f), tint = new Color(0.85f, 0.92f, 1.05f),
                              caption = "WHITEOUT. TYRES: NOT IMPRESSED." },
            new WeatherType { name = "HEAVY RAIN", particles = "rain", grip = 0.86f, fogMul = 3.5f,
                              fog = new Color(0.45f, 0.50f, 0.58f), tint = new Color(0.8f, 0.86f, 0.95f),
                              caption = "AQUAPLANING IS A SKILL NOW." },
            new WeatherType { name = "SANDSTORM", particles = "dust", grip = 0.88f, fogMul = 5.5f,
                              fog = new Color(0.86f, 0.62f, 0.36f), tint = new Color(1.08f, 0.9f, 0.72f),
                              caption = "SAND IN EVERYTHING. FOREVER." },
            new WeatherType { name = "LEAF STORM", particles = "leaves", grip = 0.90f, fogMul = 2.5f,
                              fog = new Color(0.9f, 0.66f, 0.4f), tint = new Color(1.05f, 0.92f, 0.8f),
                              caption = "AUTUMN, BUT AGGRESSIVE." },
            new WeatherType { name = "ASH CLOUD", particles = "embers", grip = 0.88f, fogMul = 4.5f,
                              fog = new Color(0.34f, 0.3f, 0.3f), tint = new Color(1.0f, 0.82f, 0.74f),
                              caption = "THE VOLCANO SENDS ITS REGARDS." },
        };

        /// <summary>
        /// _weatherBlend is the 0–1 strength used for fog and tint. It trails _weatherLeft, so the
        /// visuals ease in and keep fading after the countdown itself ends.
        /// </summary>
        float _weatherLeft, _weatherTotal, _weatherBlend;
        WeatherType _weather;
        TrackAtmosphere _storm;
        float _baseFogDensity;
        Color _baseFogColour;
        /// <summary>
        /// Fog is captured once per storm cycle and released only after the blend fades to zero, so
        /// a storm starting during the fade never records already fogged values as the base.
        /// </summary>
        bool _fogCaptured;
        /// <summary>
        /// A separate key, so the weather modifier and the low-gravity modifier (keyed by this)
        /// coexist on a car and can be cleared independently.
        /// </summary>
        readonly object _weatherKey = new object();

        // ---- Screen grade ----------------------------------------------------
        Volume _tintVolume;
        ColorAdjustments _tint;

        AudioSource _audio;

        void Awake()
        {
            // A 2D source (spatialBlend 0) for the one-shot event sounds, so they sound the same
            // wherever the camera is.
            _audio = gameObject.AddComponent<AudioSource>();
            _audio.spatialBlend = 0f; _audio.playOnAwake = false;
        }

        // ---- Public API (called from PowerupSpecials.Use) --------------------

        public void StartLowGravity(float seconds, float scale)
        {
            // rising is true only when no spell is running, so the sound, alert and debris start
            // once per spell, not on each retrigger.
            bool rising = _gravLeft <= 0f;
            // Extending never shortens. With 3 s left and seconds = 10 the spell runs 10 s; with
            // 12 s left and seconds = 10 it stays at 12 s.
            _gravTotal = Mathf.Max(_gravLeft, seconds);
            _gravLeft = _gravTotal;
            // For example, 0.1 becomes 0.25 and 1.0 becomes 0.9. The upper limit also keeps the
            // range in UpdateTint's InverseLerp from collapsing to zero.
            _gravTarget = Mathf.Clamp(scale, 0.25f, 0.9f);
            // Only cars present right now get the modifier; the trailing value is the spell length
            // plus half a second.
            foreach (var car in Cars())
                car.SetModifier(this, 1f, 1f, 1f, 1.35f, _gravTotal + 0.5f);
            if (rising)
            {
                _audio.PlayOneShot(ProceduralAudio.CreateSweep("gravity", 900f, 90f, 1f), 0.8f * GameSettings.Effects);
                ComicAlert.Show("GLOBAL CHAOS", "LOW GRAVITY!", "EVERYTHING WEIGHS LESS. ESPECIALLY YOU.",
                    new Color(0.62f, 0.4f, 1f), 2.2f);
                BuildDebris();
            }
            Debug.Log($"[CHAOS] low gravity x{_gravTarget:0.00} for {_gravTotal:0.0}s");
        }

        public void StartWeather(float seconds, int type = -1)
        {
            bool rising = _weatherLeft <= 0f;
            // The weather is picked only when a storm begins; a retrigger mid-storm keeps the
            // current weather and only extends it. A negative or out-of-range type means a random
            // entry.
            if (rising) _weather = Weathers[type >= 0 && type < Weathers.Length ? type : Random.Range(0, Weathers.Length)];
            // Same never-shorten rule as low gravity.
            _weatherTotal = Mathf.Max(_weatherLeft, seconds);
            _weatherLeft = _weatherTotal;
            if (!_fogCaptured)
            {
                _baseFogDensity = RenderSettings.fogDensity;
                _baseFogColour = RenderSettings.fogColor;
                _fogCaptured = true;
            }
            foreach (var car in Cars())
                car.SetModifier(_weatherKey, _weather.grip, 1f, 1f, 1f, _weatherTotal + 0.5f);
            if (rising)
            {
                _audio.PlayOneShot(ProceduralAudio.CreateSwell("storm", 2.4f, 0.08f), 0.9f * GameSettings.Effects);
                ComicAlert.Show("WEATHER EVENT", _weather.name, "THIS WAS NOT IN THE FORECAST.  " + _weather.caption,
                    new Color(0.35f, 0.75f, 1f), 2.6f);
                // Removes any storm object still lingering from a previous EndWeather before
                // spawning the new one.
                if (_storm != null) Destroy(_storm.gameObject);
                var go = new GameObject("Storm_" + _weather.name);
                _storm = go.AddComponent<TrackAtmosphere>();
                _storm.particles = _weather.particles;
                _storm.force = true;
                _storm.density = 3.2f; _storm.area = 60f;
            }
            Debug.Log($"[CHAOS] weather {_weather.name} for {_weatherTotal:0.0}s, grip x{_weather.grip:0.00}");
        }

        // ---- Per-frame -------------------------------------------------------

        void Update()
        {
            float dt = Time.deltaTime;

            // Gravity: a gradual ramp, not a switch.
            if (_gravLeft > 0f)
            {
                _gravLeft -= dt;
                // For all but the last 0.8 s the target is the full low scale; after that it eases
                // back. With _gravTarget 0.42 and 0.4 s left, target = Lerp(1, 0.42, 0.5) = 0.71.
                float target = _gravLeft > 0.8f ? _gravTarget : Mathf.Lerp(1f, _gravTarget, Mathf.Clamp01(_gravLeft / 0.8f));
                // At 1.6 per second, the drop from 1 to 0.42 takes about 0.36 s, so the change is
                // a ramp rather than a jump.
                _gravScale = Mathf.MoveTowards(_gravScale, target, dt * 1.6f);
                if (_gravLeft <= 0f) EndLowGravity();
            }
            else _gravScale = Mathf.MoveTowards(_gravScale, 1f, dt * 2f);
            // Written every frame, so once a spell is over the scale climbs back to 1 at 2 per
            // second and stays there.
            ArcadeVehicleController.GravityScale = _gravScale;

            // Weather: ease in, ease out. Ends pull the fog back to where it was.
            if (_weatherLeft > 0f)
            {
                _weatherLeft -= dt;
                // Full strength until the last 1.5 s, then proportional: 0.75 s left gives 0.5.
                float target = _weatherLeft > 1.5f ? 1f : Mathf.Clamp01(_weatherLeft / 1.5f);
                // A full 0-to-1 swing takes about 0.8 s on the way up and about 1.5 s on the way
                // down.
                _weatherBlend = Mathf.MoveTowards(_weatherBlend, target, dt / (target > _weatherBlend ? 0.8f : 1.5f));
                if (_weatherLeft <= 0f) EndWeather();
            }
            else _weatherBlend = Mathf.MoveTowards(_weatherBlend, 0f, dt / 1.5f);
            if (_fogCaptured)
            {
                // For example, a base density of 0.002 with BLIZZARD's fogMul 5 heads to 0.01. The
                // 0.004 floor keeps a storm visible when the scene's base density is 0.
                RenderSettings.fogDensity = Mathf.Lerp(_baseFogDensity, Mathf.Max(0.004f, _baseFogDensity * _weather.fogMul), _weatherBlend);
                RenderSettings.fogColor = Color.Lerp(_baseFogColour, _weather.fog, _weatherBlend);
                // Once fully faded with no storm left, the fog is restored exactly and the capture
                // is released, so the next storm records fresh base values.
                if (_weatherBlend <= 0f && _weatherLeft <= 0f)
                {
                    RenderSettings.fogDensity = _baseFogDensity;
                    RenderSettings.fogColor = _baseFogColour;
                    _fogCaptured = false;
                }
            }

            UpdateTint();

            // Zero-G debris drifts with the camera so it is always on screen.
            if (_debris != null)
            {
                var cam = Camera.main;
                // Keeps the emitter 12 m in front of the main camera. World simulation space
                // leaves particles already emitted where they were spawned.
                if (cam != null) _debris.transform.position = cam.transform.position + cam.transform.forward * 12f;
                var em = _debris.emission;
                // Emission stops 0.6 s before the spell ends; live particles finish their 3–5 s
                // lifetime and fade out.
                em.enabled = _gravLeft > 0.6f;
            }
        }

        void UpdateTint()
        {
            // 0 at normal gravity and 1 at the target scale. A scale of 0.71 with target 0.42
            // gives 0.5.
            float gravAmount = Mathf.InverseLerp(1f, _gravTarget, _gravScale);
            float maxAmount = Mathf.Max(gravAmount, _weatherBlend);
            // Below a tiny threshold the volume is switched off through its weight rather than
            // destroyed, so it is built once and then reused.
            if (maxAmount <= 0.001f)
            {
                if (_tintVolume != null) _tintVolume.weight = 0f;
                return;
            }
            if (_tintVolume == null)
            {
                var go = new GameObject("ChaosTint");
                go.transform.SetParent(transform, false);
                _tintVolume = go.AddComponent<Volume>();
                _tintVolume.isGlobal = true;
                // Priority 60 orders this volume against any other global volumes in the scene.
                _tintVolume.priority = 60f;
                var profile = ScriptableObject.CreateInstance<VolumeProfile>();
                _tint = profile.Add<ColorAdjustments>(true);
                _tint.colorFilter.overrideState = true;
                _tint.saturation.overrideState = true;
                _tintVolume.profile = profile;
            }
            Color lowGrav = new Color(0.86f, 0.80f, 1.08f);
            // The stronger effect picks the colour; when both are non-zero, the two tints are
            // mixed half and half regardless of which is stronger.
            Color tint = gravAmount >= _weatherBlend ? lowGrav : _weather.tint;
            if (gravAmount > 0f && _weatherBlend > 0f) tint = Color.Lerp(lowGrav, _weather.tint, 0.5f);
            _tint.colorFilter.value = tint;
            // Saturation is not mixed: it is +8 when gravity dominates or ties, otherwise -12.
            _tint.saturation.value = gravAmount >= _weatherBlend ? 8f : -12f;
            // The overall strength is the larger of the two amounts.
            _tintVolume.weight = maxAmount;
        }

        void EndLowGravity()
        {
            _gravLeft = 0f;
            // Clears modifiers from the snapshot taken by the last Cars() call, which may have
            // come from StartWeather. The null checks skip cars destroyed since then.
            foreach (var c in _cars) if (c != null) c.ClearModifier(this);
            Debug.Log("[CHAOS] low gravity over");
        }

        void EndWeather()
        {
            _weatherLeft = 0f;
            foreach (var c in _cars) if (c != null) c.ClearModifier(_weatherKey);
            // The storm object lingers 2 s before it is destroyed; the fog and tint fade
            // separately in Update.
            if (_storm) { Destroy(_storm.gameObject, 2f); _storm = null; }
            Debug.Log("[CHAOS] weather over");
        }

        void OnDestroy()
        {
            // Puts the world back: normal gravity, the captured fog restored and both modifiers
            // removed from known cars. It also frees the singleton slot so Instance builds a new
            // one.
            ArcadeVehicleController.GravityScale = 1f;
            if (_fogCaptured) { RenderSettings.fogDensity = _baseFogDensity; RenderSettings.fogColor = _baseFogColour; }
            foreach (var c in _cars) if (c != null) { c.ClearModifier(this); c.ClearModifier(_weatherKey); }
            if (_instance == this) _instance = null;
        }

        List<ArcadeVehicleController> Cars()
        {
            // Rebuilds the shared list from every controller now in the scene, so each Start call
            // reaches cars spawned since the previous one.
            _cars.Clear();
            _cars.AddRange(FindObjectsByType<ArcadeVehicleController>(FindObjectsSortMode.None));
            return _cars;
        }

        void BuildDebris()
        {
            // Built once and reused across spells; Update toggles emission instead of rebuilding
            // it.
            if (_debris != null) return;
            var go = new GameObject("LowGravDebris");
            go.transform.SetParent(transform, false);
            _debris = go.AddComponent<ParticleSystem>();
            // Held stopped and cleared while the modules are configured; the Play at the end
            // starts it with the final settings.
            _debris.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = _debris.main;
            main.loop = true; main.playOnAwake = false;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.startLifetime = new ParticleSystem.MinMaxCurve(3f, 5f);
            main.startSpeed = 0f;
            main.startSize = new ParticleSystem.MinMaxCurve(0.15f, 0.5f);
            main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
            main.startColor = new ParticleSystem.MinMaxGradient(
                new Color(0.55f, 0.45f, 0.75f, 0.9f), new Color(0.85f, 0.8f, 1f, 0.8f));
            main.maxParticles = 400;
            main.gravityModifier = -0.04f;     // drifts *upward* in low gravity
            var shape = _debris.shape;
            shape.shapeType = ParticleSystemShapeType.Box;
            // A 50 × 4 × 50 m box centred 4 m below the emitter, so debris rises into the view
            // around the point ahead of the camera.
            shape.scale = new Vector3(50f, 4f, 50f);
            shape.position = new Vector3(0f, -4f, 0f);
            var emission = _debris.emission;
            emission.rateOverTime = 70f;
            var rot = _debris.rotationOverLifetime;
            rot.enabled = true;
            rot.z = new ParticleSystem.MinMaxCurve(-2f, 2f);
            var noise = _debris.noise;
            noise.enabled = true;
            noise.strength = 0.6f; noise.frequency = 0.3f;
            var col = _debris.colorOverLifetime;
            col.enabled = true;
            var grad = new Gradient();
            // Alpha fades in over the first 15% of each particle's life and out over the last 25%,
            // so particles neither pop in nor vanish abruptly.
            grad.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.15f), new GradientAlphaKey(1f, 0.75f), new GradientAlphaKey(0f, 1f) });
            col.color = grad;
            var r = _debris.GetComponent<ParticleSystemRenderer>();
            r.sharedMaterial = Resources.Load<Material>("FX/Particle_Alpha");
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            _debris.Play();
        }
    }
}
