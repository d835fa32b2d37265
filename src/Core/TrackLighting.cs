using UnityEngine;
using UnityEngine.Rendering;

namespace MIBENIX.Core
{
    /// <summary>
    /// Applies a lighting and atmosphere "mood" to the track.
    /// </summary>
    public class TrackLighting : MonoBehaviour
    {
        [System.Serializable]
        public class Mood
        {
            public TimeOfDay timeOfDay;
            public Material skybox;

            [Header("Sun")]
            public Color   sunColour = Color.white;
            public float   sunIntensity = 1f;
            public Vector3 sunAngles = new Vector3(35f, 200f, 0f);
            public LightShadows shadows = LightShadows.Soft;

            [Header("Environment")]
            public float ambientIntensity = 1f;
            public float reflectionIntensity = 1f;
            public float skyboxExposure = 1f;

            [Header("Fog")]
            public Color fogColour = Color.gray;
            public float fogDensity = 0.003f;

            [Header("Artificial light")]
            public bool  streetLightsOn = true;
            public bool  headlightsOn = true;
            public float streetLightScale = 1f;
        }

        public  Mood[] moods = new Mood[0];
        public  Light  sun;
        private Light[] _streetLights;
        private float[] _streetBaseIntensity;

        /// <summary>
        /// The track's road meshes, with the property blocks they carried before the
        /// wet finish was first applied, so a dry finish can be restored.
        /// </summary>
        private Renderer[] _roadRenderers;
        private MaterialPropertyBlock[] _roadOriginal;
        private MaterialPropertyBlock _roadFinishBlock;

        private void Awake()
        {
            CacheStreetLights();
            // Uses the menu selection, so entering the game reads the same time of day
            // the player chose rather than a hard-coded default.
            Apply(QuickRaceConfig.TimeOfDayMode);
        }

        /// <summary>
        /// Records the lights under the StreetLighting object and their authored intensities.
        /// </summary>
        private void CacheStreetLights()
        {
            // Lights are found once, by object name; a scene without a StreetLighting object gets
            // empty arrays, so Apply skips street lights without a null check failing.
            GameObject go = GameObject.Find("StreetLighting");
            if (go == null)
            {
                _streetLights = new Light[0];
                _streetBaseIntensity = new float[0];
                return;
            }

            // Inactive children are included, so lamps that start disabled still get a base
            // intensity and can be turned on by a mood.
            _streetLights = go.GetComponentsInChildren<Light>(true);
            // Base intensities are recorded once, so streetLightScale always multiplies the
            // authored value and repeated Apply calls never compound it.
            _streetBaseIntensity = new float[_streetLights.Length];
            for (int i = 0; i < _streetLights.Length; i++)
                _streetBaseIntensity[i] = _streetLights[i].intensity;
        }

        public void Apply(TimeOfDay time)
        {
            Mood mood = null;
            foreach (var m in moods)
            {
                // The first mood whose timeOfDay matches wins; later entries for the same phase
                // are ignored.
                if (m != null && m.timeOfDay == time) { mood = m; break; }
            }
            if (mood == null)
            {
                // Fall back to the first mood rather than leaving the previous one
                // in place — a track without a full set still needs to be correct.
                if (moods.Length > 0) mood = moods[0];
            }
            // With an empty moods array nothing is changed, including CurrentTimeOfDay and
            // HeadlightsOn.
            if (mood == null) return;

            if (mood.skybox != null)
            {
                // Only skybox shaders that expose _Exposure are adjusted. The value is written to
                // the shared material asset, not to a copy.
                if (mood.skybox.HasProperty("_Exposure"))
                    mood.skybox.SetFloat("_Exposure", mood.skyboxExposure);
                RenderSettings.skybox = mood.skybox;

                RenderSettings.defaultReflectionMode = DefaultReflectionMode.Skybox;
            }

            // Ambient comes from the skybox even when the mood has none, so the previously
            // assigned skybox keeps lighting the scene.
            RenderSettings.ambientMode       = AmbientMode.Skybox;
            RenderSettings.ambientIntensity  = mood.ambientIntensity;
            RenderSettings.reflectionIntensity = mood.reflectionIntensity;
            // A density at or below 0.0001 turns fog off entirely rather than rendering an
            // invisible amount.
            RenderSettings.fog               = mood.fogDensity > 0.0001f;
            RenderSettings.fogMode           = FogMode.ExponentialSquared;
            RenderSettings.fogColor          = mood.fogColour;
            RenderSettings.fogDensity        = mood.fogDensity;

            if (sun != null)
            {
                sun.color     = mood.sunColour;
                sun.intensity = mood.sunIntensity;
                sun.transform.rotation = Quaternion.Euler(mood.sunAngles);
                sun.shadows   = mood.shadows;
            }

            if (_streetLights != null)
            {
                for (int i = 0; i < _streetLights.Length; i++)
                {
                    if (_streetLights[i] == null) continue;
                    _streetLights[i].enabled   = mood.streetLightsOn;
                    // Example: a lamp authored at 4 with streetLightScale 0.5 gets 2. The lamp is
                    // also disabled when streetLightsOn is false, whatever its intensity.
                    _streetLights[i].intensity = _streetBaseIntensity[i] * mood.streetLightScale;
                }
            }

            // CurrentTimeOfDay records the requested phase even when a fallback mood was applied.
            CurrentTimeOfDay = time;
            // Only Night gets the wet road; every other phase restores the dry finish.
            ApplyRoadFinish(time == TimeOfDay.Night);

            HeadlightsOn = mood.headlightsOn;
            // Refreshes ambient and reflection probes after the skybox and intensities changed, so
            // the new mood is used for environment lighting.
            DynamicGI.UpdateEnvironment();
        }

