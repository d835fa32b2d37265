// Stand-in for Unity's engine (UnityEngine, UnityEngine.UI): canvases, canvas groups, the scaler and the raycaster. Written from the game's calls; not Unity's code.
namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    /// <summary>Keeps its settings; a root screen-space canvas sizes its RectTransform to the 1920x1080 reference screen when enabled.</summary>
    [RequireComponent(typeof(RectTransform))]
    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; } = RenderMode.ScreenSpaceOverlay;
        public int sortingOrder { get; set; }
        public bool overrideSorting { get; set; }

        void OnEnable()
        {
            if (renderMode == RenderMode.WorldSpace || !(transform is RectTransform rt)) return;
            for (var p = transform.parent; p != null; p = p.parent)
                if (p.GetComponent<Canvas>() != null) return;
            rt.anchorMin = rt.anchorMax = Vector2.zero;
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = new Vector2(UI.ScreenReader.Width, UI.ScreenReader.Height);
            rt.anchoredPosition = new Vector2(UI.ScreenReader.Width * 0.5f, UI.ScreenReader.Height * 0.5f);
        }
    }

    /// <summary>Its alpha multiplies into the texts below it (the stand-in player hides a text whose alpha reaches 0).</summary>
    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool blocksRaycasts { get; set; } = true;
        public bool ignoreParentGroups { get; set; }
    }
}

namespace UnityEngine.UI
{
    [RequireComponent(typeof(Canvas))]
    public class CanvasScaler : MonoBehaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize, ConstantPhysicalSize }

        public ScaleMode uiScaleMode { get; set; } = ScaleMode.ConstantPixelSize;
        public Vector2 referenceResolution { get; set; } = new Vector2(800f, 600f);
        public float matchWidthOrHeight { get; set; }
    }

    [RequireComponent(typeof(Canvas))]
    public class GraphicRaycaster : MonoBehaviour { }
}
