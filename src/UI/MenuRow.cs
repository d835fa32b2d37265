using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace MIBENIX.UI
{
    /// <summary>
    /// One line of a menu list: a slanted plate with the label on it. The selected row lights
    /// up in its accent colour, slides out a little and gets a pointer at its left end. All
    /// motion runs on unscaled time, so the rows still move in the pause menu.
    /// </summary>
    public class MenuRow : MonoBehaviour, IPointerClickHandler, IPointerEnterHandler
    {
        public System.Action onClick;
        public System.Action onHover;

        Color _accent;
        Ink.Box _plate;
        Text _label;
        RectTransform _marker;
        bool _selected;
        float _lit;   // 0..1, eases towards the selection

        /// The row's own transform is placed at pos (left end, vertical middle) and never moves
        /// afterwards, since menus order their rows by it; only the plate inside slides.
        public static MenuRow Create(RectTransform parent, string label, Vector2 pos, Vector2 size, Color accent, int fontSize)
        {
            var c = new Vector2(0.5f, 0.5f);
            var left = new Vector2(0f, 0.5f);
            var rt = UiFactory.Panel(parent, "Row_" + label, c, c, left, pos, size, Color.clear);
            // An invisible hit area over the whole row, so the gaps between the letters click too.
            rt.GetComponent<Image>().raycastTarget = true;

            var row = rt.gameObject.AddComponent<MenuRow>();
            row._accent = accent;
            row._plate = Ink.Panel(rt, "Plate", left, left, Vector2.zero, size, Ink.Night, true, 4f, 6f, false);
            row._label = Ink.Text(row._plate.root, "Label", label, Ink.Headline, fontSize, Ink.Paper,
                TextAnchor.MiddleLeft, left, left, new Vector2(30f, 2f), new Vector2(size.x - 60f, size.y));
            // On the plate, so it slides out with it; it only shows on the selected row.
            row._marker = UiFactory.Panel(row._plate.root, "Marker", left, left, c, new Vector2(-22f, 0f),
                new Vector2(24f, 28f), accent, Ink.Triangle());
            row._marker.localScale = Vector3.zero;
            row.SetSelected(false);
            return row;
        }

        public void SetSelected(bool on)
        {
            _selected = on;
            _plate.fill.color = on ? _accent : Ink.Night;
            _label.color = on ? Ink.Black : Ink.Paper;
        }

        public void SetText(string text) => _label.text = text;

        public void OnPointerClick(PointerEventData e) => onClick?.Invoke();

        public void OnPointerEnter(PointerEventData e) => onHover?.Invoke();

        void Update()
        {
            // About 0.12 s from rest to fully out; smoothstep takes the edge off both ends.
            _lit = Mathf.MoveTowards(_lit, _selected ? 1f : 0f, Time.unscaledDeltaTime * 8f);
            float e = _lit * _lit * (3f - 2f * _lit);
            _plate.root.anchoredPosition = new Vector2(18f * e, 0f);
            _marker.localScale = Vector3.one * e;
        }
    }
}
