using Pelberia.StateManager;

namespace Pelberia.PelberiaAppState
{
    /// <summary>
    /// Where the user is in sign-in and in the program's flows.
    /// </summary>
    public class PelberiaUserState : StateHolder<PelberiaUserState>
    {
        /// <summary>
        /// In order: each state comes after the ones above it.
        /// </summary>
        public enum LoginState
        {
            None,
            ScreenShown,
            LoggedIn
        }

        public enum FlowState
        {
            None,
            OfflineFlow,
            OnlineFlow,
            EduRoomFlow
        }

        /// <summary>
        /// True on the sign-in screen and while offline.
        /// </summary>
        public StateField<bool> OfflineMode = new StateField<bool>(true);
        public StateField<LoginState> UserLoginState = new StateField<LoginState>(LoginState.None);
        public StateField<FlowState> UserFlowState = new StateField<FlowState>(FlowState.None);
    }
}
