using BelvoTo.Utilities;
using Photon.Pun;
using UnityEngine;

namespace Pelberia.Common.Multiplayer
{
    /// <summary>
    /// Gives each player in the room a colour of its own.
    /// </summary>
    public class MultiplayerColorManager : MonoSingleton<MultiplayerColorManager>
    {
        /// <summary>
        /// The local player's colour: its actor number steps the hue by the golden ratio, so no two
        /// actor numbers share a colour.
        /// </summary>
        public Color GetUniqueColor()
        {
            return Color.HSVToRGB(PhotonNetwork.LocalPlayer.ActorNumber * 0.618034f % 1f, 0.75f, 1f);
        }
    }
}
