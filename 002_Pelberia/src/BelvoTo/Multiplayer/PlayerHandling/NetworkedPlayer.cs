using System;
using UnityEngine;

namespace BelvoTo.Multiplayer.PlayerHandling
{
    /// <summary>
    /// A player in the room with the avatar pose synced for it. The pose goes through
    /// ToNetworkSpaceConverter before it is sent and through FromNetworkSpaceConverter when it
    /// arrives; both leave it as it is until a match maker component sets them.
    /// </summary>
    public class NetworkedPlayer : MonoBehaviour
    {
        public Func<TransformPackage, TransformPackage> ToNetworkSpaceConverter { get; set; } = package => package;
        public Func<TransformPackage, TransformPackage> FromNetworkSpaceConverter { get; set; } = package => package;
    }
}
