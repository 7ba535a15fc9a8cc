// Stand-in for UnityEngine.UI: the graphics and controls the program reads and sets. Nothing is drawn
// and no input reaches them; each makes its object's transform a RectTransform.
using UnityEngine.Events;

namespace UnityEngine.UI {
    [RequireComponent(typeof(RectTransform))]
    public class Graphic : MonoBehaviour {
        public bool raycastTarget { get; set; } = true;
    }

    public class Image : Graphic { }

    [RequireComponent(typeof(RectTransform))]
    public class Selectable : MonoBehaviour {
        public bool interactable { get; set; } = true;

        public bool IsInteractable() => interactable;
    }

    public class Button : Selectable {
        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();

        public class ButtonClickedEvent : UnityEvent { }
    }

    public class Toggle : Selectable {
        /// <summary>Only stored: nothing listens.</summary>
        public bool isOn { get; set; }
    }
}
