using System;
using System.Security.Cryptography;
using System.Text;
using Photon.Pun;

namespace BelvoTo.Multiplayer.Utilities
{
    public static class RoomNameGetter
    {
        /// <summary>
        /// The MD5 of the room's name in hex: the same on every client, and a valid streaming channel name.
        /// </summary>
        public static string GetMD5HashedRoomNameAgoraCompatible()
        {
            return Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(PhotonNetwork.CurrentRoom.Name))).ToLower();
        }
    }
}
