using Pelberia.StateManager;

namespace Pelberia.PelberiaAppState
{
    public class LiveProcedureState : StateHolder<LiveProcedureState>
    {
        /// <summary>
        /// The procedure viewer open for editing or playing; null when none is.
        /// </summary>
        public StateField<IProcedureViewer> CurrentIProcedureViewer = new StateField<IProcedureViewer>();
    }
}
