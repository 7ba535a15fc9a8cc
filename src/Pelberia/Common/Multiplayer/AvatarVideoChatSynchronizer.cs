/*
 * Shows and colors a player's video-chat indicator on every client. The local client raises its
 * own events directly, because OthersBuffered RPCs skip the sender. It then sends buffered RPCs to
 * the others, so players who join later also receive these calls.
 */
using System;
using Photon.Pun;
using UnityEngine;
using BelvoTo.Multiplayer.PhotonImplementation;
using BelvoTo.Utilities; 

namespace Pelberia.Common.Multiplayer
{
	[RequireComponent(typeof(PhotonView))]
	public class AvatarVideoChatSynchronizer : MonoBehaviourPun
	{
		public event Action<float, float, float> OnSetColor;
		public event Action<bool> OnSetIndicatorActive;

		public void SetColor(Color beaconColor)
		{
			PhotonMessageManager.SendMessage<float, float, float>(photonView, RPCSetIndicatorColor, RpcTarget.OthersBuffered, beaconColor.r, beaconColor.g, beaconColor.b);
		}
		
		public void SendOnVideoChatStarted()
		{
			OnSetIndicatorActive?.Invoke(true);
			// Only remote clients get the color; OnSetColor is not raised locally.
			SetColor(MonoSingleton<MultiplayerColorManager>.Instance.GetUniqueColor());
		}
		
		public void SendOnVideoChatStopped()
		{
			OnSetIndicatorActive?.Invoke(false);
			PhotonMessageManager.SendMessage(photonView, RPCHideIndicator, RpcTarget.OthersBuffered);
		}

		[PunRPC]
		private void RPCSetIndicatorColor(float r, float g, float b)
		{
			// A color message also makes the indicator visible, so one buffered call is enough to
			// show it.
			OnSetIndicatorActive?.Invoke(true);
			OnSetColor?.Invoke(r, g, b);
		}

		[PunRPC]
		private void RPCHideIndicator()
		{
			OnSetIndicatorActive?.Invoke(false);
		}
	}
}
