/*
 * Drives one player's avatar in a Photon room. Incoming head and hand poses arrive as a
 * TransformPackage and are applied to this object and to the hand tracker objects.
 * GetTransformValues builds the same kind of package from the current transforms. For players
 * other than the local one, visibility of the avatar, its tablet, UI and equipment is recomputed
 * whenever the local platform, avatar or alignment state, the active content space or that
 * player's Photon custom properties change. Most behaviour waits for SetAvatar, because poses,
 * hand toggling and visibility return early while Avatar is null.
 */
using System;
using System.Collections.Generic;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using Pelberia;
using Pelberia.StateManager;
using Pelberia.PelberiaAppState;
using UnityEngine;
using UnityEngine.SceneManagement;
using BelvoTo.ContentSystem;
using BelvoTo.Multiplayer.PlayerHandling;
using BelvoTo.Multiplayer.Utilities;
using BelvoTo.UnityUtil;
using BelvoTo.Utilities;
using VRMeetingRoom.Avatar;

using ContentSpaceManager = BelvoTo.ContentSystem.ContentSpaceManager;

namespace Pelberia.Common.Multiplayer.Avatars
{
    /// <summary>
    /// Registers itself with the Photon networking client in Start so it receives in-room
    /// callbacks; only OnPlayerPropertiesUpdate does any work.
    /// </summary>
    public class PelberiaAvatarController : MonoBehaviour, IPlayerAvatar, IInRoomCallbacks
    {
        public PelberiaAvatar Avatar { get; private set; }
        public GameObject CurrentInstantiatedAvatarModel { get; private set; }

        /// <summary>
        /// The head tracker is this object itself: UpdateTransformValues moves this transform as
        /// the head, and SetAvatar parents the avatar model under it.
        /// </summary>
        public GameObject HeadTrackerObject => gameObject;
        /// <summary>
        /// Hand trackers come from the current avatar model, so they are null until SetAvatar runs;
        /// every hand step below checks for that.
        /// </summary>
        public GameObject LeftHandTrackerObject => Avatar?.LeftHandTrackerObject;
        public GameObject RightHandTrackerObject => Avatar?.RightHandTrackerObject;

        /// <summary>
        /// GetRemotePlayerPlatform and the other remote property readers dereference this without a
        /// null check, and OnPlayerPropertiesUpdate reads its ActorNumber. Update reaches those
        /// readers as soon as Avatar is set.
        /// </summary>
        public Photon.Realtime.Player PhotonPlayer { get; set; }

        /// <summary>
        /// Found or added on the hand trackers by InitializePointers; each frame Update copies the
        /// tracker's active flag into the pointer's State.
        /// </summary>
        private WandPointerNetworked _leftWandPointer;
        private WandPointerNetworked _rightWandPointer;

        private Scene _origScene;
        private Transform _origParent;

        [SerializeField] private UserVoiceIndicator2D _voiceIndicatorPrefab;

        /// <summary>
        /// These fields are filled asynchronously in Start and stay null until each await finishes,
        /// so methods that read them check for null first.
        /// </summary>
        private PlatformState _platformState;
        private AnchorAlignmentState _anchorAlignmentState;
        private AvatarState _avatarState;

        private void Awake()
        {
            _origScene = gameObject.scene;
            _origParent = transform.parent;
        }

        /// <summary>
        /// The callback target is registered before the awaits, so property callbacks can arrive
        /// early; UpdateAvatarVisibility stops at its _avatarState check until that state is
        /// loaded. The alignment subscription is made only after its own state has loaded.
        /// </summary>
        private async void Start()
        {
            PhotonNetwork.NetworkingClient.AddCallbackTarget(this);

            _platformState = await PelberiaStateManager.GetSingletonAsync<PlatformState>(this);
            _avatarState = await PelberiaStateManager.GetSingletonAsync<AvatarState>(this);

            PelberiaStateManager.Subscribe(this, UpdateAvatarVisibility, _platformState.PlatformSubState);
            PelberiaStateManager.Subscribe(this, UpdateAvatarVisibility, _avatarState.LocalEquipmentString);

            _anchorAlignmentState = await PelberiaStateManager.GetSingletonAsync<AnchorAlignmentState>(this);
            PelberiaStateManager.Subscribe(this, UpdateAvatarVisibility, _anchorAlignmentState.AlignmentState);

            ContentSpaceManager.Instance.OnContentSpaceActivatedEvent += UpdateAvatarVisibility;
        }

