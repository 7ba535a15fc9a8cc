/*
 * Drives the drawing feature through a simulated frame loop: saved and unsaved drawing content is
 * loaded into viewers, strokes are serialized and migrated, a pen is refused in various setups,
 * and strokes are placed on boards or in free space. Each test first calls Start, which resets
 * UnityHost, starts the app and builds the drawing scene, before any viewer or pen is created.
 * Strokes are synthetic and identified only by their point count. Pen positions change through
 * Move, which advances one frame per step so the pen sees a continuous path.
 */
using System.IO;
using System.Linq;
using Backend;
using BelvoTo.ContentSystem;
using BelvoTo.ContentSystem.DataManagement;
using BelvoTo.ContentSystem.Drawing;
using BelvoTo.ContentSystem.Viewers;
using BelvoTo.DrawingSynchronization;
using BelvoTo.InternalBackend;
using Pelberia.Common.Multiplayer;
using Pelberia.Modules.PopupSystem;
using Pelberia.PelberiaAppState;
using Photon.Pun;
using UnityEngine;
using UnityEngine.EventSystems;
using Xunit;
using static Pelberia.StateManager.PelberiaStateManager;

namespace Pelberia.Tests {
    public class DrawingTests : Scene {
        /// <summary>
        /// Points are spaced 0.01 apart along x, with one identity rotation per point, so both
        /// lists have the same length. Tests identify a stroke by its point count alone: Stroke(3)
        /// and Stroke(4) read back as "3,4".
        /// </summary>
        static DrawingItem Stroke(int points) =>
            new DrawingItem { Points = Enumerable.Range(0, points).Select(i => new Vector3(i * 0.01f, 0, 0)).ToList(), Rotations = Enumerable.Repeat(Quaternion.identity, points).ToList() };

        /// <summary>
        /// Joins the messages of every popup under PopupManager with ';'. An empty string means no
        /// popup was shown, and a single message with no ';' means it was shown once.
        /// </summary>
        static string Popups => string.Join(";", PopupManager.Instance.GetComponentsInChildren<PelberiaPopup>().Select(p => p.Message));

        /// <summary>
        /// IsVR is set after StartApp, so the singleton exists, and before Program.DrawingScene
        /// runs.
        /// </summary>
        static void Start(bool vr = false) {
            UnityHost.Reset(); // the loop's context in place of xunit's
            StartApp();
            GetSingleton<PlatformState>().IsVR.Set(vr);
            Program.DrawingScene();
        }

        static SimpleViewerRoot Drawing(ContentSetup content) {
            // The id comes from the content's hash, so two viewers introduced in one test get
            // different ids.
            var setup = new DrawingViewerSetup { UniqueId = "d" + content.GetHashCode() };
            setup.ContentSetups.Add(content);
            var root = (SimpleViewerRoot)ContentSpaceManager.Instance.ActiveContentSpace.IntroduceContentViewer(setup);
            // Returns as soon as the state holds strokes. For content with no File the condition
            // is true at once, so callers must run more frames themselves.
            UnityHost.RunUntil(() => root.GetComponentInChildren<DrawingState>().Items.Count > 0 || content.File == null, 60);
            return root;
        }

