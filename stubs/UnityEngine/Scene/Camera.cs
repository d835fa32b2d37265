// Stand-in for Unity's engine (UnityEngine): cameras. Written from the game's calls; not Unity's code.
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>Draws nothing: keeps its lens settings; enabled cameras on active objects are listed for Camera.main.</summary>
    public sealed class Camera : Behaviour
    {
        public enum GateFitMode { None, Vertical, Horizontal, Fill, Overscan }

        static readonly List<Camera> s_Enabled = new List<Camera>();

        static Camera() { Engine.OnReset += () => s_Enabled.Clear(); }

        /// <summary>The first enabled camera on an active object tagged "MainCamera".</summary>
        public static Camera main
        {
            get
            {
                foreach (var c in s_Enabled)
                    if (c && c.isActiveAndEnabled && c.CompareTag("MainCamera")) return c;
                return null;
            }
        }

        public float fieldOfView { get; set; } = 60f;
        public Rect rect { get; set; } = new Rect(0f, 0f, 1f, 1f);
        public bool usePhysicalProperties { get; set; }
        public GateFitMode gateFit { get; set; } = GateFitMode.Horizontal;
        public Vector2 lensShift { get; set; }

        void OnEnable() { if (!s_Enabled.Contains(this)) s_Enabled.Add(this); }
        void OnDisable() => s_Enabled.Remove(this);
    }
}
