using System;

namespace BelvoTo.ContentSystem
{
    /// <summary>
    /// A viewer of content in a space.
    /// </summary>
    public interface IContentViewer
    {
        string UniqueID { get; }

        /// <summary>
        /// True once all its content has loaded.
        /// </summary>
        bool MediaReady { get; }

        event Action<ContentType> OnMediaContentLoaded;

        /// <summary>
        /// The viewer's setup as it stands now, pose included.
        /// </summary>
        ContentViewerSetup GenerateSetupBasedOnInputFields();
    }
}
