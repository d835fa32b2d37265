using UnityEngine;
using UnityEngine.UI;
using static UnityEngine.Object;

namespace MIBENIX.UI
{
    // Infinite horizontal plate row for menu picks.
    //
    // Geometry: a plate sits at (i - scroll) * step and scale/opacity are a
    // pure function of how far that position is from centre. No "shift next to
    // current" bookkeeping, so every move is exactly one step for any item
    // count and there is no off-by-one edge to strand the centre on.
    public class CarCarousel
    {
        public System.Action<int> onChanged;
        public System.Action onConfirm;
        public int Index => _index;
        public int Count => _plates.Count;

        readonly RectTransform _root;
        readonly System.Collections.Generic.List<(RectTransform rt, Image fill, Text title, Text sub, CanvasGroup cg)> _plates
            = new System.Collections.Generic.List<(RectTransform, Image, Text, Text, CanvasGroup)>();
        readonly float _step;
        readonly float _plateW;
        readonly int _visible;
        readonly Color _accent;

        float _scroll;   // continuous position in item units
        int _index;
        Text _leftArrow, _rightArrow;
        float _nudge;
        int _lastDir;

        public CarCarousel(Transform parent, string name, Vector2 pos, float width,
            Color accent, System.Collections.Generic.IList<(string title, string sub)> items, int visible = 5)
        {
            _accent = accent; _visible = visible;
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            _root = (RectTransform)go.transform;
            _root.anchorMin = _root.anchorMax = new Vector2(0.5f, 0.5f);
            _root.anchoredPosition = pos;
            _root.sizeDelta = new Vector2(width, 110f);
            var mask = go.AddComponent<RectMask2D>();
            // Let the scaled-up centre plate show a little past the edge.
            mask.padding = new Vector4(-4, -30, -4, -30);

            // The step leaves 120 units for the arrows at the two ends. The plate is 14 units
            // narrower than the step, which leaves a gap between plates.
            _step = (width - 120f) / visible;
            _plateW = _step - 14f;

            var mid = new Vector2(0.5f, 0.5f);
            for (int i = 0; i < items.Count; i++)
            {
                int captured = i;
                var p = Ink.Panel(_root, "Plate" + i, mid, mid, Vector2.zero,
                    new Vector2(_plateW, 74f), Ink.Night, true, 4f, 6f, false);
                var t = Ink.Text(p.root, "Name", items[i].title, Ink.Headline, 28, Ink.Paper,
                    TextAnchor.MiddleCenter, mid, mid, new Vector2(0f, 9f), new Vector2(_plateW - 30f, 36f));
                t.resizeTextForBestFit = true; t.resizeTextMinSize = 16; t.resizeTextMaxSize = 28;
                var s = Ink.Text(p.root, "Sub", items[i].sub, Ink.Body, 16, new Color(Ink.Paper.r, Ink.Paper.g, Ink.Paper.b, 0.7f),
                    TextAnchor.MiddleCenter, mid, mid, new Vector2(0f, -18f), new Vector2(_plateW - 30f, 20f));
                p.fill.raycastTarget = true;
                p.fill.gameObject.AddComponent<MenuButtonProxy>().onClick = () =>
                {
                    // A click on the selected plate confirms it. A click on any other plate only
                    // selects it, and Set is called without a direction, so there is no wrap
                    // correction.
                    if (captured == _index) onConfirm?.Invoke();
                    else { Set(captured, true); }
                };
                _plates.Add((p.root, p.fill, t, s, p.root.gameObject.AddComponent<CanvasGroup>()));
            }

            _leftArrow = Arrow("Left", -width * 0.5f + 26f, -1);
            _rightArrow = Arrow("Right", width * 0.5f - 26f, 1);
            Layout(true);
        }

        Text Arrow(string n, float x, int dir)
        {
            var mid = new Vector2(0.5f, 0.5f);
            var a = UiFactory.Panel(_root, n, mid, mid, mid, new Vector2(x, 0f), new Vector2(34f, 40f), _accent,
                Ink.Triangle());
            if (dir < 0) a.localRotation = Quaternion.Euler(0, 0, 180f);
            a.GetComponent<Image>().raycastTarget = true;
            a.gameObject.AddComponent<MenuButtonProxy>().onClick = () => Move(dir);
            var o = a.gameObject.AddComponent<Outline>();
            o.effectColor = Ink.Black; o.effectDistance = new Vector2(2.5f, -2.5f);
            // The caller stores null in _leftArrow and _rightArrow, so nothing may dereference
            // those fields.
            return null; // only the pressed closure is kept via the proxy
        }

