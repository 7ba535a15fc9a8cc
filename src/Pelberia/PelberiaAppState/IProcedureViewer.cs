/*
 * Implemented by whatever can report a procedure's current runtime state.
 */
namespace Pelberia.PelberiaAppState
{
    public interface IProcedureViewer
    {
        ProcedureRuntimeState GetRuntimeState();
    }
}
