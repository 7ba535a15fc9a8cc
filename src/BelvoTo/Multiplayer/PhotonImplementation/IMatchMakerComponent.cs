using BelvoTo.Multiplayer.PlayerHandling;
using Photon.Realtime;

namespace BelvoTo.Multiplayer.PhotonImplementation
{
    /// <summary>
    /// A part the match maker sets up once, then tells of each player it creates a NetworkedPlayer
    /// for.
    /// </summary>
    public interface IMatchMakerComponent
    {
        void Initialize(int viewIdIndex);
        void OnNewPlayerJoined(int[] viewIds, Player player, NetworkedPlayer netPlayer);
    }
}
