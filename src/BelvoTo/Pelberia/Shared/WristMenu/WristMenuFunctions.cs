using System;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Annotations;
using Pelberia;
using Pelberia.PelberiaAppState;
using Pelberia.StateManager;
using UnityEngine;
using UnityEngine.Assertions;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using BelvoTo.ContentSystem;
using BelvoTo.ContentSystem.PermissionSystem;
using BelvoTo.GenericWristMenu;
using BelvoTo.Utilities;
using BelvoTo.VRVoiceConnector;

namespace BelvoTo.Pelberia.Shared.WristMenu
{
    [RequireComponent(typeof(BelvoTo.GenericWristMenu.WristMenu))]
    public class WristMenuFunctions : MonoBehaviour
    {
        public class RemoteVideoState
        {
            public bool Enabled;
            public bool CanStart;
            public bool CanStop;
        }

        [SerializeField]
        private WristButton[] _cameraSpeedButtons;
        [SerializeField]
        private WristButton _cameraWalkButton;
        [SerializeField]
        private WristButton _cameraFlyButton;
        [SerializeField]
        private WristButton _audioButton;
        [SerializeField]
        private bool _showAudioSettingsButton;
        [SerializeField]
        private WristButton _videoMainButton;
        [SerializeField]
        private WristButton _startVideoChatButton;
        [SerializeField]
        private WristButton _stopVideoChatButton;
        [SerializeField]
        private WristButton _global3DDrawerAllowButton;
        [SerializeField]
        private WristButton _global3DDrawerDisallowButton;
        [SerializeField]
        private List<PermissionInteractable> _refreshOnStateChange;
        [SerializeField]
        private WristMenuGroup _drawingMenuGroup;
        [SerializeField]
        private Toggle _microphoneToggle;

        [SerializeField] private PelberiaTooltipTrigger _mutetooltip;
        
        [Header("Procedures")]
        [SerializeField]
        private WristMenuGroup _procedureShowMenuGroup;
        [SerializeField]
        private WristButton _procedureNextButton;
        [SerializeField]
        private WristButton _procedurePreviousButton;
        [SerializeField]
        private WristButton _repeatSpeakButton;

        [Header("Measurements")] 
        [SerializeField] 
        private GameObject _measurementSwapToInch;
        [SerializeField] 
        private GameObject _measurementSwapToCM;

        [Header("Settings")] 
        [SerializeField] 
        private Color _defaultColor;
        [SerializeField] 
        private Color _activeHighlightColor;
        

        [Header("AR")]
        [SerializeField] 
        private WristButton _alignARButton;
        
        
        #region Cashed Events
        
        public event Action<WristButton> OnVideoCallStart;
        public event Action<WristButton> OnVideoCallStop;
        public event Action OnExitEvent;
        public event Action<WristButton> OnSaveEvent;
        public event Action<bool> OnTipsAndTricksEvent;
        public event Action<WristButton> OnContentClickEvent;
        public event Action OnEquipmentEvent;
        public event Action OnParticipantListEvent;
        public event Action OnEnvironmentListEvent;
        public event Action OnSpaceReportEvent;
        public event Action<WristButton> OnCaptureImageEvent;
        public event Action<WristButton> OnCaptureVideoEvent;
        public event Action<WristButton> OnBoardClickEvent;
        public Action<WristButton> OnTextClickEvent;
        public Action<WristButton, MeasurementAxisLock> OnMeasurementClickedEvent;
        public Action<WristButton> OnInchesSwapClickedEvent;
        public Action<WristButton> OnCMSwaplickedEvent;
        public Action<WristButton> OnWebBrowserClickEvent;
        public event Action<WristButton> OnAudioSettingsClickEvent;
        public Action<ContentType> OnContentEvent;
        public event Action<WristButton> OnToggleCameraController;
        public event Action<bool> OnCameraSetFlyModeEvent;
        public event Action<int> OnCameraSetSpeedIndexEvent;
        public event Action<WristButton> OnMuteAllOthersEvent;
        public event Action OnAttentionPing;
        public event Action ProcedurePanelUpdate;
        public event Action ProcedureRepeatSpeakEvent;
        public event Action ProcedurePreviousOperationEvent;
        public event Action ProcedureNextOperationEvent;
        public Action<bool> On3DDrawingAllowedEvent;
        public static event Action OnUpdateWristMenu;
        
