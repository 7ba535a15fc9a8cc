using System.Collections.Generic;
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
        /// Each tag pipe-delimited, e.g. "|milarex|physical_space".
        /// </summary>
        public List<string> tags = new List<string>();
        /// <summary>
        /// An item a procedure supplies, not a file of the backend's.
        /// </summary>
        public bool IsSpecialProcedureInfo;
        public FileMetaData MetaData = new FileMetaData();

        public string GetDisplayTitle()
        {
            return string.IsNullOrEmpty(MetaData.Title) ? fileName : MetaData.Title;
        }
    }
}
