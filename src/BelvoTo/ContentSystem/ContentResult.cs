using UnityEngine;

namespace BelvoTo.ContentSystem
{
    /// <summary>
    /// The viewer a space took in, or why it took none.
    /// </summary>
    public class ContentResult
    {
        /// <summary>
        /// Null unless memory ran short.
        /// </summary>
        public string MemoryError;
        public GameObject SpawnedObject;
    }
}