        public BaseEventData LastPointerDownEventData
        {
            get => _lastPointerDownEventData;
            set => _lastPointerDownEventData = value;
        }
        
        public Func<RemoteVideoState> RequestRemoteVideoState;
        public event Action<WristButton, BaseEventData, int> OnPenColorGrabEvent;
        public event Action<WristButton, BaseEventData> OnEraserGrabEvent;
        public event Action<WristButton, BaseEventData> OnLaserPointerGrabEvent;
        public event Action<WristMenuGroup> OnDrawingMenuGroupClosed;

        #endregion

        private BaseEventData _lastPointerDownEventData;
        private HashSet<WristButton> _availableButtons;
        private BelvoTo.GenericWristMenu.WristMenu _wristMenu;
        private bool _initialized;
        private PlatformState _platformState;
        private ProcedureActiveState _procedureActiveState;
        private LiveProcedureState _procedureEditorState;
        private PelberiaBackendUserSettings _userBackendState;
        private AnchorAlignmentState _alignmentState;
        private bool _isVrPlatform;
        private IProcedureViewer _previousProcedureViewer;

        
        #region Unity Functions

        private void Awake()
        {
            _availableButtons = new HashSet<WristButton>(GetComponentsInChildren<WristButton>(true).Where(wristButton => wristButton.gameObject.activeSelf));
            _wristMenu = GetComponentInParent<BelvoTo.GenericWristMenu.WristMenu>();
            _wristMenu.OnActiveStateChanged += OnActiveStateChanged;
            
            PelberiaStateManager.WaitForSingleton<PlatformState>(this, () =>
            {
                _platformState = PelberiaStateManager.GetSingleton<PlatformState>();
                _isVrPlatform = _platformState.IsVR;
            });

            PelberiaStateManager.WaitForSingleton<AnchorAlignmentState>(this, () =>
            {
                _alignmentState = PelberiaStateManager.GetSingleton<AnchorAlignmentState>();
            });
            
            PelberiaStateManager.WaitForSingleton<ProcedureActiveState>(this, () =>
            {
                _procedureActiveState = PelberiaStateManager.GetSingleton<ProcedureActiveState>();
                if (_isVrPlatform)
                {
                    PelberiaStateManager.Subscribe<WristMenuFunctions>(this, UpdateProcedureState, 
                        _procedureActiveState.ActiveProcedureInSpace);
                }
            });

            
            PelberiaStateManager.WaitForSingleton<LiveProcedureState>(this, () =>
            {
                _procedureEditorState = PelberiaStateManager.GetSingleton<LiveProcedureState>();
                PelberiaStateManager.Subscribe<WristMenuFunctions>(this, UpdateProcedureExistence, 
                    _procedureEditorState.CurrentIProcedureViewer);
                UpdateProcedureVisibility();
            });

            MonoSingleton<ContentSpaceManager>.SafeInstance.UsingImperialSystem += UpdateMeasurementSystem;
        }

        private void Start()
        {
            PermissionManager.PermissionsChanged += OnPermissionsChanged;
            MonoSingleton<ContentSpaceManager>.SafeInstance.OnContentSpaceActivatedEvent += OnContentSpaceActivated;
            
            if (_drawingMenuGroup != null)
            {
                _drawingMenuGroup.OnHideGroup += OnDrawingGroupHidden;
            }
            
            RefreshInteractivity();
            _initialized = true;
        }

        private void OnDrawingGroupHidden(WristMenuGroup menu)
        {
            OnDrawingMenuGroupClosed?.Invoke(menu);
        }

        private void OnEnable()
        {
            if (_initialized)
            {
                RefreshInteractivity();
            }
            OnUpdateWristMenu?.Invoke();
        }

