using UnityEngine;
using UnityEngine.EventSystems;

namespace MIBENIX.UI
{
    /// <summary>
    /// Makes any raycast-target graphic clickable: a pointer click on it (or on a child that
    /// has no handler of its own) calls onClick.
    /// </summary>
    public class MenuButtonProxy : MonoBehaviour, IPointerClickHandler
    {
        public System.Action onClick;

        public void OnPointerClick(PointerEventData e) => onClick?.Invoke();
    }
}
