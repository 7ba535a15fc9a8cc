using Pelberia.StateManager;

namespace Pelberia.PelberiaAppState
{
    /// <summary>
    /// How a procedure viewer runs its procedure: its mode, and whether spoken guidance and jumping
    /// to the next operation are on.
    /// </summary>
    public class ProcedureRuntimeState
    {
        public StateField<ProcedurePlayerMode> Mode = new StateField<ProcedurePlayerMode>(ProcedurePlayerMode.Editor);
        public StateField<bool> GuidanceEnabled = new StateField<bool>();
        public StateField<bool> JumpEnabled = new StateField<bool>();
    }
}
