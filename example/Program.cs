/*
 * Runs one job, named by the first argument, and prints what it produced. Main prints usage and
 * returns 2 when there is no job or an unknown one. For jobs that read backend data it starts a
 * BackendServer on the given folder and passes its address into PelberiaAppStart before the job
 * runs. F, V and Option parse floats, vectors and key=value arguments for every job file. The
 * small jobs here build their objects, step frames through UnityHost, and print positions,
 * activation or window state.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using Backend;
using BelvoTo.DrawingSynchronization;
using BelvoTo.Pelberia.Shared.Tools;
using Pelberia;
using Pelberia.Common.Multiplayer;
using Pelberia.TestRunner;
using UnityEngine;

/// <summary>
/// Plays Unity's part for one job: builds the objects a scene would hold (the app start on the root,
/// the job's components with their fields), runs the frame loop and prints what the job produced.
/// </summary>
static partial class Program {
    /// <summary>
    /// Shown on no job or an unknown one. Doubled quotes inside the verbatim string print as single
    /// quotes.
    /// </summary>
    const string Usage = @"usage: dotnet run --project example -- <job> [args]
  activate-after-seconds <seconds> [disable-at]   swap two objects for a while
  billboard <X|Y|Z|Free> <camera x,y,z> [parent euler x,y,z] [target x,y,z]
  copy-activation <copies>                        enable the copies, then disable them one by one
  window-size <width> <height>                    WindowSizeManager.ForceToSize
  face-camera <camera x,y,z> [snap|free] [parent euler x,y,z]
  spawn-points <child name>...                    RoomSpawnPoints.AttemptMigration, e.g. ""Spawn Point""
  drawing-indicator <start x,y,z> <end x,y,z> [r,g,b,a] [tracing]
  wrist-buttons <step>...                         equipment, IoT and LMS buttons; steps: <state field>=<value>,
                                                  ""SetPermission <role>"", iotEnabled=true|false|none, ActivateContentSpace, ""SetActive false""
  wrist-menu [vr] <step>...                       WristMenuFunctions; steps: ""<public method> [value|button]"", <field>=<value>
                                                  (app states, space, procedure, video, interactable), ActivateContentSpace, ""SetActive false""
  tooltip <text> [offline] <step>...              hover a tooltip trigger; steps: enter[=pointer] exit[=pointer] wait=<s> set=<text>
                                                  alt=<text> disable immediate no-permission not-interactable disable-text=<text>
  tooltip-box <text> <trigger x,y> [pivot=x,y] [nowrap] [canvas=w,h]
  hints <camera x,y,z> <look at x,y,z|hide>...    a controller hint label fading with the view angle
  iot-cell [ios] <reading|click|tooltip step>...  an IoT dashboard cell refreshing every second
  tips <data folder> [platform] [activations]     tips and tricks from the backend stand-in
  session <data folder> space <space id> [option]...      a new session in a saved space (folder e.g. example/spaces)
  session <data folder> environment <index id> [option]...
  session <data folder> meeting <space id> <meeting id> <title>
  session <data folder> join <room name> [option]...       join a live session; lobby properties as <key>=<value>
                                                  options: name= password= max= minimum=<version> builder quickar
  jump <data folder> <space id> [voice=on|off] [again] [remote]   a group jump from a room of the first listed space
  connect [unreachable=<seconds>] [leave-at=<seconds>]   auto connect after login, retries, disconnect on leaving the flow
  room-events <step>...                           steps: join=<room> join-missing create=<space id> leave=<nick> leave disconnect wait=<s>
                                                  author|builder|participant=<nick> (a remote player's permission; nick me: the local one)
  shared-state [remote-master] [allowed=true|false] [json=<text>]   the shared 3D-drawing flag into the wrist menu
  test-runner record <file> <x,y|key>...          TestSequencePlayback records clicks and keys, saves them
  test-runner play <file> [stop=<seconds>]        ... and plays them back against a lobby UI
  photon-debug <total> <interval> <step>...       RPC stress test; steps: join start press=<label> wait=<s>
                                                  remote=<nick>:<from-to|index>,... (that player's stress RPCs)
  video-indicator <step>...                       steps: join start stop late=<nick> remote=<nick>:<r,g,b|hide> wait=<s>
  attention-ping <head x,y,z>[/x,y,z...] [floor y|none] [clip seconds] [remote=<beacon x,y,z>]
  transform-sync <owner|remote> <space x,y,z> <yaw> [nested] [environment] [holder=<id>] <x,y,z[@yaw]|unnest>...
                                                  PhotonTransformController: poses sent (owner) or packets followed (remote)
  orphan-cleanup [remote-master] <own=<nick|me>|leave=<nick>>...   AutoCleanupPhotonView on a shared object
  space-converters <space x,y,z> <yaw> <pose x,y,z[@yaw]>   players' poses through the content-space converters
  laser-pointer <origin x,y,z> <target distance|none> [color=r,g,b] [off] [extra] [orphan]
  networked-tool <step>...                        steps: join spawn despawn destroy lose takeover move=x,y,z scale=x,y,z
  bounds <center x,y,z> <size x,y,z> <parent scale x,y,z> [parent euler x,y,z]
  space-load <data folder> <space id> [environment=<id>] [remote-master] [platform=<type>] [ask=<nick>] [rename=<title>] [leave]
                                                  ContentSystemLoaderBase loads the space of a room it joins (folder e.g. example/spaces)
  spawn <data folder> <space id> <step>...        ContentNetworkSpawner in a loaded space; steps: spawn=<file id>@x,y,z
                                                  remote=<file id>@x,y,z duplicate=<viewer id> budget=<MB>
  thumbnail [point=x,y,z] [look=x,y,z] [named] [room=x,y,z]          SpawnVRPanorama.TakeThumbnail
  panorama [point=x,y,z] [named] [room=x,y,z] [size=<w>x<h>] [nocamera]   SpawnVRPanorama.TakePanorama";

    /// <summary>
    /// The exit code is 2 for usage and 0 after any job that returns.
    /// </summary>
    static int Main(string[] args) {
        if (args.Length == 0) {
            Console.WriteLine(Usage);
            return 2;
        }
        // The tips, session, jump, space-load and spawn jobs read the backend stand-in, serving the data folder given.
        using var backend = args[0] is "tips" or "session" or "jump" or "space-load" or "spawn" or "avatar-look" or "avatar-controller" && args.Length > 1 ? new BackendServer(args[1]) : null;
        // The app start is always created at the root before the job. Its _backendAddress is set
        // only when a backend runs.
        UnityHost.LoadComponent<PelberiaAppStart>("App", null,
            backend == null ? new (string, object)[0] : new[] { ("_backendAddress", (object)backend.Address) });
        // rest drops the job name, so each job's args[0] is its first own argument.
        var rest = args.Skip(1).ToArray();
        switch (args[0]) {
            case "activate-after-seconds": ActivateAfterSeconds(rest); break;
            case "billboard": Billboard(rest); break;
            case "copy-activation": CopyActivation(rest); break;
            case "window-size": WindowSize(rest); break;
            case "face-camera": FaceCamera(rest); break;
            case "spawn-points": SpawnPoints(rest); break;
            case "drawing-indicator": DrawingIndicator(rest); break;
            case "wrist-buttons": WristButtons(rest); break;
            case "wrist-menu": WristMenu(rest); break;
            case "tooltip": Tooltip(rest); break;
            case "tooltip-box": TooltipBox(rest); break;
            case "hints": Hints(rest); break;
            case "iot-cell": IotCell(rest); break;
            case "tips": Tips(rest); break;
            // The data folder was already used by the backend, so Sessions starts at the session
            // kind.
            case "session": Sessions(rest.Skip(1).ToArray()); break;
            case "jump": Jump(rest); break;
            case "connect": Connect(rest); break;
            case "room-events": RoomEvents(rest); break;
            case "shared-state": SharedState(rest); break;
            case "test-runner": TestRunner(rest); break;
            case "photon-debug": PhotonDebug(rest); break;
            case "video-indicator": VideoIndicator(rest); break;
            case "attention-ping": AttentionPing(rest); break;
            case "laser-pointer": LaserPointer(rest); break;
            case "networked-tool": NetworkedTool(rest); break;
            case "bounds": ObjectBounds(rest); break;
            case "transform-sync": TransformSync(rest); break;
            case "orphan-cleanup": OrphanCleanup(rest); break;
            case "space-converters": SpaceConverters(rest); break;
            // space-load and spawn get the folder separately from their remaining arguments.
            case "space-load": SpaceLoad(args[1], rest.Skip(1).ToArray()); break;
            case "spawn": Spawn(args[1], rest.Skip(1).ToArray()); break;
            case "thumbnail": Thumbnail(rest); break;
            case "panorama": Panorama(rest); break;
            case "avatar-look": AvatarLook(rest); break;
            case "avatar-rig": AvatarRig(rest); break;
            case "avatar-state": AvatarState(rest); break;
            case "avatar-controller": AvatarController(rest.Skip(1).ToArray()); break;
            case "camera-box": CameraBox(rest); break;
            case "voice": Voice(rest); break;
            case "streaming": Streaming(rest); break;
            case "browser": BrowserViewer(rest); break;
            // browser and browser-page run the same job.
            case "browser-page": BrowserViewer(rest); break;
            case "browser-share": BrowserShare(rest); break;
            case "browser-stream": BrowserStream(rest); break;
            case "wheel": Wheel(rest); break;
            case "quest-audio": QuestAudio(rest); break;
            case "address-compare": AddressCompare(rest); break;
            case "drawing-viewer": DrawingViewerJob(rest); break;
            case "drawing-state": DrawingStateJob(rest); break;
            case "pen": PenJob(rest); break;
            default:
                Console.WriteLine(Usage);
                return 2;
        }
        return 0;
    }

    /// <summary>
    /// The invariant culture makes "0.5" parse the same on every machine locale, and commas stay
    /// free as V's separator.
    /// </summary>
    static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);

    /// <summary>The value of a "key=value" argument; null when none is given.</summary>
    static string Option(string[] args, string key) => args.FirstOrDefault(a => a.StartsWith(key + "="))?[(key.Length + 1)..];

    static Vector3 V(string s) {
        // "1,2.5,3" gives (1, 2.5, 3). Extra components are ignored, and fewer than three throw
        // IndexOutOfRangeException.
        var p = s.Split(',').Select(F).ToArray();
        return new Vector3(p[0], p[1], p[2]);
    }

    static Transform MainCamera(Vector3 position) {
        // The MainCamera tag makes Camera.main return this object.
        var camera = new GameObject("Main Camera") { tag = "MainCamera" };
        camera.AddComponent<Camera>();
        camera.transform.position = position;
        return camera.transform;
    }

    /// <summary>
    /// activeSelf is the object's own flag, regardless of its parents.
    /// </summary>
    static string OnOff(GameObject go) => go.activeSelf ? "on" : "off";

    /// <summary>
    /// The swapper gets the delay and the two objects as fields. Frames then run until one second
    /// past the delay or until disable-at, whichever comes first. With seconds=2 and no disable-at,
    /// the loop stops at t≥3. With disable-at 1, it stops before the swap.
    /// </summary>
    static void ActivateAfterSeconds(string[] args) {
        float seconds = F(args[0]);
        float disableAt = args.Length > 1 ? F(args[1]) : float.MaxValue;
        var splash = new GameObject("Splash");
        var content = new GameObject("Content");
        var swapper = UnityHost.LoadComponent<ActivateAfterSeconds>("Swapper", null,
            ("_seconds", seconds),
            ("_objectsToActivate", new List<GameObject> { content }),
            ("_objectsToDeactivate", new List<GameObject> { splash }));
        // last holds the previous state line, so Print only writes when Splash or Content changes.
        string last = null;
        void Print(string what) {
            string now = $"Splash={OnOff(splash)} Content={OnOff(content)}";
            if (now != last) {
                Console.WriteLine($"t={Time.time:F2} {what}: {now}");
                last = now;
            }
        }
        Print("enabled");
        while (Time.time < seconds + 1 && Time.time < disableAt) {
            UnityHost.Frame();
            Print("frame");
        }
        // Disabling the swapper afterwards shows what turning it off does to both objects.
        swapper.gameObject.SetActive(false);
        Console.WriteLine($"t={Time.time:F2} disabled: Splash={OnOff(splash)} Content={OnOff(content)}");
    }

    static Transform Parent(string euler) {
        var parent = new GameObject("Parent").transform;
        // No euler gives an unrotated parent, so the component is tested both with and without a
        // rotated hierarchy.
        parent.rotation = Quaternion.Euler(euler == null ? Vector3.zero : V(euler));
        return parent;
    }

    static void PrintPose(Transform t, Vector3 target) {
        Console.WriteLine($"rotation {t.rotation.eulerAngles}");
        // Comparing forward with the normalised direction to the target shows whether the object
        // faces it.
        Console.WriteLine($"forward {t.forward}, up {t.up}, to target {(target - t.position).normalized}");
    }

    /// <summary>
    /// The pivot axis name is parsed with Enum.Parse&lt;T&gt;, which is case-sensitive, so "X"
    /// works and "x" throws.
    /// </summary>
    static void Billboard(string[] args) {
        var camera = MainCamera(V(args[1]));
        var parent = Parent(args.Length > 2 ? args[2] : null);
        Transform target = args.Length > 3 ? new GameObject("Target").transform : null;
        if (target != null) {
            target.position = V(args[3]);
        }
        var billboard = UnityHost.LoadComponent<BillboardLocal>("Label", parent,
            ("pivotAxis", Enum.Parse<BillboardLocal.PivotAxis>(args[0])), ("targetTransform", target));
        // One frame lets the component orient itself before the pose is read.
        UnityHost.Frame();
        // The pose is compared with TargetTransform as the component reports it, also when no
        // target was passed.
        PrintPose(billboard.transform, billboard.TargetTransform.position);
    }

    /// <summary>
    /// Other starts inactive. Each new copy prints Other's state once it is enabled, and the copies
    /// are then disabled in creation order.
    /// </summary>
    static void CopyActivation(string[] args) {
        var other = new GameObject("Other");
        other.SetActive(false);
        var copies = new List<GameObject>();
        // A count of 0 creates and prints nothing.
        for (int i = 1; i <= int.Parse(args[0]); i++) {
            copies.Add(UnityHost.LoadComponent<CopyActivationToOther>("Copy " + i, null, ("_other", other)).gameObject);
            Console.WriteLine($"Copy {i} enabled: Other={OnOff(other)}");
        }
        foreach (var copy in copies) {
            copy.SetActive(false);
            Console.WriteLine($"{copy.name} disabled: Other={OnOff(other)}");
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    struct Rect32 {
        public int Left, Top, Right, Bottom;
    }

    /// <summary>
    /// These user32 imports only load on Windows.
    /// </summary>
    [DllImport("user32.dll")]
    static extern int GetWindowLong(IntPtr hWnd, int nIndex);

    [DllImport("user32.dll")]
    static extern bool GetWindowRect(IntPtr hWnd, out Rect32 rect);

    [DllImport("user32.dll")]
    static extern IntPtr GetActiveWindow();

    static void PrintWindow(string when) {
        var window = GetActiveWindow();
        GetWindowRect(window, out var rect);
        // Width is Right-Left and height Bottom-Top: a window from 100 to 900 is 800 wide. The
        // style word prints as eight hex digits.
        Console.WriteLine($"{when}: window style 0x{GetWindowLong(window, -16):X8}, size {rect.Right - rect.Left}x{rect.Bottom - rect.Top}");
    }

    /// <summary>
    /// The active window is printed before and after ForceToSize. The callback prints only if
    /// ForceToSize invokes it, and Screen's view follows.
    /// </summary>
    static void WindowSize(string[] args) {
        var manager = new GameObject("Window").AddComponent<WindowSizeManager>();
        PrintWindow("before");
        manager.ForceToSize(int.Parse(args[0]), int.Parse(args[1]), () => Console.WriteLine("onDone called"));
        PrintWindow("after");
        Console.WriteLine($"screen {Screen.width}x{Screen.height} {Screen.fullScreenMode}");
    }

    static void FaceCamera(string[] args) {
        var camera = MainCamera(V(args[0]));
        var parent = Parent(args.Length > 2 ? args[2] : null);
        var label = UnityHost.LoadComponent<FaceCameraAroundParentY>("Label", parent,
            ("_snapToNearest90Degrees", args.Length > 1 && args[1] == "snap"));
        UnityHost.Frame();
        PrintPose(label.transform, camera.position);
    }

    static void SpawnPoints(string[] args) {
        // The root is named after RoomSpawnPoints.SpawnpointParentNaming.
        var points = UnityHost.LoadComponent<RoomSpawnPoints>(RoomSpawnPoints.SpawnpointParentNaming, null);
        for (int i = 0; i < args.Length; i++) {
            var child = new GameObject(args[i]).transform;
            child.SetParent(points.transform, false);
            // Children are placed one unit apart along x, in argument order: 0, 1, 2…
            child.localPosition = new Vector3(i, 0, 0);
        }
        // Migration runs after all children exist, and validation and the look-at point are read
        // after it.
        points.AttemptMigration();
        Console.WriteLine($"valid {points.Validate()}, look at {points.SpawnLookAtPoint}");
        foreach (var point in points.SpawnPoints) {
            Console.WriteLine($"spawn point {point.name} at {point.position}");
        }
    }

    static Material LineMaterial(string name, float alpha) {
        // An unlit URP material with render queue 3000. The job later prints this queue next to
        // the line's own material queue.
        var material = new Material(Shader.Find("Universal Render Pipeline/Unlit")) { name = name, renderQueue = 3000 };
        // White with the given alpha in _BaseColor: the inner line is opaque and the outer one is
        // 0.4.
        material.SetColor("_BaseColor", new Color(1, 1, 1, alpha));
        return material;
    }

    static void DrawingIndicator(string[] args) {
        var tip = new GameObject("Pen Tip").transform;
        var controller = new GameObject("Controller").transform;
        tip.position = V(args[0]);
        controller.position = V(args[1]);
        var indicator = tip.gameObject.AddComponent<PelberiaDrawingIndicator>();
        var outer = LineMaterial("Outer", 0.4f);
        indicator.Init(tip, controller, LineMaterial("Inner", 1f), outer, 0.005f);
        // The line object is looked up by name after a frame. GameObject.Find only returns active
        // objects.
        UnityHost.Frame();
        var line = GameObject.Find("PelberiaDrawingIndicator");
        var lineMaterial = line.GetComponent<Renderer>().material;
        Console.WriteLine($"line at {line.transform.position}, along {line.transform.up}, scale {line.transform.localScale.ToString("F3")}");
        // Single() expects exactly one child under the line and throws otherwise.
        Console.WriteLine($"inner scale {line.transform.Cast<Transform>().Single().localScale.ToString("F3")}, render queue {lineMaterial.renderQueue} (source {outer.renderQueue})");
        if (args.Length > 2) {
            // The colour needs four components (r,g,b,a). Tracing is on only when the fourth
            // argument is "tracing".
            var c = args[2].Split(',').Select(F).ToArray();
            indicator.SetColor(new Color(c[0], c[1], c[2], c[3]));
            indicator.SetTracing(args.Length > 3 && args[3] == "tracing");
            Console.WriteLine($"line colour {lineMaterial.GetColor("_BaseColor")}");
        }
        // Destroy takes effect at the end of the frame, hence the Frame before checking. Unity's
        // == reports destroyed objects as null.
        UnityEngine.Object.Destroy(indicator);
        UnityHost.Frame();
        Console.WriteLine($"after destroy: line removed {line == null}, material removed {lineMaterial == null}");
    }
}
