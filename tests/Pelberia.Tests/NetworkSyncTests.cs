/*
 * Tests pose synchronization in a content space that is moved and turned, using PhotonHost to
 * create rooms, players, ownership and serialized packets. PhotonTransformController and the
 * player objects send poses in space-local coordinates and place received ones back in the current
 * space. AutoCleanupPhotonView objects are destroyed by the master when their owner leaves. Every
 * case starts from the app and space set up in the constructor.
 */
using BelvoTo.ContentSystem;
using BelvoTo.ContentSystem.Viewers;
using BelvoTo.Multiplayer.PlayerHandling;
using Pelberia.Common.Multiplayer;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using Xunit;

namespace Pelberia.Tests {
    public class NetworkSyncTests : Scene {
        readonly Transform _space;

        // The active space at (2,0,0), turned 90° about y: local (a,b,c) is world (2+c, b, -a).
        public NetworkSyncTests() {
            StartApp();
            var space = new GameObject("Space").AddComponent<ContentSpace>();
            _space = space.transform;
            _space.position = new Vector3(2, 0, 0);
            _space.rotation = Quaternion.Euler(0, 90, 0);
            ContentSpaceManager.Instance.ActivateContentSpace(space);
        }

        /// <summary>
        /// With remoteMaster the host opens the room first, so the local client joins as a
        /// non-master. Otherwise it creates the room and is master.
        /// </summary>
        static void Room(bool remoteMaster) {
            if (remoteMaster) {
                PhotonHost.OpenRoom("Sync", 0, null, "Host");
            }
            PhotonNetwork.ConnectUsingSettings();
            PhotonNetwork.JoinOrCreateRoom("Sync", new RoomOptions(), null);
            UnityHost.Run(0.1f);
        }

        static void Step(System.Action action) {
            action();
            UnityHost.Run(0.1f);
        }

        static PhotonTransformController Viewer(Transform parent = null, bool environment = false, bool flag = true) {
            // The object stays inactive until its fields are serialized, so the components see
            // those values when it is enabled.
            var go = new GameObject("Viewer");
            go.SetActive(false);
            go.transform.SetParent(parent, false);
            go.AddComponent<CommonViewerRoot>().IsEnvironmentViewer = environment;
            var sync = go.AddComponent<PhotonTransformController>();
            UnityHost.Serialize(sync, ("_disableNetworkIfViewerIsChild", flag),
                ("_holderClientID", new PhotonTransformViewHolderClientIDModel { SynchronizeEnabled = true }));
            go.SetActive(true);
            return sync;
        }

        static object[] Sent(Component c) => PhotonHost.Serialized(c.GetComponent<PhotonView>());

        [Fact]
        public void TransformSync_OwnerSendsPoseInContentSpace() {
            Room(false);
            var sync = Viewer();
            sync.HolderClientIDControl.SetHolderClientID(5);
            // World (2,1,3) is local (-3,1,0), and a world yaw of 135° is a local 45°.
            sync.transform.position = new Vector3(2, 1, 3);
            sync.transform.rotation = Quaternion.Euler(0, 135, 0);
            UnityHost.Run(0.2f);
            var sent = Sent(sync);
            // A full packet is [flag, position, rotation, holder id], so 4 values, true and holder
            // 5.
            Assert.Equal((4, true, 5), (sent.Length, sent[0], sent[3]));
            Near(new Vector3(-3, 1, 0), (Vector3)sent[1]);
            Assert.Equal(45f, ((Quaternion)sent[2]).eulerAngles.y, 2);
        }

        [Fact]
        public void TransformSync_RemoteSnaps_FollowsInSpace_Teleports_IgnoresFalse() {
            Room(true);
            var sync = Viewer();
            var (go, view, ann) = (sync.transform, sync.GetComponent<PhotonView>(), PhotonHost.AddPlayer("Ann"));
            Step(() => PhotonHost.SetOwner(ann, view));
            void Packet(float seconds, Vector3 expected, params object[] values) {
                PhotonHost.Serialize(ann, view, values);
                UnityHost.Run(seconds);
                Near(expected, go.position);
            }
            // Local (1,0,0) is world (2,0,-1), and local yaw 30° is world 120°. The first packet
            // snaps straight there.
            Packet(0.02f, new Vector3(2, 0, -1), true, Vector3.right, Quaternion.Euler(0, 30, 0), 4);
            Assert.Equal((120, 4), ((int)System.Math.Round(go.rotation.eulerAngles.y), sync.HolderClientIDControl.GetHolderClientID()));
            // Local (1,0,1) is world (3,0,-1). After 0.05 s x lies between 2.1 and 2.9, so the
            // object moves smoothly rather than jumping.
            PhotonHost.Serialize(ann, view, true, new Vector3(1, 0, 1), Quaternion.identity, 4);
            UnityHost.Run(0.05f);
            Assert.InRange(go.position.x, 2.1f, 2.9f);
            UnityHost.Run(0.1f);
            // Raising the space by 1 with a false packet keeps the old local pose, so the object
            // follows to (3,1,-1).
            _space.position += Vector3.up;
            Packet(0.1f, new Vector3(3, 1, -1), false);
            // Local (0,0,9) in the raised space is world (11,1,0), reached within 0.04 s, so a
            // jump this large is not smoothed.
            Packet(0.04f, new Vector3(11, 1, 0), true, new Vector3(0, 0, 9), Quaternion.identity, 4);
        }

