using Pelberia.StateManager;

namespace Pelberia.PelberiaAppState
{
    /// <summary>
    /// The progress of aligning an AR space to the real world.
    /// </summary>
    public class AnchorAlignmentState : StateHolder<AnchorAlignmentState>
    {
        public enum EAlignmentState
        {
            None,
            PreInitiating,
            Starting
        }

        public enum EGuidanceFlow
        {
            None,
            ANCHOR_ALIGNMENTINPROCESSusingserverdata
        }

        public StateField<EAlignmentState> AlignmentState = new StateField<EAlignmentState>(EAlignmentState.None);
        public StateField<EGuidanceFlow> GuidanceFlow = new StateField<EGuidanceFlow>(EGuidanceFlow.None);

        /// <summary>
        /// True when the user lets the program use the camera to read QR anchors.
        /// </summary>
        public bool QrCamAccess;
    }
}
