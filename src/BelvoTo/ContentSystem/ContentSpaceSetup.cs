using System.Collections.Generic;
using Newtonsoft.Json;
using UnityEngine;

namespace BelvoTo.ContentSystem
{
    /// <summary>
    /// A space file: the space's flags, its environment file and its viewers.
    /// </summary>
    public class ContentSpaceSetup
    {
        public string Title;
        public bool IsARSpace;
        public bool IsOldARSpace;
        public bool IsQrSpace;
        public bool IsPhysicalSpace;
        public bool UsingInches;
        public Vector3 StartPosition;
        public string EnvironmentId;
        /// <summary>
        /// A viewer with a setup of its own kind (a web browser's) is written with its type.
        /// </summary>
        [JsonProperty(ItemTypeNameHandling = TypeNameHandling.Auto)]
        public List<ContentViewerSetup> Viewers = new List<ContentViewerSetup>();
    }
}