        /// <summary>
        /// Undoes the registrations made in Start so a destroyed controller gets no more callbacks.
        /// The content space event is left alone when SafeInstance returns null.
        /// </summary>
        private void OnDestroy()
        {
            PhotonNetwork.NetworkingClient.RemoveCallbackTarget(this);
            PelberiaStateManager.ClearAllSubscriptions(this);

            if (ContentSpaceManager.SafeInstance != null)
            {
                ContentSpaceManager.SafeInstance.OnContentSpaceActivatedEvent -= UpdateAvatarVisibility;
            }
        }

        /// <summary>
        /// Order matters: on AR devices each hand is toggled by its own check, then desktop and
        /// spectator platforms force both hands off and tablets force them on. Any other platform,
        /// including Unknown when the property is missing, leaves the hands as they are.
        /// </summary>
        private void Update()
        {
            if (Avatar == null)
                return;

            if (LeftHandTrackerObject != null)
            {
                // The tracker's active flag is set by SetTransform from incoming poses, so the
                // pointer turns off whenever its hand pose is rejected.
                _leftWandPointer.State = LeftHandTrackerObject.gameObject.activeSelf;

                // For an AR device, a hand shows only while the remote platform is AR and the
                // active content space is an AR space; for example, an ArDevice player in a non-AR
                // space gets the hand disabled.
                if (GetRemotePlayerPlatform() == PlatformState.Type.ArDevice)
                {
                    Avatar.SetLeftHandEnabled(IsRemotePlayerInArMode());
                }
            }

            if (RightHandTrackerObject != null)
            {
                _rightWandPointer.State = RightHandTrackerObject.gameObject.activeSelf;

                if (GetRemotePlayerPlatform() == PlatformState.Type.ArDevice)
                {
                    Avatar.SetRightHandEnabled(IsRemotePlayerInArMode());
                }
            }

            if (GetRemotePlayerPlatform() == PlatformState.Type.DesktopClient ||
                GetRemotePlayerPlatform() == PlatformState.Type.Spectator)
            {
                Avatar.EnableHands(false);
            }

            if (GetRemotePlayerPlatform() == PlatformState.Type.Tablet)
            {
                Avatar.EnableHands(true);
            }
        }

        /// <summary>
        /// Cached so SetAvatar can reapply them to each new model; the setters store the value even
        /// before any avatar exists.
        /// </summary>
        private string _playerName = "";
        private string _playerTitle = "";

        /// <summary>
        /// A null model is ignored. The previous model's GameObject is destroyed, and the new one
        /// is placed under this object at zero local offset and rotation. Each call creates a new
        /// voice indicator under the new model's IconParent.
        /// </summary>
        public void SetAvatar(PelberiaAvatar avatarModel)
        {
            if (avatarModel == null)
                return;

            if (Avatar != null)
            {
                Destroy(Avatar.gameObject);
            }

            Avatar = avatarModel;
            Avatar.transform.SetParent(transform);
            Avatar.transform.localPosition = Vector3.zero;
            Avatar.transform.localRotation = Quaternion.identity;

            CurrentInstantiatedAvatarModel = Avatar.gameObject;

            SetPlayerName(_playerName);
            SetPlayerTitle(_playerTitle);

            // Parenting with worldPositionStays false keeps the prefab's local layout relative to
            // the icon parent.
            var indicator = Instantiate(_voiceIndicatorPrefab);
            indicator.transform.SetParent(Avatar.IconParent, false);

            // Pointers are set up only after Avatar is assigned, because the tracker objects come
            // from the model. Visibility is applied last so the new model reflects the current
            // state at once.
            InitializePointers();
            UpdateAvatarVisibility();
        }

        public void SetPlayerTitle(string newTitle)
        {
            _playerTitle = newTitle;

            if (Avatar == null)
            {
                return;
            }

            Avatar.SetTitle(newTitle);
        }

        /// <summary>
        /// Pitch comes from the avatar's unclamped head local rotation, while yaw and roll come
        /// from this transform. For example, yaw 90 and head pitch 20 give Euler(20, 90, roll).
        /// Without an avatar the pitch is 0. Hand rotations default to identity and hand positions
        /// stay unassigned when a tracker is missing.
        /// </summary>
        public TransformPackage GetTransformValues()
        {
            var transformValues = new TransformPackage();

            var newHeadRotation = transform.rotation;
            var newXRotation = 0f;
            if (Avatar != null)
            {
                newXRotation = Avatar.GetUnclampedHeadLocalRotation().eulerAngles.x;
            }

            transformValues.HeadPosition = transform.position;
            transformValues.HeadRotation = Quaternion.Euler(newXRotation, newHeadRotation.eulerAngles.y,
                                                            newHeadRotation.eulerAngles.z);
            transformValues.LeftHandRotation = Quaternion.identity;
            transformValues.RightHandRotation = Quaternion.identity;
            if (LeftHandTrackerObject != null)
            {
                transformValues.LeftHandPosition = LeftHandTrackerObject.transform.position;
                transformValues.LeftHandRotation = LeftHandTrackerObject.transform.rotation;
            }

            if (RightHandTrackerObject != null)
            {
                transformValues.RightHandPosition = RightHandTrackerObject.transform.position;
                transformValues.RightHandRotation = RightHandTrackerObject.transform.rotation;
            }

            return transformValues;
        }

