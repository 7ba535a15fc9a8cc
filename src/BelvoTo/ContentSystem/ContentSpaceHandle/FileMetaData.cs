namespace BelvoTo.ContentSystem.ContentSpaceHandle
{
    /// <summary>
    /// What a content space file says of itself.
    /// </summary>
    public class FileMetaData
    {
        public string Title;
    }
}
