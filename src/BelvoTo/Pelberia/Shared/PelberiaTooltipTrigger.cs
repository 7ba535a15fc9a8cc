/*
 * Turns pointer enter and exit on a UI rect into tooltip requests to TooltipManager, keyed by the
 * pointer's id. The text is built on demand from the serialized tip, or from alternate text sent
 * by a parent WristButton. A note on why the control is disabled is added from permission state,
 * offline mode or configured disable text. Setters refresh an open tooltip through UpdateTooltip,
 * which acts only while a pointer is over the rect. The two public display methods raise
 * OnTooltipShown and OnTooltipHidden.
 */
using System.Collections;
using System;
using System.Threading.Tasks;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using BelvoTo.ContentSystem.PermissionSystem;
using BelvoTo.GenericWristMenu;
using Pelberia;
using Pelberia.PelberiaAppState;
using Pelberia.StateManager;

namespace BelvoTo.Pelberia.Shared
{
    public class PelberiaTooltipTrigger : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler {
        [SerializeField] [TextArea] private string _toolTip = "";
        [SerializeField] private bool _useAlternateText = true;

        [Header("Layout")]
        public Vector2 Pivot = new Vector2(1f, 1f);
        public bool WordWrap = true;
        public TextAlignmentOptions TextAlignment = TextAlignmentOptions.Center;
        public float FontSize = 30;
        
        
        [SerializeField] private float _iOSWaitBeforeTriggeringToolTip = 2.5f;
    
        /// <summary>
        /// Non-empty alternate text replaces _toolTip in GetMainText, and an empty string falls
        /// back to _toolTip.
        /// </summary>
        private string _alternateText;
        [SerializeField] private string _disableComment;
    
        public bool DisableTimeOut = false;
        public bool OverrideDefaultFontSize;
        public bool UseRectRotation;
    
        [Header("Trigger behaviour")]
        public bool TriggerImmediately = false;

        private bool _offline;
        /// <summary>
        /// Set at runtime through SetDisableText, and preferred over the serialized
        /// _disableComment.
        /// </summary>
        private string _explicitDisableText = null;

        private RectTransform _myRectT;
        private WristButton _wristButton;
        /// <summary>
        /// Non-null only while a pointer is over the rect; every show, update and hide path checks
        /// it first.
        /// </summary>
        private PointerEventData _currentPointerEventData;

        private Selectable _selectable;

        private PermissionInteractable _permissionInteractable;
        
        private Coroutine _iOSTriggerTooltipCoroutine;
        private TMP_Dropdown _dropdown;

        public event Action OnTooltipHidden;
        public event Action OnTooltipShown;
        private PelberiaUserState _userState;

        /// <summary>
        /// Unity runs an async Awake up to its first await, so the component lookups are ready at
        /// once while _userState and _offline arrive later. _offline is read once here and never
        /// refreshed.
        /// </summary>
        private async Task Awake()
        {
            _myRectT = GetComponent<RectTransform>();
            
            if (_myRectT == null)
            {
                // Without a RectTransform there is no rect to hand to TooltipManager, and the
                // enabled checks in UpdateTooltip and TryShowToolTip then block every request.
                enabled = false;
            }

            _selectable = GetComponentInChildren<Selectable>();
            if (_selectable != null)
            {
                // Permission is searched from the selectable upward, so it is consulted only when
                // a Selectable child exists.
                _permissionInteractable = _selectable.GetComponentInParent<PermissionInteractable>();
            }

            
            _dropdown = GetComponent<TMP_Dropdown>();

            _wristButton = GetComponentInParent<WristButton>();
            if (_wristButton != null)
            {
                // Subscribed once, so alternate text from the wrist button then flows through
                // OnSetAlternateText.
                _wristButton.OnSetAlternateText += OnSetAlternateText;
            }

            _userState = await PelberiaStateManager.GetSingletonAsync<PelberiaUserState>(this);
            _offline = _userState.OfflineMode.Value;
        }

        
        private void UpdateIosTouch()
        {
            if (Input.touchCount == 0 && _currentPointerEventData != null && _iOSWaitBeforeTriggeringToolTip > 0f)
            {
                OnPointerExit(_currentPointerEventData);
                return;
            }
            
            if (Input.touchCount > 0)
            {
                if (Input.GetTouch(0).phase == TouchPhase.Began)
                {
                    Vector2 tapPosition = Input.GetTouch(0).position;

                    if (_currentPointerEventData != null)
                    {
                        OnPointerExit(_currentPointerEventData);
                    }
                    
                    Canvas canvas = _myRectT.GetComponentInParent<Canvas>();
                    Camera cam = null;
                    if (canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay)
                    {
                        cam = canvas.worldCamera != null ? canvas.worldCamera : Camera.main;
                    }
                    
                    if (RectTransformUtility.RectangleContainsScreenPoint(_myRectT, tapPosition, cam))
                    {
                        OnPointerEnter(new PointerEventData(EventSystem.current)
                        {
                            pointerId = 0,
                            position = tapPosition
                        });
                    }
                }
            }
        }
    
        public string GetTooltip()
        {
            // Returns the raw serialized tip, without alternate text or a disable note.
            return _toolTip;
        }
        
        public void SetTooltip(string tooltip)
        {
            _toolTip = tooltip;
            UpdateTooltip();
        }

        public void SetDisableText(string disableText)
        {
            _explicitDisableText = disableText;
            UpdateTooltip();
        }