        private void RefreshInteractivity()
        {
            // Update button availability
            var contentSpace = MonoSingleton<ContentSpaceManager>.SafeInstance.CurrentContentSpace;
            if (contentSpace != null)
            {
                UpdateMeasurementSystem(contentSpace.UsingInches);
                UpdateARButtonStates(contentSpace);
                if (contentSpace.IsARSpace)
                {
                    _global3DDrawerAllowButton.SetButtonActive(false);
                    _global3DDrawerDisallowButton.SetButtonActive(false);
                }
            }

            if (_refreshOnStateChange != null)
            {
                foreach (var interactable in _refreshOnStateChange)
                {
                    interactable.RefreshCondition();
                }
            }
            
            if (_audioButton != null)
            {
                SetWristButtonActive(_audioButton, _showAudioSettingsButton);
            }
            
            UpdateProcedureVisibility();
        }

        private void UpdateProcedureExistence()
        {
            IProcedureViewer procedureViewer = null;
            if (_procedureEditorState != null)
            {
                procedureViewer = _procedureEditorState.CurrentIProcedureViewer.Value;
            }

            if (procedureViewer != _previousProcedureViewer)
            {
                if (_previousProcedureViewer != null)
                {
                    PelberiaStateManager.Unsubscribe<WristMenuFunctions>(this, UpdateProcedureVisibility);
                }
                _previousProcedureViewer = procedureViewer;
                if(procedureViewer != null)
                {
                #if PLATFORM_IOS || PLATFORM_ANDROID
                    PelberiaStateManager.Subscribe<WristMenuFunctions>(this, UpdateProcedureVisibility);
                #else
                    PelberiaStateManager.Subscribe<WristMenuFunctions>(this, UpdateProcedureVisibility, 
                        procedureViewer.GetRuntimeState().Mode,
                        procedureViewer.GetRuntimeState().GuidanceEnabled,
                        procedureViewer.GetRuntimeState().JumpEnabled);
                #endif
                }
                else
                {
                    UpdateProcedureVisibility();
                }
            }
            #if PLATFORM_IOS || PLATFORM_ANDROID
                UpdateProcedureVisibility();
                #endif
        }

        private void UpdateMeasurementSystem(bool usingInches)
        {
            _measurementSwapToInch.SetActive(!usingInches);
            _measurementSwapToCM.SetActive(usingInches);
        }

        private void UpdateProcedureVisibility()
        {
            bool isPreviousEnabled = false;
            bool isNextEnabled = false;
            bool isRepeatSpeakEnabled = false;
            if (_procedureEditorState != null)
            {
                var procedureViewer = _procedureEditorState.CurrentIProcedureViewer.Value;

                if (procedureViewer != null)
                {
                    var runtimeState = procedureViewer.GetRuntimeState();
                    if (runtimeState.Mode.Value == ProcedurePlayerMode.Player)
                    {
                        isPreviousEnabled = true;
                        isRepeatSpeakEnabled = runtimeState.GuidanceEnabled;
                        isNextEnabled = runtimeState.JumpEnabled;
                    }
                }
            }

            _procedurePreviousButton?.SetButtonActive(isPreviousEnabled);
            _procedureNextButton?.SetButtonActive(isNextEnabled);
            _repeatSpeakButton?.SetButtonActive(isRepeatSpeakEnabled);
        }
        
        private void OnDestroy()
        {
            PelberiaStateManager.ClearAllSubscriptions<WristMenuFunctions>(this);
            
            PermissionManager.PermissionsChanged -= OnPermissionsChanged;
            _wristMenu.OnActiveStateChanged -= OnActiveStateChanged;

            if (MonoSingleton<ContentSpaceManager>.SafeInstance != null)
            {
                MonoSingleton<ContentSpaceManager>.SafeInstance.OnContentSpaceActivatedEvent -= OnContentSpaceActivated;
                MonoSingleton<ContentSpaceManager>.SafeInstance.UsingImperialSystem -= UpdateMeasurementSystem;
            }
            
            if (_drawingMenuGroup != null)
            {
                _drawingMenuGroup.OnHideGroup -= OnDrawingGroupHidden;
            }
        }

