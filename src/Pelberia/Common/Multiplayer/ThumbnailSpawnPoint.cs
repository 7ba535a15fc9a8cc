using UnityEngine;

namespace Pelberia.Common.Multiplayer
{
    /// <summary>
    /// Where a space's thumbnail is taken from, looking at its look-at point.
    /// </summary>
    public class ThumbnailSpawnPoint : MonoBehaviour
    {
        public Transform _spawnLookAtPoint;
    }
}
