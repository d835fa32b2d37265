// Stand-in for Unity's engine (UnityEngine.EventSystems): the event system, which dispatches the pointer clicks and hovers the stand-in player asks for. Written from the game's calls; not Unity's code.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.EventSystems
{
    public interface IEventSystemHandler { }
    public interface IPointerEnterHandler : IEventSystemHandler { void OnPointerEnter(PointerEventData eventData); }
    public interface IPointerExitHandler : IEventSystemHandler { void OnPointerExit(PointerEventData eventData); }
    public interface IPointerDownHandler : IEventSystemHandler { void OnPointerDown(PointerEventData eventData); }
    public interface IPointerUpHandler : IEventSystemHandler { void OnPointerUp(PointerEventData eventData); }
    public interface IPointerClickHandler : IEventSystemHandler { void OnPointerClick(PointerEventData eventData); }

    public class BaseEventData
    {
        public BaseEventData(EventSystem eventSystem) { }
    }

    public class PointerEventData : BaseEventData
    {
        public enum InputButton { Left, Right, Middle }

        public PointerEventData(EventSystem eventSystem) : base(eventSystem) { }

        public InputButton button { get; set; }
        public int clickCount { get; set; }
        public Vector2 position { get; set; }
        public GameObject pointerEnter { get; set; }
        public GameObject pointerPress { get; set; }
    }

    /// <summary>
    /// Not drawn: the pointer goes where <see cref="Hover"/> and <see cref="Click"/> put it. Enter and exit go to every object
    /// of the hovered hierarchy that the pointer enters or leaves; down, up and click go to the nearest object, from the target
    /// up through its parents, that has an enabled handler.
    /// </summary>
    public class EventSystem : MonoBehaviour
    {
        static readonly List<EventSystem> s_Systems = new List<EventSystem>();
        [NonSerialized] List<GameObject> m_Hovered = new List<GameObject>();

        static EventSystem() { Engine.OnReset += () => s_Systems.Clear(); }

        public static EventSystem current => s_Systems.Count > 0 ? s_Systems[0] : null;

        void OnEnable() => s_Systems.Add(this);
        void OnDisable() { s_Systems.Remove(this); m_Hovered.Clear(); }

        /// <summary>Not Unity's: moves the pointer onto <paramref name="target"/> (null: off every object). True when the target has an enter handler on it or a parent.</summary>
        public static bool Hover(GameObject target)
        {
            var es = current;
            if (es == null) return false;
            es.MoveTo(target, es.Data(target));
            return target != null && target.activeInHierarchy && Nearest<IPointerEnterHandler>(target) != null;
        }

        /// <summary>Not Unity's: a left click on <paramref name="target"/>: hover, down, up, click. True when a click handler got it.</summary>
        public static bool Click(GameObject target)
        {
            var es = current;
            if (es == null || target == null || !target.activeInHierarchy) return false;
            es.MoveTo(target, es.Data(target));
            var data = es.Data(target);
            data.clickCount = 1;
            var down = Nearest<IPointerDownHandler>(target);
            var click = Nearest<IPointerClickHandler>(target);
            data.pointerPress = down ?? click;
            if (down != null) Execute<IPointerDownHandler>(down, h => h.OnPointerDown(data));
            if (data.pointerPress != null && data.pointerPress.activeInHierarchy) Execute<IPointerUpHandler>(data.pointerPress, h => h.OnPointerUp(data));
            return click != null && click.activeInHierarchy && Execute<IPointerClickHandler>(click, h => h.OnPointerClick(data)) > 0;
        }

        PointerEventData Data(GameObject target) => new PointerEventData(this) { button = PointerEventData.InputButton.Left, pointerEnter = target };

        void MoveTo(GameObject target, PointerEventData data)
        {
            var chain = new List<GameObject>();
            if (target != null && target.activeInHierarchy)
                for (var t = target.transform; t != null; t = t.parent) chain.Add(t.gameObject);
            var left = m_Hovered.Where(g => g != null && !chain.Contains(g)).ToList();
            var entered = chain.Where(g => !m_Hovered.Contains(g)).ToList();
            m_Hovered = chain;
            foreach (var g in left) Execute<IPointerExitHandler>(g, h => h.OnPointerExit(data));
            foreach (var g in entered) Execute<IPointerEnterHandler>(g, h => h.OnPointerEnter(data));
        }

        static IEnumerable<T> Handlers<T>(GameObject go) where T : class =>
            go.GetComponents<Component>().Where(c => c is T && (!(c is Behaviour b) || b.isActiveAndEnabled)).Cast<T>();

        static GameObject Nearest<T>(GameObject target) where T : class
        {
            for (var t = target.transform; t != null; t = t.parent)
                if (Handlers<T>(t.gameObject).Any()) return t.gameObject;
            return null;
        }

        /// <summary>Calls every enabled handler on the object; what a handler throws is logged, as Unity does.</summary>
        static int Execute<T>(GameObject go, Action<T> call) where T : class
        {
            int n = 0;
            foreach (var h in Handlers<T>(go).ToArray())
            {
                try { call(h); }
                catch (Exception e) { Engine.Report(e); }
                n++;
            }
            return n;
        }
    }
}

namespace UnityEngine.InputSystem.UI
{
    /// <summary>Routes nothing itself: the stand-in player's clicks and hovers go through EventSystem.</summary>
    public class InputSystemUIInputModule : MonoBehaviour { }
}
