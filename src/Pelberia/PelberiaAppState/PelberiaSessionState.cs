using System;
using System.Collections.Generic;
using BelvoTo.InternalBackend;
using Pelberia.StateManager;

namespace Pelberia.PelberiaAppState
{
    /// <summary>
    /// The multiplayer session the user is in, and the session launcher's calls.
    /// </summary>
    public class PelberiaSessionState : StateHolder<PelberiaSessionState>
    {
        /// <summary>
        /// Starts and joins sessions for the launcher.
        /// </summary>
        public interface ICallbackHandler
        {
            void JoinLiveContentSpaceSession(string sessionName, int maxPlayers, int currentPlayers, bool refreshed,
                string password, Dictionary<string, string> lobbyProperties, Action launchFailedCallback);

            void StartExistingContentSpaceSession(BackendFileInfo spaceFile, string sessionName, string password,
                int maxUsers, bool isProcedureBuilder, Dictionary<string, string> lobbyProperties);

            void StartNewContentSpaceSession(BackendFileInfo indexFile, string sessionName, string password,
                int maxUsers, bool isQuickAR, bool isProcedureBuilder, Dictionary<string, string> lobbyProperties);
        }

        public ICallbackHandler CallbackHandler { get; set; }

        public StateField<bool> AuthorInSession = new StateField<bool>();
        public StateField<bool> UserInSessionState = new StateField<bool>();
        public StateField<string> JoinedSessionName = new StateField<string>("");
        /// <summary>
        /// The file the last session was started from, and whether it is an environment (index) file.
        /// </summary>
        public StateField<(string id, bool isIndex)> QuickLauncherSpaceState = new StateField<(string id, bool isIndex)>();
        /// <summary>
        /// The distance at which the others' voices fall silent; 100 or more means no falloff.
        /// </summary>
        public StateField<float> SpatialFalloff = new StateField<float>(100);
        public StateField<bool> SpatialFalloffEnabled = new StateField<bool>();
    }
}
