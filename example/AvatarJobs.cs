/*
 * Command-line jobs that build one avatar, or a networked avatar controller, in a hosted Unity
 * scene, drive it through options or steps, and print its state after each change. Every job calls
 * Initialize with the avatar manager singleton before any other call on the avatar. It then moves
 * simulated time forward with UnityHost.Run or RunUntil, so that loading and per-frame updates
 * settle before anything is read. Steps are split at the first '=' into a key and a value; an
 * unknown key does nothing, but still advances time and prints. AvatarController and Voice also
 * open a Photon room and add remote players, to reach the networked paths.
 */
using System;
using System.Globalization;
using System.Linq;
using BelvoTo.Multiplayer.PlayerHandling;
using ExitGames.Client.Photon;
using Pelberia.Common.Multiplayer;
using Pelberia.Modules.PopupSystem;
using Pelberia.PelberiaAppState;
using BelvoTo.VRVoiceConnector;
using Photon.Voice.Unity;
using Photon.Pun;
using VRMeetingRoom.Avatar;
using Pelberia.Common.Multiplayer.Avatars;
using Pelberia.PelberiaAppState.Avatars;
using Pelberia.StateManager;
using UnityEngine;
using static Pelberia.Common.Multiplayer.Avatars.PelberiaAvatar;

static partial class Program {
    /// <summary>
    /// Splits "r,g,b" at commas and converts each part with F. Only the first three parts are used,
    /// so "1,0.8,0.7,0.5" drops the 0.5, and the three-argument Color constructor leaves alpha at
    /// 1. Fewer than three parts throw an index exception.
    /// </summary>
    static Color C(string rgb) {
        var p = rgb.Split(',').Select(F).ToArray();
        return new Color(p[0], p[1], p[2]);
    }

    /// <summary>
    /// Recurses up the parents, joining names with '/', until it reaches root or a transform
    /// without a parent. Root contributes its own name, so a renderer at Avatar/Model/Body with
    /// root Avatar yields "Avatar/Model/Body". For a transform outside root, the path runs to the
    /// top of the scene.
    /// </summary>
    static string PathIn(Transform t, Transform root) => t == root || t.parent == null ? t.name : PathIn(t.parent, root) + "/" + t.name;

    /// <summary>
    /// Returns the shared material's name followed by its _BaseColor. A colour whose four channels
    /// sum to zero prints no numbers, so an all-black transparent base colour shows as the name
    /// alone. A null material, whose colour falls back to default, prints "no material".
    /// </summary>
    static string Tint(Renderer renderer) {
        var material = renderer.sharedMaterial;
        var color = material?.GetColor("_BaseColor") ?? default;
        return material == null ? "no material" : $"{material.name}{(color.r + color.g + color.b + color.a == 0 ? "" : $" {color.r:F2},{color.g:F2},{color.b:F2},{color.a:F2}")}";
    }

    /// <summary>The avatar's shown meshes, where they hang, and their materials.</summary>
    static void PrintAvatar(PelberiaAvatar avatar) {
        Console.WriteLine($"state {avatar.State.LoadState.Value}");
        // Only enabled renderers are listed, so hidden equipment does not appear. Positions are
        // local to each renderer's own parent, not to the avatar root.
        foreach (var renderer in avatar.GetComponentsInChildren<Renderer>().Where(r => r.enabled)) {
            Console.WriteLine($"  {PathIn(renderer.transform, avatar.transform)} at {renderer.transform.localPosition.ToString("F3")}: {Tint(renderer)}");
        }
        // Bones are matched by "Scale_" anywhere in the name. Without includeInactive,
        // GetComponentsInChildren skips inactive objects.
        foreach (var bone in avatar.GetComponentsInChildren<Transform>().Where(t => t.name.Contains("Scale_"))) {
            Console.WriteLine($"  bone {bone.name} at {bone.localPosition.ToString("F3")} scale {bone.localScale.ToString("F2")}");
        }
    }

