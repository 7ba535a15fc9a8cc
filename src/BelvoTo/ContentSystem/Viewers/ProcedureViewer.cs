/*
 * Registers this viewer as the current one in LiveProcedureState while it is enabled. On disable
 * it clears the entry only if the entry still points to this viewer, so a viewer enabled later is
 * not cleared when an earlier one is disabled.
 */
using Pelberia.PelberiaAppState;
using Pelberia.StateManager;
using UnityEngine;

namespace BelvoTo.ContentSystem.Viewers
{
    /// <summary>
    /// Shows a procedure for editing or playing; while enabled it is the live procedure viewer.
    /// </summary>
    public class ProcedureViewer : MonoBehaviour, IProcedureViewer
    {
        /// <summary>
        /// One runtime state per viewer, created with it and never replaced.
        /// </summary>
        private readonly ProcedureRuntimeState _runtimeState = new ProcedureRuntimeState();

        public ProcedureRuntimeState GetRuntimeState()
        {
            return _runtimeState;
        }

        private void OnEnable()
        {
            PelberiaStateManager.GetSingleton<LiveProcedureState>().CurrentIProcedureViewer.Set(this);
        }

        private void OnDisable()
        {
            var liveState = PelberiaStateManager.GetSingleton<LiveProcedureState>();
            if (liveState.CurrentIProcedureViewer.Value == (IProcedureViewer)this)
            {
                liveState.CurrentIProcedureViewer.Set(null);
            }
        }
    }
}
