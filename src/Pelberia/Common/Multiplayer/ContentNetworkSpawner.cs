/*
 * Routes content spawning through the master client. A requesting client stores an optional
 * callback under a fresh GUID key and sends an RPC to the master. That RPC carries either a
 * serialized viewer setup with its content-space pose or the id of a viewer to duplicate. The
 * master works out the pose, creates the viewer with a new unique id in the active content space
 * and replies only to the requester with a success or error RPC that carries the key. The
 * requester then runs the shared handlers and any callback stored under that key.
 */
using System;
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;
using BelvoTo.ContentSystem;
using BelvoTo.ContentSystem.Viewers;
using BelvoTo.Multiplayer.PhotonImplementation;
using BelvoTo.UnityUtil;
using BelvoTo.Pelberia.Shared.UI;
using BelvoTo.Utilities;

namespace Pelberia.Common.Multiplayer
{
	[RequireComponent(typeof(PhotonView))]
	public class ContentNetworkSpawner : MonoBehaviour
	{
		/// <summary>
		/// Set by the most recent Awake, so a later instance replaces an earlier one.
		/// </summary>
		public static ContentNetworkSpawner Instance { get; private set; }
		[SerializeField] private MultipleOfValueSnapper _translationSnapper;

		public event Action<string> OnSpawnSuccessEvent;
		
		private PhotonView _photonView; 
		private Action<string> _onSpawnSuccess; 
		private Action<string> _onSpawnError; 
		
		/// <summary>
		/// Lives only on the requesting client. Entries are added only when a callback is given,
		/// but the key is always sent so the master can echo it back.
		/// </summary>
		private readonly Dictionary<string, Action<string>> _spawnCallbacks = new Dictionary<string, Action<string>>();

		void Awake()
		{
			Instance = this;
			
			_photonView = GetComponent<PhotonView>(); 
		}

		/// <summary>
		/// Replaces any earlier pair; these handlers run for every reply this client receives, not
		/// per request.
		/// </summary>
		public void SetCallbacks(Action<string> onSpawnSuccess, Action<string> onSpawnError)
		{
			_onSpawnSuccess = onSpawnSuccess;
			_onSpawnError = onSpawnError;
			
		}

		public void DuplicateViewer(string viewerId, Action<string> onViewerSpawned = null)
		{
			string spawnCallbackKey = Guid.NewGuid().ToString();
			if (onViewerSpawned != null)
			{
				_spawnCallbacks.Add(spawnCallbackKey, onViewerSpawned);
			}
			PhotonMessageManager.SendMessage<string, int, string>(_photonView, RpcDuplicateViewer, RpcTarget.MasterClient, viewerId, 
				PhotonNetwork.LocalPlayer.ActorNumber, spawnCallbackKey);
		}
		
		public void RequestSpawnContent(ContentViewerSetup viewerSetup, Vector3 position, Quaternion rotation, string parentId, 
			Action<string> onViewerSpawned = null)
		{
			string spawnCallbackKey = Guid.NewGuid().ToString();
			if (onViewerSpawned != null)
			{
				_spawnCallbacks.Add(spawnCallbackKey, onViewerSpawned);
			}
			
			// Wrapped in a one-element array before being serialized to JSON.
			ContentViewerSetup[] contentViewerSetups = new []{viewerSetup}; 
			
			//Convert to server space before sending RPC
			//Spawner's High-Level space is local
			Vector3 csPos;
			Quaternion csRot;
			float csScale;
			// csScale is only logged; RpcSpawnContent hands the master's conversion a
			// content-space scale of 1.
			ContentSpaceManager.ToContentSpaceSpace(position, rotation, 1, out csPos, out csRot, out csScale); 
			
			Debug.Log("SpawnContent local "+position+" rot "+rotation.eulerAngles+" sc "+ 1f +" converted "+csPos+
				" rot "+csRot.eulerAngles+" sc "+ csScale);

			PhotonMessageManager.SendMessage<string, int, Vector3, Quaternion, string, string>(_photonView, RpcSpawnContent, RpcTarget.MasterClient, 
				JsonHelper.ToJson(contentViewerSetups), PhotonNetwork.LocalPlayer.ActorNumber, csPos, csRot, parentId, spawnCallbackKey);
		}
		