        /// <summary>
        /// Invalid poses deactivate their tracker. A hand also counts as invalid when it is farther
        /// than 1.5 units from the received head position: a head at (0,1.6,0) with a hand at
        /// (0,0,0) gives a distance of 1.6, so that hand is deactivated.
        /// </summary>
        public void UpdateTransformValues(TransformPackage newTransformValues)
        {
            if (Avatar == null)
                return;

            // The head flag is passed through as the disabled argument, so a head marked invalid
            // deactivates this GameObject itself.
            SetHeadTransform(transform, newTransformValues.HeadPosition, newTransformValues.HeadRotation,
                             newTransformValues.InvalidFlags.HasFlag(TransformPackage.InvalidFlagsEnum.Head));

            if (LeftHandTrackerObject != null)
            {
                var distance = Vector3.Distance(newTransformValues.HeadPosition, newTransformValues.LeftHandPosition);
                bool leftHandDisable = distance > 1.5f;
                SetTransform(LeftHandTrackerObject.transform, newTransformValues.LeftHandPosition,
                             newTransformValues.LeftHandRotation,
                             newTransformValues.InvalidFlags.HasFlag(TransformPackage.InvalidFlagsEnum.LeftHand) || leftHandDisable);
            }

            if (RightHandTrackerObject != null)
            {
                var distance = Vector3.Distance(newTransformValues.HeadPosition, newTransformValues.RightHandPosition);
                bool rightHandDisable = distance > 1.5f;
                SetTransform(RightHandTrackerObject.transform, newTransformValues.RightHandPosition,
                             newTransformValues.RightHandRotation,
                             newTransformValues.InvalidFlags.HasFlag(TransformPackage.InvalidFlagsEnum.RightHand) || rightHandDisable);
            }

            if (LeftHandTrackerObject != null && RightHandTrackerObject != null)
            {
                // The tablet sits at the midpoint of the two trackers, for example (0,1,0) and
                // (0.4,1,0) give (0.2,1,0). This uses the trackers' current positions, which keep
                // their last accepted values when a hand was just rejected.
                Vector3 tabletPosition = (LeftHandTrackerObject.transform.position + RightHandTrackerObject.transform.position) / 2;

                Avatar.LeftHand?.SetTabletTransform(tabletPosition, LeftHandTrackerObject.transform.rotation);
                Avatar.RightHand?.SetTabletTransform(tabletPosition, RightHandTrackerObject.transform.rotation);
            }
        }

        /// <summary>
        /// A NaN in any position component skips the whole update, so the head keeps its previous
        /// pose and active state.
        /// </summary>
        private void SetHeadTransform(Transform transform, Vector3 position, Quaternion rotation, bool disabled)
        {
            if (!float.IsNaN(position.x) && !float.IsNaN(position.y) && !float.IsNaN(position.z))
            {
                // The received pose is split three ways: upper becomes this object's rotation,
                // originalForward becomes the head's local rotation, and forward becomes the
                // model's local position under this object.
                Avatar.DecomposeRotation(position, rotation, out var upper, out var forward, out var originalForward);

                SetTransform(transform, position, upper, disabled);
                Avatar.SetHeadLocalRotation(originalForward);
                Avatar.transform.localPosition = forward;
            }
        }

        /// <summary>
        /// Any NaN component or a true disable flag deactivates the object; otherwise the pose is
        /// applied and the object is reactivated. Update reads this active flag into the wand
        /// pointer state.
        /// </summary>
        private void SetTransform(Transform transform, Vector3 position, Quaternion rotation, bool disable)
        {
            if (!float.IsNaN(position.x) && !float.IsNaN(position.y) && !float.IsNaN(position.z) && !disable)
            {
                transform.position = position;
                transform.rotation = rotation;
                
                transform.gameObject.SetActive(true);
            }
            else
            {
                transform.gameObject.SetActive(false);
            }
        }

        public Transform GetTransform()
        {
            return transform;
        }

