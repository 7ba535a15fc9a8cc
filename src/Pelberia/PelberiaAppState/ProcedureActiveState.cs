using Pelberia.StateManager;

namespace Pelberia.PelberiaAppState
{
    public class ProcedureActiveState : StateHolder<ProcedureActiveState>
    {
        /// <summary>
        /// True while a procedure runs in the current content space.
        /// </summary>
        public StateField<bool> ActiveProcedureInSpace = new StateField<bool>();
    }
}