		/// <summary>
		/// Runs on the master: it copies the viewer's current setup and places the copy beside the
		/// original.
		/// </summary>
		[PunRPC]
		private void RpcDuplicateViewer(string viewerId, int playerId, string callbackKey)
		{
			var (contentObject, contentViewer) = MonoSingleton<ContentSpaceManager>.Instance.GetViewer(viewerId);
			var viewerSetup = contentViewer.GenerateSetupBasedOnInputFields();
			// Only the first content setup's type decides the offset rule below.
			var contentSetup = viewerSetup.ContentSetups[0];
			Transform viewerTransform = contentObject.transform;

			WorldspacePlacer.GetDuplicateSpawnDirections(viewerTransform, out Vector3 directionAndDistanceFromOriginal, out Vector3 parallelUp); // Convert to the closest pull direction
			parallelUp *= _translationSnapper.value; 
			if (contentSetup.ContentType != ContentType.Plane) // For video and image (Offset distance can be chosen freely)
			{
				directionAndDistanceFromOriginal *= -0.1f;
			}
			else
			{
				// Plane content gets no offset along the pull direction, only the snapped parallel
				// shift.
				directionAndDistanceFromOriginal = Vector3.zero;
			}
			
			
			
			Vector3 spawnPosition = viewerTransform.position; // Initializing it to the current viewers position , to be modified
			// Example: a pull direction (0,0,1) becomes (0,0,-0.1). With parallelUp (0,1,0) and a
			// snapper value of 0.5, the preferred offset is (0,0.5,-0.1) and the alternative is
			// (0,-0.5,-0.1).
			Vector3 preferredOffset = parallelUp + directionAndDistanceFromOriginal;

			// If the first offset is reported as taken, the reverse side is also checked; when
			// that side is taken too, the free place found along the first offset is used,
			// otherwise the reverse offset is applied.
			if (WorldspacePlacer.GetOffsetAllowedPosition(contentViewer, viewerTransform.position, viewerTransform.rotation, preferredOffset,
				out var allowedOffset))
			{
				Vector3 alternative = directionAndDistanceFromOriginal - parallelUp;
				if (WorldspacePlacer.GetOffsetAllowedPosition(contentViewer, viewerTransform.position, viewerTransform.rotation, alternative,
					out var alternativePositionOut))
				{
					spawnPosition += allowedOffset;
				}
				else
				{
					spawnPosition += alternative;
				}
			}
			else
			{
				spawnPosition += preferredOffset;
			}
			// Moved into the parent's local frame to match the localRotation and localScale sent
			// with it.
			if(viewerTransform.parent != null)
				spawnPosition = viewerTransform.parent.InverseTransformPoint(spawnPosition);
			ContentViewerSetup newViewerSetup = ContentViewerSetup.GetCopy(viewerSetup);
			newViewerSetup.UniqueId = "-1"; // We never have to pass a uniqueID
			// Only the x axis of the scale is used, so a non-uniform scale becomes uniform; the
			// parentId is empty.
			SpawnContentServerSide(newViewerSetup, playerId, spawnPosition, viewerTransform.localRotation, viewerTransform.localScale.x,
				"", callbackKey);
		}

		[PunRPC]
		private void RpcSpawnContent(string viewerSetupJson, int playerId, Vector3 csPosition, Quaternion csRotation, string parentId, string callbackKey)
		{	
			SpawnContentServerSide(ContentViewerSetup.DecodeFromJson(viewerSetupJson), playerId, csPosition, csRotation, 1, parentId, callbackKey); 
		}

		private ContentResult SpawnContentServerSide(ContentViewerSetup viewerSetup, int playerId, Vector3 csPosition, Quaternion csRotation, float csScale, string parentId, string callbackKey)
		{
			// The id is chosen here on the master, and it is the one the success reply reports.
			string uniqueId = ContentViewerUniqueIdManager.GetAvailable();

			// Convert csTransform from the ContentSpace space
			ContentSpaceManager.FromContentSpaceSpace(csPosition, csRotation, csScale, out Vector3 position, out Quaternion rotation, out float tfScale);
			
			Debug.Log("SpawnContent local "+position+" rot "+rotation+" sc "+ 1f +" from "+csPosition+
				" rot "+csRotation.eulerAngles);

			ContentResult result = MonoSingleton<ContentSpaceManager>.Instance.ActiveContentSpace.IntroduceNewContentViewerWorldPos(viewerSetup, position, rotation,
			    parentId, uniqueId);
            // Any non-null MemoryError is reported to the requester as a fixed host-memory
            // message.
            if (result.MemoryError == null)
			{
				IContentViewer spawned = result.SpawnedObject.GetComponent<IContentViewer>();

				// A uniform scale is applied after creation, taken from the converted
				// content-space scale.
				result.SpawnedObject.transform.localScale = new Vector3(tfScale, tfScale, tfScale);
				// Sent only to the requesting player, looked up by actor number.
				PhotonMessageManager.SendMessage<string, string>(_photonView, RpcSpawnSuccess, PhotonNetwork.LocalPlayer.Get(playerId),
					spawned.UniqueID, callbackKey);
			}
			else
			{
				PhotonMessageManager.SendMessage<string, string>(_photonView, RpcSpawnError, PhotonNetwork.LocalPlayer.Get(playerId), 
					"Session host does not have enough memory to spawn object", callbackKey);
			}

			return result;
		}

		[PunRPC]
		private void RpcSpawnError(string error, string callbackKey)
		{
			_onSpawnError?.Invoke(error); 
			// The request's own callback is dropped without being called; only the shared error
			// handler sees the message.
			_spawnCallbacks.Remove(callbackKey);
		}

		[PunRPC]
		private void RpcSpawnSuccess(string viewerId, string callbackKey)
		{
			_onSpawnSuccess?.Invoke(viewerId); 
			OnSpawnSuccessEvent?.Invoke(viewerId);
			// Keys with no stored callback are ignored. Removing the entry after the call makes
			// each callback run at most once.
			if (callbackKey != null)
			{
				if (_spawnCallbacks.ContainsKey(callbackKey))
				{
					_spawnCallbacks[callbackKey].Invoke(viewerId);
					_spawnCallbacks.Remove(callbackKey);
				}
			}
		}
	}
}