        public void SetPlayerName(string newName)
        {
            _playerName = newName;
            Avatar?.SetName(newName);
        }

        public void SetColor(Color color)
        {
        }
        
        public void ControllerPointerDisplayUpdated(bool right, bool show, NetworkedPlayer networkedPlayer = null)
        {
        }

        /// <summary>
        /// Reuses a WandPointerNetworked that is already on the tracker, so repeated SetAvatar
        /// calls do not stack components. A null tracker leaves its pointer field unchanged.
        /// </summary>
        private void InitializePointers()
        {
            if (LeftHandTrackerObject != null)
            {
                _leftWandPointer = LeftHandTrackerObject.GetComponent<WandPointerNetworked>();
                if (_leftWandPointer == null)
                {
                    _leftWandPointer = LeftHandTrackerObject.AddComponent<WandPointerNetworked>();
                }
            }

            if (RightHandTrackerObject != null)
            {
                _rightWandPointer = RightHandTrackerObject.GetComponent<WandPointerNetworked>();
                if (_rightWandPointer == null)
                {
                    _rightWandPointer = RightHandTrackerObject.AddComponent<WandPointerNetworked>();
                }
            }
        }

        /// <summary>
        /// Runs only for a non-local player once both an avatar and the avatar state exist. A
        /// hidden avatar keeps only its info visible, loses its tablet and has its UI disabled.
        /// Equipment is updated either way.
        /// </summary>
        private void UpdateAvatarVisibility()
        {
            if (PhotonPlayer == null)
                return;

            if (PhotonPlayer.IsLocal)
                return;

            if (Avatar == null)
                return;

            // Start assigns _avatarState after _platformState, so once this check passes
            // ShouldHideAvatar can read _platformState directly.
            if (_avatarState == null)
                return;

            Avatar.SetTabletVisibility(IsRemotePlayerTabletEnabled() && !ShouldHideAvatar());
            Avatar.SetVisibility(ShouldHideAvatar()
                                     ? PelberiaAvatar.VisibilityState.OnlyInfoVisible
                                     : PelberiaAvatar.VisibilityState.FullyVisible);
            Avatar.EnableUI(!ShouldHideAvatar());
            Avatar.UpdateEquipment(GetRemotePlayerEquipmentIds());
        }

        /// <summary>
        /// Hidden while either side is aligning with ARCore, or when AR is supported here and both
        /// players count as being in AR mode. For example, a local AR space with a remote Tablet
        /// player hides the avatar.
        /// </summary>
        private bool ShouldHideAvatar()
        {
            if (IsLocalPlayerInAlignmentMode() || IsRemotePlayerInAlignmentMode())
            {
                return true;
            }

            return _platformState.IsARSupported &&
                   IsLocalPlayerInArMode() && IsRemotePlayerInArMode();
        }

        private bool IsLocalPlayerInArMode()
        {
            ContentSpace currentContentSpace = ContentSpaceManager.SafeInstance.CurrentContentSpace;
            var isARSupported = _platformState != null && _platformState.IsARSupported;
            bool isArSpace = currentContentSpace != null && currentContentSpace.IsARSpace;
            return isARSupported && isArSpace;
        }

        /// <summary>
        /// The content space checked is the local active one; the remote player's own space is not
        /// read. So remote AR mode means an AR platform (ArDevice or Tablet) while the local space
        /// is an AR space.
        /// </summary>
        private bool IsRemotePlayerInArMode()
        {
            if (PhotonPlayer == null)
                return false;
            
            PlatformState.Type platform = GetRemotePlayerPlatform();
            var currentContentSpace = ContentSpaceManager.SafeInstance.CurrentContentSpace;
            bool isArPlatform = (platform == PlatformState.Type.ArDevice || platform == PlatformState.Type.Tablet);
            bool isContentArSpace = currentContentSpace != null && currentContentSpace.IsARSpace;
            return isArPlatform && isContentArSpace;
        }

        /// <summary>
        /// Only ArDevice players get a tablet; Tablet-platform players never do.
        /// </summary>
        private bool IsRemotePlayerTabletEnabled()
        {
            if (PhotonPlayer == null)
                return false;

            return (GetRemotePlayerPlatform() == PlatformState.Type.ArDevice) && IsRemotePlayerInArMode();
        }

        /// <summary>
        /// Only ARCore alignment counts; aligning with another system does not hide avatars.
        /// </summary>
        private bool IsLocalPlayerInAlignmentMode()
        {
            return _anchorAlignmentState != null &&
                   _anchorAlignmentState.AlignmentState.Value == AnchorAlignmentState.EAlignmentState.Aligning &&
                   _anchorAlignmentState.AlignmentSystem.Value == AnchorAlignmentState.EAlignmentSystem.ARCore;
        }

