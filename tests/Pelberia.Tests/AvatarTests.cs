/*
 * Tests avatar behaviour end to end: each test writes avatar items as info and model files into a
 * temporary folder, serves them from a BackendServer, starts the app against it, then checks what
 * the avatar builds, hides, fades and places. Start must run first, since it resets the frame loop
 * and writes the base items. Wear and Pose then change the avatar and advance frames until the
 * result can be asserted. The remote tests join a room through PhotonHost and store the joined
 * player's avatar in the same _avatar field that Find, Base and Wear use.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Backend;
using BelvoTo.ContentSystem;
using BelvoTo.Multiplayer.PlayerHandling;
using BelvoTo.VRVoiceConnector;
using ExitGames.Client.Photon;
using Pelberia.Common.Multiplayer;
using Pelberia.Common.Multiplayer.Avatars;
using Pelberia.Modules.PopupSystem;
using Pelberia.PelberiaAppState;
using Pelberia.PelberiaAppState.Avatars;
using Photon.Pun;
using Photon.Voice.Unity;
using UnityEngine;
using VRMeetingRoom.Avatar;
using Xunit;
using static Pelberia.Common.Multiplayer.Avatars.PelberiaAvatar;
using static Pelberia.StateManager.PelberiaStateManager;

namespace Pelberia.Tests {
    public class AvatarTests : Scene {
        /// <summary>
        /// Each test instance gets its own fresh temporary folder. Item writes the backend's info
        /// and file trees into it, and Start's BackendServer serves from it.
        /// </summary>
        readonly string _data = Directory.CreateTempSubdirectory().FullName;
        BackendServer _server;
        PelberiaAvatar _avatar;

        static Vector3 V(float x, float y, float z) => new Vector3(x, y, z);
        /// <summary>
        /// Searches the current _avatar's whole hierarchy, inactive nodes included, and gives null
        /// when no node has that name, which several asserts rely on.
        /// </summary>
        Transform Find(string name) => _avatar.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == name);
        /// <summary>
        /// Reads _BaseColor from the named node's shared material; the colour and fade asserts
        /// compare its RGB and its alpha.
        /// </summary>
        Color Base(string name) => Find(name).GetComponent<Renderer>().sharedMaterial.GetColor("_BaseColor");
        static string Popups => string.Join<PelberiaPopup>(";", PopupManager.Instance.GetComponentsInChildren<PelberiaPopup>());

        /// <summary>An item whose model hangs the node under the rig bone of the parent's name, or skins it to bones.</summary>
        void Item(string id, string tags, string parent, string node = null, string bones = null) {
            // The info names revision 1, matching the model stored at files/<id>/1. Tags are
            // spliced into the array as given, so callers pass quoted, comma-separated entries.
            Directory.CreateDirectory($"{_data}/info");
            Directory.CreateDirectory($"{_data}/files/{id}");
            File.WriteAllText($"{_data}/info/{id}", $"{{'id':'{id}','fileName':'{id}.model','revision':1,'tags':[{tags}]}}");
            // Doubled braces are literal braces. Without bones, the model runs root, then the
            // parent-named node, then the item node (node or id), 0.1 up and 0.1 in size. With
            // bones, it is a Hips-Spine chain beside an id-named node listing those bones.
            File.WriteAllText($"{_data}/files/{id}/1", bones == null
                ? $"{{'name':'{id}','children':[{{'name':'{parent}','children':[{{'name':'{node ?? id}','position':{{'y':0.1}},'size':{{'x':0.1,'y':0.1,'z':0.1}}}}]}}]}}"
                : $"{{'name':'{id}','children':[{{'name':'Hips','children':[{{'name':'Spine'}}]}},{{'name':'{id}','bones':[{bones}]}}]}}");
        }

        PelberiaAvatar Start(bool avatar = true) {
            UnityHost.Reset(); // the loop's context in place of xunit's
            // Each base item covers one case: beard also has the chin tag, mask has the visual
            // tag, shirt is skinned to Spine, and odd has a category the others lack.
            Item("hair", "'|milarex|avatar|hair'", "Head");
            Item("beard", "'|milarex|avatar|beard','|milarex|avatarchin'", "Head");
            Item("mask", "'|milarex|avatar|facemasks','|milarex|avatarvisual'", "Head");
            Item("shirt", "'|milarex|avatar|shirts'", null, bones: "'Spine'");
            Item("odd", "'|milarex|avatar|wings'", "Head");
            _server = new BackendServer(_data);
            StartApp(("_backendAddress", _server.Address));
            if (avatar) {
                _avatar = Program.BuildAvatar();
                _avatar.Initialize(PelberiaAvatarManager.Instance);
            }
            return _avatar;
        }

        void Wear(Action update) {
            update();
            // Fails the test unless LoadState reaches Ready within the limit.
            Assert.True(UnityHost.RunUntil(() => _avatar.State.LoadState.Value == LoadingState.Ready, 60));
        }

        public override void Dispose() {
            _server?.Dispose();
            base.Dispose();
        }

        [Fact]
        public void Rig_RegistersGray_WithHandsAtTheLocalOffsets_ThenTheRemoteOnes() {
            var avatar = Start();
            // Right after Start, the avatar is the only one registered, is still Loading and wears
            // the default Gray body material.
            Assert.Equal((1, LoadingState.Loading, "Gray"), (PelberiaAvatarManager.Instance.Avatars.Count, avatar.State.LoadState.Value, Find("Body").GetComponent<Renderer>().sharedMaterial.name));
            // The left hand hangs under its tracker, and its visuals are mirrored by an x scale of
            // -1 against the right hand's 1.
            Assert.Equal((avatar.LeftHandTrackerObject.transform, -1f, 1f), (avatar.LeftHand.transform.parent, avatar.LeftHand.AvatarHandVisuals.transform.localScale.x, avatar.RightHand.AvatarHandVisuals.transform.localScale.x));
            Near(V(0, 0, -0.07f), avatar.LeftHand.transform.localPosition);
            // Turning remote moves the hands from the local (0, 0, -0.07) to 0.01 outward and 0.03
            // lower.
            avatar.SetIsLocal(false);
            Near(V(-0.01f, -0.03f, -0.07f), avatar.LeftHand.transform.localPosition);
            Near(V(0.01f, -0.03f, -0.07f), avatar.RightHand.transform.localPosition);
        }

        [Fact]
        public void Look_HangsRigidItemsOnBones_SkinsTheRestToScaleBones_FitsColoursAndResets() {
            var avatar = Start();
            Wear(() => avatar.SetAvatarSettings(new AvatarSettings { ObjectIds = { "hair", "beard", "shirt" }, SkinTone = Color.red, HairColor = Color.blue }));
            // A chin-tagged item hangs under a beardScale_Head node rather than Head, and skinned
            // bones are remapped to per-item scale bones such as shirtScale_Spine.
            Assert.Equal(("Head", "beardScale_Head", "shirtScale_Spine"), (Find("hair(Clone)").parent.name, Find("beard(Clone)").parent.name,
                string.Join(",", Find("shirt(Clone)").GetComponent<SkinnedMeshRenderer>().bones.Select(b => b.name))));
            Near(PelberiaAvatarManager.Instance.BeardBigChinOffset, Find("beardScale_Head").localPosition);
            // The default Hair and Body parts are expected hidden. HairColor goes to the hair
            // item, and SkinTone goes to the head mesh and the hands.
            Assert.Equal((false, false, Color.blue, Color.red, Color.red), (Find("Hair").gameObject.activeSelf, Find("Body").gameObject.activeSelf,
                Base("hair(Clone)"), Base("HeadMesh"), avatar.RightHand.AvatarHandVisuals.HandRenderer.material.GetColor("_BaseColor")));
            Item("wig", "'|milarex|avatar|hair'", "Tail"); // no bone of that name, so nothing is added
            Wear(() => avatar.SetAvatarSettings(new AvatarSettings { ObjectIds = { "wig" } }));
            // After the reset and a short run, the default Hair and Body parts are expected to
            // show again.
            avatar.UserResetWithoutEquipment();
            UnityHost.Run(0.1f);
            Assert.Null(Find("hair(Clone)"));
            Assert.True(Find("Hair").gameObject.activeSelf && Find("Body").gameObject.activeSelf);
        }

        [Fact]
        public void Look_LeavesOutOvershadowedDisallowedAndUnknownItems_AndKeepsItsLookWhenTheInfosFail() {
            var avatar = Start();
            // mask is expected to push out beard, odd stays in spite of its category, and the
            // unknown id missing is skipped without failing the load.
            Wear(() => avatar.SetAvatarSettings(new AvatarSettings { ObjectIds = { "beard", "mask", "odd", "missing" } }));
            Assert.Equal((null, true, true), (Find("beard(Clone)"), Find("mask(Clone)") != null, Find("odd(Clone)") != null));
            // Once limited to Hair, the next settings keep hair and drop mask.
            avatar.LimitToEquipment(EquipmentType.Hair);
            Wear(() => avatar.SetAvatarSettings(new AvatarSettings { ObjectIds = { "hair", "mask" } }));
            Assert.Equal((true, null), (Find("hair(Clone)") != null, Find("mask(Clone)")));
            // With the server gone, the update fails. The test polls the log for Connection_Error,
            // then expects LoadingOver with the earlier hair still worn.
            _server.Dispose();
            _ = avatar.UpdateEquipment(new List<string> { "beard" });
            UnityHost.RunUntil(() => Log.ToString().Contains("Connection_Error"), 60);
            Assert.Equal((LoadingState.LoadingOver, true), (avatar.State.LoadState.Value, Find("hair(Clone)") != null));
            _server = new BackendServer(_data); // back again, the same request loads
            // The loader is rebuilt on the new server's Address, since the old one targeted the
            // disposed server.
            PelberiaAvatarManager.Instance.Loader = new BelvoTo.ContentSystem.DataManagement.LoadingSystem(new BelvoTo.InternalBackend.StorageManager(_server.Address));
            Wear(() => _ = avatar.UpdateEquipment(new List<string> { "beard" }));
        }

        [Fact]
        public void SelfView_FadesItemsOut_AfterTheManagersDelay_OrAtOnceForVisualOnlyOnes() {
            var avatar = Start();
            avatar.SelfMode = true;
            Wear(() => avatar.SetAvatarSettings(new AvatarSettings { ObjectIds = { "hair", "mask" } }));
            // Right after loading, the hair is still opaque while the visual-tagged mask is
            // already transparent; the hair reaches alpha 0 only once the manager's FadeEnd has
            // passed.
            Assert.Equal((1f, 0f), (Base("hair(Clone)").a, Base("mask(Clone)").a));
            UnityHost.Run(PelberiaAvatarManager.Instance.FadeEnd);
            Assert.Equal(0f, Base("hair(Clone)").a);
            Item("hood", "'|milarex|avatar|head','|milarex|avatar|hair'", "Head", "hood hair"); // its second category fades by the item's info
            Wear(() => avatar.SetAvatarSettings(new AvatarSettings { ObjectIds = { "hood" } }));
            UnityHost.Run(PelberiaAvatarManager.Instance.FadeEnd);
            Assert.Equal(0f, Base("hood hair(Clone)").a);
        }

        [Fact]
        public void State_Visibility_Tablet_LostTracking_ClampedHead_NameTagFade() {
            var avatar = Start();
            avatar.SetIsLocal(false);
            // OnlyInfoVisible keeps the avatar object active but hides its Model child.
            avatar.SetVisibility(VisibilityState.OnlyInfoVisible);
            Assert.Equal((true, false), (avatar.gameObject.activeSelf, Find("Model").gameObject.activeSelf));
            avatar.SetTabletVisibility(true);
            // With the tablet shown, the remote left hand moves from (-0.01, -0.03, -0.07) to
            // (-0.01, -0.11, -0.05), and after one frame a deactivated tracker hides only that
            // hand.
            Near(V(-0.01f, -0.11f, -0.05f), avatar.LeftHand.transform.localPosition);
            Assert.True(Find("Tablet").gameObject.activeSelf);
            avatar.LeftHandTrackerObject.SetActive(false);
            UnityHost.Frame();
            Assert.Equal((false, true), (avatar.LeftHand.AvatarHandVisuals.gameObject.activeSelf, avatar.RightHand.AvatarHandVisuals.gameObject.activeSelf));
            // The read-back (70, 90, 330) shows each angle cut back: 80 to 70, 100 to 90 and -40
            // to -30, which eulerAngles reports as 330.
            avatar.SetHeadLocalRotation(Quaternion.Euler(80, 100, -40));
            Near(V(70, 90, 330), avatar.GetHeadLocalRotation().eulerAngles);
            avatar.SetName("Ann");
            // With the UI off, the name tag keeps the name, but its CanvasGroup is expected at
            // alpha 0 after 0.2 seconds.
            avatar.EnableUI(false);
            UnityHost.Run(0.2f);
            Assert.Equal(("Ann", 0f), (avatar.GetComponentInChildren<TMPro.TextMeshProUGUI>(true).text, avatar.GetComponentInChildren<CanvasGroup>(true).alpha));
        }

        /// <summary>In a room with the scene's player prefabs, where Alice joins and publishes her role.</summary>
        PelberiaAvatarController Remote(out Photon.Realtime.Player alice) {
            // No avatar is built here; the prefabs from Program.PlayerPrefabs supply one per
            // player in the room.
            Start(false);
            Program.PlayerPrefabs();
            alice = JoinRoom("Alice")[0];
            UnityHost.Run(0.1f);
            Set(alice, MultiplayerManager.UserDataKey.UserPermission, 0);
            UnityHost.Run(0.1f);
            var controller = Program.PlayerObject(alice);
            _avatar = controller.Avatar;
            return controller;
        }

        static void Set(Photon.Realtime.Player player, MultiplayerManager.UserDataKey key, object value) =>
            PhotonHost.SetProperties(player, new Hashtable { [MultiplayerManager.GetUserMetaDataKey(key)] = value });

        static void Pose(Photon.Realtime.Player player, PelberiaAvatarController controller, Vector3 head, Quaternion rotation, Vector3 left, Vector3 right,
            TransformPackage.InvalidFlagsEnum invalid = TransformPackage.InvalidFlagsEnum.None) {
            // Hand rotations are always identity, and the invalid flags travel as an int. The
            // frame that follows lets the controller apply the pose.
            PhotonHost.Serialize(player, controller.GetComponent<PhotonView>(), head, rotation, left, Quaternion.identity, right, Quaternion.identity, (int)invalid);
            UnityHost.Frame();
        }

        [Fact]
        public void PlayersInTheRoom_GetAvatars_SendTheLocalPose_ApplyRemoteOnes_HidingInvalidAndFarHands_GoWithTheirPlayers() {
            var controller = Remote(out var alice);
            var me = Program.PlayerObject(PhotonNetwork.LocalPlayer);
            Assert.Equal(("Alice", 3, LoadingState.Ready), (_avatar.GetComponentInChildren<TMPro.TextMeshProUGUI>(true).text, PelberiaAvatarManager.Instance.Avatars.Count, _avatar.State.LoadState.Value));
            Near(V(-0.01f, -0.03f, -0.07f), _avatar.LeftHand.transform.localPosition);
            me.transform.position = V(1, 1.7f, 0);
            me.transform.rotation = Quaternion.Euler(0, 90, 0);
            me.Avatar.SetHeadLocalRotation(Quaternion.Euler(20, 0, 0));
            UnityHost.Run(0.1f);
            // The first two values the local view sends are position and rotation; body yaw 90 and
            // head pitch 20 combine to (20, 90, 0).
            var sent = PhotonHost.Serialized(me.GetComponent<PhotonView>());
            Near(V(1, 1.7f, 0), (Vector3)sent[0]);
            Near(V(20, 90, 0), ((Quaternion)sent[1]).eulerAngles);
            // The left hand at (0.3, 1.2, 2.3) is about 0.66 from the head at (0, 1.7, 2) and
            // stays shown. The right hand at (0, 1, 5) is about 3.08 away, so its tracker is
            // expected off.
            Pose(alice, controller, V(0, 1.7f, 2), Quaternion.Euler(30, 90, 0), V(0.3f, 1.2f, 2.3f), V(0, 1, 5));
            Near(V(0, 1.7f, 2), controller.transform.position);
            Near(V(30, 0, 0), _avatar.GetHeadLocalRotation().eulerAngles);
            Assert.Equal((true, false), (_avatar.LeftHandTrackerObject.activeSelf, _avatar.RightHandTrackerObject.activeSelf));
            Pose(alice, controller, V(0, 1.7f, 2), Quaternion.identity, V(0, 0, 0), V(0, 0, 0), TransformPackage.InvalidFlagsEnum.Head);
            Assert.False(controller.gameObject.activeSelf);
            // The removed player's controller is destroyed and the count drops from 3 to 2.
            // Leaving the room destroys the local controller too and leaves none.
            PhotonHost.RemovePlayer(alice);
            UnityHost.Run(0.1f);
            Assert.Equal((true, 2), (controller == null, PelberiaAvatarManager.Instance.Avatars.Count));
            PhotonNetwork.LeaveRoom();
            UnityHost.Run(0.1f);
            Assert.Equal((true, 0), (me == null, PelberiaAvatarManager.Instance.Avatars.Count));
        }

        [Fact]
        public void RemoteAvatar_HidesForARDevicesInAnARSpace_AndWhileAligning_HandsFollowThePlatform_WearsItsEquipment() {
            var controller = Remote(out var alice);
            // Equipment is published as a JSON array of item ids, and the wait covers its
            // download.
            Set(alice, MultiplayerManager.UserDataKey.AvatarEquipment, "[\"hair\"]");
            UnityHost.RunUntil(() => Find("hair(Clone)") != null, 60);
            Set(alice, MultiplayerManager.UserDataKey.Platform, (int)PlatformState.Type.DesktopClient);
            UnityHost.Run(0.1f);
            Assert.Equal((false, true), (_avatar.LeftHandTrackerObject.activeSelf, Find("Model").gameObject.activeSelf));
            Set(alice, MultiplayerManager.UserDataKey.Platform, (int)PlatformState.Type.ArDevice);
            // With an AR device, AR support and an active AR content space, the model is expected
            // hidden, the left tracker on and the name tag at alpha 0; as a non-AR space it shows
            // again at once.
            GetSingleton<PlatformState>().IsARSupported.Set(true);
            var space = new GameObject("Space").AddComponent<ContentSpace>();
            space.IsARSpace = true;
            ContentSpaceManager.Instance.ActivateContentSpace(space);
            UnityHost.Run(0.2f);
            Assert.Equal((false, true, 0f), (Find("Model").gameObject.activeSelf, _avatar.LeftHandTrackerObject.activeSelf, _avatar.GetComponentInChildren<CanvasGroup>(true).alpha));
            space.IsARSpace = false;
            ContentSpaceManager.Instance.ActivateContentSpace(space);
            Assert.True(Find("Model").gameObject.activeSelf);
            // While the remote player reports Aligning through ARCore, the model is expected
            // hidden.
            Set(alice, MultiplayerManager.UserDataKey.AnchorAlignmentState, (int)AnchorAlignmentState.EAlignmentState.Aligning);
            Set(alice, MultiplayerManager.UserDataKey.AnchorAlignmentSystem, (int)AnchorAlignmentState.EAlignmentSystem.ARCore);
            UnityHost.Run(0.1f);
            Assert.False(Find("Model").gameObject.activeSelf);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void CameraBox_ShowsTheAvatarWithItsHandsAndOffsets_UntilReady_ThenReleasesOnClose(bool hands) {
            var avatar = Start();
            var rig = new GameObject("Box");
            // The rig stays inactive while the box and its parts are wired up; OpenAvatarCamera is
            // expected to activate it.
            rig.SetActive(false);
            var box = rig.AddComponent<AvatarCameraBox>();
            GameObject Part(string name) => Program.Node(name, rig.transform, 0, 0, name == "Camera" ? 2 : 0).gameObject;
            var symbol = Part("Symbol");
            // Sets the serialized _loadSymbol, which is expected hidden once the avatar is Ready.
            UnityHost.Serialize(box, ("_loadSymbol", symbol));
            (box.AvatarHolder, box.RightHandHolder, box.LeftHandHolder) = (Part("Holder").transform, Part("Right").transform, Part("Left").transform);
            (box.BoxModel, box.HaloCanvas, box.AvatarCamera) = (Part("Model"), Part("Halo"), Part("Camera").AddComponent<Camera>());
            box.HaloImage = Program.Node("Image", box.HaloCanvas.transform).gameObject.AddComponent<RectTransform>();
            var texture = AvatarCameraBox.GetTexture(64, 64);
            // The left tracker takes the hand offset (0.05, 0, 0.1) with x mirrored, hence (-0.05,
            // 0, 0.1). The avatar is scaled to 0.5 and the halo sized to 90.
            box.OpenAvatarCamera(avatar, new CameraBoxSettings {
                AvatarTexture = texture, ShowHands = hands, ShowHalo = true, LocalScaleFactor = 0.5f, LocalHandPosOffset = V(0.05f, 0, 0.1f), HaloSize = new Vector2(90, 90)
            });
            Assert.Equal((true, true, true, 0.5f, hands, 90f), (rig.activeSelf, box.BoxModel.activeSelf, box.HaloCanvas.activeSelf, avatar.transform.localScale.x,
                avatar.LeftHandTrackerObject.activeSelf, box.HaloImage.sizeDelta.x));
            Near(V(-0.05f, 0, 0.1f), avatar.LeftHandTrackerObject.transform.localPosition);
            Wear(() => avatar.SetAvatarSettings(new AvatarSettings()));
            Assert.False(symbol.activeSelf);
            box.SetAvatarAngle(45);
            Assert.Equal(45f, box.GetAvatarAngle(), 3);
            // After one frame, the texture and avatar are expected destroyed (their bool
            // conversion is false), the rig inactive and the hand holder emptied.
            box.CloseAvatarCamera();
            UnityHost.Frame();
            Assert.Equal((false, false, false, 0), ((bool)texture, (bool)avatar, rig.activeSelf, box.RightHandHolder.childCount));
        }

        [Fact]
        public void Voice_HeldUntilASpace_MutedSpeechPopup_FalloffRules() {
            var avatar = Start();
            avatar.gameObject.SetActive(false);
            var voice = avatar.gameObject.AddComponent<AvatarVoiceManager>();
            var recorder = avatar.gameObject.AddComponent<Recorder>();
            avatar.gameObject.SetActive(true);
            UnityHost.Run(0.1f);
            // Before any room or space, muting leaves changes suppressed, with transmission and
            // playback off.
            PlayerAudio.SetIsVoiceEnabled(false);
            Assert.Equal((true, false, false), (PlayerAudio.SuppressChanges, recorder.TransmitEnabled, voice.GetComponent<AudioSource>().enabled));
            JoinRoom("Alice");
            voice.GetComponent<PhotonView>().RequestOwnership();
            PlayerAudio.SetIsVoiceEnabled(false);
            // Speaking at level 0.05 while muted should give no popup after 0.9 seconds, and one
            // with an Unmute button by 1.1 seconds.
            PhotonHost.MicrophoneLevel = 0.05f;
            UnityHost.Run(0.9f);
            Assert.Equal("", Popups);
            UnityHost.Run(0.2f);
            PopupManager.Instance.GetComponentInChildren<PelberiaPopup>().Press("Unmute");
            var space = new GameObject("Space").AddComponent<ContentSpace>();
            // Pressing Unmute and entering a space lifts suppression and turns on transmission and
            // playback, with a reach of 9999.
            ContentSpaceManager.Instance.ActivateContentSpace(space);
            Assert.Equal((false, true, true, 9999f), (PlayerAudio.SuppressChanges, recorder.TransmitEnabled, voice.GetComponent<AudioSource>().enabled, voice.GetComponent<AudioSource>().maxDistance));
            var session = GetSingleton<PelberiaSessionState>();
            // With falloff enabled, the reach follows SpatialFalloff, here 12; in a physical space
            // it stays 9999 whatever the setting.
            session.SpatialFalloffEnabled.Set(true);
            session.SpatialFalloff.Set(12);
            Assert.Equal(12f, voice.GetComponent<AudioSource>().maxDistance);
            space.IsPhysicalSpace = true;
            session.SpatialFalloff.Set(13);
            Assert.Equal(9999f, voice.GetComponent<AudioSource>().maxDistance);
        }
    }
}
