using UnityEngine;

namespace Pelberia.Common.Multiplayer
{
    /// <summary>
    /// Where a space's panorama is taken from.
    /// </summary>
    public class PanoramaSpawnpoint : MonoBehaviour
    {
    }
}
