/*
 * Tests content space loading against a BackendServer backed by files in a temporary directory.
 * Data writes the space list, the space file, the environment info and model, and the poster file.
 * Start signs in and loads the scene's loader, and Host starts a session and waits until the load
 * finishes, fails or shows a popup. _done is shared by the completion and failure handlers, so
 * each caller clears it before waiting. The later tests cover spawning and duplicating viewers and
 * thumbnail and panorama capture, which build their own cameras.
 */
using System;
using System.IO;
using System.Linq;
using Backend;
using BelvoTo.ContentSystem;
using BelvoTo.ContentSystem.MenuSystem;
using BelvoTo.ContentSystem.Viewers;
using BelvoTo.InternalBackend;
using BelvoTo.Multiplayer;
using BelvoTo.UnityUtil;
using BelvoTo.XRCore;
using ExitGames.Client.Photon;
using Pelberia.Common.Multiplayer;
using Pelberia.Modules.PopupSystem;
using Pelberia.PelberiaAppState;
using Photon.Pun;
using UnityEngine;
using Xunit;
using static Pelberia.StateManager.PelberiaStateManager;

namespace Pelberia.Tests {
    public class ContentTests : Scene {
        /// <summary>
        /// A 20 by 20 slab centred at y -0.05 with height 0.1, so its top face sits at y 0 (-0.05 +
        /// 0.1 / 2); the spawn rules treat it as the lowest floor.
        /// </summary>
        const string Floor = "{'name':'Floor','position':{'y':-0.05},'size':{'x':20,'y':0.1,'z':20}}";
        /// <summary>
        /// Two spawn points at x -2 and x 2, and a look-at point at (0, 1.5, 6); the master takes
        /// the first slot and a player who joins later takes the second.
        /// </summary>
        const string SpawnPoints = "{'name':'Spawn Points','children':[{'name':'Spawn Point','position':{'x':-2}},"
            + "{'name':'Spawn Point','position':{'x':2}},{'name':'Look At Point','position':{'y':1.5,'z':6}}]}";
        /// <summary>
        /// A plane viewer with id 7 at (1, 1.5, 4) whose file, "poster" revision 1, is served from
        /// files/poster/1.
        /// </summary>
        const string Poster = "{'UniqueId':'7','Position':{'x':1,'y':1.5,'z':4},'ContentSetups':[{'ContentType':'Plane','File':{'id':'poster','fileName':'p','revision':1}}]}";
        /// <summary>
        /// Each test instance gets its own new temporary directory as the backend's data root.
        /// </summary>
        readonly string _data = Directory.CreateTempSubdirectory().FullName;
        ContentSystemLoaderBase _loader;
        bool _done;

        static ContentSpaceManager Manager => ContentSpaceManager.Instance;
        static string Popups => string.Join<PelberiaPopup>(";", PopupManager.Instance.GetComponentsInChildren<PelberiaPopup>());
        static PhotonView StateView => UnityEngine.Object.FindObjectOfType<MultiplayerStateManager>().GetComponent<PhotonView>();
        /// <summary>
        /// Runs the loop until the condition holds, with 60 passed to RunUntil as the limit, and
        /// returns whether the condition held.
        /// </summary>
        static bool Wait(Func<bool> done) => UnityHost.RunUntil(done, 60);
        static Vector3 V(float x, float y, float z) => new Vector3(x, y, z);

        /// <summary>
        /// Paths are relative to the data root; any missing folders are created.
        /// </summary>
        void Put(string path, string content) {
            path = Path.Combine(_data, path);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, content);
        }

