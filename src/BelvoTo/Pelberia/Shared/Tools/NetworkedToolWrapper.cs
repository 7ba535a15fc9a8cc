using UnityEngine;
using BelvoTo.Multiplayer;
using BelvoTo.Multiplayer.PhotonImplementation;
using Photon.Pun;
using System;

namespace BelvoTo.Pelberia.Shared.Tools {
	/// <summary>
	/// Wraps the creation of a networked instance of a prefab
	/// used as a tool that the user can use to interact with the scene.
	/// </summary>
	///
	/// We need to spawn after other scripts have been run, so we use execution order to make sure that happens.
	[DefaultExecutionOrder(10000)]
	public class NetworkedToolWrapper : MonoBehaviour {


		[SerializeField]
		private string _networkPrefab;
		[SerializeField]
		public bool SpawnDelayed;
		[SerializeField]
		protected GameObject graphicsObject;
		[SerializeField]
		private bool _useCurrentPositionAndRotaionWhenSpawning;
		private bool _spawnHasBeenTriggered = false;
		private Transform _cacheTransform;
		private GameObject _spawnedTool;
		private Transform _toolTransform;

		/// <summary>
		/// Unity's null check makes this false once the spawned object is destroyed elsewhere.
		/// </summary>
		private bool _isToolSpawned => _spawnedTool != null;

		private event Action<GameObject> _onToolSpawned;
		private event Action<GameObject> _onToolDespawned;

		private void Awake() {
			_cacheTransform = transform;
		}

		private void Start() {
			if (!SpawnDelayed) {
				DoSpawn();
			}
		}

		/// <summary>
		/// Run setup to spawn our networked prefab. This method must be called before use.
		/// </summary>
		private void DoSpawn() {
			// A tool destroyed elsewhere is let go first, so that it can be spawned again.
			if (!_isToolSpawned) {
				DeleteSpawn();
			}
			// Guards against spawning twice while a spawn request is still pending.
			if (_spawnHasBeenTriggered) {
				return;
			}
			_spawnHasBeenTriggered = true;

			if (_useCurrentPositionAndRotaionWhenSpawning) {
				ObjectSpawner.Instance.SpawnObjectWithLocalReference(_networkPrefab, transform.position, transform.rotation, OnSpawned);
			}
			else {
				ObjectSpawner.Instance.SpawnObjectWithLocalReference(_networkPrefab, OnSpawned);
			}
		}

		public void Spawn() {
			DoSpawn();
		}

		private void LateUpdate() {
			if (!_isToolSpawned) {
				return;
			}
			_toolTransform.position = _cacheTransform.position;
			_toolTransform.rotation = _cacheTransform.rotation;
			// The tool copies this transform's world pose and lossy scale each frame, after other
			// updates.
			_toolTransform.localScale = _cacheTransform.lossyScale;
		}

		public void Despawn() {
			DeleteSpawn();
		}

		/// <summary>
		/// Destroy the networked prefab from all scripts.
		/// </summary>
		private void DeleteSpawn() {
			// A tool destroyed elsewhere is still let go; only a pending or unspawned one is not.
			if (ReferenceEquals(_spawnedTool, null)) {
				return;
			}

			if (graphicsObject != null) {
				graphicsObject.SetActive(true);
			}

			_onToolDespawned?.Invoke(_spawnedTool);

			if (_isToolSpawned) {
				PhotonView view = _spawnedTool.GetComponent<PhotonView>();
				// Ownership is requested first because PhotonNetwork.Destroy is meant for the owner or
				// master client.
				if (!view.IsMine) {
					PhotonMessageManager.RequestOwnershipSafe(view);
				}

				PhotonNetwork.Destroy(_spawnedTool);
			}

			_spawnedTool = null;
			_toolTransform = null;
			// Clearing the flag allows the tool to be spawned again.
			_spawnHasBeenTriggered = false;
		}

		private void OnDestroy() {
			DeleteSpawn();
		}

		private void OnSpawned(GameObject tool) {
			// A wrapper destroyed while its spawn was pending has no use for the tool.
			if (this == null) {
				PhotonNetwork.Destroy(tool);
				return;
			}
			_spawnedTool = tool;
			_toolTransform = _spawnedTool.transform;

			if (graphicsObject != null) {
				graphicsObject.SetActive(false);
			}
			_onToolSpawned?.Invoke(_spawnedTool);
		}

		public void AddSpawnEventListener(Action<GameObject> onToolSpawned) {
			if (_isToolSpawned) {
				// Late listeners are called at once and are not stored, so they get no later spawn
				// events.
				onToolSpawned(_spawnedTool);
			}
			else {
				_onToolSpawned += onToolSpawned;
			}
		}

		public void RemoveSpawnEventListener(Action<GameObject> onToolSpawned) {
			_onToolSpawned -= onToolSpawned;
		}

		public void AddDespawnEventListener(Action<GameObject> onToolDespawned) {
			_onToolDespawned += onToolDespawned;
		}

		public void RemoveDespawnEventListener(Action<GameObject> onToolDespawned) {
			_onToolDespawned -= onToolDespawned;
		}
	}
}
