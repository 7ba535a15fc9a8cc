namespace Modules.StreamingConnectionManager
{
    /// <summary>
    /// Receives the connection packages of its domain.
    /// </summary>
    public interface IAgoraConnectionNotifiable
    {
        string GetDomain();
        void Notify(AgoraConnectionPackage connectionPackage);
    }
}
