/*
 * Runs drawing scenarios through the content system and prints what results after each step.
 * Stroke builds straight test strokes along x, and PrintDrawing reports a viewer's strokes,
 * rendered meshes and content setup revisions. DrawingViewerJob writes saved and unsaved stroke
 * data, introduces a drawing viewer, then replays draw, save, missing and destroy steps in
 * argument order. DrawingStateJob round-trips strokes through SavedDrawingState. PenJob sets room
 * conditions such as boards, locks, AR and 3D permission, drives a pen through activation,
 * movement and colour, and prints popups, strokes, viewers and locks after every step.
 */
using System;
using System.IO;
using System.Linq;
using Backend;
using BelvoTo.ContentSystem;
using BelvoTo.ContentSystem.Drawing;
using BelvoTo.ContentSystem.Viewers;
using BelvoTo.DrawingSynchronization;
using BelvoTo.InternalBackend;
using BelvoTo.UnityUtil;
using Pelberia.Common.Multiplayer;
using Pelberia.Modules.PopupSystem;
using Pelberia.PelberiaAppState;
using Pelberia.StateManager;
using Photon.Pun;
using UnityEngine;
using UnityEngine.EventSystems;
using Object = UnityEngine.Object;

static partial class Program {
    /// <summary>Strokes of n points each along x, as a pen would leave them.</summary>
    static DrawingItem Stroke(int points, float y = 0) =>
        new DrawingItem { Points = Enumerable.Range(0, points).Select(i => new Vector3(i * 0.01f, y, 0)).ToList(), Rotations = Enumerable.Repeat(Quaternion.identity, points).ToList() };

    static void PrintDrawing(SimpleViewerRoot root, string what) {
        // Unity's bool conversion is false for a destroyed object, so after a destroy step this
        // prints the gone line instead of reading components of a dead viewer.
        if (!root) {
            Console.WriteLine($"{what}: the drawing viewer is gone");
            return;
        }
        var state = root.GetComponentInChildren<DrawingState>();
        // Only the first content setup is read; DrawingViewerJob adds exactly one to the setup it
        // introduces.
        var setup = root.GetContentSetups()[0];
        // Point counts are listed per stroke in order, so saved=2 prints "2 (3,3)"; the
        // MeshRenderer count under the viewer is printed beside the state's item count so the two
        // can be compared.
        Console.WriteLine($"{what}: strokes {state.Items.Count} ({string.Join(",", state.Items.Select(i => i.Points.Count))} points), revision {state.Revision}, "
            + $"drawn {root.GetComponentsInChildren<MeshRenderer>().Length}, setup unsaved revision {setup.UnsavedRevision} saved {setup.SavedRevision} bytes {setup.UnsavedBytes?.Length ?? 0}");
    }

