using BelvoTo.ContentSystem.ContentSpaceHandle;

namespace BelvoTo.InternalBackend
{
    /// <summary>
    /// A file the backend stores, as its listings describe it.
    /// </summary>
    public class BackendFileInfo
    {
        public string id;
        public string fileName;
        public long revision;
        /// <summary>
        /// Pipe-delimited, e.g. "|milarex|physical_space".
        /// </summary>
        public string tags = "";
        public FileMetaData MetaData = new FileMetaData();

        public string GetDisplayTitle()
        {
            return string.IsNullOrEmpty(MetaData.Title) ? fileName : MetaData.Title;
        }
    }
}