        [Fact]
        public void DrawingViewer_TakesTheNewerSavedFile_ElseTheUnsavedStrokes_RepacksOnlyChanges_AndIsDestroyedOnAMissingCache() {
            // Writes a saved file at revision 2 holding strokes of 3 and 4 points, for the
            // BackendServer to serve from this folder.
            var data = Directory.CreateTempSubdirectory().FullName;
            Directory.CreateDirectory(data + "/files/saved");
            File.WriteAllBytes(data + "/files/saved/2", SavedDrawingState.Serialize(new[] { Stroke(3), Stroke(4) }.ToList(), 2));
            using var server = new BackendServer(data);
            Start();
            ContentSpaceManager.Instance.Loader = new LoadingSystem(new StorageManager(server.Address));
            // Saved revision 2 is newer than the unsaved revision 1 (one 9-point stroke), so the
            // viewer is expected to show the saved strokes.
            var content = new ContentSetup { ContentType = ContentType.Drawing, File = new BackendFileInfo { id = "saved", fileName = "saved.drawing", revision = 2 },
                UnsavedBytes = SavedDrawingState.Serialize(new[] { Stroke(9) }.ToList(), 1), UnsavedRevision = 1 };
            var saved = Drawing(content);
            var state = saved.GetComponentInChildren<DrawingState>();
            // Expected values: point counts "3,4", state revision 2, UnsavedRevision raised from 1
            // to 2, and two MeshRenderers, one per stroke.
            Assert.Equal(("3,4", 2L, 2L, 2), (string.Join(",", state.Items.Select(i => i.Points.Count)), state.Revision, content.UnsavedRevision, saved.GetComponentsInChildren<MeshRenderer>().Length));
            var viewer = saved.GetComponentInChildren<DrawingViewer>();
            // With no change since loading, asking for the setup must keep the very same
            // UnsavedBytes array, so nothing is repacked.
            var bytes = content.UnsavedBytes;
            Assert.IsType<DrawingViewerSetup>(viewer.GetSpecificContentViewerSetup());
            Assert.Same(bytes, content.UnsavedBytes);
            // After a 5-point stroke is added, the next setup call repacks three strokes and
            // raises the revision from 2 to 3.
            state.AddItem(Stroke(5));
            viewer.GetSpecificContentViewerSetup();
            Assert.Equal(3, SavedDrawingState.Deserialize(content.UnsavedBytes).GetState().Count);
            Assert.Equal(3L, content.UnsavedRevision);

            // This content is unsaved only: there is no File, so Drawing returns at once and the
            // 0.1 s run lets the single 2-point stroke appear.
            var unsaved = Drawing(new ContentSetup { ContentType = ContentType.Drawing, UnsavedBytes = SavedDrawingState.Serialize(new[] { Stroke(2) }.ToList(), 1), UnsavedRevision = 1 });
            UnityHost.Run(0.1f);
            Assert.Equal(2, unsaved.GetComponentInChildren<DrawingState>().Items.Single().Points.Count);
            string error = null;
            // A cache path that does not exist must reach the error callback with exactly this
            // text, including the path.
            unsaved.GetComponentInChildren<DrawingViewer>().LoadContent(new ContentSetup { SavedRevision = 9, CachePath = data + "/gone" }, null, e => error = e.ToString());
            Assert.Equal($"Invalid_Response: Could not read drawing data from {data}/gone", error);
            // The destruction shows only after a frame; after that, Unity's bool conversion of the
            // destroyed root is false.
            unsaved.GetComponentInChildren<DrawingViewer>().DestroyViewer();
            UnityHost.Frame();
            Assert.False(unsaved);
        }

        [Fact]
        public void SavedState_RoundTripsStrokesAndRevision_AndOldStrokesMigrateWithARevisionBump() {
            // The second stroke is marked Version 1 and has two points and no rotations. The whole
            // set is serialized at revision 4.
            var bytes = SavedDrawingState.Serialize(new[] { Stroke(3), new DrawingItem { Version = 1, Points = { Vector3.zero, Vector3.one } } }.ToList(), 4);
            var state = SavedDrawingState.Deserialize(bytes);
            var strokes = state.GetState();
            // Reading back adds one rotation per point to the old stroke (2 for 2 points) and
            // bumps the revision from 4 to 5, which is also logged.
            Assert.Equal(("3,2", 5L, "3,2"), (string.Join(",", strokes.Select(s => s.Points.Count)), state.Revision, string.Join(",", strokes.Select(s => s.Rotations.Count))));
            Assert.Contains("Migrated drawing to version: 5", Log.ToString());
        }

        /// <summary>
        /// Moves in ten equal steps with one frame each. From (0,1,1) to (0.3,1.1,1), each step
        /// adds 0.03 to x and 0.01 to y.
        /// </summary>
        static void Move(Transform tip, Vector3 to) {
            var from = tip.position;
            for (int i = 1; i <= 10; i++) {
                tip.position = from + (to - from) * (i / 10f);
                UnityHost.Frame();
            }
        }

        /// <summary>
        /// A frame runs after placing the tip, so the pen's position is registered before any
        /// Activate.
        /// </summary>
        static PelberiaDrawingImplementor Pen(Vector3 at, out Transform tip) {
            var pen = Program.Pen(out tip);
            tip.position = at;
            UnityHost.Frame();
            return pen;
        }

        /// <summary>
        /// Each case gives VR mode, cause, tip position "x,y,z" and expected popup text, where ""
        /// means no popup. The boards sit at z = 1, so z = 3 is in free space, z = 1 is on the
        /// board and 1.05 is 5 cm in front of it.
        /// </summary>
        [Theory]
        [InlineData(false, "", "0,1,3", "PC can only draw on 2D viewers")]
        [InlineData(true, "no3d", "0,1,3", "3D drawing not allowed")]
        [InlineData(true, "ar", "0,1,3", "3D drawing not supported in AR spaces")]
        [InlineData(true, "ui", "0,1,3", "")]
        [InlineData(false, "IOT", "0,1,1.05", "You can't draw on IoT dashboards")]
        [InlineData(false, "IOT", "0,1,1", "You can't draw on IoT dashboards")]
        [InlineData(false, "UNITY_MODEL", "0,1,1.05", "You can't draw on 3D models")]
        [InlineData(false, "GOOGLE_MAP_TILE", "0,1,1.05", "You can't draw on portals")]
        [InlineData(false, "locked", "0,1,1", "This Viewer is locked")]
        public void Pen_IsRefused_WithItsPopupShownOnce(bool vr, string cause, string at, string popup) {
            Start(vr);
            // Only the board causes create board "b" at (0,1,1). The locked case uses a plain
            // plane board.
            if (cause is "IOT" or "UNITY_MODEL" or "GOOGLE_MAP_TILE" or "locked") {
                Program.Board("b", cause == "locked" ? ContentType.Plane : System.Enum.Parse<ContentType>(cause), new Vector3(0, 1, 1));
            }
            if (cause == "locked") {
                // Another owner id "7" holds the viewer lock.
                MultiplayerStateManager.Instance.SendViewerOwnerLock("b", "7");
            }
            if (cause == "no3d") {
                Object.FindObjectOfType<SharedSessionStateManager>().State.ThreeDeeDrawingAllowed = false;
            }
            if (cause == "ar") {
                ContentSpaceManager.Instance.ActiveContentSpace.IsARSpace = true;
            }
            if (cause == "ui") {
                // Selecting a UI-layer object refuses the pen without any popup, which is why this
                // case expects "".
                EventSystem.current.SetSelectedGameObject(new GameObject("Button") { layer = LayerMask.NameToLayer("UI") });
            }
            var xyz = at.Split(',').Select(float.Parse).ToArray();
            var pen = Pen(new Vector3(xyz[0], xyz[1], xyz[2]), out _);
            // Activate is called twice to check that the popup appears only once.
            pen.Activate();
            pen.Activate();
            UnityHost.Run(0.1f);
            // In every case the pen stays inactive.
            Assert.Equal((false, popup), (pen.IsActive, Popups));
        }

