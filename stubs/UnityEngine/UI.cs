// Stand-in for UnityEngine.UI: the graphics and controls the program reads and sets. Nothing is drawn
// and only ExecuteEvents' clicks reach them; each makes its object's transform a RectTransform.
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI {
    [RequireComponent(typeof(RectTransform))]
    public class Graphic : MonoBehaviour {
        public bool raycastTarget { get; set; } = true;
    }

    public class Image : Graphic {
        public Sprite sprite { get; set; }
    }

    [RequireComponent(typeof(RectTransform))]
    public class Selectable : MonoBehaviour {
        public bool interactable { get; set; } = true;

        /// <summary>
        /// This stub reads only the flag; in Unity a CanvasGroup above that blocks interaction also
        /// gives false.
        /// </summary>
        public bool IsInteractable() => interactable;
    }

    public class Button : Selectable, IPointerClickHandler {
        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();

        /// <summary>
        /// This stub ignores eventData, so any pointer button clicks; Unity's Button answers only
        /// the left button.
        /// </summary>
        public void OnPointerClick(PointerEventData eventData) {
            if (isActiveAndEnabled && IsInteractable()) {
                onClick.Invoke();
            }
        }

        public class ButtonClickedEvent : UnityEvent { }
    }

    public class Toggle : Selectable, IPointerClickHandler {
        bool _isOn;

        public ToggleEvent onValueChanged { get; set; } = new ToggleEvent();

        public bool isOn {
            get => _isOn;
            set {
                if (_isOn != value) {
                    _isOn = value;
                    onValueChanged.Invoke(value);
                }
            }
        }

        public void OnPointerClick(PointerEventData eventData) {
            if (isActiveAndEnabled && IsInteractable()) {
                isOn = !isOn;
            }
        }

        public class ToggleEvent : UnityEvent<bool> { }
    }

    public class InputField : Selectable {
        public string text { get; set; } = "";
        public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();

        /// <summary>Does nothing: the text has no separate label to refresh.</summary>
        public void ForceLabelUpdate() { }

        public class OnChangeEvent : UnityEvent<string> { }
    }
}
