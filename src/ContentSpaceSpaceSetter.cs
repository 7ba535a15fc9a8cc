/*
 * A matchmaker component that gives each joining player's networked avatar the ContentSpaceManager
 * converters between network space and content space; Initialize needs no setup.
 */
using Photon.Realtime;
using UnityEngine;
using BelvoTo;
using BelvoTo.ContentSystem;
using BelvoTo.Multiplayer.PhotonImplementation;
using BelvoTo.Multiplayer.PlayerHandling;

public class ContentSpaceSpaceSetter : MonoBehaviour, IMatchMakerComponent
{
    public void Initialize(int viewIdIndex)
    {
    }

    // converter given by the players, sets spaces when using spaces
    public void OnNewPlayerJoined(int[] viewIds, Player player, NetworkedPlayer netPlayer)
    {
        netPlayer.FromNetworkSpaceConverter = ContentSpaceManager.AvatarFromContentSpaceSpace;
        netPlayer.ToNetworkSpaceConverter = ContentSpaceManager.AvatarToContentSpaceSpace;
    }
}
