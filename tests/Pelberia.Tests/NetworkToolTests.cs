/*
 * Tests the laser pointer's beam, reticle, colour and orphan cleanup, the networked tool wrapper's
 * spawn and despawn cycle, and GameObjectBounds scaling. The constructor registers an inactive
 * "Pen" prefab with a PhotonView in the pool cache, which is the prefab every wrapper spawns. The
 * instance fields record the laser parts and what the wrapper's spawn and despawn listeners last
 * received.
 */
using BelvoTo.Pelberia.Shared.Tools;
using Photon.Pun;
using UnityEngine;
using Xunit;
using static Photon.Pun.PhotonHost;
using static UnityEngine.UnityHost;

namespace Pelberia.Tests {
    public class NetworkToolTests : Scene {
        Transform _beam, _reticle;
        GameObject _graphics, _tool, _gone;
        int _spawns;

        public NetworkToolTests() {
            StartApp();
            (PhotonNetwork.PrefabPool.ResourceCache["Pen"] = new GameObject("Pen", typeof(PhotonView))).SetActive(false);
        }

        /// <summary>
        /// A unit cube's faces lie 0.5 from its centre, so localPosition z = near + 0.5 puts the
        /// near face at near. The default -0.5 centres it on the parent.
        /// </summary>
        static Transform Cube(Transform parent, int layer = 9, float near = -0.5f) {
            var t = GameObject.CreatePrimitive(PrimitiveType.Cube).transform;
            t.gameObject.layer = layer;
            t.SetParent(parent, false);
            t.localPosition = new Vector3(0, 0, near + 0.5f);
            return t;
        }

        static void Join() {
            PhotonNetwork.ConnectUsingSettings();
            PhotonNetwork.JoinOrCreateRoom("Lab", new(), null);
        }

        LaserPointerVisuals Laser() {
            var go = new GameObject("Laser", typeof(PhotonView));
            go.SetActive(false);
            var laser = go.AddComponent<LaserPointerVisuals>();
            (_beam, _reticle) = (Cube(go.transform, 0), Cube(null, 0));
            Serialize(laser, ("_layerMask", (LayerMask)(1 << 9)), ("_pointerOrigin", go.transform), ("_graphicChild", _beam),
                ("_reticle", _reticle), ("_ownerColor", new Color(0, 0, 1, 0.6f)));
            go.SetActive(true);
            laser.SetBeamActive(true);
            return laser;
        }

        /// <summary>
        /// Checks a beam 0.02 thick of the given length and a uniform reticle scale.
        /// </summary>
        void Beam(float length, float reticleScale) {
            Frame();
            Near(new Vector3(0.02f, 0.02f, length), _beam.localScale);
            Near(Vector3.one * reticleScale, _reticle.localScale);
        }

        [Fact]
        public void Laser_BeamToTheHitOnItsLayer_ReticleThere() {
            Laser();
            // The layer-0 cube at 0.1 is ignored. The layer-9 face at 0.5 is hit, giving a beam of
            // 0.5 and a reticle of scale 0.5 facing forward.
            Cube(null, 0, 0.1f);
            Cube(null, near: 0.5f);
            Beam(0.5f, 0.5f);
            Near(new Vector3(0, 0, 0.5f), _reticle.position);
            Near(Vector3.forward, _reticle.forward);
        }

        [Fact]
        public void Laser_ScaleClamped_MissReaches100_ColourKeepsAlpha_OffStops() {
            var laser = Laser();
            Cube(null, near: 0.2f);
            // A hit at 0.2 still gives a reticle scale of 0.3, so there is a lower limit.
            Beam(0.2f, 0.3f);
            laser.transform.rotation = Quaternion.Euler(0, 180, 0);
            // Turned away, the ray misses: the beam reaches 100, the reticle sits at (0,0,-100)
            // and its scale stays 1.
            Beam(100, 1);
            Near(new Vector3(0, 0, -100), _reticle.position);
            // An opaque red is applied with the original alpha 0.6 kept, on both the colour and
            // _BaseColor.
            laser.SetBeamColor(new Color(1, 0, 0));
            var (beam, red) = (_beam.GetComponent<Renderer>().material, new Color(1, 0, 0, 0.6f));
            Assert.Equal((red, red, red), (beam.color, beam.GetColor("_BaseColor"), _reticle.GetComponent<Renderer>().material.color));
            // Switching off hides beam and reticle and returns the reticle scale to one.
            laser.SetBeamActive(false);
            laser.transform.rotation = Quaternion.identity;
            Frame();
            Near(Vector3.one, _reticle.localScale);
            Assert.Equal((false, false), (_beam.gameObject.activeSelf, _reticle.gameObject.activeSelf));
        }

