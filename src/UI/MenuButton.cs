using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace MIBENIX.UI
{
    /// <summary>
    /// A big call-to-action button: a slanted plate with inked lettering. It is lit in its
    /// accent colour while selected (or always, after SetAlwaysHot) and dimmed otherwise; the
    /// selected one also gets a paper rim and a slow pulse, on unscaled time.
    /// </summary>
    public class MenuButton : MonoBehaviour, IPointerClickHandler, IPointerEnterHandler
    {
        public System.Action onClick;
        public System.Action onHover;

        Color _accent;
        Ink.Box _plate;
        Text _label;
        bool _selected, _hot;
        float _lit;

        /// Placed like a MenuRow: the transform sits at pos with its pivot on the left end.
        public static MenuButton Create(RectTransform parent, string label, Vector2 pos, Vector2 size, Color accent, int fontSize)
        {
            var c = new Vector2(0.5f, 0.5f);
            var rt = UiFactory.Panel(parent, "Button_" + label, c, c, new Vector2(0f, 0.5f), pos, size, Color.clear);
            rt.GetComponent<Image>().raycastTarget = true;

            var button = rt.gameObject.AddComponent<MenuButton>();
            button._accent = accent;
            // The plate is centred in the hit area, so the pulse grows it from the middle.
            button._plate = Ink.Panel(rt, "Plate", c, c, Vector2.zero, size, accent, true, 5f, 8f, false);
            button._label = Ink.Letter(Ink.Text(button._plate.root, "Label", label, Ink.Headline, fontSize, Ink.Paper,
                TextAnchor.MiddleCenter, c, c, new Vector2(0f, 2f), size), 3f);
            button.SetSelected(false);
            return button;
        }

        public void SetSelected(bool on)
        {
            _selected = on;
            bool lit = on || _hot;
            // Dimmed, the accent sinks towards black the way ComicAlert tints its strip.
            _plate.fill.color = lit ? _accent : _accent * 0.35f + Color.black * 0.65f;
            _plate.border.color = on ? Ink.Paper : Ink.Black;
            _label.color = lit ? Ink.Paper : new Color(Ink.Paper.r, Ink.Paper.g, Ink.Paper.b, 0.6f);
        }

        public void SetAlwaysHot()
        {
            _hot = true;
            SetSelected(_selected);
        }

        public void OnPointerClick(PointerEventData e) => onClick?.Invoke();

        public void OnPointerEnter(PointerEventData e) => onHover?.Invoke();

        void Update()
        {
            _lit = Mathf.MoveTowards(_lit, _selected ? 1f : 0f, Time.unscaledDeltaTime * 8f);
            // Up to 5% larger when selected, breathing 2.5% either side of that.
            float pulse = 0.05f + 0.025f * Mathf.Sin(Time.unscaledTime * 6f);
            _plate.root.localScale = Vector3.one * (1f + pulse * _lit);
        }
    }
}
