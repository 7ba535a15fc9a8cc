/*
 * Jobs that load content spaces through the scene's content loader, then spawn, duplicate or
 * capture content in them and print the results. JoinSpace is the shared entry: it sets the
 * platform and signed-in state, loads the loader and hooks completion and failure into one done
 * flag. It then signs in, starts or joins a session in one of three ways, and runs until done or
 * for at most ten seconds. PrintSpace reads the active space and the loader's start pose.
 * CaptureScene builds the cameras and spawn points that SpawnVRPanorama reads, and Thumbnail and
 * Panorama print the JPEG it returns.
 */
using System;
using System.IO;
using System.Linq;
using BelvoTo.ContentSystem;
using BelvoTo.ContentSystem.MenuSystem;
using BelvoTo.ContentSystem.Viewers;
using BelvoTo.InternalBackend;
using BelvoTo.Multiplayer;
using BelvoTo.UnityUtil;
using ExitGames.Client.Photon;
using Pelberia.Common.Multiplayer;
using Pelberia.PelberiaAppState;
using Pelberia.StateManager;
using Photon.Pun;
using UnityEngine;
using Object = UnityEngine.Object;

static partial class Program {
    /// <summary>
    /// Set by JoinSpace and read by PrintSpace, so PrintSpace relies on JoinSpace having run.
    /// </summary>
    static ContentSystemLoaderBase _loader;
    static ContentSpaceManager SpaceManager => ContentSpaceManager.Instance;
    /// <summary>
    /// Looked up on every access, since the state manager exists only once the scene is loaded.
    /// </summary>
    static PhotonView StateView => Object.FindObjectOfType<MultiplayerStateManager>().GetComponent<PhotonView>();

    /// <summary>Signed in, with the scene's content loader: joins a room of the space (environment=: a new room of
    /// that environment; remote-master: the room of another master, who sends its copy of the space file) and
    /// runs until the load ends.</summary>
    static void JoinSpace(string data, string[] args) {
        // StandaloneWindows is used when no platform= is given. An unknown name throws.
        PelberiaStateManager.GetSingleton<PlatformState>().PlatformType.Set(Enum.Parse<PlatformState.Type>(Option(args, "platform") ?? "StandaloneWindows"));
        // Signing in publishes the tip state, which the loader waits for.
        MpUser.UserFlowState.Set(PelberiaUserState.FlowState.OnlineFlow);
        MpUser.UserLoginState.Set(PelberiaUserState.LoginState.LoggedIn);
        _loader = UnityHost.LoadComponent<ContentSystemLoaderBase>("Content Loader");
        // Completion and failure both set this flag, so the wait below ends either way.
        bool done = false;
        _loader.OnLoadingProcessComplete += () => done = true;
        SpaceManager.ContentSpaceLoadFailed += (reason, title, message) => done = true;
        // Called after the handlers are attached, so neither event can be missed.
        SignIn();
        if (Option(args, "environment") is string environment) {
            Session.CallbackHandler.StartNewContentSpaceSession(new BackendFileInfo { id = environment }, "Room", "", 8, false, false, null);
        }
        else if (args.Contains("remote-master")) {
            // Another host opens a room with a display name, and this client joins it. The master
            // then sends its copy of the space file, read from data/files/<id>/<revision>, as its
            // state RPC. args[0] is the space id.
            PhotonHost.OpenRoom("Remote", 8, new Hashtable { ["DisplayName"] = "Remote" }, "Host");
            MatchMakerReference.Implementation.JoinRoom("Remote", false);
            UnityHost.Run(0.5f);
            var file = Spaces().Find(s => s.id == args[0]);
            PhotonHost.Rpc(PhotonNetwork.MasterClient, StateView, "RpcContentSpaceState",
                File.ReadAllText(Path.Combine(data, "files", file.id, file.revision.ToString())));
        }
        else {
            // The default path joins a session of the space whose id is args[0].
            Session.CallbackHandler.StartExistingContentSpaceSession(Spaces().Find(s => s.id == args[0]), "Room", "", 8, false, null);
        }
        // Runs until done or 10 seconds.
        RunWatching(() => done, 10);
        UnityHost.Run(0.1f);
    }

