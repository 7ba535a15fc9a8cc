using Modules.BackendConnection;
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
            LoggedIn,
            MainMenu,
            Lobby
        }

        public enum FlowState
        {
            None,
            OfflineFlow,
            OnlineFlow,
            EduRoomFlow,
            Standard,
            MainMenu,
            InSession,
            InSpace,
            ARcademy
        }

        /// <summary>
        /// In order: the network from off to connected.
        /// </summary>
        public enum NetworkState
        {
            Offline,
            Connecting,
            Connected
        }

        public enum LoadingBoxState
        {
            None,
            Waiting
        }

        public enum PhotonConnectionState
        {
            Disconnected,
            Connected,
            ConnectingFailed,
            Cached
        }

        /// <summary>
        /// True on the sign-in screen and while offline.
        /// </summary>
        public StateField<bool> OfflineMode = new StateField<bool>(true);
        public StateField<LoginState> UserLoginState = new StateField<LoginState>(LoginState.None);
        public StateField<FlowState> UserFlowState = new StateField<FlowState>(FlowState.None);
        public StateField<NetworkState> ConnectionState = new StateField<NetworkState>(NetworkState.Offline);
        public StateField<PhotonConnectionState> PhotonState = new StateField<PhotonConnectionState>(PhotonConnectionState.Disconnected);
        /// <summary>
        /// The backend's answer to the version check; null until it comes.
        /// </summary>
        public StateField<VersionResponse> VersionResponse = new StateField<VersionResponse>();
        public bool InTrainingMode;
        /// <summary>
        /// Waiting while the user is in the loading box.
        /// </summary>
        public StateField<LoadingBoxState> UserLoadingBoxState = new StateField<LoadingBoxState>(LoadingBoxState.None);
    }
}