        /// <summary>The space "sp" listed, with its file, and its environment "env" (unless null) of these nodes.</summary>
        void Data(string nodes = Floor + "," + SpawnPoints, string viewers = Poster, string envTags = "'|StandaloneWindows'", string flags = "") {
            Put("spaces", "[{'id':'sp','fileName':'sp.space','revision':1}]");
            // Doubled braces are literal braces in the interpolated string; StartPosition z -3 is
            // the fallback start for environments without spawn points or bounds.
            Put("files/sp/1", $"{{{flags}'Title':'Sp','StartPosition':{{'z':-3}},'EnvironmentId':'env','Viewers':[{viewers}]}}");
            Put("info/env", $"{{'id':'env','fileName':'env.model','revision':1,'tags':[{envTags}]}}");
            Put("files/env/1", $"{{'name':'Env','children':[{nodes}]}}");
            Put("files/poster/1", "poster");
        }

        /// <summary>Signed in and connected, with the scene's loader; the login flow's tip state published.</summary>
        BackendServer Start() {
            UnityHost.Reset(); // the loop's context in place of xunit's
            var server = new BackendServer(_data);
            // The app reaches the test server through the private _backendAddress field.
            StartApp(("_backendAddress", server.Address));
            GetSingleton<PlatformState>().PlatformType.Set(PlatformState.Type.StandaloneWindows);
            new TipState().Publish();
            _loader = UnityHost.LoadComponent<ContentSystemLoaderBase>("Content Loader");
            // Both completion and failure set _done, so a wait ends either way and the popups tell
            // which one happened.
            _loader.OnLoadingProcessComplete += () => _done = true;
            Manager.ContentSpaceLoadFailed += (reason, title, message) => _done = true;
            Program.MpLogIn(0);
            Wait(() => PhotonNetwork.IsConnected);
            // The server is returned so the caller can dispose it, or stop it early for the
            // offline case.
            return server;
        }

        /// <summary>
        /// Starts a session in room "Room" for an existing space; the extra 0.1 seconds let the
        /// steps after loading, such as hiding the loader UI, complete.
        /// </summary>
        void Host(string space = "sp") {
            _done = false;
            GetSingleton<PelberiaSessionState>().CallbackHandler.StartExistingContentSpaceSession(new BackendFileInfo { id = space }, "Room", "", 8, false, null);
            Assert.True(Wait(() => _done || Popups != ""));
            UnityHost.Run(0.1f);
        }

        /// <summary>
        /// Writes each viewer as its id, then "e" if it is the environment viewer, then its world
        /// position, e.g. "-1e(0.00, 0.00, 0.00) 7(1.00, 1.50, 4.00)".
        /// </summary>
        string Viewers() => string.Join(" ", Manager.ActiveContentSpace.GetComponentsInChildren<ViewerRoot>()
            .Select(v => $"{v.UniqueID}{(v.IsEnvironmentViewer ? "e" : "")}{v.transform.position}"));

