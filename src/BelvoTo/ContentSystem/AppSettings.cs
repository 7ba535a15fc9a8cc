namespace BelvoTo.ContentSystem
{
    /// <summary>
    /// The settings the backend gives the app.
    /// </summary>
    public class AppSettings
    {
        public bool iotEnabled;
    }
}