        #endregion

        private void OnContentSpaceActivated()
        {
            ResetButtonStates();
            
            OnActiveStateChanged(!_isVrPlatform);
        }
        
        private void ResetButtonStates(ContentSpace contentSpace)
        {
            ResetButtonStates();
        }

        private void ResetButtonStates()
        {
            _microphoneToggle.isOn = PlayerAudio.GetIsVoiceEnabled();
            
            OnUpdateWristMenu?.Invoke();
        }

        private void OnPermissionsChanged(UserPermission userPermission)
        {
        }

        public void SetFlyVisualsToCameraButton(bool fly)
        {
            if (_cameraWalkButton != null)
            {
                _cameraWalkButton.Button.interactable = fly;
            }

            if (_cameraFlyButton != null)
            {
                _cameraFlyButton.Button.interactable = !fly;
            }
        }

        public void SetSpeedVisualsToCameraSpeed(int speedIndex)
        {
            speedIndex--;
            for (int i = 0; i < _cameraSpeedButtons.Length; i++)
            {
                if (_cameraSpeedButtons[i] != null)
                {
                    _cameraSpeedButtons[i].Button.interactable = speedIndex != i;
                }
            }
        }

        public void UpdateRemoteVideoButtons()
        {
            var remoteVideoState = RequestRemoteVideoState?.Invoke() ?? new RemoteVideoState();
            
            if (_videoMainButton != null)
            {
                _videoMainButton.gameObject.SetActive(remoteVideoState.Enabled);
            }
            
            if (_startVideoChatButton != null)
            {
                _startVideoChatButton.gameObject.SetActive(remoteVideoState.CanStart);
            }
            
            if (_stopVideoChatButton != null)
            {
                _stopVideoChatButton.gameObject.SetActive(remoteVideoState.CanStop);
            }
        }

        private void SetWristButtonActive(WristButton wristButton, bool active)
        {
            if (wristButton == null)
            {
                return;
            }

            if (_availableButtons == null || !_availableButtons.Contains(wristButton))
            {
                return;
            }
            
            wristButton.SetButtonActive(active);
        }

        
        private void OnActiveStateChanged(bool isActive)
        {
            UpdateRemoteVideoButtons();
            
            if (isActive && _procedureShowMenuGroup != null && _isVrPlatform && _procedureActiveState.ActiveProcedureInSpace.Value)
            {
                if (_wristMenu.activeGroup == null)
                {
                    _wristMenu.DefaultGroup.Hide();
                }

                if (_wristMenu.IsDefaultGroupActive() || _wristMenu.activeGroup == null)
                {
                    _wristMenu.SetActiveGroup(_procedureShowMenuGroup);
                }
            }
        }
        
        private void UpdateProcedureState()
        {
            if (!_isVrPlatform)
            {
                return;
            }
            
            if (!_procedureActiveState.ActiveProcedureInSpace.Value && _procedureShowMenuGroup != null && _wristMenu.activeGroup == _procedureShowMenuGroup)
            {
                _wristMenu.SetActiveGroup(_wristMenu.DefaultGroup);
            }
        }

        private void UpdateARButtonStates(ContentSpace currentContentSpace)
        {
            var isArSpace = currentContentSpace.IsARSpace;
            
            var isArSupported = _platformState.IsARSupported;
            var showARButtons = isArSpace && isArSupported;
            
            SetWristButtonActive(_alignARButton, showARButtons);
        }

        #region Button Click Event Handling

        [UsedImplicitly] public void OnVideoCallStartClicked(WristButton button)
        {
            OnVideoCallStart?.Invoke(button);
        }
        
        [UsedImplicitly] public void OnVideoCallStopClicked(WristButton button)
        {
            OnVideoCallStop?.Invoke(button);
        }
        
        [UsedImplicitly] public void OnExitClicked(WristButton button)
        {
            OnExitEvent?.Invoke();
        }

        [UsedImplicitly] public void OnSaveClicked(WristButton button)
        {
            OnSaveEvent?.Invoke(button);
        }