        [Fact]
        public void Master_LoadsTheRoomsSpace_PublishesItsId_AndAJoiningPlayerLoadsItsCopy() {
            Data();
            using var server = Start();
            int loads = 0;
            Manager.ContentSpaceLoaded += space => loads++;
            Host();
            Assert.Equal(ContentSpaceManagerState.SpaceLoadState.Loaded, Manager.State.LoadState.Value);
            // The master publishes the space id in the LoadedSpace_Key room property and keeps it
            // as NetworkLoadedSpaceId.
            Assert.Equal(("sp", "sp", "Sp"), (MatchMakerReference.Implementation.GetRoomProperties()["LoadedSpace_Key"], Manager.NetworkLoadedSpaceId, Manager.ActiveContentSpace.Title));
            var viewers = Viewers();
            Assert.Equal("-1e(0.00, 0.00, 0.00) 7(1.00, 1.50, 4.00)", viewers);
            // The start is the first spawn point, and the look direction is the look-at point
            // minus that start: (0, 1.5, 6) - (-2, 0, 0) = (2, 1.5, 6), left unnormalized.
            Near(V(-2, 0, 0), _loader.playerStartPosition);
            Near(V(2, 1.5f, 6), _loader.playerStartLookDirection);
            Assert.Contains("[Analytics] SuccessfullyDownloadedSpace", Log.ToString());
            Assert.False(Manager.GetComponentInChildren<ContentLoaderUI>(true).gameObject.activeSelf);
            var bob = PhotonHost.AddPlayer("Bob");
            // The state request from a joining player is answered to that player directly (actor
            // #2).
            PhotonHost.Rpc(bob, StateView, "RpcContentSpaceStateRequested", bob.ActorNumber);
            UnityHost.Run(0.1f);
            Assert.Contains("RPC RpcContentSpaceState to #2", Log.ToString());
            // The serialized space is kept and replayed later as the master's answer.
            var copy = Manager.ActiveContentSpace.ToJson();

            // Leaving the room unloads the space.
            MatchMakerReference.Implementation.LeaveRoom();
            UnityHost.Run(0.1f);
            Assert.Null(Manager.ActiveContentSpace);
            _done = false;
            // Joining a room hosted by another player makes this client send its state request to
            // the master, which the test answers with the saved copy.
            PhotonHost.OpenRoom("Other", 8, new Hashtable(), "Host");
            MatchMakerReference.Implementation.JoinRoom("Other", false);
            Assert.True(Wait(() => Log.ToString().Contains("RpcContentSpaceStateRequested to MasterClient")));
            PhotonHost.Rpc(PhotonNetwork.MasterClient, StateView, "RpcContentSpaceState", copy);
            Assert.True(Wait(() => _done));
            UnityHost.Run(0.1f);
            Assert.Equal((viewers, 2), (Viewers(), loads)); // the files cached: loaded at once, settled once
            // A space received from the master leaves LoadedSpaceFile null.
            Assert.Null(Manager.LoadedSpaceFile);
            Near(V(2, 0, 0), _loader.playerStartPosition); // the second slot
        }

        [Theory]
        [InlineData(Floor + ",{'name':'Table','position':{'y':0.8},'size':{'x':1,'y':0.05,'z':1}}", "", 0, 0, 0)]
        [InlineData("{'name':'Box','position':{'x':5,'y':0.5,'z':5},'size':{'x':2,'y':1,'z':2}}", "", 5, 1, 5)]
        [InlineData("{'name':'A','position':{'x':-5,'y':0.5},'size':{'x':1,'y':1,'z':1}},{'name':'B','position':{'x':5,'y':0.5},'size':{'x':1,'y':1,'z':1}}", "", 0, 1, 0)]
        [InlineData("{'name':'Empty'}", "", 0, 0, -3)]
        [InlineData(Floor + "," + SpawnPoints, "'IsARSpace':true,", 0, 0, -3)]
        public void WithoutSpawnPoints_TheStartIsTheLowestFloor_ElseOverTheBoundsCentre_ElseTheSpacesStart_AndARMovesTheRig(string nodes, string flags, float x, float y, float z) {
            Data(nodes, "", flags: flags);
            using var server = Start();
            Host();
            // Any flags mean AR here, because the only case with flags sets IsARSpace.
            bool ar = flags != "";
            Near(ar ? Vector3.zero : V(x, y, z), _loader.playerStartPosition);
            Near(ar ? Vector3.zero : Vector3.forward, _loader.playerStartLookDirection);
            Near(ar ? V(x, y, z) : Vector3.zero, BaseXRDeviceManager.Instance.transform.position);
        }

