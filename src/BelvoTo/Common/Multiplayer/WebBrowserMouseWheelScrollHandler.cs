/*
 * Turns mouse-wheel motion into a scroll value that is non-zero only while the pointer is over
 * this object. Unity's event system sets the hover flag through the enter and exit callbacks,
 * Update samples the wheel axis each frame, and Delta scales that sample and sets its sign by the
 * chosen direction.
 */
using UnityEngine;
using UnityEngine.EventSystems;

namespace BelvoTo.Common.Multiplayer
{
    public class WebBrowserMouseWheelScrollHandler : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        private static string _mouseScrollWheelAxis = "Mouse ScrollWheel";
        
        [SerializeField]
        private float _scrollSensitivity = 1f;
        [SerializeField]
        private ScrollDirection _scrollDirection;
        
        private bool _mouseOver = false;
        private float _delta;
        
        /// <summary>
        /// The axis is read again here, so a still wheel gives 0 even when hovering. For example, a
        /// sample of 0.1 with sensitivity 2 gives 0.2 for Up and -0.2 for any other direction.
        /// </summary>
        public float Delta
        {
            get
            {
                if (_mouseOver && IsMouseWheelRolling())
                {
                    return _scrollDirection == ScrollDirection.Up
                        ? _delta * _scrollSensitivity
                        : -_delta * _scrollSensitivity;
                }
                else
                {
                    return 0f;
                }
            }
        }
        
        private void Update()
        {
            _delta = Input.GetAxis(_mouseScrollWheelAxis);
        }
        
        private static bool IsMouseWheelRolling()
        {
            return Input.GetAxis(_mouseScrollWheelAxis) != 0;
        }

        public void OnPointerEnter(PointerEventData eventData)
        {
            _mouseOver = true;
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            _mouseOver = false;
        }
    }
}
