using BelvoTo.InternalBackend;
using Newtonsoft.Json;
using UnityEngine;

namespace BelvoTo.ContentSystem
{
    /// <summary>
    /// One piece of a viewer's content: the backend file it shows, and where the loader cached which
    /// revision of it.
    /// </summary>
    public class ContentSetup
    {
        public ContentType ContentType;
        public BackendFileInfo File;
        public long SavedRevision;
        public string CachePath;

        /// <summary>
        /// Local changes not yet saved, and the revision they are at.
        /// </summary>
        public byte[] UnsavedBytes;
        public long UnsavedRevision;

        /// <summary>
        /// The model the loader built from a model file; the caller owns it.
        /// </summary>
        [JsonIgnore] public GameObject Model;
    }
}