        [Theory]
        [InlineData("missing", "Error \"Content not found\"", false)]
        [InlineData("unlisted", "Error \"Space not found\"", false)]
        [InlineData("offline", "Error \"Connection error\"", false)]
        [InlineData("deleted", "Info \"Environment has been deleted\"", true)]
        [InlineData("'|StandaloneVR'", "Error \"Environment not built for Windows\"", true)]
        [InlineData("'|StandaloneWindows','|scanned'", "Info \"Scanned AR space detected\"", true)]
        [InlineData("content", "Error \"Download timed out\"", true)]
        public void FailedLoads_Disconnect_AndBrokenEnvironmentsOrContent_Load_WithTheirPopups(string fault, string popup, bool loads) {
            // A fault that starts with a quote replaces the environment tag list; "content" points
            // the poster at a file that does not exist.
            Data(envTags: fault.StartsWith("'") ? fault : "'|StandaloneWindows'", viewers: fault == "content" ? Poster.Replace("poster", "lost") : Poster);
            if (fault == "missing") {
                File.Delete(Path.Combine(_data, "files/sp/1"));
            }
            if (fault == "deleted") {
                File.Delete(Path.Combine(_data, "info/env"));
            }
            // The server is not held by a using declaration, so that the offline case can stop it
            // after login and before hosting.
            var server = Start();
            if (fault == "offline") {
                server.Dispose();
            }
            // "unlisted" hosts an id that is not in the space list.
            Host(fault == "unlisted" ? "gone" : "sp");
            Assert.StartsWith(popup, Popups);
            Assert.Equal(loads, PhotonNetwork.InRoom);
            Assert.Equal(!loads, Log.ToString().Contains("[Analytics] ContentSpaceLoadFailed"));
            if (loads) {
                Assert.EndsWith("7(1.00, 1.50, 4.00)", Viewers());
            }
            server.Dispose();
        }

        [Fact]
        public void TemplateRoom_LoadsItsEnvironment_ClearsTheLoadedId_RenamesAndCleansUpOnLeave() {
            Data();
            using var server = Start();
            _done = false;
            // A new session from the environment id alone has no space file, so the environment
            // viewer is the only viewer.
            GetSingleton<PelberiaSessionState>().CallbackHandler.StartNewContentSpaceSession(new BackendFileInfo { id = "env" }, "Tmp", "", 8, false, false, null);
            Assert.True(Wait(() => _done));
            // The title is a fixed prefix followed by the room name, and no space id is kept or
            // published.
            Assert.Equal(("PelberiaXR_Tmp", "-1e(0.00, 0.00, 0.00)", (string)null), (Manager.ActiveContentSpace.Title, Viewers(), Manager.NetworkLoadedSpaceId));
            Assert.False(MatchMakerReference.Implementation.GetRoomProperties().ContainsKey("LoadedSpace_Key"));
            Near(V(-2, 0, 0), _loader.playerStartPosition);
            // Renaming through the state manager updates the local title at once.
            UnityEngine.Object.FindObjectOfType<MultiplayerStateManager>().SendContentSpaceNameChanged("Renamed");
            Assert.Equal("Renamed", Manager.ActiveContentSpace.Title);
            MatchMakerReference.Implementation.LeaveRoom();
            UnityHost.Run(0.1f);
            // Leaving resets the load state to None and hides the loader UI.
            Assert.Equal((null, ContentSpaceManagerState.SpaceLoadState.None, false),
                (Manager.ActiveContentSpace, Manager.State.LoadState.Value, Manager.GetComponentInChildren<ContentLoaderUI>(true).gameObject.activeSelf));
        }

        [Fact]
        public void MastersStateError_DisconnectsWithAConnectionErrorPopup() {
            Data();
            using var server = Start();
            PhotonHost.OpenRoom("Other", 8, new Hashtable(), "Host");
            MatchMakerReference.Implementation.JoinRoom("Other", false);
            Assert.True(Wait(() => Log.ToString().Contains("RpcContentSpaceStateRequested to MasterClient")));
            // An error answer from the master to the state request makes this client leave the
            // room and show a connection error popup.
            PhotonHost.Rpc(PhotonNetwork.MasterClient, StateView, "RpcContentSpaceStateError");
            UnityHost.Run(0.1f);
            Assert.Equal(("Error \"Connection error\": Unable to join session. [Ok]", false), (Popups, PhotonNetwork.InRoom));
        }

