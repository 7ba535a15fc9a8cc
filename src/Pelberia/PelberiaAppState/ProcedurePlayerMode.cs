/*
 * Whether a procedure is opened for editing or for playing.
 */
namespace Pelberia.PelberiaAppState
{
    public enum ProcedurePlayerMode
    {
        Editor,
        Player
    }
}
