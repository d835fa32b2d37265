/*
 * Measures frame rate with unscaled time over windows of at least half a second and writes the
 * average into a text on its own canvas, kept alive across scene loads.
 */
using UnityEngine;
using UnityEngine.UI;

namespace MIBENIX.UI
{
    /// <summary>
    /// FPS readout in the top-right corner. Survives scene loads.
    /// </summary>
    public class FpsCounter : MonoBehaviour
    {
        Text _text;
        float _acc;
        int _frames;

        void Start()
        {
            DontDestroyOnLoad(gameObject);
            Canvas c = UiFactory.CreateCanvas("FpsCanvas", 200);
            c.transform.SetParent(transform, false);
            var topRight = new Vector2(1f, 1f);
            _text = Ink.Letter(Ink.Text(c.transform, "Fps", "", Ink.Numbers, 26, Ink.Hazard,
                TextAnchor.UpperRight, topRight, topRight, new Vector2(-12f, -6f), new Vector2(160f, 32f)), 2f);
        }

        void Update()
        {
            _acc += Time.unscaledDeltaTime;
            _frames++;
            // Keeps accumulating until half a second has passed, so the readout changes at most
            // about twice per second.
            if (_acc < 0.5f || _text == null) return;

            // Shows the average frame rate over the window; for example, 30 frames in 0.5 s shows
            // "60 FPS".
            _text.text = $"{Mathf.RoundToInt(_frames / _acc)} FPS";
            _acc = 0f;
            _frames = 0;
        }
    }
}
