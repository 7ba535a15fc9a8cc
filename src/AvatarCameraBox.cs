/*
 * Shows an avatar in a box that a dedicated camera renders into a render texture, or places it
 * under an external parent given in the settings. CameraBoxSettings carries the camera size,
 * target texture, halo and offset options that OpenAvatarCamera reads. OpenAvatarCamera configures
 * the camera, positions the holder, reparents the avatar and its hand trackers, applies offsets
 * and subscribes to the avatar's load state. CloseAvatarCamera undoes this: it drops the
 * subscription, destroys the avatar and whatever is left in the hand holders, and releases and
 * destroys the target texture, so the box owns the texture it was given.
 */
using Microsoft.MixedReality.Toolkit;
using Pelberia.Common.Multiplayer.Avatars;
using Pelberia.Common.Multiplayer;
using Pelberia.StateManager;
using UnityEngine;

public class CameraBoxSettings
{
    public RenderTexture AvatarTexture;
    public float CameraSize = 0.5f; // close shot
    public Transform LocalHolderParent;
    public bool ShowHands;
    public bool TransparentBackground;
    public bool ShowHalo;
    public Vector2 HaloSize;

    public Vector3 LocalHeadOffset;

    public Vector3 LocalHandPosOffset;
    public Vector3 LocalHandRotOffset;

    public Vector3 LocalShoesOffset;

    /// <summary>
    /// Zero leaves the avatar's scale untouched; any other value multiplies it, so 0.5 turns a
    /// local scale of 1 into 0.5.
    /// </summary>
    public float LocalScaleFactor;
}

public class AvatarCameraBox : MonoBehaviour
{
    [SerializeField] private GameObject _loadSymbol;
    public Transform AvatarHolder;
    public Transform RightHandHolder;
    public Transform LeftHandHolder;
    public RectTransform HaloImage;

    public GameObject BoxModel;
    public GameObject HaloCanvas;
    public Camera AvatarCamera;

    private PelberiaAvatar _previewAvatar;
    private Transform _originalHolderPos;
    private CameraBoxSettings _settings;

    public PelberiaAvatar PreviewAvatar => _previewAvatar;

    public void OpenAvatarCamera(
        PelberiaAvatar avatar,
        CameraBoxSettings settings)
    {
        _settings = settings;

        AvatarCamera.orthographicSize = settings.CameraSize;
        AvatarCamera.targetTexture = settings.AvatarTexture;
        HaloImage.sizeDelta = settings.HaloSize;

        UpdateAvatarHolderPlacement(settings);

        _previewAvatar = avatar;
        PelberiaStateManager.Subscribe<AvatarCameraBox>(this, OnAvatarLoadStateChanged, _previewAvatar.State.LoadState);
        // With worldPositionStays false, the avatar keeps its own local pose, now measured from
        // the holder.
        avatar.transform.SetParent(AvatarHolder, false);

        // additional settings based on scene call
        if (settings.LocalScaleFactor != 0)
        {
            avatar.transform.localScale *= settings.LocalScaleFactor;
            Debug.Log("[Avatar] LocalScale: " + avatar.transform.localScale.x);
            Debug.Log("[Avatar] Global: " + avatar.transform.lossyScale.x);
        }

        if (settings.LocalHeadOffset != Vector3.zero)
        {
            // The offset is added to the current local position rather than assigned, so it stacks
            // on whatever pose the avatar brought along.
            avatar.transform.localPosition += settings.LocalHeadOffset;
        }

        avatar.RightHandTrackerObject.transform.SetParent(RightHandHolder, false);
        avatar.LeftHandTrackerObject.transform.SetParent(LeftHandHolder, false);
        // Both trackers are reset to the holder origin first, so the optional offsets below are
        // absolute and not added to an earlier pose.
        avatar.RightHandTrackerObject.transform.localPosition =
            avatar.LeftHandTrackerObject.transform.localPosition = Vector3.zero;
        avatar.LeftHandTrackerObject.transform.localRotation =
            avatar.RightHandTrackerObject.transform.localRotation = Quaternion.identity;

        if (settings.LocalHandPosOffset != Vector3.zero
            || settings.LocalHandRotOffset != Vector3.zero)
        {
            avatar.RightHandTrackerObject.transform.SetLocalPositionAndRotation(
                settings.LocalHandPosOffset,
                Quaternion.Euler(settings.LocalHandRotOffset));

            // The left hand mirrors the right across the x axis. An offset of (0.1, 0, 0.2) puts
            // the right tracker at (0.1, 0, 0.2) and the left at (-0.1, 0, 0.2), both with the
            // same rotation.
            avatar.LeftHandTrackerObject.transform.SetLocalPositionAndRotation(
                new Vector3(
                    -settings.LocalHandPosOffset.x,
                    settings.LocalHandPosOffset.y,
                    settings.LocalHandPosOffset.z),
                Quaternion.Euler(settings.LocalHandRotOffset));
        }

        if (settings.LocalShoesOffset != Vector3.zero)
            avatar.ShoeParent.transform.localPosition += settings.LocalShoesOffset;

        avatar.RightHandTrackerObject.SetActive(settings.ShowHands);
        // The lookup includes inactive children, so it still finds the hand when ShowHands is
        // false and the tracker was just deactivated.
        avatar.RightHandTrackerObject.GetComponentInChildren<AvatarHand>(true).SetHandVisibility(settings.ShowHands, false);
        avatar.LeftHandTrackerObject.SetActive(settings.ShowHands);
        avatar.LeftHandTrackerObject.GetComponentInChildren<AvatarHand>(true).SetHandVisibility(settings.ShowHands, false);
        gameObject.SetActive(true);

        // The box model shows only in the box; with an external parent the halo is left as it is.
        BoxModel.SetActive(settings.LocalHolderParent == null);
        if (settings.LocalHolderParent != null)
            return;
        HaloCanvas.SetActive(settings.ShowHalo);
    }