        private void OnSetAlternateText(string alternateText)
        {
            // With alternate text turned off, the wrist button's updates are ignored and _toolTip
            // stays in use.
            if (!_useAlternateText)
            {
                return;
            }
            _alternateText = alternateText;
            UpdateTooltip();
        }

        private void OnDisable()
        {
            // Clearing the pointer makes later UpdateTooltip calls do nothing until the next
            // enter.
            _currentPointerEventData = null;
            
            //Tooltip should never stay on because of a disable
            TooltipManager.Instance?.DisableTrigger(this);
        }

        public void OnPointerEnter(PointerEventData eventData)
        {
            _currentPointerEventData = eventData;
            if (TryShowToolTip())
            {
                // Marks the event as consumed, but only when the show request went through.
                eventData.Use();
            }
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            // The pointer that leaves is taken off the tooltip, not the one that entered last.
            _currentPointerEventData = eventData;
            // TryHideToolTip reads _currentPointerEventData, so the field must be set before this
            // call and cleared after it.
            TryHideToolTip();
            _currentPointerEventData = null;
        }

        public void UpdateTooltip()
        {
            if (!enabled || _currentPointerEventData == null )
            {
                return;
            }

            // Sends the fully rebuilt text, so a change to the main text or the disable state
            // shows at once for the pointer over the rect.
            TooltipManager.Instance.UpdateDisplay(this, _currentPointerEventData.pointerId, GetFullText());
        }
    
        private bool TryShowToolTip()
        {
            if (!enabled || _currentPointerEventData == null  )
            {
                return false;
            }

            // No tooltip is requested while the dropdown's list is open, and returning false
            // leaves the pointer event unconsumed.
            if (_dropdown != null && _dropdown.IsExpanded)
            {
                return false;
            }
        
            TooltipManager.Instance?.EnterTipRect(this, _currentPointerEventData.pointerId, _myRectT, GetFullText());
            // Returns true even when no TooltipManager instance exists; only the enabled, pointer
            // and dropdown checks decide the result.
            return true;
        }

        void DelayedShowToolTip()
        {
            if (_iOSWaitBeforeTriggeringToolTip <= 0f)
            {
                return;
            }

            if (_iOSTriggerTooltipCoroutine != null)
            {
                StopCoroutine(_iOSTriggerTooltipCoroutine);
                _iOSTriggerTooltipCoroutine = null;
            }
        
            _iOSTriggerTooltipCoroutine = StartCoroutine(ShowToolTipIos(_iOSWaitBeforeTriggeringToolTip));
        }
        
        IEnumerator ShowToolTipIos (float waitTimeInSeconds)
        {
            yield return new WaitForSeconds(waitTimeInSeconds);
            
            if (Input.touchCount > 0)
            {
                Touch touch = Input.GetTouch(0);
                if (touch.phase is not TouchPhase.Ended and not TouchPhase.Canceled)
                {
                    TooltipManager.Instance?.EnterTipRect(this, _currentPointerEventData.pointerId, _myRectT, GetFullText());
                }
            }
        }

        
        private string GetMainText()
        {
            return string.IsNullOrEmpty(_alternateText) ? _toolTip : _alternateText;
        }

        private string GetFullText()
        {
            // Example: main text "Save" on a non-interactable selectable with _disableComment
            // "Locked" gives "Save\nLocked".
            return GetMainText() + GetDisableComment();
        }

        private string GetDisableComment()
        {
            // A missing permission outranks every other note and returns at once; the offline flag
            // only chooses which of the two messages is used.
            if (_permissionInteractable != null)
            {
                if (!_permissionInteractable.HasPermission && !_offline)
                {
                    return "\n<alpha=#80>(You do not have permission)</color>";
                }
                else if (!_permissionInteractable.HasPermission && _offline)
                {
                    return "\n<alpha=#80>(Not available offline)</color>";
                }
            }
            var disableComment = "";
            if (_selectable != null && !_selectable.IsInteractable())
            {
                // Runtime text from SetDisableText beats the inspector comment, and an
                // interactable or absent selectable gives no note at all.
                if (!string.IsNullOrEmpty(_explicitDisableText))
                {
                    disableComment = _explicitDisableText;
                }
                else if (!string.IsNullOrEmpty(_disableComment))
                {
                    disableComment = _disableComment;
                }
            }

            // Puts the note on its own line without doubling a newline the text already starts
            // with.
            if (!string.IsNullOrEmpty(disableComment) && !disableComment.StartsWith("\n"))
            {
                disableComment = "\n" + disableComment;
            }
            return disableComment;
        }

        private void TryHideToolTip()
        {
            if (_currentPointerEventData == null)
            {
                return;
            }
        
            // Stops any pending delayed show, so it cannot open the tooltip after the pointer has
            // left.
            if (_iOSTriggerTooltipCoroutine != null)
            {
                StopCoroutine(_iOSTriggerTooltipCoroutine);
                _iOSTriggerTooltipCoroutine = null;
            }
        
            TooltipManager.Instance?.ExitTipRect(this, _currentPointerEventData.pointerId);
        }
        
        public void OnOpenTooltipDisplay()
        {
            OnTooltipShown?.Invoke();
        }

        /// <summary>
        /// IotCellDataPropagater subscribes to OnTooltipHidden to close its tooltip panel.
        /// </summary>
        public void OnCloseTooltipDisplay()
        {
            OnTooltipHidden?.Invoke();
        }
    }
}