    /// <summary>Options: skin=r,g,b hair=r,g,b self limit=<type>,... then=<id>,... (a second look) reset.</summary>
    static void AvatarLook(string[] args) {
        var avatar = BuildAvatar();
        // Every job hands Initialize the manager singleton before setting anything else on the
        // avatar.
        avatar.Initialize(PelberiaAvatarManager.Instance);
        // Set before the first look is worn. It also decides how long Wear keeps running after
        // Ready: 2 seconds instead of 0.1.
        avatar.SelfMode = args.Contains("self");
        if (Option(args, "limit") is string limit) {
            // limit is a comma list of EquipmentType names. Enum.Parse is case-sensitive and
            // throws on a name it does not know.
            avatar.LimitToEquipment(limit.Split(',').Select(Enum.Parse<EquipmentType>).ToArray());
        }
        // The callback prints simulated time and the load state, and is subscribed against the
        // avatar's LoadState. Its lines therefore fall between the listings that Wear prints.
        PelberiaStateManager.Subscribe(args, () => Console.WriteLine($"t={Time.time:F2} load state {avatar.State.LoadState.Value}"), avatar.State.LoadState);
        // Applies one look and waits for it. The settings take the given ids plus skin and hair
        // colours, falling back to fixed defaults when Option returns null. Time then runs until
        // LoadState is Ready or 10 seconds pass, and a little longer before printing. The first
        // look and then= both use this, so their colours always match.
        void Wear(params string[] ids) {
            avatar.SetAvatarSettings(new AvatarSettings {
                ObjectIds = ids.ToList(), SkinTone = C(Option(args, "skin") ?? "1,0.8,0.7"), HairColor = C(Option(args, "hair") ?? "0.3,0.2,0.1")
            });
            UnityHost.RunUntil(() => avatar.State.LoadState.Value == LoadingState.Ready, 10);
            UnityHost.Run(avatar.SelfMode ? 2 : 0.1f);
            PrintAvatar(avatar);
        }
        // The first look is every argument after args[0] that is neither an option (contains '=')
        // nor one of the flags self and reset. For "x a b skin=1,0,0 self" the ids are a and b. An
        // empty list is still passed to SetAvatarSettings.
        Wear(args.Skip(1).Where(a => !a.Contains('=') && a is not "self" and not "reset").ToArray());
        if (Option(args, "then") is string then) {
            // then= is a comma list of ids worn as a second look on the same avatar, replacing the
            // first.
            Wear(then.Split(','));
        }
        if (args.Contains("reset")) {
            // reset runs after both looks and waits only 0.1 seconds, with no wait for Ready.
            avatar.UserResetWithoutEquipment();
            UnityHost.Run(0.1f);
            PrintAvatar(avatar);
        }
    }

    /// <summary>
    /// Local position to three decimals and local Euler angles to one. Both are relative to the
    /// parent, so the values change when a hand is moved under another object.
    /// </summary>
    static string Pose(Transform t) => $"{t.localPosition.ToString("F3")} euler {t.localRotation.eulerAngles.ToString("F1")}";

    /// <summary>Awake and Initialize, then SetIsLocal(false) when remote is given.</summary>
    static void AvatarRig(string[] args) {
        var avatar = BuildAvatar();
        avatar.Initialize(PelberiaAvatarManager.Instance);
        // Reports how many avatars the manager holds, then each hand's parent, local pose and
        // visuals x scale, then the renderer and material names. Distinct collapses renderers that
        // share both names into one entry.
        void Print(string what) {
            Console.WriteLine($"{what}: registered {PelberiaAvatarManager.Instance.Avatars.Count}, state {avatar.State.LoadState.Value}");
            foreach (var hand in new[] { avatar.LeftHand, avatar.RightHand }) {
                Console.WriteLine($"  {hand.name} under {hand.transform.parent.name} at {Pose(hand.transform)}, visuals x scale {hand.AvatarHandVisuals.transform.localScale.x}");
            }
            Console.WriteLine($"  meshes: {string.Join(", ", avatar.GetComponentsInChildren<Renderer>().Select(r => r.name + " " + r.sharedMaterial.name).Distinct())}");
        }
        Print("local");
        if (args.Contains("remote")) {
            // Applied to the same instance after the local print, so the two listings show one
            // avatar before and after the switch.
            avatar.SetIsLocal(false);
            Print("remote");
        }
    }