        [UsedImplicitly] public void OnAttentionPingClicked(WristButton button)
        {
            OnAttentionPing?.Invoke();
        }

        [UsedImplicitly] public void OnSummonAllClicked(WristButton button)
        {
        }

        [UsedImplicitly] public void OnParticipantListClicked()
        {
            OnParticipantListEvent?.Invoke();
        }

        [UsedImplicitly] public void OnEnvironmentLockListClicked()
        {
            OnEnvironmentListEvent?.Invoke();
        }

        [UsedImplicitly] public void OnSpaceReportClicked()
        {
            OnSpaceReportEvent?.Invoke();
        }
        
        [UsedImplicitly] public void OnContentClicked(WristButton button)
        {
            OnContentClickEvent?.Invoke(button);
        }

        [UsedImplicitly] public void OnContentClicked(string typeName)
        {
            if (Enum.TryParse(typeName, true, out ContentType contentType))
            {
                OnContentEvent?.Invoke(contentType);
            }
            else
            {
                Debug.LogException(new Exception("Can't parse '" + typeName + "' to ContentType"));
            }
        }
        
        public void OnEquipmentClicked()
        {
            OnEquipmentEvent?.Invoke();
        }

        [UsedImplicitly] public void OnContentClickedSelectCashed()
        {
            OnContentEvent?.Invoke(ContentType.SelectCashed);
        }

        [UsedImplicitly] public void OnCaptureImageClicked(WristButton button)
        {
            OnCaptureImageEvent?.Invoke(button);
        }

        [UsedImplicitly] public void OnCaptureVideoClicked(WristButton button)
        {
            OnCaptureVideoEvent?.Invoke(button);
        }

        [UsedImplicitly] public void OnBoardClicked(WristButton button)
        {
            OnBoardClickEvent?.Invoke(button);
        }

        [UsedImplicitly] public void OnTextClicked(WristButton button)
        {
            Debug.Log("On Text Clicked Event invoke");
            OnTextClickEvent?.Invoke(button);
        }

        [UsedImplicitly] public void OnMeasurementHorizontalClicked(WristButton button)
        {
            OnMeasurementClickedEvent?.Invoke(button, MeasurementAxisLock.Vertical);
        }

        [UsedImplicitly] public void OnMeasurementVerticalClicked(WristButton button)
        {
            OnMeasurementClickedEvent?.Invoke(button, MeasurementAxisLock.Horizontal);
        }

        [UsedImplicitly] public void OnMeasurementFreeformClicked(WristButton button)
        {
            OnMeasurementClickedEvent?.Invoke(button, MeasurementAxisLock.Freeform);
        }

        [UsedImplicitly] public void OnSwapToInches(WristButton button)
        {
            Debug.Log("On Measurement Clicked Event invoke");
            OnInchesSwapClickedEvent?.Invoke(button);
        }
        
        [UsedImplicitly] public void OnSwapToCM(WristButton button)
        {
            Debug.Log("On Measurement Clicked Event invoke");
            OnCMSwaplickedEvent?.Invoke(button);
        }

        [UsedImplicitly] public void OnAddIoTClicked()
        {
            OnContentEvent?.Invoke(ContentType.IoT);
        }

        [UsedImplicitly] public void OnAddPortalClicked()
        {
            OnContentEvent?.Invoke(ContentType.BuildingLink);
        }

        [UsedImplicitly] public void OnWebBrowserClicked(WristButton button)
        {
            OnWebBrowserClickEvent?.Invoke(button);
        }
        
        [UsedImplicitly] public void OnTipsAndTricksClicked(WristButton button)
        {
            OnTipsAndTricksEvent?.Invoke(button);
        }
        
        [UsedImplicitly] public void OnPointerDown(BaseEventData eventData)
        {
            _lastPointerDownEventData = eventData;
        }
        
        [UsedImplicitly] public void OnLaserPointerClicked(WristButton button)
        {
            if (button.Button.interactable)
            {
                OnLaserPointerGrabEvent?.Invoke(button, _lastPointerDownEventData);  
            }
        }