        /// <summary>
        /// Hosts the default space with a spawner whose translation snapper uses multiples of 0.25;
        /// answers starts empty so the callbacks can append to it.
        /// </summary>
        ContentNetworkSpawner Spawner(out string answers) {
            Data();
            Start();
            var snapper = UnityHost.LoadComponent<MultipleOfValueSnapper>("Snapper", null, ("value", 0.25f));
            var spawner = UnityHost.LoadComponent<ContentNetworkSpawner>("Spawner", null, ("_translationSnapper", snapper));
            answers = "";
            Host();
            return spawner;
        }

        /// <summary>
        /// A setup with a single content of the given type that points at the poster file.
        /// </summary>
        static ContentViewerSetup Setup(ContentType type) {
            var setup = new ContentViewerSetup();
            setup.ContentSetups.Add(new ContentSetup { ContentType = type, File = new BackendFileInfo { id = "poster", fileName = "p", revision = 1 } });
            return setup;
        }

        [Fact]
        public void SpawnRequests_AreAnsweredWithTheNewId_OrTheMemoryError() {
            var spawner = Spawner(out string answers);
            // The handlers set here fire first, then the success event, then the callback of the
            // request itself, giving the order "ok", "ev", "cb".
            spawner.SetCallbacks(id => answers += "ok" + id + " ", error => answers += error);
            spawner.OnSpawnSuccessEvent += id => answers += "ev" + id + " ";
            spawner.RequestSpawnContent(Setup(ContentType.Plane), new Vector3(0, 1, 2), Quaternion.identity, "", id => answers += "cb" + id + " ");
            var alice = PhotonHost.AddPlayer("Alice");
            // A remote player's spawn RPC gets the next id and sends an RpcSpawnSuccess back to
            // that player (actor #2).
            PhotonHost.Rpc(alice, spawner.GetComponent<PhotonView>(), "RpcSpawnContent", JsonHelper.ToJson(new[] { Setup(ContentType.Plane) }),
                alice.ActorNumber, new Vector3(3, 1, 0), Quaternion.identity, "", "k");
            UnityHost.Run(0.5f);
            // With a zero budget the request of this client fails, and only the error handler
            // appends the memory message.
            Manager.MemoryBudgetMegabytes = 0;
            spawner.RequestSpawnContent(Setup(ContentType.Plane), Vector3.zero, Quaternion.identity, "");
            UnityHost.Run(0.5f);
            // The new id is read from the first answer, without its "ok" prefix.
            var id = answers.Split(' ')[0][2..];
            Assert.Equal($"ok{id} ev{id} cb{id} Session host does not have enough memory to spawn object", answers);
            Assert.Contains("RPC RpcSpawnSuccess to #2", Log.ToString());
            Assert.EndsWith($"{id}(0.00, 1.00, 2.00) {int.Parse(id) + 1}(3.00, 1.00, 0.00)", Viewers());
        }

        [Fact]
        public void Duplicates_GoAboveThenBelowThenFurtherAbove_AndNonPlanesStepBack() {
            var spawner = Spawner(out string answers);
            // Viewer 9 is an IoT viewer at the origin, duplicated last to show the rule for
            // non-planes.
            Manager.ActiveContentSpace.IntroduceNewContentViewerWorldPos(Setup(ContentType.IoT), Vector3.zero, Quaternion.identity, "", "9");
            foreach (var source in new[] { "7", "7", "7", "9" }) {
                spawner.DuplicateViewer(source, id => answers += id + " ");
                UnityHost.Run(0.5f);
            }
            var copies = answers.Split(' ').Select(id => Manager.GetViewer(id).contentObject?.transform.position).ToArray();
            // Copies of plane 7 at (1, 1.5, 4) land 0.25 above, 0.25 below, then 0.5 above it; the
            // copy of viewer 9 is raised 0.25 and stepped back 0.1; the last entry comes from the
            // empty string after the final space and must have no content object.
            Assert.Equal(new Vector3?[] { V(1, 1.75f, 4), V(1, 1.25f, 4), V(1, 2, 4), V(0, 0.25f, -0.1f), null }, copies);
        }

