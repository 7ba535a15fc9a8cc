using UnityEngine;

namespace BelvoTo.ContentSystem
{
    /// <summary>
    /// A space of content the users meet in, with the flags its file sets.
    /// </summary>
    public class ContentSpace : MonoBehaviour
    {
        public bool UsingInches { get; set; }
        public bool IsARSpace { get; set; }
        public bool IsQrSpace { get; set; }
    }
}
