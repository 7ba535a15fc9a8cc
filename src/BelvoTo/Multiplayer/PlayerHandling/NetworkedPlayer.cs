using System;
using Photon.Pun;
using UnityEngine;

namespace BelvoTo.Multiplayer.PlayerHandling
{
    /// <summary>
    /// A player in the room with the avatar pose synced for it. The pose goes through
    /// ToNetworkSpaceConverter before it is sent and through FromNetworkSpaceConverter when it
    /// arrives; both leave it as it is until a match maker component sets them.
    /// </summary>
    public class NetworkedPlayer : MonoBehaviourPun, IPunObservable
    {
        public Func<TransformPackage, TransformPackage> ToNetworkSpaceConverter { get; set; } = package => package;
        public Func<TransformPackage, TransformPackage> FromNetworkSpaceConverter { get; set; } = package => package;

        public IPlayerAvatar Avatar { get; private set; }

        private void Awake()
        {
            Avatar = GetComponent<IPlayerAvatar>();
        }

        /// <summary>
        /// The owner writes its avatar's pose; the others apply the pose they read.
        /// </summary>
        public void OnPhotonSerializeView(PhotonStream stream, PhotonMessageInfo info)
        {
            if (stream.IsWriting)
            {
                var package = ToNetworkSpaceConverter(Avatar.GetTransformValues());
                stream.SendNext(package.HeadPosition);
                stream.SendNext(package.HeadRotation);
                stream.SendNext(package.LeftHandPosition);
                stream.SendNext(package.LeftHandRotation);
                stream.SendNext(package.RightHandPosition);
                stream.SendNext(package.RightHandRotation);
                stream.SendNext((int)package.InvalidFlags);
            }
            else
            {
                Avatar.UpdateTransformValues(FromNetworkSpaceConverter(new TransformPackage
                {
                    HeadPosition = (Vector3)stream.ReceiveNext(),
                    HeadRotation = (Quaternion)stream.ReceiveNext(),
                    LeftHandPosition = (Vector3)stream.ReceiveNext(),
                    LeftHandRotation = (Quaternion)stream.ReceiveNext(),
                    RightHandPosition = (Vector3)stream.ReceiveNext(),
                    RightHandRotation = (Quaternion)stream.ReceiveNext(),
                    InvalidFlags = (TransformPackage.InvalidFlagsEnum)(int)stream.ReceiveNext()
                }));
            }
        }
    }
}