    /// <summary>Steps: visibility=Hidden|OnlyInfoVisible|FullyVisible, tablet=on|off, hands=on|off, lose=left|right,
    /// head=<euler x,y,z>, eye=<x,y,z>@<euler x,y,z>, name=, title=, ui=on|off.</summary>
    static void AvatarState(string[] args) {
        var avatar = BuildAvatar();
        avatar.Initialize(PelberiaAvatarManager.Instance);
        // The avatar is made remote, and one frame runs before the first step, so every step
        // starts from the remote state.
        avatar.SetIsLocal(false);
        UnityHost.Frame();
        foreach (var step in args) {
            // Splits only at the first '=': "name=a=b" gives key name and value "a=b". A step
            // without '=' gives the whole step as both key and value.
            var (key, value) = (step.Split('=')[0], step.Split('=', 2)[^1]);
            switch (key) {
                case "visibility": avatar.SetVisibility(Enum.Parse<VisibilityState>(value)); break;
                case "tablet": avatar.SetTabletVisibility(value == "on"); break;
                case "hands": avatar.EnableHands(value == "on"); break;
                // Deactivates the tracker object of that hand. Any value other than left picks the
                // right hand.
                case "lose": (value == "left" ? avatar.LeftHandTrackerObject : avatar.RightHandTrackerObject).SetActive(false); break;
                case "head": avatar.SetHeadLocalRotation(Quaternion.Euler(V(value))); break;
                case "eye":
                    // Takes "x,y,z@ex,ey,ez": the text before '@' is the position and the Euler
                    // part becomes the rotation. The three outputs are only printed.
                    avatar.DecomposeRotation(V(value.Split('@')[0]), Quaternion.Euler(V(value.Split('@')[1])), out var baseRotation, out var offset, out var headRotation);
                    Console.WriteLine($"  base rotation {baseRotation.eulerAngles.ToString("F1")}, offset {offset.ToString("F3")}, head {headRotation.eulerAngles.ToString("F1")}");
                    break;
                case "name": avatar.SetName(value); break;
                case "title": avatar.SetTitle(value); break;
                case "ui": avatar.EnableUI(value == "on"); break;
            }
            // Each step gets 0.2 seconds, so changes that take effect over later frames show in
            // its print.
            UnityHost.Run(0.2f);
            // includeInactive is true, so the UI and its texts are found even while hidden.
            // texts[0] is read as the name and texts[1] as the title, by their order under the
            // canvas group.
            var ui = avatar.GetComponentInChildren<CanvasGroup>(true);
            var texts = ui.GetComponentsInChildren<TMPro.TextMeshProUGUI>(true);
            Console.WriteLine($"{step}: root {OnOff(avatar.gameObject)}, model {OnOff(avatar.transform.Find("Model").gameObject)}, head {avatar.GetHeadLocalRotation().eulerAngles.ToString("F1")}, "
                + $"name \"{texts[0].text}\" title \"{texts[1].text}\" ui alpha {ui.alpha:F2}");
            foreach (var hand in new[] { avatar.LeftHand, avatar.RightHand }) {
                // The tracker is the hand's parent object, so a lose step shows up here as
                // "tracker off". Tablet is looked up as a direct child of the hand.
                Console.WriteLine($"  {hand.name} at {Pose(hand.transform)}, tracker {OnOff(hand.transform.parent.gameObject)}, visuals {OnOff(hand.AvatarHandVisuals.gameObject)}"
                    + $" rendered {hand.AvatarHandVisuals.HandRenderer.enabled}, tablet {OnOff(hand.transform.Find("Tablet").gameObject)}");
            }
        }
    }

