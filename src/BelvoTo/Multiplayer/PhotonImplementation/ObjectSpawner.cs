using System;
using System.Collections.Generic;
using BelvoTo.Utilities;
using Photon.Pun;
using UnityEngine;

namespace BelvoTo.Multiplayer.PhotonImplementation
{
    /// <summary>
    /// Spawns networked prefabs by name for the local player and hands each caller its instance.
    /// A spawn asked for before the client is in a room waits until it is.
    /// </summary>
    public class ObjectSpawner : MonoSingleton<ObjectSpawner>
    {
        private readonly List<(string prefab, Vector3 position, Quaternion rotation, Action<GameObject> onSpawned)> _pending =
            new List<(string, Vector3, Quaternion, Action<GameObject>)>();

        /// <summary>
        /// Spawns at the world origin.
        /// </summary>
        public void SpawnObjectWithLocalReference(string prefab, Action<GameObject> onSpawned)
        {
            SpawnObjectWithLocalReference(prefab, Vector3.zero, Quaternion.identity, onSpawned);
        }

        public void SpawnObjectWithLocalReference(string prefab, Vector3 position, Quaternion rotation, Action<GameObject> onSpawned)
        {
            _pending.Add((prefab, position, rotation, onSpawned));
            SpawnPending();
        }

        private void Update()
        {
            SpawnPending();
        }

        private void SpawnPending()
        {
            if (!PhotonNetwork.InRoom && !PhotonNetwork.OfflineMode)
            {
                return;
            }
            var spawns = _pending.ToArray();
            _pending.Clear();
            foreach (var (prefab, position, rotation, onSpawned) in spawns)
            {
                var instance = PhotonNetwork.Instantiate(prefab, position, rotation);
                if (instance != null)
                {
                    onSpawned?.Invoke(instance);
                }
            }
        }
    }
}