        public void Move(int dir)
        {
            if (_plates.Count == 0) return;
            _nudge = dir;
            // Adding Count before the modulo keeps the result non-negative when stepping left from
            // index 0.
            Set((_index + dir + _plates.Count) % _plates.Count, true, dir);
        }

        /// <summary>dir is -1/+1 for a deliberate one-step move: when the move
        /// wraps round the ends, the scroll is shifted a whole loop so it still
        /// travels one step that way rather than back across every item.</summary>
        public void Set(int i, bool user, int dir = 0, bool animate = true)
        {
            if (_plates.Count == 0) return;
            int prev = _index;
            // An out-of-range index is clamped, not wrapped. Only Move wraps, using a modulo.
            _index = Mathf.Clamp(i, 0, _plates.Count - 1);
            // Only a jump of more than one index on a directed move is a wrap. With 6 plates going
            // right from 5 to 0, the change is -5, so scroll shifts by -6, from 5 to -1. The lerp
            // then travels one step to 0 instead of sliding back across five plates. A row that
            // fits in the visible count does not loop, so it slides back with no shift.
            if (dir != 0 && Mathf.Abs(_index - prev) > 1 && _plates.Count > _visible)
                _scroll += (_index - prev) - dir;
            _lastDir = dir;
            // onChanged fires only for user-driven picks, so a programmatic Set does not echo back
            // to listeners.
            if (user) onChanged?.Invoke(_index);
            if (!animate) Layout(true);
        }

        public void SetText(int i, string title, string sub)
        {
            // Out-of-range indices are ignored silently.
            if (i < 0 || i >= _plates.Count) return;
            _plates[i].title.text = title;
            _plates[i].sub.text = sub;
        }

        public void Update(float dt) => Layout(false, dt);

        void Layout(bool snap, float dt = 0f)
        {
            int n = _plates.Count;
            if (n == 0) return;
            // The exponential ease is frame-rate independent, since 1 - e^(-12·dt) covers the same
            // share of the gap per second at any frame rate. A snap jumps straight to the index,
            // as on first layout.
            _scroll = snap ? _index : Mathf.Lerp(_scroll, _index, 1f - Mathf.Exp(-dt * 12f));
            // The nudge decays at 5 units per second, so a full ±1 nudge settles in 0.2 s.
            _nudge = Mathf.MoveTowards(_nudge, 0f, dt * 5f);

            for (int i = 0; i < n; i++)
            {
                // Signed distance to the scroll position, wrapped into
                // [-n/2, n/2) so the row loops with any item count.
                float d = i - _scroll;
                // With 7 plates and scroll at 0, plate 6 has d = 6, which wraps to -1 so it sits
                // just left of centre. When the row fits in the visible count there is no wrap and
                // the ends stay apart.
                if (n > _visible) d = Mathf.Repeat(d + n * 0.5f, n) - n * 0.5f;
                float a = Mathf.Abs(d);
                var (rt, fill, title, sub, cg) = _plates[i];

                rt.anchoredPosition = new Vector2(d * _step, 0f);
                float near = Mathf.Clamp01(1f - a);
                rt.localScale = Vector3.one * Mathf.Lerp(0.82f, 1.14f, near);
                // With 5 visible, the centre is fully opaque, a plate two steps out is at 0.55,
                // and one at 2.7 steps reaches 0.
                cg.alpha = Mathf.Clamp01(1.35f - a / (_visible * 0.5f));
                // Plates past half the visible width cannot take clicks, so a faded plate at the
                // edge cannot be picked.
                cg.blocksRaycasts = a < _visible * 0.5f;

                bool on = i == _index;
                fill.color = on ? _accent : Ink.Night;
                title.color = on ? Ink.Black : Ink.Paper;
                sub.color = on ? new Color(0, 0, 0, 0.7f) : new Color(Ink.Paper.r, Ink.Paper.g, Ink.Paper.b, 0.65f);
                // Centre plate gets a slight lean and draws on top.
                rt.localRotation = Quaternion.Euler(0, 0, on ? 1.5f : 0f);
                // Moving the selected plate to last sibling puts it over its neighbours, which
                // matters once its scale reaches 1.14.
                if (on) rt.SetAsLastSibling();
            }
        }

        public void SetActive(bool on) => _root.gameObject.SetActive(on);
    }
}