        private MaterialPropertyBlock _roadFinish =>
            _roadFinishBlock ?? (_roadFinishBlock = new MaterialPropertyBlock());

        /// <summary>
        /// Gives the road a wet finish at night by raising smoothness and bump scale
        /// through a property block, and restores the original blocks otherwise.
        ///
        /// Applied to ROAD renderers only.
        /// </summary>
        private void ApplyRoadFinish(bool night)
        {
            // Road renderers are gathered on the first call only. Roads spawned or activated later
            // are not included, and renderers inactive at that moment are skipped.
            if (_roadRenderers == null)
            {
                // Capture what each renderer carries before our block is applied, so
                // the dry finish can be restored exactly.
                var roads = new System.Collections.Generic.List<Renderer>();
                foreach (var r in Object.FindObjectsByType<MeshRenderer>(FindObjectsInactive.Exclude, FindObjectsSortMode.None))
                    if (r.name.StartsWith("ROAD_", System.StringComparison.OrdinalIgnoreCase)) roads.Add(r);
                _roadRenderers = roads.ToArray();
                _roadOriginal = new MaterialPropertyBlock[_roadRenderers.Length];
                for (int i = 0; i < _roadRenderers.Length; i++)
                {
                    _roadOriginal[i] = new MaterialPropertyBlock();
                    _roadRenderers[i].GetPropertyBlock(_roadOriginal[i]);
                }
            }
            for (int i = 0; i < _roadRenderers.Length; i++)
            {
                var r = _roadRenderers[i];
                if (r == null) continue;
                if (!night)
                {
                    // Restore the original block rather than clearing it, so values
                    // the renderer already carried are kept.
                    r.SetPropertyBlock(_roadOriginal[i]);
                }
                else
                {
                    // The renderer's current block is read first, so values it already carries are
                    // kept and only smoothness and bump scale are overwritten.
                    r.GetPropertyBlock(_roadFinish);
                    _roadFinish.SetFloat("_Smoothness", 0.86f);
                    _roadFinish.SetFloat("_BumpScale",  0.28f);
                    r.SetPropertyBlock(_roadFinish);
                }
            }
        }

        /// <summary>The phase the current mood was applied for.</summary>
        public static TimeOfDay CurrentTimeOfDay { get; private set; }

        /// <summary>
        /// Whether the cars' headlights should be on. Set by the applied mood; until a
        /// mood has been applied, true when the scene has no sun or its intensity is below 0.6.
        /// </summary>
        public static bool HeadlightsOn
        {
            // Until the first mood is applied, the value is guessed from the scene sun: no sun, or
            // intensity below 0.6, means headlights on.
            get => _headlightsOn ?? (RenderSettings.sun == null || RenderSettings.sun.intensity < 0.6f);
            private set => _headlightsOn = value;
        }
        private static bool? _headlightsOn;
    }
}
