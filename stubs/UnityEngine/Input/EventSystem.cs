// Stand-in for Unity's engine (UnityEngine.EventSystems): the event system, which dispatches the pointer clicks and hovers the stand-in player asks for. Written from the game's calls; not Unity's code.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.EventSystems
{
    public interface IEventSystemHandler { }
    public interface IPointerEnterHandler : IEventSystemHandler { void OnPointerEnter(PointerEventData eventData); }
    public interface IPointerClickHandler : IEventSystemHandler { void OnPointerClick(PointerEventData eventData); }

    public class BaseEventData
    {
        public BaseEventData(EventSystem eventSystem) { }
    }

    public class PointerEventData : BaseEventData
    {
        public PointerEventData(EventSystem eventSystem) : base(eventSystem) { }
    }

    /// <summary>
    /// Not drawn: the pointer goes where <see cref="Hover"/> and <see cref="Click"/> put it. Enter goes to every object
    /// of the hovered hierarchy that the pointer enters; a click goes to the nearest object, from the target up through its
    /// parents, that has an enabled handler.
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
            es.MoveTo(target, new PointerEventData(es));
            return target != null && target.activeInHierarchy && Nearest<IPointerEnterHandler>(target) != null;
        }

        /// <summary>Not Unity's: a left click on <paramref name="target"/>, after hovering it. True when a click handler got it.</summary>
        public static bool Click(GameObject target)
        {
            var es = current;
            if (es == null || target == null || !target.activeInHierarchy) return false;
            var data = new PointerEventData(es);
            es.MoveTo(target, data);
            var click = Nearest<IPointerClickHandler>(target);
            return click != null && click.activeInHierarchy && Execute<IPointerClickHandler>(click, h => h.OnPointerClick(data)) > 0;
        }

        void MoveTo(GameObject target, PointerEventData data)
        {
            var chain = new List<GameObject>();
            if (target != null && target.activeInHierarchy)
                for (var t = target.transform; t != null; t = t.parent) chain.Add(t.gameObject);
            var entered = chain.Where(g => !m_Hovered.Contains(g)).ToList();
            m_Hovered = chain;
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