    static void PrintSpace() {
        var space = SpaceManager.ActiveContentSpace;
        var panel = SpaceManager.GetComponentInChildren<ContentLoaderUI>(true);
        Console.WriteLine($"loading panel {OnOff(panel.gameObject)} \"{panel.Status}\", load state {SpaceManager.State.LoadState.Value}");
        // With no active space, only the loading panel and load state are shown.
        if (space == null) {
            Console.WriteLine("no space");
            return;
        }
        Console.WriteLine($"space \"{space.Title}\" from file {SpaceManager.LoadedSpaceFile?.id ?? "none"}, room's loaded space {SpaceManager.NetworkLoadedSpaceId ?? "none"}");
        foreach (var viewer in space.GetComponentsInChildren<ViewerRoot>()) {
            Console.WriteLine($"  viewer {viewer.UniqueID}{(viewer.IsEnvironmentViewer ? " (environment)" : "")} at {viewer.transform.position}, ready {viewer.MediaReady}");
        }
        Console.WriteLine($"player start {_loader.playerStartPosition}, looking {_loader.playerStartLookDirection}");
    }

    /// <summary>Options: ask=<nick> (a player who joins asks for the space), rename=<title>, leave.</summary>
    static void SpaceLoad(string data, string[] args) {
        JoinSpace(data, args);
        PrintSpace();
        if (Option(args, "ask") is string nick) {
            var player = PhotonHost.AddPlayer(nick);
            UnityHost.Run(0.1f);
            // Sent as the new player with its own actor number, after it has had 0.1 seconds to
            // join.
            PhotonHost.Rpc(player, StateView, "RpcContentSpaceStateRequested", player.ActorNumber);
            UnityHost.Run(0.1f);
        }
        if (Option(args, "rename") is string title) {
            Object.FindObjectOfType<MultiplayerStateManager>().SendContentSpaceNameChanged(title);
            Console.WriteLine($"renamed \"{SpaceManager.ActiveContentSpace.Title}\"");
        }
        if (args.Contains("leave")) {
            MatchMakerReference.Implementation.LeaveRoom();
            // The condition is never true, so this always runs the full half second after leaving.
            RunWatching(() => false, 0.5f);
            PrintSpace();
        }
    }

    static ContentViewerSetup PlaneSetup(string fileId) {
        var setup = new ContentViewerSetup();
        // A one-plane setup whose file name equals its id, always at revision 1.
        setup.ContentSetups.Add(new ContentSetup { ContentType = ContentType.Plane, File = new BackendFileInfo { id = fileId, fileName = fileId, revision = 1 } });
        return setup;
    }

    /// <summary>Steps: spawn=<file id>@x,y,z, remote=<file id>@x,y,z (another player asks), duplicate=<viewer id>, budget=<MB>.</summary>
    static void Spawn(string data, string[] args) {
        // The spawner gets a snapper with value 0.25 through its serialized field before its first
        // frame.
        var snapper = UnityHost.LoadComponent<MultipleOfValueSnapper>("Snapper", null, ("value", 0.25f));
        var spawner = UnityHost.LoadComponent<ContentNetworkSpawner>("Content Network Spawner", null, ("_translationSnapper", snapper));
        // Callbacks are set before the space loads, so spawns during the steps are reported.
        spawner.SetCallbacks(id => Console.WriteLine("spawned " + id), error => Console.WriteLine("spawn error: " + error));
        JoinSpace(data, args);
        Photon.Realtime.Player remote = null;
        // Steps are arguments after args[0] that contain '=', split at the first '='.
        // "spawn=wall@1,0,2" gives key spawn and at = ["wall", "1,0,2"].
        foreach (var (key, value) in args.Skip(1).Where(a => a.Contains('=')).Select(a => (a.Split('=')[0], a.Split('=', 2)[1]))) {
            var at = value.Split('@');
            switch (key) {
                case "budget":
                    SpaceManager.MemoryBudgetMegabytes = long.Parse(value);
                    break;
                case "spawn":
                    spawner.RequestSpawnContent(PlaneSetup(at[0]), V(at[1]), Quaternion.identity, "", id => Console.WriteLine("request answered with " + id));
                    break;
                case "remote":
                    // One remote player is created on first use and reused by later remote steps.
                    remote ??= PhotonHost.AddPlayer("Alice");
                    PhotonHost.Rpc(remote, spawner.GetComponent<PhotonView>(), "RpcSpawnContent", JsonHelper.ToJson(new[] { PlaneSetup(at[0]) }),
                        remote.ActorNumber, V(at[1]), Quaternion.identity, "", "alice-request");
                    break;
                case "duplicate":
                    spawner.DuplicateViewer(value, id => Console.WriteLine($"duplicate of {value} is {id}"));
                    break;
            }
            // Each step gets half a second for its RPCs and loading before the next one.
            UnityHost.Run(0.5f);
        }
        PrintSpace();
    }

