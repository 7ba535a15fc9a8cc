/*
 * Drives voice playback and the muted warning for one networked avatar. The AudioSource plays only
 * while a content space is active, and its maximum distance follows the session's spatial falloff.
 * Both are recomputed on platform state changes, falloff changes and content space activation; the
 * output state is also recomputed on property updates of the controlling player for remote copies.
 * For the owned avatar, Update watches the microphone while voice is disabled and shows a muted
 * popup after a second of continuous speech. OnDestroy removes the events and subscriptions that
 * Start adds.
 */
using System.Collections.Generic;
using Common.CVI;
using Photon.Pun;
using Photon.Realtime;
using Photon.Voice.Unity;
using Pelberia.Modules.PopupSystem;
using Pelberia.StateManager;
using Pelberia.PelberiaAppState;
using UnityEngine;
using BelvoTo;
using BelvoTo.ContentSystem;
using BelvoTo.Multiplayer.PlayerHandling;
using BelvoTo.Utilities;
using BelvoTo.VRVoiceConnector;

[RequireComponent(typeof(AudioSource))]
[RequireComponent(typeof(PhotonView))]
public class AvatarVoiceManager : MonoBehaviour, IInRoomCallbacks
{
    private PhotonView _photonView;
    private AudioSource _audioSource;
    private Recorder _recorder;
    private ContentSpaceManager _contentSpaceManager;

    private async void Start()
    {
        _contentSpaceManager = ContentSpaceManager.Instance;
        _audioSource = GetComponent<AudioSource>();
        _photonView = GetComponent<PhotonView>();
        _recorder = GetComponent<Recorder>();

        _contentSpaceManager.OnContentSpaceActivatedEvent += OnContentSpaceActivated;
        _contentSpaceManager.ContentSpaceLoadFailed += ContentSpaceManager_ContentSpaceLoadFailed;

        PhotonNetwork.NetworkingClient.AddCallbackTarget(this);

        // The awaits let Start return early, so Update and callbacks can run while these fields
        // are still null. The null checks in InsideLoadingBox, IsAligning and AdjustSpatialFalloff
        // let them run in that state.
        _platformState = await PelberiaStateManager.GetSingletonAsync<PlatformState>(this);
        _userState = await PelberiaStateManager.GetSingletonAsync<PelberiaUserState>(this);
        _anchorAlignmentState = await PelberiaStateManager.GetSingletonAsync<AnchorAlignmentState>(this);
        _sessionState = await PelberiaStateManager.GetSingletonAsync<PelberiaSessionState>(this);

        PelberiaStateManager.Subscribe<AvatarVoiceManager>(this, UpdateAudioOutputState, _platformState.PlatformSubState);
        PelberiaStateManager.Subscribe<AvatarVoiceManager>(this, AdjustSpatialFalloff, _sessionState.SpatialFalloff, _sessionState.SpatialFalloffEnabled);

        UpdateAudioOutputState();

        // Until a content space is active, the owner's voice settings are frozen and transmission
        // is off. Content space activation or a failed load lifts the suppression again.
        if (_photonView.IsMine && _contentSpaceManager.ActiveContentSpace == null)
        {
            PlayerAudio.SuppressChanges = true;
            // else we can receive others but get muted when being enabled again at the start
            GetComponent<Recorder>().TransmitEnabled = false;
        }

        AdjustSpatialFalloff();
    }

    private PelberiaSessionState _sessionState;

    private const float SpeakingThreshold = 0.04f;
    private const float RequiredSpeakingDuration = 1f;

    public void OnPlayerEnteredRoom(Player newPlayer)
    {
    }

    public void OnPlayerLeftRoom(Player otherPlayer)
    {
    }

    public void OnRoomPropertiesUpdate(ExitGames.Client.Photon.Hashtable propertiesThatChanged)
    {
    }

    public void OnPlayerPropertiesUpdate(Player targetPlayer, ExitGames.Client.Photon.Hashtable changedProps)
    {
        // Only remote copies react, and only to property changes of the player who controls this
        // view.
        if (_photonView.IsMine)
            return;

        var targetId = targetPlayer.ActorNumber;
        var handlerId = GetControllingPlayer()?.ActorNumber;
        if (targetId == handlerId)
            UpdateAudioOutputState();
    }

    public void OnMasterClientSwitched(Player newMasterClient)
    {
    }

    private void OnDestroy()
    {
        if (_contentSpaceManager != null)
        {
            _contentSpaceManager.OnContentSpaceActivatedEvent -= OnContentSpaceActivated;
            _contentSpaceManager.ContentSpaceLoadFailed -= ContentSpaceManager_ContentSpaceLoadFailed;
        }
        PelberiaStateManager.ClearAllSubscriptions<AvatarVoiceManager>(this);
        PhotonNetwork.NetworkingClient.RemoveCallbackTarget(this);
    }