    /// <summary>
    /// The avatar is activated in each of the three listed states, and the load symbol stays
    /// visible until the state reaches Ready; any other state changes nothing.
    /// </summary>
    private void OnAvatarLoadStateChanged()
    {
        if (_previewAvatar == null || _loadSymbol == null)
            return;
        switch (_previewAvatar.State.LoadState.Value)
        {
            case PelberiaAvatar.LoadingState.Loading:
                _previewAvatar.gameObject.SetActive(true);
                _loadSymbol.SetActive(true);
                break;

            case PelberiaAvatar.LoadingState.LoadingOver:
                _previewAvatar.gameObject.SetActive(true);
                _loadSymbol.SetActive(true);
                break;

            case PelberiaAvatar.LoadingState.Ready:
                _previewAvatar.gameObject.SetActive(true);
                _loadSymbol.SetActive(false);
                break;
        }
    }

    private void UpdateAvatarHolderPlacement(CameraBoxSettings settings)
    {
        // create original holder if needed
        if (_originalHolderPos == null)
        {
            // The marker is created once. It is first parented to the holder with local identity
            // so it takes the holder's exact pose, then moved to the holder's parent keeping that
            // world pose, so it remembers where the holder originally sat.
            _originalHolderPos = new GameObject("originalHolderPos").transform;
            _originalHolderPos.SetParent(AvatarHolder, false);
            _originalHolderPos.SetParent(AvatarHolder.parent, true);
        }

        if (settings.LocalHolderParent != null)
        {
            AvatarHolder.SetParent(settings.LocalHolderParent, false);
            if (_loadSymbol != null)
            {
                // Outside the box the symbol turns toward the main camera and its canvas sorts on
                // its own; inside the box it faces the box camera.
                _loadSymbol.EnsureComponent<FaceCameraAroundParentY>().SetCamera(Camera.main.transform);
                var canvas = _loadSymbol.GetComponent<Canvas>();
                if (canvas != null)
                    canvas.overrideSorting = true;
            }
        }
        else
        {
            AvatarHolder.SetParent(_originalHolderPos, false);
            if (_loadSymbol != null)
            {
                _loadSymbol.EnsureComponent<FaceCameraAroundParentY>().SetCamera(AvatarCamera.transform);
            }
        }

        // always do default
        AvatarHolder.localPosition = Vector3.zero;
        AvatarHolder.localRotation = Quaternion.identity;
        AvatarHolder.localScale = Vector3.one;

        // In the box case the holder goes back to its original parent, keeping its world pose,
        // which after the reset equals the remembered pose. With an external parent it stays at
        // that parent's origin.
        if (settings.LocalHolderParent == null)
            AvatarHolder.SetParent(_originalHolderPos.parent, true);
    }

    public void CloseAvatarCamera()
    {
        PelberiaStateManager.ClearAllSubscriptions<AvatarCameraBox>(this);
        if (_previewAvatar != null)
        {
            // Destroy takes effect only at the end of the frame, so the avatar is detached first
            // to leave the hierarchy at once.
            _previewAvatar.transform.SetParent(null);
            Destroy(_previewAvatar.gameObject);
            DestroyChildrenOf(RightHandHolder);
            DestroyChildrenOf(LeftHandHolder);
            _previewAvatar = null;
        }

        var texture = AvatarCamera.targetTexture;
        if (texture != null)
        {
            // The camera is unhooked before the texture is released and destroyed, so
            // GetAvatarTexture returns null afterwards.
            AvatarCamera.targetTexture = null;
            texture.Release();
            Destroy(texture);
        }

        gameObject.SetActive(false);
    }

    public RenderTexture GetAvatarTexture()
    {
        return AvatarCamera.targetTexture;
    }

    public void SetAvatarAngle(float dragAngle)
    {
        AvatarHolder.localRotation = Quaternion.Euler(0, dragAngle, 0);
    }

    public float GetAvatarAngle()
    {
        // Unity reports eulerAngles in the range 0 to 360, so an angle set as -30 reads back as
        // 330.
        return AvatarHolder.localRotation.eulerAngles.y;
    }

    private void DestroyChildrenOf(Transform childHolder)
    {
        // The loop ends only because SetParent(null) removes each child at once. Destroy alone is
        // deferred, so GetChild(0) would keep returning the same child.
        while (childHolder.childCount != 0)
        {
            var child = childHolder.GetChild(0);
            child.SetParent(null);
            Destroy(child.gameObject);
        }
    }

    public static RenderTexture GetTexture(int width, int height)
    {
        var format = RenderTextureFormat.Default;
        // ARGBHalf is tried first, then ARGB32, and each is taken only if it supports both
        // rendering and blending; if neither does, the default format stays.
        foreach (var renderTextureFormat in new[]
                 {
                     RenderTextureFormat.ARGBHalf,
                     RenderTextureFormat.ARGB32
                 })
        {
            if (SystemInfo.SupportsRenderTextureFormat(renderTextureFormat) &&
                SystemInfo.SupportsBlendingOnRenderTextureFormat(renderTextureFormat))
            {
                format = renderTextureFormat;
                break;
            }
        }

        // The texture gets a 24-bit depth buffer and sRGB read/write.
        return new RenderTexture(width, height, 24, format, RenderTextureReadWrite.sRGB);
    }
}
