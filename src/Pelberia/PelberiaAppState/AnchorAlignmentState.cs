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
            Starting,
            Aligning,
            InProgress
        }

        public enum EAlignmentSystem
        {
            Static,
            ARCore
        }

        public enum EGuidanceFlow
        {
            None,
            ANCHOR_ALIGNMENTINPROCESSusingserverdata
        }

        public StateField<EAlignmentState> AlignmentState = new StateField<EAlignmentState>(EAlignmentState.None);
        public StateField<EGuidanceFlow> GuidanceFlow = new StateField<EGuidanceFlow>(EGuidanceFlow.None);
        public StateField<EAlignmentSystem> AlignmentSystem = new StateField<EAlignmentSystem>(EAlignmentSystem.Static);

        /// <summary>
        /// True when the user lets the program use the camera to read QR anchors.
        /// </summary>
        public bool QrCamAccess;
    }
}