        [Fact]
        public void Strokes_On2DContentGoUnderItsDrawingViewerHoldingItsLock_3DStrokesGetTheirOwn_AndColoursReachEverything() {
            Start(vr: true);
            var board = Program.Board("b", ContentType.Plane, new Vector3(0, 1, 1));
            var iot = Program.Board("i", ContentType.IOT, new Vector3(1, 1, 1));
            var pen = Pen(new Vector3(0, 1, 1), out var tip);
            pen.Activate();
            // Drawing onto the board creates a SimpleViewerRoot under it and sets board.OwnerId to
            // the local actor number while the stroke is drawn.
            Move(tip, new Vector3(0.3f, 1.1f, 1));
            var drawing = board.GetComponentInChildren<SimpleViewerRoot>();
            Assert.Equal((true, PhotonNetwork.LocalPlayer.ActorNumber.ToString()), (drawing != null, board.OwnerId));
            Move(tip, new Vector3(1, 1.1f, 1)); // on to the IoT dashboard: the stroke ends at its edge
            pen.Deactivate();
            Move(tip, new Vector3(0.3f, 1.2f, 1));
            // After Deactivate the lock is gone (OwnerId null), the board holds one stroke, and
            // the IoT dashboard got no drawing viewer.
            Assert.Equal(((string)null, 1, null), (board.OwnerId, drawing.GetComponentInChildren<DrawingState>().Items.Count, iot.GetComponentInChildren<SimpleViewerRoot>()));
            pen.Activate();
            Move(tip, new Vector3(0f, 1.2f, 1));
            pen.Deactivate();
            // A second stroke on the same board reuses the same viewer, which now holds 2 strokes.
            Assert.Equal((drawing, 2), (board.GetComponentInChildren<SimpleViewerRoot>(), drawing.GetComponentInChildren<DrawingState>().Items.Count));

            // At z = 3 no board is near, so the stroke gets its own viewer parented directly to
            // the active content space.
            Move(tip, new Vector3(0, 1, 3));
            pen.Activate();
            Move(tip, new Vector3(0.2f, 1.2f, 3));
            pen.Deactivate();
            var free = Object.FindObjectsOfType<SimpleViewerRoot>().Single(d => d != drawing);
            Assert.Equal((ContentSpaceManager.Instance.ActiveContentSpace.transform, 1), (free.transform.parent, free.GetComponentInChildren<DrawingState>().Items.Count));
            Assert.True(free.GetComponentInChildren<DrawingState>().Items[0].Circle);

            pen.SetColor(Color.blue);
            pen.Activate();
            Move(tip, new Vector3(0.4f, 1.4f, 3));
            pen.Deactivate();
            // Collects the colour of every renderer named "Stroke". The three earlier strokes stay
            // red, and only the one drawn after SetColor is blue.
            var strokes = Object.FindObjectsOfType<MeshRenderer>().Where(r => r.name == "Stroke").Select(r => r.sharedMaterial.GetColor("_BaseColor")).ToList();
            Assert.Equal((3, 1), (strokes.Count(c => c.Equals(Color.red)), strokes.Count(c => c.Equals(Color.blue)))); // each in the colour it was drawn in
            // SetColor also recolours the pen model and the drawing indicator.
            Assert.Equal((Color.blue, Color.blue), (Object.FindObjectsOfType<MeshRenderer>().First(r => r.name == "Pen Model").sharedMaterial.GetColor("_BaseColor"),
                Object.FindObjectsOfType<MeshRenderer>().First(r => r.name == "Drawing Indicator").sharedMaterial.GetColor("_BaseColor")));
        }
    }
}