    /// <summary>The capturer with its two camera prefabs (size=<w>x<h> for the panorama; nocamera leaves its camera out),
    /// and the spawn points asked for: point=<x,y,z> (look=<x,y,z>; named: by name only), room=<x,y,z>.</summary>
    static SpawnVRPanorama CaptureScene(string[] args, string pointName) {
        var thumbnailCamera = new GameObject("Thumbnail Camera");
        thumbnailCamera.AddComponent<Camera>();
        var panoramaCamera = new GameObject("Panorama Camera");
        // nocamera leaves the panorama object without a Camera, though the capture component is
        // still added.
        if (!args.Contains("nocamera")) {
            panoramaCamera.AddComponent<Camera>();
        }
        // Width and height come from "<w>x<h>", defaulting to 2048x1024.
        var size = (Option(args, "size") ?? "2048x1024").Split('x');
        var capture = panoramaCamera.AddComponent<MILAREXPanoramaCapture>();
        capture._imageWidth = int.Parse(size[0]);
        capture._imageHeight = int.Parse(size[1]);
        var look = new GameObject("Look At Point").transform;
        look.position = V(Option(args, "look") ?? "0,1.5,5");
        if (Option(args, "point") is string point) {
            var spawnPoint = new GameObject(pointName);
            spawnPoint.transform.position = V(point);
            // SetParent keeps the world position, so the look point stays where it was placed.
            look.SetParent(spawnPoint.transform);
            // named keeps only the named object, with no spawn point components on it.
            if (!args.Contains("named")) {
                spawnPoint.AddComponent<ThumbnailSpawnPoint>()._spawnLookAtPoint = look;
                spawnPoint.AddComponent<PanoramaSpawnpoint>();
            }
        }
        if (Option(args, "room") is string room) {
            var roomPoints = UnityHost.LoadComponent<RoomSpawnPoints>("Room Spawn Points", null, ("_spawnLookAtPoint", look));
            roomPoints.transform.position = V(room);
        }
        return UnityHost.LoadComponent<SpawnVRPanorama>("Capture", null, ("_thumbnailCamera", thumbnailCamera), ("_VRPanoramaCamera", panoramaCamera));
    }

    static void PrintCapture(byte[] jpeg) {
        // Only cameras whose names end in "(Clone)", which are copies made from the prefabs, are
        // listed.
        foreach (var camera in Object.FindObjectsOfType<Camera>().Where(c => c.name.EndsWith("(Clone)"))) {
            Console.WriteLine($"camera at {camera.transform.position}, looking {camera.transform.forward}");
        }
        // The 2x2 size is only a starting size, because LoadImage replaces it with the image's own
        // size when decoding succeeds.
        var image = new Texture2D(2, 2);
        Console.WriteLine(jpeg == null ? "no image" : $"JPEG {jpeg.Length} bytes, {(image.LoadImage(jpeg) ? $"{image.width}x{image.height}" : "unreadable")}");
    }

    static void Thumbnail(string[] args) => PrintCapture(CaptureScene(args, "Thumbnail Spawn Point").TakeThumbnail());

    static void Panorama(string[] args) {
        var capture = CaptureScene(args, "Panorama Spawn Point");
        // The print runs in the completion callback, once the panorama thumbnail is set.
        capture.TakePanorama(() => PrintCapture(capture.PanoThumbnailImage));
    }
}
