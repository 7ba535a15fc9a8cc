namespace Modules.BackendConnection
{
    /// <summary>
    /// The multiplayer service's settings the backend gives the app.
    /// </summary>
    public class ApplicationSettings
    {
        public string photonAppId;
        public string photonVoiceAppId;
        public string photonEndpoint;
        public string photonGameVersion;
    }
}
