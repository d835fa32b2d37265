// Stand-in for Unity's engine (UnityEngine): maths types. Written from the game's calls; not Unity's code.
using System;

namespace UnityEngine
{
    // A bit per layer. Layer names come from a fixed table standing in for the project's
    // layer settings: Unity's built-in layers plus the ones the game's scripts name or set.
    [Serializable]
    public struct LayerMask
    {
        static readonly string[] s_Names = BuildNames();

        static string[] BuildNames()
        {
            var n = new string[32];
            for (int i = 0; i < n.Length; i++) n[i] = "";
            n[0] = "Default";
            n[1] = "TransparentFX";
            n[2] = "Ignore Raycast";
            n[4] = "Water";
            n[5] = "UI";
            n[8] = "Ground";
            n[9] = "Barrier";
            n[10] = "Scenery";
            n[13] = "Hazard";
            n[14] = "Traffic";
            n[15] = "Debris";
            return n;
        }

        int m_Mask;

        public int value { get => m_Mask; set => m_Mask = value; }

        public static implicit operator int(LayerMask mask) => mask.m_Mask;
        public static implicit operator LayerMask(int intVal) => new LayerMask { m_Mask = intVal };

        public static string LayerToName(int layer) => layer >= 0 && layer < s_Names.Length ? s_Names[layer] : "";

        public static int NameToLayer(string layerName)
        {
            if (string.IsNullOrEmpty(layerName)) return -1;
            for (int i = 0; i < s_Names.Length; i++)
                if (s_Names[i] == layerName) return i;
            return -1;
        }

        public static int GetMask(params string[] layerNames)
        {
            if (layerNames == null) throw new ArgumentNullException(nameof(layerNames));
            int mask = 0;
            foreach (var name in layerNames)
            {
                int layer = NameToLayer(name);
                if (layer != -1) mask |= 1 << layer;
            }
            return mask;
        }

        public override string ToString() => m_Mask.ToString();
    }

    [Serializable]
    public struct Resolution
    {
        public int width { get; set; }
        public int height { get; set; }

        public override string ToString() => width + " x " + height;
    }
}