    void Update()
    {
        // Each early return skips the muted check for this frame: outside a room, not owned,
        // inside the loading box, alone in the room, or aligning.
        if (!PhotonNetwork.InRoom || !_photonView.IsMine)
            return;

        if (InsideLoadingBox())
            return;

        if (IsOnlyPlayer())
            return;

        // player may not speak when aligning
        if (IsAligning())
            return;

        // never show warning is muted
        if (PlayerAudio.GetIsVoiceEnabled())
        {
            // Enabling voice re-arms the warning, so muting again later can show the popup once
            // more.
            _mutedPopupShown = false;
            _speakingDuration = 0;
            return;
        }

        // do not show popup multiple times
        if (_mutedPopupShown)
            return;

        // A missing level meter reads as silence.
        var recLevel = _recorder.LevelMeter?.CurrentPeakAmp ?? 0;

        // we do this since our voice can be marked as "silent" for a split second
        if (recLevel >= SpeakingThreshold)
        {
            // Unscaled time keeps the count independent of Time.timeScale. Every quiet frame
            // resets it, so the peak must stay at or above 0.04 for a full second without a break,
            // which at 60 frames per second is about 60 loud frames in a row.
            _speakingDuration += Time.unscaledDeltaTime;
            if (_speakingDuration >= RequiredSpeakingDuration)
            {
                ShowMutedPopup();
                _mutedPopupShown = true;
                _speakingDuration = 0;
                return;
            }
        }
        else
            _speakingDuration = 0;
    }

    private bool _mutedPopupShown;
    private float _speakingDuration; // seconds while speaking
    private PelberiaPopup _mutedPopup;
    private PlatformState _platformState;
    private PelberiaUserState _userState;
    private AnchorAlignmentState _anchorAlignmentState;

    private bool InsideLoadingBox()
    {
        var loadingState = _userState?.UserLoadingBoxState?.Value;
        return loadingState == PelberiaUserState.LoadingBoxState.Waiting;
    }

    private bool IsAligning()
    {
        var alignmentState = _anchorAlignmentState?.AlignmentState?.Value;
        return alignmentState == AnchorAlignmentState.EAlignmentState.Aligning;
    }

    private bool IsOnlyPlayer()
    {
        // Not being in a room counts as being alone.
        if (!PhotonNetwork.InRoom)
            return true;
        return PhotonNetwork.CurrentRoom.PlayerCount == 1;
    }

    private void ShowMutedPopup()
    {
        if (_mutedPopup == null)
            MonoSingleton<PopupManager>.Instance.CallFadePopup(new PopupSettings
            {
                Message = "You are muted.",
                MessageType = PopupManager.MessageType.Normal,
                ActiveTime = 6,
                Buttons = new List<PopupButton>
                {
                    new PopupButton("Unmute", () =>
                    {
                        // simply unmute again
                        PlayerAudio.SetIsVoiceEnabled(true);
                    }, StylableButton.ColorTheme.BrightGreen)
                }
            });
    }

    void OnContentSpaceActivated()
    {
        if (_photonView.IsMine)
        {
            PlayerAudio.SuppressChanges = false; // re-enable
            PlayerAudio.UpdateVoiceEnabledState();
        }

        UpdateAudioOutputState();

        AdjustSpatialFalloff();
    }

    private void ContentSpaceManager_ContentSpaceLoadFailed(ContentSpaceManager.ContentSpaceLoadFailedReason reason, string error, string message)
    {
        // A failed load only lifts the suppression; unlike activation, it does not re-run
        // UpdateVoiceEnabledState.
        PlayerAudio.SuppressChanges = false;
    }

    void UpdateAudioOutputState()
    {
        // With no active content space, this avatar's audio is silenced by disabling the source.
        var shouldMute = _contentSpaceManager.ActiveContentSpace == null;
        _audioSource.enabled = !shouldMute;
    }

    private Player GetControllingPlayer()
    {
        return _photonView.Controller;
    }

    void AdjustSpatialFalloff()
    {
        // With no active space, the previous maxDistance is kept.
        if (_contentSpaceManager.ActiveContentSpace == null)
            return;

        // Falloff is in effect switched off for physical spaces, when the session state is
        // missing, when falloff is disabled, or at values of 100 and above. Otherwise the value
        // becomes the distance, so an enabled falloff of 25 in a virtual space gives a maxDistance
        // of 25.
        _audioSource.maxDistance = _contentSpaceManager.ActiveContentSpace.IsPhysicalSpace
                                   || _sessionState == null || !_sessionState.SpatialFalloffEnabled.Value || _sessionState.SpatialFalloff.Value >= 100
            ? 9999 // basically disabled (should be enough for ever space)
            : _sessionState.SpatialFalloff.Value;
    }
}
