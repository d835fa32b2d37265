using UnityEngine;
using UnityEngine.UI;

namespace MIBENIX.UI
{
    /// <summary>
    /// A car stat on the spec card: its name, then a tube cut into ten notches and
    /// filled to the stat's value out of 10.
    /// </summary>
    public class StatBar
    {
        readonly Image _fill;

        /// pos is the left end of the name; the tube starts 260 units to its right.
        public StatBar(RectTransform parent, string label, Vector2 pos, float width, Color colour)
        {
            var c = new Vector2(0.5f, 0.5f);
            var left = new Vector2(0f, 0.5f);
            Ink.Text(parent, "Stat_" + label, label, Ink.Body, 22, Ink.Black, TextAnchor.MiddleLeft,
                c, left, pos, new Vector2(240f, 30f));

            var size = new Vector2(width, 16f);
            var tube = Ink.Panel(parent, "Bar_" + label, c, left, pos + new Vector2(260f, 0f), size,
                Ink.PaperShade, false, 3f, 3f, false);
            _fill = UiFactory.Panel(tube.root, "Fill", left, left, left, Vector2.zero, size, colour, UiFactory.White)
                .GetComponent<Image>();
            _fill.type = Image.Type.Filled;
            _fill.fillMethod = Image.FillMethod.Horizontal;
            _fill.fillAmount = 0f;
            for (int i = 1; i < 10; i++)
                UiFactory.Panel(tube.root, "Notch" + i, left, left, c, new Vector2(width * i / 10f, 0f),
                    new Vector2(2f, size.y), Ink.Black);
        }

        /// <summary>v on the 0-10 scale of the car configs.</summary>
        public void Set(float v) => _fill.fillAmount = v / 10f;
    }
}
