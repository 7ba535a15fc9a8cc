using UnityEngine;

namespace BelvoTo.Multiplayer.PlayerHandling
{
    /// <summary>
    /// The avatar a networked player shows: the owner reads its pose to send, the others apply the
    /// pose they receive.
    /// </summary>
    public interface IPlayerAvatar
    {
        GameObject HeadTrackerObject { get; }
        GameObject LeftHandTrackerObject { get; }
        GameObject RightHandTrackerObject { get; }
        Photon.Realtime.Player PhotonPlayer { get; set; }

        TransformPackage GetTransformValues();
        void UpdateTransformValues(TransformPackage newTransformValues);
        Transform GetTransform();
        void SetPlayerName(string newName);
        void SetColor(Color color);
        void ControllerPointerDisplayUpdated(bool right, bool show, NetworkedPlayer networkedPlayer = null);
    }
}
