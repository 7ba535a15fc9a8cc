// Stand-in for UnityEngine.EventSystems: the event system that is current, pointer event data and the
// pointer handler interfaces. No pointer is raycast here; code or tests call the handlers.
namespace UnityEngine.EventSystems {
    public interface IEventSystemHandler { }

    public interface IPointerEnterHandler : IEventSystemHandler {
        void OnPointerEnter(PointerEventData eventData);
    }

    public interface IPointerExitHandler : IEventSystemHandler {
        void OnPointerExit(PointerEventData eventData);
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

        void OnEnable() => current = this;

        void OnDisable() {
            if (current == this) {
                current = null;
            }
        }
    }
}
