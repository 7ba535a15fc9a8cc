// Stand-in for UnityEngine.EventSystems: the event system that is current, pointer event data, the
// pointer handlers and ExecuteEvents. No pointer device is read; code or tests raycast and send.
using System.Collections.Generic;
using System.Linq;
using UnityEngine.UI;

namespace UnityEngine.EventSystems {
    public interface IEventSystemHandler { }

    public interface IPointerEnterHandler : IEventSystemHandler {
        void OnPointerEnter(PointerEventData eventData);
    }

    public interface IPointerExitHandler : IEventSystemHandler {
        void OnPointerExit(PointerEventData eventData);
    }

    public interface IPointerClickHandler : IEventSystemHandler {
        void OnPointerClick(PointerEventData eventData);
    }

    public struct RaycastResult {
        public GameObject gameObject;
    }

    public class BaseEventData {
        public BaseEventData(EventSystem eventSystem) { }

        public bool used { get; private set; }

        public void Use() => used = true;
    }

    public class PointerEventData : BaseEventData {
        public PointerEventData(EventSystem eventSystem) : base(eventSystem) { }

        public int pointerId { get; set; }
        public Vector2 position { get; set; }
    }

    public class EventSystem : MonoBehaviour {
        /// <summary>The last one enabled; null once it is disabled.</summary>
        public static EventSystem current { get; set; }

        /// <summary>The UI object the user has selected; null when none.</summary>
        public GameObject currentSelectedGameObject { get; private set; }

        public void SetSelectedGameObject(GameObject selected) => currentSelectedGameObject = selected;

        void OnEnable() => current = this;

        void OnDisable() {
            if (current == this) {
                current = null;
            }
        }

        /// <summary>Each active, enabled raycastTarget Graphic under an enabled Canvas whose rect holds the
        /// point (see RectTransformUtility), topmost (last in hierarchy order) first.</summary>
        public void RaycastAll(PointerEventData eventData, List<RaycastResult> raycastResults) {
            raycastResults.Clear();
            raycastResults.AddRange(UnityHost.Roots().SelectMany(go => go.GetComponentsInChildren<Graphic>()).Reverse()
                .Where(g => g.enabled && g.raycastTarget && g.GetComponentInParent<Canvas>() is Canvas canvas && canvas.enabled
                    && RectTransformUtility.RectangleContainsScreenPoint((RectTransform)g.transform, eventData.position, null))
                .Select(g => new RaycastResult { gameObject = g.gameObject }));
        }
    }

    public static class ExecuteEvents {
        public delegate void EventFunction<T>(T handler, BaseEventData eventData);

        public static EventFunction<IPointerEnterHandler> pointerEnterHandler { get; } = (h, e) => h.OnPointerEnter((PointerEventData)e);
        public static EventFunction<IPointerExitHandler> pointerExitHandler { get; } = (h, e) => h.OnPointerExit((PointerEventData)e);
        public static EventFunction<IPointerClickHandler> pointerClickHandler { get; } = (h, e) => h.OnPointerClick((PointerEventData)e);

        /// <summary>To each active and enabled T on target; true when there was one.</summary>
        public static bool Execute<T>(GameObject target, BaseEventData eventData, EventFunction<T> functor) where T : IEventSystemHandler {
            var handlers = target._components.OfType<T>().Where(h => h is Behaviour b ? b.isActiveAndEnabled : target.activeInHierarchy).ToList();
            handlers.ForEach(h => functor(h, eventData));
            return handlers.Count > 0;
        }
    }
}
