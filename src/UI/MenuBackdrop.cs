using UnityEngine;
using UnityEngine.UI;

namespace MIBENIX.UI
{
    /// <summary>
    /// The front end's printed stage, drawn over the 3D scene: a dark slab leaning down the
    /// left behind the menus, an ink band behind the title and a hazard strip along the foot.
    /// The middle of the screen is left open, since that is where the car stands.
    /// </summary>
    public static class MenuBackdrop
    {
        /// Builds `Backdrop` under the canvas; called before anything else goes on it, so it
        /// draws under all of it.
        /// Its children, in draw order: Slab, InkBandRim, InkBand, HazardStrip. The front end
        /// fades InkBandRim and InkBand together by name. `halftone` screens the band with dots.
        public static void Build(Transform root, Color band, Color trim, bool halftone)
        {
            var go = new GameObject("Backdrop", typeof(RectTransform));
            go.transform.SetParent(root, false);
            var frame = (RectTransform)go.transform;
            frame.anchorMin = Vector2.zero;
            frame.anchorMax = Vector2.one;
            frame.offsetMin = frame.offsetMax = Vector2.zero;

            var left = new Vector2(0f, 0.5f);
            var topLeft = new Vector2(0f, 1f);

            // Oversized and pushed off the left edge, so the lean never opens a gap at a corner.
            // Its right edge stays under x = 900 of the 1920 screen.
            var slab = UiFactory.Panel(frame, "Slab", left, left, left, new Vector2(-320f, 0f), new Vector2(1100f, 1500f),
                new Color(Ink.Night.r, Ink.Night.g, Ink.Night.b, 0.55f), UiFactory.White);
            slab.localRotation = Quaternion.Euler(0f, 0f, -6f);

            // The band leans 4 degrees like the title that sits on it; the rim is the same band
            // 14 units taller, showing 7 units of black above and below.
            var pos = new Vector2(-200f, -170f);
            var rim = UiFactory.Panel(frame, "InkBandRim", topLeft, topLeft, left, pos, new Vector2(1260f, 184f),
                Ink.Black, Ink.Slant());
            rim.GetComponent<Image>().type = Image.Type.Sliced;
            var fill = UiFactory.Panel(frame, "InkBand", topLeft, topLeft, left, pos, new Vector2(1246f, 170f),
                band, Ink.Slant());
            fill.GetComponent<Image>().type = Image.Type.Sliced;
            rim.localRotation = fill.localRotation = Quaternion.Euler(0f, 0f, 4f);
            if (halftone)
            {
                // A child of the band, so it fades with it.
                var tone = UiFactory.Panel(fill, "Tone", Vector2.zero, Vector2.one, new Vector2(0.5f, 0.5f), Vector2.zero,
                    new Vector2(-36f, 0f), new Color(0f, 0f, 0f, 0.13f), Ink.Halftone()).GetComponent<Image>();
                tone.type = Image.Type.Tiled;
                tone.pixelsPerUnitMultiplier = 2f;
            }

            // Chevrons along the bottom edge, with a black keyline on top.
            var strip = UiFactory.Panel(frame, "HazardStrip", Vector2.zero, new Vector2(1f, 0f), new Vector2(0.5f, 0f),
                Vector2.zero, new Vector2(0f, 22f), trim, UiFactory.Chevron(128, 64, 0.32f));
            strip.GetComponent<Image>().type = Image.Type.Tiled;
            UiFactory.Panel(strip, "Keyline", new Vector2(0f, 1f), Vector2.one, new Vector2(0.5f, 0f), Vector2.zero,
                new Vector2(0f, 4f), Ink.Black);
        }
    }
}