        [Fact]
        public void Laser_OnlyTheMasterDestroysOneWhoseOwnerLeft() {
            // The host opens the room, so the local client joins as a non-master.
            OpenRoom("Lab", 0, null, "Host");
            Join();
            var ann = AddPlayer("Ann");
            LaserPointerVisuals anns = Laser(), mine = Laser();
            SetOwner(ann, anns.GetComponent<PhotonView>());
            mine.GetComponent<PhotonView>().RequestOwnership();
            Frame();
            RemovePlayer(ann);
            Frame();
            // When Ann leaves, her laser survives while the local client is not master.
            Assert.True(anns);
            // Once the master is removed, Ann's laser is destroyed and the local one stays.
            RemovePlayer(PhotonNetwork.MasterClient);
            Frame();
            Assert.Equal((false, true), ((bool)anns, (bool)mine));
        }

        NetworkedToolWrapper Wrapper(Transform hand, bool delayed = false) {
            _graphics = new GameObject("Graphics");
            var pen = LoadComponent<NetworkedToolWrapper>("Wrapper", hand, ("_networkPrefab", "Pen"), ("graphicsObject", _graphics),
                ("SpawnDelayed", delayed), ("_useCurrentPositionAndRotaionWhenSpawning", delayed));
            // Each spawn stores the tool and raises the count, and each despawn records the
            // removed tool.
            pen.AddSpawnEventListener(t => (_tool, _spawns) = (t, _spawns + 1));
            pen.AddDespawnEventListener(t => _gone = t);
            return pen;
        }

        [Fact]
        public void Tool_SpawnsInTheRoom_HidesGraphics_Follows_DespawnShowsThem() {
            var hand = new GameObject("Hand").transform;
            hand.localScale = new Vector3(2, 2, 2);
            var pen = Wrapper(hand);
            pen.transform.localPosition = Vector3.forward;
            Frame();
            // Nothing spawns before a room is joined.
            Assert.Null(_tool);
            Join();
            // The wrapper sits one unit forward of a hand scaled 2 and yawed 90°, so the tool
            // lands at (2,0,0) facing +x with scale 2.
            hand.rotation = Quaternion.Euler(0, 90, 0);
            Frame();
            var t = _tool.transform;
            Assert.False(_graphics.activeSelf);
            Near(new Vector3(2, 0, 0), t.position);
            Near(Vector3.right, t.forward);
            Near(new Vector3(2, 2, 2), t.localScale);
            pen.Despawn();
            Frame();
            // Despawning reports the tool, destroys it after a frame and shows the graphics again.
            Assert.Same(t.gameObject, _gone);
            Assert.Equal((true, false), (_graphics.activeSelf, (bool)t));
            pen.Spawn();
            Assert.Equal(2, _spawns);
            // A tool destroyed from outside can be spawned again. After a second destroy, Despawn
            // still restores the graphics, with 3 spawns in total.
            Object.Destroy(_tool);
            Frame();
            pen.Spawn();
            Object.Destroy(_tool);
            Frame();
            pen.Despawn();
            Assert.Equal((3, true), (_spawns, _graphics.activeSelf));
        }

        [Fact]
        public void Tool_DelayedSpawnsOnceAtItsPose_DestroyTakesARemoteOwnedOneBack() {
            Join();
            var pen = Wrapper(null, true);
            pen.transform.position = new Vector3(1, 2, 3);
            Frame();
            // With delayed spawning nothing appears until Spawn. The second Spawn adds no tool,
            // and the tool takes the wrapper's pose.
            Assert.Null(_tool);
            pen.Spawn();
            pen.Spawn();
            Assert.Equal((1, pen.transform.position), (_spawns, _tool.transform.position));
            var view = _tool.GetComponent<PhotonView>();
            SetOwner(AddPlayer("Ann"), view);
            Frame();
            // Destroying the wrapper while Ann owns the tool first requests ownership back, then
            // removes the tool and shows the graphics.
            Object.Destroy(pen.gameObject);
            Frame();
            Assert.Contains($"Ownership of view {view.ViewID} requested", Log.ToString());
            Assert.Equal((false, true), ((bool)_tool, _graphics.activeSelf));
        }

        [Fact]
        public void Bounds_ScaledByLossyScale_RotationIgnored() {
            var parent = new GameObject("Parent").transform;
            parent.localScale = new Vector3(2, 3, 4);
            parent.rotation = Quaternion.Euler(0, 90, 0);
            // Local centre (1,1,1) times scale (2,3,4) is (2,3,4), and size (1,2,3) becomes
            // (2,6,12). The 90° yaw does not swap axes.
            var box = LoadComponent<GameObjectBounds>("Box", parent, ("_localBounds", new Bounds(Vector3.one, new Vector3(1, 2, 3))));
            Near(new Vector3(2, 3, 4), box.bounds.center);
            Near(new Vector3(2, 6, 12), box.bounds.size);
        }
    }
}