    /// <summary>A drawing viewer the content system builds: saved=<strokes> (a saved file of that many strokes, at revision 2, in the
    /// backend stand-in), unsaved=<strokes> (local strokes at revision 1), missing (the saved file is gone from the cache), then
    /// draw=<points> (a stroke added), save (GetSpecificContentViewerSetup), destroy.</summary>
    static void DrawingViewerJob(string[] args) {
        // The backend serves files out of this temp directory, and the loader points at its
        // address, so the viewer's loads go through it; both are set before the viewer is
        // introduced.
        var data = Directory.CreateTempSubdirectory().FullName;
        using var server = new BackendServer(data);
        ContentSpaceManager.Instance.Loader = new BelvoTo.ContentSystem.DataManagement.LoadingSystem(new StorageManager(server.Address));
        DrawingScene();
        var content = new ContentSetup { ContentType = ContentType.Drawing };
        if (Option(args, "saved") is string saved) {
            Directory.CreateDirectory(data + "/files/strokes");
            // The path holds the file id and revision, "strokes" and 2, matching the
            // BackendFileInfo set next. Each saved stroke has 3 points and y equal to its index,
            // so saved=2 writes two 3-point strokes at y 0 and y 1.
            File.WriteAllBytes(data + "/files/strokes/2", SavedDrawingState.Serialize(Enumerable.Range(0, int.Parse(saved)).Select(i => Stroke(3, i)).ToList(), 2));
            content.File = new BackendFileInfo { id = "strokes", fileName = "strokes.drawing", revision = 2 };
        }
        if (Option(args, "unsaved") is string unsaved) {
            // Unsaved strokes have 2 points each, so the printed point counts show which source
            // was loaded: 3s for the saved file, 2s for the unsaved bytes.
            content.UnsavedBytes = SavedDrawingState.Serialize(Enumerable.Range(0, int.Parse(unsaved)).Select(i => Stroke(2, i)).ToList(), 1);
            content.UnsavedRevision = 1;
        }
        var setup = new DrawingViewerSetup { UniqueId = "5" };
        setup.ContentSetups.Add(content);
        var root = (SimpleViewerRoot)ContentSpaceManager.Instance.ActiveContentSpace.IntroduceContentViewer(setup);
        // The condition is never true, so the host runs for the whole limit of 2, giving the
        // asynchronous load time to finish before the first printout.
        UnityHost.RunUntil(() => false, 2);
        PrintDrawing(root, "loaded");
        // Steps run in argument order; the saved=, unsaved= and other options are filtered out
        // here.
        foreach (var step in args.Where(a => a.StartsWith("draw=") || a is "save" or "destroy" or "missing")) {
            if (step == "missing") {
                // A newer saved revision whose cache file is gone.
                var viewer = root.GetComponentInChildren<DrawingViewer>();
                // Revision 9 is newer than any revision written above, and the cache path was
                // never created; the error callback destroys the viewer, so the next printout
                // shows whether it survived.
                viewer.LoadContent(new ContentSetup { SavedRevision = 9, CachePath = data + "/gone" }, null, error => {
                    Console.WriteLine("  load error: " + error);
                    viewer.DestroyViewer();
                });
            }
            else if (step.StartsWith("draw=")) {
                // step[5..] drops "draw=", so draw=5 adds a 5-point stroke at y 0.
                root.GetComponentInChildren<DrawingState>().AddItem(Stroke(int.Parse(step[5..])));
            }
            else if (step == "save") {
                var saved2 = root.GetComponentInChildren<DrawingViewer>().GetSpecificContentViewerSetup();
                // The unsaved revision is printed so a preceding draw step's effect on it can be
                // seen.
                Console.WriteLine($"  saved setup: {saved2.GetType().Name}, content unsaved revision {saved2.ContentSetups[0].UnsavedRevision}");
            }
            else {
                root.GetComponentInChildren<DrawingViewer>().DestroyViewer();
            }
            // Running the host briefly lets destruction and redraws take effect before the state
            // is printed.
            UnityHost.Run(0.1f);
            PrintDrawing(root, step);
        }
    }

    /// <summary>SavedDrawingState: strokes of the given point counts to JSON bytes and back; old (a stroke written by version 1).</summary>
    static void DrawingStateJob(string[] args) {
        // Every numeric argument becomes a stroke of that many points; anything else is ignored
        // here, so "3 5 old" yields a 3-point and a 5-point stroke plus the old one.
        var strokes = args.Where(a => int.TryParse(a, out _)).Select(a => Stroke(int.Parse(a))).ToList();
        if (args.Contains("old")) {
            // The collection initializer calls Add on the Points list the DrawingItem already
            // holds, giving a 2-point stroke with Version 1 and no rotations set.
            strokes.Add(new DrawingItem { Version = 1, Points = { Vector3.zero, Vector3.one } });
        }
        var bytes = SavedDrawingState.Serialize(strokes, 4);
        // At most the first 120 characters of the JSON text are printed.
        Console.WriteLine($"{bytes.Length} bytes: {System.Text.Encoding.UTF8.GetString(bytes)[..Math.Min(120, bytes.Length)]}...");
        var state = SavedDrawingState.Deserialize(bytes);
        var back = state.GetState();
        // Each stroke's version is printed so it shows whether the version-1 stroke keeps its
        // version on the way back.
        Console.WriteLine($"read back {back.Count} strokes ({string.Join(",", back.Select(s => $"{s.Points.Count} points v{s.Version}"))}), revision {state.Revision}");
    }

