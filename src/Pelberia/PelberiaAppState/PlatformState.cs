using Pelberia.StateManager;

namespace Pelberia.PelberiaAppState
{
    /// <summary>
    /// The platform the program runs on. The type names are the platform names the backend uses.
    /// </summary>
    public class PlatformState : StateHolder<PlatformState>
    {
        public enum Type
        {
            Unknown,
            VrTrainerClient,
            StandaloneVR,
            StandaloneWindows,
            ArDevice,
            DesktopClient,
            Spectator,
            Tablet
        }

        public enum SubState
        {
            Unknown,
            Lobby
        }

        /// <summary>
        /// True once the application quits.
        /// </summary>
        public static bool IsQuitting;

        public StateField<Type> PlatformType = new StateField<Type>(Type.Unknown);
        public StateField<SubState> PlatformSubState = new StateField<SubState>(SubState.Unknown);
        public StateField<bool> IsVR = new StateField<bool>();
        public StateField<bool> IsIOS = new StateField<bool>();
        public StateField<bool> IsVisionOS = new StateField<bool>();
        public StateField<bool> IsARSupported = new StateField<bool>();

        /// <summary>
        /// The platform's name as users know it.
        /// </summary>
        public string UserFormattedPlatformName()
        {
            switch (PlatformType.Value)
            {
                case Type.VrTrainerClient: return "VR Trainer";
                case Type.StandaloneVR: return "standalone VR headsets";
                case Type.StandaloneWindows: return "Windows";
                default: return "this platform";
            }
        }
    }
}
