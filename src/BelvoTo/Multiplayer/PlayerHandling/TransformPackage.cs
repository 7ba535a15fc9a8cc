using System;
using UnityEngine;

namespace BelvoTo.Multiplayer.PlayerHandling
{
    /// <summary>
    /// A player's head and hand poses, as they travel over the network.
    /// </summary>
    public class TransformPackage
    {
        /// <summary>
        /// The parts whose pose is not known.
        /// </summary>
        [Flags]
        public enum InvalidFlagsEnum
        {
            None = 0,
            Head = 1,
            LeftHand = 2,
            RightHand = 4
        }

        public InvalidFlagsEnum InvalidFlags { get; set; }
        public Vector3 HeadPosition { get; set; }
        public Quaternion HeadRotation { get; set; } = Quaternion.identity;
        public Vector3 LeftHandPosition { get; set; }
        public Quaternion LeftHandRotation { get; set; } = Quaternion.identity;
        public Vector3 RightHandPosition { get; set; }
        public Quaternion RightHandRotation { get; set; } = Quaternion.identity;
    }
}
