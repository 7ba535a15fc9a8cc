using Pelberia.StateManager;

namespace Pelberia.PelberiaAppState
{
    /// <summary>
    /// The user's settings kept by the backend.
    /// </summary>
    public class PelberiaBackendUserSettings : StateHolder<PelberiaBackendUserSettings>
    {
        public StateField<string> UserDisplayName = new StateField<string>();
    }
}