    /// <summary>The avatar controller the program makes for Alice, who joins the room. Steps: platform=<type>,
    /// aligning (ARCore), equipment=<id>,... (her properties), ar-space, pose=<head x,y,z>@<euler>/<left x,y,z>/<right x,y,z>
    /// (her packet, invalid parts as nan), send (what the local player's networked player wrote), leave (she leaves).</summary>
    static void AvatarController(string[] args) {
        MpLogIn();
        PlayerPrefabs();
        // The room is opened on the host's side first and joined after. The 0.2 seconds let the
        // join, and the spawn of the local player, finish.
        PhotonHost.OpenRoom("Room", 8, null, "Host");
        PhotonNetwork.JoinRoom("Room");
        UnityHost.Run(0.2f);
        string Key(MultiplayerManager.UserDataKey key) => MultiplayerManager.GetUserMetaDataKey(key);
        // Added only once this client is in the room.
        var alice = PhotonHost.AddPlayer("Alice");
        UnityHost.Run(0.1f);
        // Her client publishes her role on joining, as this program does.
        PhotonHost.SetProperties(alice, new Hashtable { [Key(MultiplayerManager.UserDataKey.UserPermission)] = (int)BelvoTo.ContentSystem.PermissionSystem.UserPermission.Conference_Participant });
        UnityHost.Run(0.1f);
        // controller and avatar are kept across steps. After leave they are tested with Unity's
        // bool conversion, which is false once the object is destroyed.
        var controller = PlayerObject(alice);
        var avatar = controller.Avatar;
        // The local player's view is the one that send reads back.
        var local = PlayerObject(PhotonNetwork.LocalPlayer).GetComponent<PhotonView>();
        foreach (var step in args) {
            var (key, value) = (step.Split('=')[0], step.Split('=', 2)[^1]);
            switch (key) {
                // The platform enum is stored as its int value in her custom properties.
                case "platform": PhotonHost.SetProperties(alice, new Hashtable { [Key(MultiplayerManager.UserDataKey.Platform)] = (int)Enum.Parse<PlatformState.Type>(value) }); break;
                case "aligning":
                    // Alignment state and alignment system go in one SetProperties call, so both
                    // arrive in the same property update.
                    PhotonHost.SetProperties(alice, new Hashtable {
                        [Key(MultiplayerManager.UserDataKey.AnchorAlignmentState)] = (int)AnchorAlignmentState.EAlignmentState.Aligning,
                        [Key(MultiplayerManager.UserDataKey.AnchorAlignmentSystem)] = (int)AnchorAlignmentState.EAlignmentSystem.ARCore });
                    break;
                // The ids travel as one JSON array string, so "equipment=a,b" sends the two ids a
                // and b.
                case "equipment": PhotonHost.SetProperties(alice, new Hashtable { [Key(MultiplayerManager.UserDataKey.AvatarEquipment)] = BelvoTo.UnityUtil.JsonHelper.ToJson(value.Split(',')) }); break;
                case "ar-space":
                    // AR support is marked first. The new space is activated, flagged as an AR
                    // space, then activated again, so the second activation runs with IsARSpace
                    // already true.
                    PelberiaStateManager.GetSingleton<PlatformState>().IsARSupported.Set(true);
                    BelvoTo.ContentSystem.ContentSpaceManager.Instance.ActivateContentSpace(new GameObject("AR Space").AddComponent<BelvoTo.ContentSystem.ContentSpace>());
                    BelvoTo.ContentSystem.ContentSpaceManager.Instance.CurrentContentSpace.IsARSpace = true;
                    BelvoTo.ContentSystem.ContentSpaceManager.Instance.ActivateContentSpace(BelvoTo.ContentSystem.ContentSpaceManager.Instance.CurrentContentSpace);
                    break;
                case "pose":
                    // Alice's pose arrives on her view's stream: head, its rotation, each hand and its rotation, the invalid parts.
                    var parts = value.Split('/');
                    // Flags accumulate across the three parts through the local function P below.
                    var invalid = TransformPackage.InvalidFlagsEnum.None;
                    // A part equal to "nan" ORs its flag into invalid and sends a zero vector in
                    // its place. "0,1.6,0@0,90,0/nan/0.2,1,0.3" sends the head and right hand as
                    // valid and sets only LeftHand.
                    Vector3 P(string s, TransformPackage.InvalidFlagsEnum flag) {
                        if (s == "nan") {
                            invalid |= flag;
                            return Vector3.zero;
                        }
                        return V(s);
                    }
                    // Only the text before '@' can be "nan". The Euler part after '@' is always
                    // parsed, so an invalid head is written as "nan@0,0,0".
                    var head = P(parts[0].Split('@')[0], TransformPackage.InvalidFlagsEnum.Head);
                    var (left, right) = (P(parts[1], TransformPackage.InvalidFlagsEnum.LeftHand), P(parts[2], TransformPackage.InvalidFlagsEnum.RightHand));
                    // Written as though she sent it through her controller's view, in this order:
                    // head position, head rotation, left position and rotation, right position and
                    // rotation, flags as an int. Hand rotations are always identity.
                    PhotonHost.Serialize(alice, controller.GetComponent<PhotonView>(), head, Quaternion.Euler(V(parts[0].Split('@')[1])),
                        left, Quaternion.identity, right, Quaternion.identity, (int)invalid);
                    break;
                case "send":
                    // Reads what the local view last wrote, in the same order as the pose packet:
                    // index 0 and 1 are the head, 2 and 4 the hand positions, and 6 the invalid
                    // flags.
                    var sent = PhotonHost.Serialized(local);
                    Console.WriteLine($"  sent head {((Vector3)sent[0]).ToString("F3")} {((Quaternion)sent[1]).eulerAngles.ToString("F1")}, left {((Vector3)sent[2]).ToString("F3")}, right {((Vector3)sent[4]).ToString("F3")}, invalid {(TransformPackage.InvalidFlagsEnum)sent[6]}");
                    break;
                case "leave":
                    // leave returns after its own print, so any later steps are ignored and the
                    // per-step print below is skipped.
                    PhotonHost.RemovePlayer(alice);
                    UnityHost.Run(0.1f);
                    Console.WriteLine($"leave: Alice's player {(controller ? "kept" : "gone")}, her avatar {(avatar ? "kept" : "gone")}, players {UnityEngine.Object.FindObjectsOfType<PelberiaAvatarController>().Length}, avatars {PelberiaAvatarManager.Instance.Avatars.Count}");
                    return;
            }
            // A fixed second first, then up to 10 more until Ready, so equipment sent in this step
            // has loaded before the print.
            UnityHost.Run(1);
            UnityHost.RunUntil(() => avatar.State.LoadState.Value == LoadingState.Ready, 10);
            var model = avatar.transform.Find("Model").gameObject;
            Console.WriteLine($"{step}: player at {controller.transform.position.ToString("F3")} {controller.transform.rotation.eulerAngles.ToString("F1")} {OnOff(controller.gameObject)}, "
                + $"avatar at {avatar.transform.localPosition.ToString("F3")}, head {avatar.GetHeadLocalRotation().eulerAngles.ToString("F1")}, model {OnOff(model)}, ui {avatar.GetComponentInChildren<CanvasGroup>(true).alpha:F2}, "
                + $"hands {OnOff(avatar.LeftHandTrackerObject)}/{OnOff(avatar.RightHandTrackerObject)}, tablet {OnOff(avatar.LeftHand.transform.Find("Tablet").gameObject)}, "
                + $"pointers {avatar.LeftHandTrackerObject.GetComponent<WandPointerNetworked>().State}/{avatar.RightHandTrackerObject.GetComponent<WandPointerNetworked>().State}, "
                + $"name \"{avatar.GetComponentInChildren<TMPro.TextMeshProUGUI>(true).text}\", load {avatar.State.LoadState.Value}, items {string.Join(",", avatar.GetComponentsInChildren<Renderer>().Select(r => r.name).Where(n => n.EndsWith("(Clone)")))}");
        }
    }

