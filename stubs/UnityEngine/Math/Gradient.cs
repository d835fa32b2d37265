// Stand-in for Unity's engine (UnityEngine): maths types. Written from the game's calls; not Unity's code.
using System;

namespace UnityEngine
{
    [Serializable]
    public struct GradientColorKey
    {
        public Color color;
        public float time;

        public GradientColorKey(Color col, float time) { color = col; this.time = time; }
    }

    [Serializable]
    public struct GradientAlphaKey
    {
        public float alpha;
        public float time;

        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }

    // Colour and alpha keys blended linearly, each held at its end values outside its keys.
    [Serializable]
    public class Gradient
    {
        GradientColorKey[] m_ColorKeys = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
        GradientAlphaKey[] m_AlphaKeys = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };

        public GradientColorKey[] colorKeys
        {
            get => (GradientColorKey[])m_ColorKeys.Clone();
            set
            {
                var keys = (GradientColorKey[])(value ?? Array.Empty<GradientColorKey>()).Clone();
                Array.Sort(keys, (a, b) => a.time.CompareTo(b.time));
                m_ColorKeys = keys;
            }
        }

        public GradientAlphaKey[] alphaKeys
        {
            get => (GradientAlphaKey[])m_AlphaKeys.Clone();
            set
            {
                var keys = (GradientAlphaKey[])(value ?? Array.Empty<GradientAlphaKey>()).Clone();
                Array.Sort(keys, (a, b) => a.time.CompareTo(b.time));
                m_AlphaKeys = keys;
            }
        }

        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            this.colorKeys = colorKeys;
            this.alphaKeys = alphaKeys;
        }

        /// <summary>
        /// Always blends linearly between neighbouring keys; Unity's Gradient also has a mode
        /// setting that can hold each key's colour until the next key, which this stub does not
        /// have.
        /// </summary>
        public Color Evaluate(float time)
        {
            Color c = Color.white;
            var ck = m_ColorKeys;
            if (ck.Length > 0)
            {
                if (time <= ck[0].time) c = ck[0].color;
                else if (time >= ck[ck.Length - 1].time) c = ck[ck.Length - 1].color;
                else
                {
                    int i = 1;
                    while (ck[i].time < time) i++;
                    float span = ck[i].time - ck[i - 1].time;
                    float t = span > 0f ? (time - ck[i - 1].time) / span : 1f;
                    c = Color.LerpUnclamped(ck[i - 1].color, ck[i].color, t);
                }
            }

            float alpha = 1f;
            var ak = m_AlphaKeys;
            if (ak.Length > 0)
            {
                if (time <= ak[0].time) alpha = ak[0].alpha;
                else if (time >= ak[ak.Length - 1].time) alpha = ak[ak.Length - 1].alpha;
                else
                {
                    int i = 1;
                    while (ak[i].time < time) i++;
                    float span = ak[i].time - ak[i - 1].time;
                    float t = span > 0f ? (time - ak[i - 1].time) / span : 1f;
                    alpha = ak[i - 1].alpha + (ak[i].alpha - ak[i - 1].alpha) * t;
                }
            }
            return new Color(c.r, c.g, c.b, alpha);
        }
    }
}