        [Fact]
        public void TransformSync_NestedOrEnvironmentViewerSendsFalse_UntilUnnestedOrNoLonger() {
            Room(false);
            var outer = Viewer().transform;
            var (nested, flagOff, environment) = (Viewer(outer), Viewer(outer, flag: false), Viewer(environment: true));
            UnityHost.Run(0.2f);
            // Nested and environment viewers send a single value and the environment one is
            // disabled, while a nested viewer whose flag is off still sends true.
            Assert.Equal((1, 1, false, true), (Sent(nested).Length, Sent(environment).Length, environment.enabled, Sent(flagOff)[0]));
            // Unnesting, clearing the environment flag and re-enabling bring both back to full
            // 4-value packets.
            nested.transform.SetParent(null, true);
            environment.GetComponent<CommonViewerRoot>().IsEnvironmentViewer = false;
            environment.enabled = true;
            UnityHost.Run(0.2f);
            Assert.Equal((4, 4), (Sent(nested).Length, Sent(environment).Length));
        }

        static GameObject OwnedBy(Player owner) {
            var go = UnityHost.LoadComponent<AutoCleanupPhotonView>("Shared").gameObject;
            Step(() => PhotonHost.SetOwner(owner, go.GetComponent<PhotonView>()));
            return go;
        }

        [Fact]
        public void OrphanCleanup_MasterDestroysWhenOwnerLeaves() {
            Room(false);
            var ann = PhotonHost.AddPlayer("Ann");
            var go = OwnedBy(ann);
            Step(() => PhotonHost.RemovePlayer(ann));
            // As master, the local client destroys the object once its owner Ann leaves, and logs
            // it.
            Assert.True(go == null);
            Assert.Contains("politely destroying", Log.ToString());
        }

        [Fact]
        public void OrphanCleanup_OthersLeave_NonMaster_ToMasterNotRecorded() {
            Room(false);
            var (ann, bob) = (PhotonHost.AddPlayer("Ann"), PhotonHost.AddPlayer("Bob"));
            var go = OwnedBy(ann);
            var view = go.GetComponent<PhotonView>();
            // The local client takes ownership. Bob leaving keeps the object, while Ann leaving
            // still removes it.
            Step(view.RequestOwnership);
            Step(() => PhotonHost.RemovePlayer(bob));
            Assert.True(go != null && view.IsMine);
            Step(() => PhotonHost.RemovePlayer(ann));
            Assert.True(go == null);

            // Resets both hosts and rejoins as a non-master. There Ann leaving does not destroy
            // her object.
            UnityHost.Reset();
            PhotonHost.Reset();
            Room(true);
            go = OwnedBy(ann = PhotonHost.AddPlayer("Ann"));
            Step(() => PhotonHost.RemovePlayer(ann));
            Assert.True(go != null);
        }

        [Fact]
        public void SpaceConverters_PlayersSendAndReceivePosesInTheActiveSpace() {
            // Player prefabs are registered before joining so that player objects exist for both
            // clients.
            Program.PlayerPrefabs();
            Room(false);
            var ann = PhotonHost.AddPlayer("Ann");
            UnityHost.Run(0.1f);
            var me = Program.PlayerObject(PhotonNetwork.LocalPlayer);
            // World (2,1,3) is sent as local (-3,1,0). The identity world rotation is sent as
            // local yaw 270°, that is -90°.
            me.transform.position = new Vector3(2, 1, 3);
            UnityHost.Run(0.1f);
            var sent = PhotonHost.Serialized(me.GetComponent<PhotonView>());
            Near(new Vector3(-3, 1, 0), (Vector3)sent[0]);
            Assert.Equal(270f, ((Quaternion)sent[1]).eulerAngles.y, 2);
            // With the space moved to the origin but still turned, Ann's replayed local (-3,1,0)
            // maps to world (0,1,3).
            _space.position = Vector3.zero;
            PhotonHost.Serialize(ann, Program.PlayerObject(ann).GetComponent<PhotonView>(), sent);
            UnityHost.Frame();
            Near(new Vector3(0, 1, 3), Program.PlayerObject(ann).transform.position);
        }
    }
}