    /// <summary>Options: hands, halo, scale=<factor>, head=<x,y,z>, handpos=<x,y,z>, handrot=<x,y,z>, parent (a holder of the scene's own),
    /// wear=<data folder>:<id>,... (a look loading while shown), angle=<degrees>, close.</summary>
    static void CameraBox(string[] args) {
        MainCamera(new Vector3(0, 1.6f, -2));
        GameObject Part(string name, Transform parent) => Node(name, parent).gameObject;
        var rig = new GameObject("Camera Box");
        // The rig stays inactive while its parts and fields are set. Components added to an
        // inactive object do not run Awake or OnEnable until it is activated, so the box never
        // starts with empty references.
        rig.SetActive(false);
        var loadSymbol = Part("Load Symbol", rig.transform);
        loadSymbol.transform.localPosition = new Vector3(0, 1.5f, 0);
        var haloCanvas = Part("Halo Canvas", rig.transform);
        var box = rig.AddComponent<AvatarCameraBox>();
        // _loadSymbol is set by field name through UnityHost.Serialize, unlike the public members
        // assigned below.
        UnityHost.Serialize(box, ("_loadSymbol", loadSymbol));
        box.AvatarHolder = Node("Avatar Holder", rig.transform);
        // Hand holders sit 0.3 to either side at height 1.2, so their children's poses can be read
        // against those points.
        box.RightHandHolder = Node("Right Hand Holder", rig.transform, 0.3f, 1.2f, 0);
        box.LeftHandHolder = Node("Left Hand Holder", rig.transform, -0.3f, 1.2f, 0);
        box.HaloImage = Part("Halo", haloCanvas.transform).AddComponent<RectTransform>();
        box.BoxModel = Part("Box Model", rig.transform);
        box.HaloCanvas = haloCanvas;
        box.AvatarCamera = Part("Avatar Camera", rig.transform).AddComponent<Camera>();
        box.AvatarCamera.transform.localPosition = new Vector3(0, 1, 2);
        var avatar = BuildAvatar();
        avatar.Initialize(PelberiaAvatarManager.Instance);
        // Option values fall back to zero vectors and a scale of "0" when absent. shoes= also sets
        // LocalShoesOffset. parent creates a separate Menu Slot node to hold the avatar.
        var settings = new CameraBoxSettings {
            AvatarTexture = AvatarCameraBox.GetTexture(256, 256), ShowHands = args.Contains("hands"), ShowHalo = args.Contains("halo"),
            HaloSize = new Vector2(120, 120), LocalScaleFactor = F(Option(args, "scale") ?? "0"),
            LocalHeadOffset = V(Option(args, "head") ?? "0,0,0"), LocalHandPosOffset = V(Option(args, "handpos") ?? "0,0,0"),
            LocalHandRotOffset = V(Option(args, "handrot") ?? "0,0,0"), LocalShoesOffset = V(Option(args, "shoes") ?? "0,0,0"),
            LocalHolderParent = args.Contains("parent") ? Node("Menu Slot", null, 1, 1, 1) : null
        };
        // Opened before the first Print, so "open" shows the box right after OpenAvatarCamera.
        box.OpenAvatarCamera(avatar, settings);
        void Print(string what) {
            Console.WriteLine($"{what}: box {OnOff(rig)}, model {OnOff(box.BoxModel)}, halo {OnOff(haloCanvas)} {box.HaloImage.sizeDelta.x}x{box.HaloImage.sizeDelta.y}, load symbol {OnOff(loadSymbol)}"
                + $", camera size {box.AvatarCamera.orthographicSize} texture {(box.GetAvatarTexture() == null ? "none" : $"{box.GetAvatarTexture().width}x{box.GetAvatarTexture().height}")}, angle {box.GetAvatarAngle():F1}");
            // PreviewAvatar may be null, and then only the box-level line and the holders print.
            if (box.PreviewAvatar != null) {
                Console.WriteLine($"  avatar under {box.PreviewAvatar.transform.parent.name} (holder under {box.AvatarHolder.parent.name}) at {box.PreviewAvatar.transform.position.ToString("F3")}, scale {box.PreviewAvatar.transform.localScale.x:F2}, {OnOff(box.PreviewAvatar.gameObject)} {box.PreviewAvatar.State.LoadState.Value}");
            }
            foreach (var holder in new[] { box.RightHandHolder, box.LeftHandHolder }) {
                // Lists each holder's direct children with their active flag and local pose.
                Console.WriteLine($"  {holder.name}: {string.Join(", ", holder.Cast<Transform>().Select(t => $"{t.name} {OnOff(t.gameObject)} at {Pose(t)}"))}");
            }
        }
        Print("open");
        // wear=folder:id1,id2 serves the data folder from a local backend and points the manager's
        // loader at its address. "using var" keeps the server until this block ends, so it still
        // answers while the job waits for Ready.
        if (Option(args, "wear") is string wear) {
            var items = wear.Split(':');
            using var server = new Backend.BackendServer(items[0]);
            PelberiaAvatarManager.Instance.Loader = new BelvoTo.ContentSystem.DataManagement.LoadingSystem(new BelvoTo.InternalBackend.StorageManager(server.Address));
            avatar.SetAvatarSettings(new AvatarSettings { ObjectIds = items[1].Split(',').ToList() });
            // One frame after the settings are applied, the "loading" print catches the avatar
            // mid-load.
            UnityHost.Frame();
            Print("loading");
            UnityHost.RunUntil(() => avatar.State.LoadState.Value == LoadingState.Ready, 10);
            Print("ready");
        }
        if (Option(args, "angle") is string angle) {
            box.SetAvatarAngle(F(angle));
            Print("turned");
        }
        if (args.Contains("close")) {
            // The texture is read before closing, so the print can show whether the close
            // destroyed it; Unity's bool test is false for a destroyed object.
            var texture = box.GetAvatarTexture();
            box.CloseAvatarCamera();
            UnityHost.Frame();
            Console.WriteLine($"closed: box {OnOff(rig)}, texture {(texture ? "kept" : "released")}, avatar {(avatar ? "kept" : "destroyed")}, "
                + $"hand holders hold {box.RightHandHolder.childCount + box.LeftHandHolder.childCount}");
        }
    }

