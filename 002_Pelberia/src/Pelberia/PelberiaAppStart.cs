using UnityEngine;

namespace Pelberia
{
    /// <summary>
    /// The program's start, carried by the scene's root object: creates and publishes what the
    /// program's components expect to find running, and sets it going. The tools, spawn points,
    /// billboards, window sizing and drawing indicator need nothing running beforehand.
    /// </summary>
    [AddComponentMenu("Scripts/Pelberia/PelberiaAppStart")]
    public class PelberiaAppStart : MonoBehaviour
    {
    }
}
