namespace Modules.BackendConnection
{
    /// <summary>
    /// The backend's answer to the version check.
    /// </summary>
    public class VersionResponse
    {
        /// <summary>
        /// The oldest version that may share a live session with this one.
        /// </summary>
        public string minimumLiveVersion;
    }
}
