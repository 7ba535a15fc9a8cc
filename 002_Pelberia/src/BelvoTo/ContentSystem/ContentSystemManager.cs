namespace BelvoTo.ContentSystem
{
    /// <summary>
    /// The content system of the signed-in user, with the app settings the backend gave.
    /// </summary>
    public class ContentSystemManager
    {
        public AppSettings AppSettings { get; set; }
    }
}
