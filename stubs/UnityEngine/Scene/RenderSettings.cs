// Stand-in for Unity's engine (UnityEngine, UnityEngine.Rendering): scene render settings, global illumination and the render pipeline setting. Written from the game's calls; not Unity's code.
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum FogMode { Linear = 1, Exponential = 2, ExponentialSquared = 3 }

    /// <summary>The active scene's lighting and fog: only keeps what is set (back to defaults on Engine.Reset).</summary>
    public static class RenderSettings
    {
        static RenderSettings() { Reset(); Engine.OnReset += Reset; }

        public static bool fog { get; set; }
        public static FogMode fogMode { get; set; }
        public static Color fogColor { get; set; }
        public static float fogDensity { get; set; }
        public static AmbientMode ambientMode { get; set; }
        public static float ambientIntensity { get; set; }
        public static float reflectionIntensity { get; set; }
        public static DefaultReflectionMode defaultReflectionMode { get; set; }
        public static Material skybox { get; set; }
        public static Light sun { get; set; }

        static void Reset()
        {
            fog = false;
            fogMode = FogMode.ExponentialSquared;
            fogColor = new Color(0.5f, 0.5f, 0.5f, 1f);
            fogDensity = 0.01f;
            ambientMode = AmbientMode.Skybox;
            ambientIntensity = 1f;
            reflectionIntensity = 1f;
            defaultReflectionMode = DefaultReflectionMode.Skybox;
            skybox = null;
            sun = null;
        }
    }

    public static class DynamicGI
    {
        public static void UpdateEnvironment() { }
    }
}

namespace UnityEngine.Rendering
{
    public enum AmbientMode { Skybox = 0, Trilight = 1, Flat = 3, Custom = 4 }
    public enum DefaultReflectionMode { Skybox, Custom }

    public abstract class RenderPipelineAsset : ScriptableObject { }

    public static class GraphicsSettings
    {
        /// <summary>The pipeline asset the project renders with; the stand-in player may set one (none by default).</summary>
        public static RenderPipelineAsset defaultRenderPipeline { get; set; }
        public static RenderPipelineAsset currentRenderPipeline => defaultRenderPipeline;
    }
}