        private bool IsRemotePlayerInAlignmentMode()
        {
            return GetRemotePlayerAnchorAlignmentState() == AnchorAlignmentState.EAlignmentState.Aligning &&
                   GetRemotePlayerAnchorAlignmentSystem() == AnchorAlignmentState.EAlignmentSystem.ARCore;
        }

        /// <summary>
        /// The stored property is unboxed straight to the enum, so it must be boxed as that enum or
        /// its exact underlying type, or the cast throws. A missing key gives Unknown.
        /// </summary>
        private PlatformState.Type GetRemotePlayerPlatform()
        {
            if (PhotonPlayer.CustomProperties.TryGetValue(
                    MultiplayerManager.GetUserMetaDataKey(MultiplayerManager.UserDataKey.Platform),
                    out var remotePlayerPlatform))
            {
                return (PlatformState.Type) remotePlayerPlatform;
            }

            return PlatformState.Type.Unknown;
        }

        private PlatformState.SubState GetRemotePlayerPlatformMode()
        {
            if (PhotonPlayer.CustomProperties.TryGetValue(
                    MultiplayerManager.GetUserMetaDataKey(MultiplayerManager.UserDataKey.PlatformMode),
                    out var remotePlayerPlatformMode))
            {
                return (PlatformState.SubState) remotePlayerPlatformMode;
            }

            return PlatformState.SubState.Unknown;
        }

        /// <summary>
        /// The fallbacks, None here and Static for the alignment system, keep a player with no
        /// alignment properties from ever counting as aligning.
        /// </summary>
        private AnchorAlignmentState.EAlignmentState GetRemotePlayerAnchorAlignmentState()
        {
            if (PhotonPlayer.CustomProperties.TryGetValue(MultiplayerManager.GetUserMetaDataKey(MultiplayerManager
                                                              .UserDataKey.AnchorAlignmentState),
                                                          out var remotePlayerAlignmentState))
            {
                return (AnchorAlignmentState.EAlignmentState) remotePlayerAlignmentState;
            }

            return AnchorAlignmentState.EAlignmentState.None;
        }

        private AnchorAlignmentState.EAlignmentSystem GetRemotePlayerAnchorAlignmentSystem()
        {
            if (PhotonPlayer.CustomProperties.TryGetValue(MultiplayerManager.GetUserMetaDataKey(MultiplayerManager
                                                              .UserDataKey.AnchorAlignmentSystem),
                                                          out var remotePlayerAlignmentSystem))
            {
                return (AnchorAlignmentState.EAlignmentSystem) remotePlayerAlignmentSystem;
            }

            return AnchorAlignmentState.EAlignmentSystem.Static;
        }

        /// <summary>
        /// Equipment is stored as a JSON list of strings. A non-string or blank value gives an
        /// empty list, and a parse exception is logged before an empty list is returned as well.
        /// </summary>
        private List<string> GetRemotePlayerEquipmentIds()
        {
            if (PhotonPlayer.CustomProperties.TryGetValue(MultiplayerManager.GetUserMetaDataKey(MultiplayerManager
                                                              .UserDataKey.AvatarEquipment),
                                                          out var remoteEquipment))
            {
                try
                {
                    if (!string.IsNullOrWhiteSpace(remoteEquipment as string))
                    {
                        return JsonHelper.FromJson<List<string>>(remoteEquipment as string);
                    }
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }

            return new List<string>();
        }

        void IInRoomCallbacks.OnPlayerEnteredRoom(Photon.Realtime.Player newPlayer)
        {
        }

        void IInRoomCallbacks.OnPlayerLeftRoom(Photon.Realtime.Player otherPlayer)
        {
        }

        void IInRoomCallbacks.OnRoomPropertiesUpdate(Hashtable propertiesThatChanged)
        {
        }

        /// <summary>
        /// Only changes for the player this avatar shows are handled; any changed key triggers a
        /// full visibility and equipment refresh.
        /// </summary>
        void IInRoomCallbacks.OnPlayerPropertiesUpdate(Photon.Realtime.Player targetPlayer, Hashtable changedProps)
        {
            if (targetPlayer.ActorNumber != PhotonPlayer.ActorNumber)
                return;

            UpdateAvatarVisibility();
        }

        void IInRoomCallbacks.OnMasterClientSwitched(Photon.Realtime.Player newMasterClient)
        {
        }
    }
}