        /// <summary>
        /// Builds the thumbnail and panorama cameras at a 64 by 32 capture size; camera: false
        /// leaves the panorama object without a Camera component.
        /// </summary>
        SpawnVRPanorama Capture(bool camera = true) {
            var thumbnailCamera = new GameObject("Thumbnail Camera");
            thumbnailCamera.AddComponent<Camera>();
            var panoramaCamera = new GameObject("Panorama Camera");
            if (camera) {
                panoramaCamera.AddComponent<Camera>();
            }
            var capture = panoramaCamera.AddComponent<MILAREXPanoramaCapture>();
            capture._imageWidth = 64;
            capture._imageHeight = 32;
            return UnityHost.LoadComponent<SpawnVRPanorama>("Capture", null, ("_thumbnailCamera", thumbnailCamera), ("_VRPanoramaCamera", panoramaCamera));
        }

        /// <summary>
        /// The camera that the capture instantiates, found by Unity's "(Clone)" name suffix; Single
        /// requires exactly one.
        /// </summary>
        static Camera Clone => UnityEngine.Object.FindObjectsOfType<Camera>().Single(c => c.name.EndsWith("(Clone)"));

        /// <summary>
        /// LoadImage resizes the 1 by 1 texture to the decoded size.
        /// </summary>
        static Texture2D Decode(byte[] jpeg) {
            var image = new Texture2D(1, 1);
            Assert.True(image.LoadImage(jpeg));
            return image;
        }

        [Theory]
        [InlineData("component", 0, 2, -3)]
        [InlineData("Thumbnail Spawn Point", 0, 2, -3)]
        [InlineData("room", 4, 1.5f, 4)]
        [InlineData("none", 0, 1.5f, 0)]
        public void Thumbnail_FromTheThumbnailPoint_ElseAboveTheRoomsSpawnPoints_ElseAboveTheOrigin(string point, float x, float y, float z) {
            var capture = Capture();
            var look = new GameObject("Look At Point").transform;
            look.position = new Vector3(0, 1, 5);
            var spawn = new GameObject(point);
            spawn.transform.position = point == "room" ? new Vector3(4, 0, 4) : new Vector3(0, 2, -3);
            look.SetParent(spawn.transform);
            if (point == "component") {
                spawn.AddComponent<ThumbnailSpawnPoint>()._spawnLookAtPoint = look;
            }
            if (point == "room") {
                spawn.AddComponent<RoomSpawnPoints>()._spawnLookAtPoint = look;
            }
            var image = Decode(capture.TakeThumbnail());
            Near(V(x, y, z), Clone.transform.position);
            // The clone faces the look-at point, e.g. (0, 1, 5) - (0, 2, -3) = (0, -1, 8),
            // normalized, for the first two cases; the thumbnail is always 640 by 360.
            Near(point == "none" ? Vector3.forward : (look.position - V(x, y, z)).normalized, Clone.transform.forward);
            Assert.Equal((640, 360), (image.width, image.height));
        }

        [Fact]
        public void Panorama_IsAnEquirectangularJpegOfTheSetSize_OrNullWithoutACamera() {
            var capture = Capture();
            // The panorama camera is placed at the object named "Panorama Spawn Point".
            new GameObject("Panorama Spawn Point").transform.position = new Vector3(1, 1.6f, 1);
            int calls = 0;
            // The callback runs once for each capture, even a failed one, so calls reaches 2 after
            // the second capture.
            capture.TakePanorama(() => calls++);
            Near(V(1, 1.6f, 1), Clone.transform.position);
            var image = Decode(capture.PanoThumbnailImage);
            Assert.Equal((64, 32, 1), (image.width, image.height, calls));
            // Reset clears the first capture's objects before one is built without a panorama
            // camera.
            UnityHost.Reset();
            capture = Capture(camera: false);
            capture.TakePanorama(() => calls++);
            Assert.Equal((null, 2), (capture.PanoThumbnailImage, calls));
            Assert.Contains("MILAREXPanoramaCapture must be placed on an object with a camera", Log.ToString());
        }
    }
}