    /// <summary>An avatar's voice manager; steps: join (a room with its host), remote (Bob's avatar), activate (a content space),
    /// physical (a physical space), fail (a failed load), falloff=<metres>, mute, speak=<level>, wait=<seconds>, press=<label>.</summary>
    static void Voice(string[] args) {
        var session = PelberiaStateManager.GetSingleton<PelberiaSessionState>();
        // The last popup text printed, so popups are reported only when they change.
        var popups = "";
        var avatar = BuildAvatar();
        // The object is deactivated while AvatarVoiceManager and a transmitting Recorder are
        // added, then reactivated. Both components are therefore present when the manager first
        // enables.
        avatar.gameObject.SetActive(false);
        var voice = avatar.gameObject.AddComponent<AvatarVoiceManager>();
        avatar.gameObject.AddComponent<Recorder>().TransmitEnabled = true;
        avatar.gameObject.SetActive(true);
        var spaces = BelvoTo.ContentSystem.ContentSpaceManager.Instance;
        foreach (var step in args) {
            var (key, value) = (step.Split('=')[0], step.Split('=', 2)[^1]);
            switch (key) {
                case "join":
                    MpLogIn();
                    PhotonHost.OpenRoom("Room", 8, null, "Host");
                    PhotonNetwork.JoinRoom("Room");
                    UnityHost.Run(0.1f);
                    voice.GetComponent<PhotonView>().RequestOwnership(); // as the local player's own avatar
                    break;
                // Hands ownership of the avatar's view to a newly added player, so the avatar is
                // treated as another player's.
                case "remote": PhotonHost.SetOwner(PhotonHost.AddPlayer("Bob"), voice.GetComponent<PhotonView>()); break;
                case "activate":
                case "physical":
                    var space = new GameObject("Space").AddComponent<BelvoTo.ContentSystem.ContentSpace>();
                    // activate and physical share one path. Only physical sets IsPhysicalSpace on
                    // the new space before it is activated.
                    space.IsPhysicalSpace = key == "physical";
                    spaces.ActivateContentSpace(space);
                    break;
                // Abandons the space manager's current load with that reason text.
                case "fail": spaces.AbandonLoad("Connection_Error: offline"); break;
                case "falloff":
                    // Falloff is switched on before its distance is set, and the value is in
                    // metres.
                    session.SpatialFalloffEnabled.Set(true);
                    session.SpatialFalloff.Set(F(value));
                    break;
                case "mute": PlayerAudio.SetIsVoiceEnabled(false); break;
                case "speak": PhotonHost.MicrophoneLevel = F(value); break;
                case "press": PopupManager.Instance.GetComponentsInChildren<PelberiaPopup>().Last().Press(value); break;
            }
            // wait advances by its value in seconds. Every other step advances 0.1.
            UnityHost.Run(key == "wait" ? F(value) : 0.1f);
            var now = string.Join(" | ", PopupManager.Instance.GetComponentsInChildren<PelberiaPopup>().Select(p => p.ToString()));
            // The popup list is appended only when it differs from the last one printed. The
            // assignment inside the expression stores it for the next comparison, and an empty
            // list prints as "none".
            Console.WriteLine($"t={Time.time:F2} {step}: output {voice.GetComponent<AudioSource>().enabled}, max distance {voice.GetComponent<AudioSource>().maxDistance}, "
                + $"transmit {voice.GetComponent<Recorder>().TransmitEnabled}, voice on {PlayerAudio.GetIsVoiceEnabled()}, held {PlayerAudio.SuppressChanges}"
                + (now == popups ? "" : ", popups: " + ((popups = now) == "" ? "none" : now)));
        }
    }
}