    /// <summary>A pen in a room: tip=<x,y,z> (where the tip is), board=<id>:<Plane|IOT|UNITY_MODEL|GOOGLE_MAP_TILE>@<x,y,z> (a flat viewer),
    /// vr (3D allowed), no3d (the session forbids 3D), ar (the space is an AR space), ui (a UI object selected), locked=<id> (another user
    /// holds that viewer), on, off, move=<x,y,z> (the tip moves there in steps), color=<r,g,b>.</summary>
    static void PenJob(string[] args) {
        DrawingScene();
        var popups = "";
        Transform tip = null;
        PelberiaDrawingImplementor pen = null;
        // Set once before any step; "vr" is then skipped in the loop.
        PelberiaStateManager.GetSingleton<PlatformState>().IsVR.Set(args.Contains("vr"));
        foreach (var step in args.Where(a => a != "vr")) {
            // Key is the text before the first '=', value the text after it; a step without '='
            // gets the whole step as both, so "on" becomes ("on", "on") and "board=a:Plane@1,0,0"
            // gives value "a:Plane@1,0,0".
            var (key, value) = (step.Split('=')[0], step.Split('=', 2)[^1]);
            // The pattern binds tighter than &&, so the pen is built lazily on the first on, move,
            // color or off step; board, lock and AR steps before it set up the room first.
            if (pen == null && key is "on" or "move" or "color" or "off") {
                pen = Pen(out tip);
                tip.position = V(Option(args, "tip") ?? "0,1,1");
                // One frame so the pen starts at the tip position before any activation.
                UnityHost.Frame();
            }
            switch (key) {
                case "board":
                    // Splitting on both ':' and '@' gives id, content type and position, e.g.
                    // "a:Plane@1,0,0" becomes ["a", "Plane", "1,0,0"].
                    var parts = value.Split(':', '@');
                    Board(parts[0], Enum.Parse<ContentType>(parts[1]), V(parts[2]));
                    break;
                case "no3d": Object.FindObjectOfType<SharedSessionStateManager>().State.ThreeDeeDrawingAllowed = false; break;
                case "ar": ContentSpaceManager.Instance.ActiveContentSpace.IsARSpace = true; break;
                case "ui":
                    var button = new GameObject("Button") { layer = LayerMask.NameToLayer("UI") };
                    EventSystem.current.SetSelectedGameObject(button);
                    break;
                // The lock names "7" as owner, so the viewer appears held by another user.
                case "locked": MultiplayerStateManager.Instance.SendViewerOwnerLock(value, "7"); break;
                case "on": pen.Activate(); break;
                case "off": pen.Deactivate(); break;
                case "move":
                    var from = tip.position;
                    // Ten frames at i/10 from 0.1 to 1.0 land exactly on the target; from 0,1,1 to
                    // 1,1,1 the tip moves 0.1 along x per frame.
                    for (int i = 1; i <= 10; i++) {
                        tip.position = Vector3.Lerp(from, V(value), i / 10f);
                        UnityHost.Frame();
                    }
                    break;
                case "color": pen.SetColor(C(value)); break;
            }
            UnityHost.Run(0.1f);
            var now = string.Join(" | ", PopupManager.Instance.GetComponentsInChildren<PelberiaPopup>().Select(p => p.Message));
            // Popups are printed only when their joined text changes; the assignment inside the
            // expression stores the new text.
            if (now != popups) {
                Console.WriteLine("  popups: " + ((popups = now) == "" ? "none" : now));
            }
            var drawings = Object.FindObjectsOfType<SimpleViewerRoot>();
            // Strokes are MeshFilters named "Stroke", locks are viewers with a non-null OwnerId,
            // and the pen colour is read from the "_BaseColor" of the renderer named "Pen Model".
            Console.WriteLine($"{step}: pen {(pen == null ? "none" : pen.IsActive ? "drawing" : "idle")}, strokes {Object.FindObjectsOfType<MeshFilter>().Count(f => f.name == "Stroke")}, drawing viewers "
                + $"[{string.Join(", ", drawings.Select(d => $"{d.UniqueID} under {d.transform.parent.name} with {d.GetComponentInChildren<DrawingState>().Items.Count} strokes"))}]"
                + $", locks [{string.Join(", ", Object.FindObjectsOfType<ViewerRoot>().Where(v => v.OwnerId != null).Select(v => v.UniqueID + ":" + v.OwnerId))}]"
                + (pen == null ? "" : $", pen colour {Object.FindObjectsOfType<MeshRenderer>().First(r => r.name == "Pen Model").sharedMaterial.GetColor("_BaseColor")}"));
        }
    }
}
