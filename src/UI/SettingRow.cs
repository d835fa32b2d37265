using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace MIBENIX.UI
{
    /// <summary>
    /// A setting with a value to step through: the name on the left, the value between two
    /// arrows on the right. The arrows step back and forward, a click on the rest of the row
    /// steps forward (as Enter does), and the value jumps a little the way it moved.
    /// </summary>
    public class SettingRow : MonoBehaviour, IPointerClickHandler, IPointerEnterHandler
    {
        public System.Action<int> onStepDir;
        public System.Action onHover;

        Color _accent;
        Ink.Box _plate;
        Text _label, _value;
        Image _left, _right;
        Vector2 _valuePos;
        bool _selected;
        float _lit, _nudge;

        /// Placed like a MenuRow: the transform sits at pos with its pivot on the left end.
        public static SettingRow Create(RectTransform parent, string label, Vector2 pos, Vector2 size, Color accent)
        {
            var c = new Vector2(0.5f, 0.5f);
            var left = new Vector2(0f, 0.5f);
            var rt = UiFactory.Panel(parent, "Setting_" + label, c, c, left, pos, size, Color.clear);
            rt.GetComponent<Image>().raycastTarget = true;

            var row = rt.gameObject.AddComponent<SettingRow>();
            row._accent = accent;
            row._plate = Ink.Panel(rt, "Plate", left, left, Vector2.zero, size, Ink.Night, true, 4f, 6f, false);
            var p = row._plate.root;
            row._label = Ink.Text(p, "Label", label, Ink.Headline, 30, Ink.Paper, TextAnchor.MiddleLeft,
                left, left, new Vector2(28f, 2f), new Vector2(size.x * 0.45f, size.y));

            // The right part: value centred at 72% of the width, an arrow at either end of it.
            row._valuePos = new Vector2(size.x * 0.72f, 2f);
            row._value = Ink.Text(p, "Value", "", Ink.Headline, 32, accent, TextAnchor.MiddleCenter,
                left, c, row._valuePos, new Vector2(size.x * 0.36f, size.y));
            row._value.resizeTextForBestFit = true;
            row._value.resizeTextMinSize = 18;
            row._value.resizeTextMaxSize = 32;
            row._left = row.Arrow("Left", new Vector2(size.x * 0.5f, 0f), -1);
            row._right = row.Arrow("Right", new Vector2(size.x - 30f, 0f), 1);
            row.SetSelected(false);
            return row;
        }

        Image Arrow(string name, Vector2 pos, int dir)
        {
            var left = new Vector2(0f, 0.5f);
            var a = UiFactory.Panel(_plate.root, name, left, left, new Vector2(0.5f, 0.5f), pos, new Vector2(22f, 24f),
                _accent, Ink.Triangle());
            if (dir < 0) a.localRotation = Quaternion.Euler(0, 0, 180f);
            var img = a.GetComponent<Image>();
            img.raycastTarget = true;
            a.gameObject.AddComponent<MenuButtonProxy>().onClick = () => Step(dir);
            return img;
        }

        public void Step(int dir)
        {
            _nudge = dir;
            onStepDir?.Invoke(dir);
        }

        public void SetValue(string value) => _value.text = value;

        public void SetSelected(bool on)
        {
            _selected = on;
            _plate.fill.color = on ? _accent : Ink.Night;
            _label.color = on ? Ink.Black : Ink.Paper;
            _value.color = _left.color = _right.color = on ? Ink.Black : _accent;
        }

        public void OnPointerClick(PointerEventData e) => Step(1);

        public void OnPointerEnter(PointerEventData e) => onHover?.Invoke();

        void Update()
        {
            float dt = Time.unscaledDeltaTime;
            _lit = Mathf.MoveTowards(_lit, _selected ? 1f : 0f, dt * 8f);
            float e = _lit * _lit * (3f - 2f * _lit);
            _plate.root.anchoredPosition = new Vector2(12f * e, 0f);
            // A full nudge settles in 0.2 s, like the carousel's.
            _nudge = Mathf.MoveTowards(_nudge, 0f, dt * 5f);
            _value.rectTransform.anchoredPosition = _valuePos + new Vector2(14f * _nudge, 0f);
        }
    }
}
