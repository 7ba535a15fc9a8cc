using Pelberia.StateManager;

namespace Pelberia.PelberiaAppState
{
    /// <summary>
    /// Whether a sign-in browser is open, which keeps the shared browser out of browsing.
    /// </summary>
    public class SsoAuthBrowserState : StateHolder<SsoAuthBrowserState>
    {
        public StateField<bool> IsRequestActive = new StateField<bool>();
    }
}
