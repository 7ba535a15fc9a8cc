/*
 * Keeps a scene's spawn points and a look-at point as serialized references, and also runs in the
 * editor. AttemptMigration fills them from direct children that carry fixed names. Validate
 * reports whether a look-at point and at least one spawn point are set, and the getters return the
 * look-at position and the spawn transforms.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Pelberia.Common.Multiplayer
{
    [ExecuteInEditMode]
    public class RoomSpawnPoints : MonoBehaviour
    {
        [Header("Spawn 'Look At' point")]
        [SerializeField]
        public Transform _spawnLookAtPoint;
        const string lookAtPointNaming = "Look At Point";

        [Header("Spawn Points")]
        [SerializeField]
        private List<Transform> _spawnPointTransforms = new List<Transform>();
        [SerializeField]
        private bool _visualizePoints;
        const string spawnPointNaming = "Spawn Point";

        //Attempt to migrate from old spawn point system to new, if necessary.
        public void AttemptMigration()
        {
            // Only direct children are checked. A later look-at child replaces an earlier one, and
            // the list is not cleared, so a repeated call appends the same children again.
            foreach (Transform child in transform)
            {
                if (child.name == lookAtPointNaming)
                {
                    _spawnLookAtPoint = child;
                } else if (child.name == spawnPointNaming)
                {
                    _spawnPointTransforms.Add(child);
                }
            }
        }

        public bool Validate()
        {
            return _spawnLookAtPoint != null && _spawnPointTransforms.Count > 0;
        }

        public Vector3 SpawnLookAtPoint
        {
            get
            {
                // Returns the world origin when no look-at point is assigned.
                if (_spawnLookAtPoint != null)
                {
                    return _spawnLookAtPoint.position;
                }
                else
                {
                    return Vector3.zero;
                }
            }
        }

        public Transform[] SpawnPoints {
            // ToArray builds a new array on each call, so changing the result leaves the stored
            // list unchanged.
            get => _spawnPointTransforms.ToArray();
        }

        public static string SpawnpointParentNaming = "Spawn Points";
    }
}
