/*
 * Tests fetching and showing tips against a local backend that serves a tips JSON file and a
 * three-byte a.png from a temp folder. Start writes the tips, starts the server and sets the
 * platform to StandaloneVR. Login then sets the flow and login state that decide whether a fetch
 * starts. Count counts log occurrences by splitting the log, and Wait runs the loop until a
 * condition holds or the time is up.
 */
using System.IO;
using Backend;
using BelvoTo.ContentSystem;
using Pelberia.PelberiaAppState;
using UnityEngine;
using Xunit;
using static Pelberia.PelberiaAppState.PelberiaUserState;
using static Pelberia.PelberiaAppState.PelberiaUserState.FlowState;
using static Pelberia.StateManager.PelberiaStateManager;

namespace Pelberia.Tests {
    public class TipsTests : Scene {
        readonly string _data = Directory.CreateTempSubdirectory().FullName + "/";

        /// <summary>
        /// platforms is inserted unquoted, so "null" leaves the tip without a platform list and a
        /// list literal restricts it.
        /// </summary>
        static string Tip(string title, string platforms = "null", string image = "a.png") =>
            $"{{'image':'{image}','category':'C','title':'{title}','shortDescription':'S','platforms':{platforms}}}";

        /// <summary>
        /// Rewriting the file changes what the running server returns on the next fetch.
        /// </summary>
        void Write(params string[] tips) => File.WriteAllText(_data + "tips", "{'tips':[" + string.Join(",", tips) + "]}");

        BackendServer Start(params string[] tips) {
            UnityHost.Reset(); // the loop's context in place of xunit's
            Write(tips);
            File.WriteAllBytes(_data + "a.png", new byte[] { 1, 2, 3 });
            var server = new BackendServer(_data);
            StartApp(("_backendAddress", server.Address));
            GetSingleton<PlatformState>().PlatformType.Set(PlatformState.Type.StandaloneVR);
            return server;
        }

        void Login(FlowState flow, LoginState login = LoginState.ScreenShown) {
            var user = GetSingleton<PelberiaUserState>();
            user.UserFlowState.Set(flow);
            user.UserLoginState.Set(login);
        }

        static TipState State => GetSingleton<TipState>();
        static void Activate() => ContentSpaceManager.Instance.ActivateContentSpace(new GameObject("Space").AddComponent<ContentSpace>());
        int Count(string text) => Log.ToString().Split(text).Length - 1;
        static bool Wait(System.Func<bool> done, float seconds = 60) => UnityHost.RunUntil(done, seconds);

        [Fact]
        public void Tips_ShownAfterLogin_NextOnEachSpaceActivation() {
            using var server = Start(Tip("A"), Tip("B", "['STANDALONE']", "tips"), Tip("C", "['StandaloneVR']"),
                Tip("T", "['VrTrainerClient']"), Tip(""), Tip("Img", "null", ""), Tip("Cat").Replace("'C'", "''"), Tip("Txt").Replace("'S'", "''"));
            Login(OnlineFlow);
            Assert.True(Wait(() => State.Tip.Value != null));
            Assert.Equal(4, Count("Discarding tip"));
            for (int i = 0; i < 5; i++) {
                Wait(() => false, 5); // the next image's download, on the real clock
                var before = State.Image.Value;
                Activate();
                Assert.NotSame(before, State.Image.Value);
                Assert.Contains(State.Tip.Value.title, "ABC");
                // Each activation brings a new image array whose bytes equal the file the tip
                // names.
                Assert.Equal(File.ReadAllBytes(_data + State.Tip.Value.image), State.Image.Value);
            }
        }

        [Fact]
        public void Setup_RunsOnceOnLoginInOfflineOnlineOrEduRoomFlow_OfflineAndEduRoomRefetch() {
            using var server = Start(Tip("A"));
            Login(MainMenu);
            // MainMenu, and OnlineFlow with LoginState.None, start no fetch.
            Login(OnlineFlow, LoginState.None);
            Assert.Equal(0, Count("Fetching"));
            Login(OnlineFlow, LoginState.LoggedIn);
            Login(OnlineFlow);
            Login(OfflineFlow);
            Login(OnlineFlow);
            // The online login sets up once and the switch to OfflineFlow fetches again, for two
            // in total. The repeated logins add none.
            Assert.Equal(2, Count("Fetching"));
            var state = State;
            Login(EduRoomFlow);
            Assert.Equal(3, Count("Fetching"));
            Login(OnlineFlow, LoginState.LoggedIn);
            Assert.Equal(3, Count("Fetching"));
            // EduRoomFlow fetches a third time, a later login does not, and the TipState singleton
            // stays the same object.
            Assert.Same(state, State);
        }

        [Fact]
        public void FetchError_RetriesEvery5s_ReportsOnce_Recovers() {
            using var server = Start();
            // Removing the tips file makes the server answer 404.
            File.Delete(_data + "tips");
            Login(OfflineFlow, LoginState.LoggedIn);
            Assert.True(Wait(() => Count("Invalid_Response: 404 for tips?offline=true") == 1));
            UnityHost.Run(4.9f);
            // No retry comes within 4.9 s of the first failure. Retries then follow every 5 s
            // until the file is written again, and the error is reported to analytics only once.
            Assert.Equal(1, Count("Fetching"));
            Assert.True(Wait(() => Count("Fetching") == 3));
            Write(Tip("A"));
            Assert.True(Wait(() => State.Tip.Value != null));
            Assert.Equal(1, Count("[Analytics] TipManager"));
        }

        [Fact]
        public void FetchError_FromAGoneServer_RetriesStopInTheEduRoomBeforeSignIn() {
            // The server is disposed before login, so fetches fail with a connection error.
            Start().Dispose();
            Login(OnlineFlow);
            Assert.True(Wait(() => Count("Error\":\"Connection_Error") == 1));
            Login(OnlineFlow, LoginState.None);
            Login(EduRoomFlow, LoginState.None);
            Wait(() => false, 11);
            // After the move to EduRoomFlow without a sign-in, 11 s pass and the fetch count stays
            // at two.
            Assert.Equal(2, Count("Fetching"));
        }

        [Fact]
        public void PlatformRules_StandaloneIsNotTheTrainer_VisionOsByItsFlag() {
            using var server = Start(Tip("S", "['STANDALONE','visionOS']"));
            var platform = GetSingleton<PlatformState>();
            // As VrTrainerClient without the visionOS flag, the tip listed for STANDALONE and
            // visionOS is not chosen. Setting IsVisionOS and activating a space then picks it.
            platform.PlatformType.Set(PlatformState.Type.VrTrainerClient);
            Login(OnlineFlow);
            Assert.True(Wait(() => Count("No tip found satisfying") == 3));
            platform.IsVisionOS.Set(true);
            Activate();
            Assert.True(Wait(() => State.Tip.Value?.title == "S"));
        }
    }
}