        [UsedImplicitly] public void OnPenColorClicked(WristButton button)
        {
            if (button.Button.interactable)
            {
                OnPenColorGrabEvent?.Invoke(button, _lastPointerDownEventData, button.transform.GetSiblingIndex());
            }
        }

        [UsedImplicitly]
        public void OnEraserClicked(WristButton button)
        {
            if (button.Button.interactable)
            {
                OnEraserGrabEvent?.Invoke(button, _lastPointerDownEventData);
            }
        }
        
        public void OnMicrophoneToggled()
        {
            var isVoiceEnabled = !PlayerAudio.GetIsVoiceEnabled();
            _microphoneToggle.isOn = isVoiceEnabled;
            PlayerAudio.SetIsVoiceEnabled(isVoiceEnabled);

            if(PlayerAudio.GetIsVoiceEnabled())
            {
                _mutetooltip.SetTooltip("Mute microphone");
            }
            else
            {
                _mutetooltip.SetTooltip("Unmute microphone");
            }
        }
        
        public void UpdateGlobal3DDrawingAllowedState(bool allowed)
        {
            var isARSpace =  MonoSingleton<ContentSpaceManager>.SafeInstance.CurrentContentSpace != null
                    && MonoSingleton<ContentSpaceManager>.SafeInstance.CurrentContentSpace.IsARSpace;

            if (isARSpace)
            {
                _global3DDrawerAllowButton.SetButtonActive(false);
                _global3DDrawerDisallowButton.SetButtonActive(false);
            }
            else
            {
                _global3DDrawerAllowButton.SetButtonActive(!allowed);
                _global3DDrawerDisallowButton.SetButtonActive(allowed);
            }
        }

        [UsedImplicitly] public void OnMuteAllOthers(WristButton button)
        {
            if(OnMuteAllOthersEvent != null) OnMuteAllOthersEvent.Invoke(button);
        }

        [UsedImplicitly] public void OnAllow3DDrawing(bool allowed)
        {
            On3DDrawingAllowedEvent?.Invoke(allowed);
        }

        [UsedImplicitly] public void OnAudioSettingsClicked(WristButton button)
        {
            OnAudioSettingsClickEvent?.Invoke(button);
        }

        [UsedImplicitly] public void OnCameraClicked(WristButton button)
        {
            OnToggleCameraController?.Invoke(button);
        }

        [UsedImplicitly] public void OnCameraSetFlyMode(bool fly)
        {
            OnCameraSetFlyModeEvent?.Invoke(fly);
        }

        [UsedImplicitly] public void OnCameraSetSpeed(int speedIndex)
        {
            OnCameraSetSpeedIndexEvent?.Invoke(speedIndex);
        }

        [UsedImplicitly] public void OnProcedurePanelButtonPressed()
        {
            ProcedurePanelUpdate?.Invoke();
        }
        
        [UsedImplicitly] public void OnProcedureRepeatSpeakButtonPressed()
        {
            ProcedureRepeatSpeakEvent?.Invoke();
        }

        [UsedImplicitly] public void OnProcedurePreviousOperationButtonPressed()
        {
            ProcedurePreviousOperationEvent?.Invoke();
        }

        [UsedImplicitly] public void OnProcedureNextOperationButtonPressed()
        {
            ProcedureNextOperationEvent?.Invoke();
        }

        [UsedImplicitly]
        public void OnAlignARSpace()
        {
            if (_alignmentState == null)
            {
                return;
            }
            var isQr = MonoSingleton<ContentSpaceManager>.SafeInstance.CurrentContentSpace.IsQrSpace;
            _alignmentState.AlignmentState.Set(isQr ? AnchorAlignmentState.EAlignmentState.Starting : AnchorAlignmentState.EAlignmentState.PreInitiating, false);
            _alignmentState.GuidanceFlow.Set(AnchorAlignmentState.EGuidanceFlow.ANCHOR_ALIGNMENTINPROCESSusingserverdata, false);
        }
        #endregion
    }
}
