/*
 * Destroys a networked object when the player who owns it leaves the room, and only the master
 * client does the destroying. On Awake it registers for room callbacks and owner-change callbacks
 * and records the current owner's actor number. It keeps that number up to date between those two
 * points and removes both registrations on destroy.
 */
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace Pelberia.Common.Multiplayer
{
	[RequireComponent(typeof(PhotonView))]
	public class AutoCleanupPhotonView : MonoBehaviour, IInRoomCallbacks, IOnPhotonViewOwnerChange 
	{
		private PhotonView _photonView;
		/// <summary>
		/// Starts at -1 and is replaced in Awake by the view's owner actor number.
		/// </summary>
		private int _ownerActorNumber = -1;

		void Awake()
		{
			PhotonNetwork.NetworkingClient.AddCallbackTarget(this);
			_photonView = GetComponent<PhotonView>();
			_photonView.AddCallbackTarget(this);

			_ownerActorNumber = _photonView.OwnerActorNr;
		}

		void OnDestroy()
		{
			PhotonNetwork.NetworkingClient.RemoveCallbackTarget(this);
			_photonView.RemoveCallbackTarget(this);
		}

		public void OnPlayerEnteredRoom(Player newPlayer)
		{
		}

		public void OnPlayerLeftRoom(Player otherPlayer)
		{
			// Requiring the master client means the destroy is issued by one client only.
			if (otherPlayer.ActorNumber == _ownerActorNumber && PhotonNetwork.IsMasterClient)
			{
				Debug.Log("[AutoCleanupPhotonView] Owner of PhotonView left, and since I'm the master I'm now politely destroying his view for him");
				PhotonNetwork.Destroy(gameObject);
			}
		}

		public void OnRoomPropertiesUpdate(Hashtable propertiesThatChanged)
		{
		}

		public void OnPlayerPropertiesUpdate(Player targetPlayer, Hashtable changedProps)
		{
		}

		public void OnMasterClientSwitched(Player newMasterClient)
		{
		}

		public void OnOwnerChange(Player newOwner, Player previousOwner)
		{
			// Ownership passing to the master client is not recorded, so the earlier owner leaving
			// still destroys the object.
			if(newOwner.ActorNumber != PhotonNetwork.MasterClient.ActorNumber)
				_ownerActorNumber = newOwner.ActorNumber;
		}
	}
}
