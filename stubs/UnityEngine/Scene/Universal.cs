// Stand-in for Unity's engine (UnityEngine.Rendering.Universal): the URP asset and per-camera data. Written from the game's calls; not Unity's code.

namespace UnityEngine.Rendering.Universal
{
    public enum AntialiasingMode { None, FastApproximateAntialiasing, SubpixelMorphologicalAntiAliasing, TemporalAntiAliasing }

    /// <summary>Renders nothing: keeps its quality settings.</summary>
    public class UniversalRenderPipelineAsset : RenderPipelineAsset
    {
        public float renderScale { get; set; } = 1f;
        public int msaaSampleCount { get; set; } = 1;
        public float shadowDistance { get; set; } = 50f;
    }

    [RequireComponent(typeof(Camera))]
    public sealed class UniversalAdditionalCameraData : MonoBehaviour
    {
        public AntialiasingMode antialiasing { get; set; } = AntialiasingMode.None;
        public bool renderShadows { get; set; } = true;
    }

    public static class CameraExtensions
    {
        /// <summary>The camera's UniversalAdditionalCameraData, added when it has none.</summary>
        public static UniversalAdditionalCameraData GetUniversalAdditionalCameraData(this Camera camera)
        {
            var data = camera.GetComponent<UniversalAdditionalCameraData>();
            return data != null ? data : camera.gameObject.AddComponent<UniversalAdditionalCameraData>();
        }
    }
}
