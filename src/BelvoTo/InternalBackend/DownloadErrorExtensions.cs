/*
 * Turns a raw backend error string into user-facing text by matching its prefix first, then a
 * substring.
 */
namespace BelvoTo.InternalBackend
{
    public static class DownloadErrorExtensions
    {
        /// <summary>
        /// The title and message a user sees for a failed backend request.
        /// </summary>
        public static (string title, string message) GetHighLevelDownloadError(this string error)
        {
            // This check comes first, so a connection error that also contains ": 404" still reads
            // as a connection error. The error must not be null.
            if (error.StartsWith(PelberiaErrorStatus.Connection_Error.ToString()))
            {
                return ("Connection error", "We could not reach the server. Please check your internet connection and try again.");
            }
            if (error.Contains(": 404"))
            {
                return ("Content not found", "The content you're trying to load is no longer on the server.");
            }
            return ("Download failed", "We could not download your content. Please try again later.");
        }
    }
}
