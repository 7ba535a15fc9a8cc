using UnityEngine;

namespace BelvoTo.UnityUtil
{
    /// <summary>
    /// The step that moves and offsets snap to.
    /// </summary>
    public class MultipleOfValueSnapper : MonoBehaviour
    {
        public float value = 0.1f;
    }
}
