/*
 * Error kinds whose names DownloadErrorExtensions matches as text, so renaming one changes that
 * matching.
 */
namespace BelvoTo.InternalBackend
{
    public enum PelberiaErrorStatus
    {
        Connection_Error,
        Invalid_Response
    }
}
