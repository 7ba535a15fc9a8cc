using System.Linq;
using BelvoTo.Multiplayer.PhotonImplementation;
using BelvoTo.Multiplayer.PlayerHandling;
using Pelberia.Common.Multiplayer.Avatars;
using Photon.Pun;
using Photon.Realtime;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using VRMeetingRoom.Avatar;

/// <summary>The avatar prefab a scene holds, for the example and the tests.</summary>
static partial class Program {
    internal static Transform Node(string name, Transform parent, float x = 0, float y = 0, float z = 0) {
        var node = new GameObject(name).transform;
        node.SetParent(parent, false);
        node.localPosition = new Vector3(x, y, z);
        return node;
    }

    static T Mesh<T>(Transform node) where T : Renderer {
        var renderer = node.gameObject.AddComponent<T>();
        renderer.sharedMaterial = new Material(Shader.Find("Lit")) { name = node.name };
        return renderer;
    }

    /// <summary>A hand made for the right side: visuals with the "hands:Rhand" mesh skinned to "hands:*" bones.</summary>
    static AvatarHand Hand(string name, Transform parent) {
        var hand = Node(name, parent).gameObject.AddComponent<AvatarHand>();
        var visuals = Node("Visuals", hand.transform).gameObject.AddComponent<AvatarHandVisuals>();
        var wrist = Node("hands:r_hand_world", visuals.transform);
        var mesh = Mesh<SkinnedMeshRenderer>(Node("hands:Rhand", visuals.transform));
        mesh.bones = new[] { wrist, Node("hands:r_index", wrist, 0, 0, 0.08f) };
        mesh.rootBone = wrist;
        mesh.sharedMaterial.SetTexture(Shader.PropertyToID("_BaseMap"), new Texture2D(1, 1) { name = "hand skin" });
        var tablet = Node("Tablet", hand.transform).gameObject;
        tablet.SetActive(false);
        UnityHost.Serialize(hand, ("_avatarHandVisuals", visuals), ("_tablet", tablet));
        UnityHost.Serialize(visuals, ("_handRenderer", (Renderer)mesh));
        return hand;
    }

    /// <summary>A rig of named bones (Hips, Spine, Neck, Head with two eyes, Foot), skinned clothing, head, eye, hair
    /// and beard meshes, two hands with their trackers, and the name tag; loaded as a scene loads it.</summary>
    internal static PelberiaAvatar BuildAvatar(string name = "Avatar", Transform parent = null) {
        var root = new GameObject(name);
        root.SetActive(false);
        root.transform.SetParent(parent, false);
        var model = Node("Model", root.transform);
        var hips = Node("Hips", model, 0, -0.7f, 0);
        var spine = Node("Spine", hips, 0, 0.3f, 0);
        var head = Node("Head", Node("Neck", spine, 0, 0.3f, 0), 0, 0.1f, 0);
        Node("EyeL", head, -0.03f, 0.07f, 0.08f);
        Node("EyeR", head, 0.03f, 0.07f, 0.08f);
        var shoes = Node("Foot", hips, 0, -0.9f, 0);
        var body = Mesh<SkinnedMeshRenderer>(Node("Body", model));
        body.bones = new[] { hips, spine };
        body.rootBone = hips;
        var headMesh = Mesh<MeshRenderer>(Node("HeadMesh", model));
        Mesh<MeshRenderer>(Node("EyeMeshL", model)).sharedMaterial.SetTexture(Shader.PropertyToID("_BaseMap"), new Texture2D(1, 1) { name = "eye" });
        Mesh<MeshRenderer>(Node("EyeMeshR", model));
        var canvas = Node("UI", root.transform, 0, 0.3f, 0).gameObject.AddComponent<CanvasGroup>();
        var ui = canvas.transform;
        var avatar = root.AddComponent<PelberiaAvatar>();
        UnityHost.Serialize(avatar, ("_avatarModel", model.gameObject), ("_head", head), ("_shoeParent", shoes),
            ("_rightHandTracker", Node("RightTracker", root.transform, 0.2f, -0.3f, 0.3f).gameObject),
            ("_leftHandTracker", Node("LeftTracker", root.transform, -0.2f, -0.3f, 0.3f).gameObject),
            ("_rightHand", Hand("RightHand", root.transform)), ("_leftHand", Hand("LeftHand", root.transform)),
            ("_clothingVisuals", (Renderer)body), ("_headVisuals", (Renderer)headMesh),
            ("_hairVisuals", (Renderer)Mesh<MeshRenderer>(Node("Hair", head))), ("_beardVisuals", (Renderer)Mesh<MeshRenderer>(Node("Beard", head))),
            ("_uiCanvas", canvas),
            ("_nameField", Node("Name", ui).gameObject.AddComponent<TextMeshProUGUI>()),
            ("_titleField", Node("Title", ui).gameObject.AddComponent<TextMeshProUGUI>()),
            ("_logoField", Node("Logo", ui).gameObject.AddComponent<Image>()), ("_iconParent", Node("Icons", ui)),
            ("_grayMaterial", new Material(Shader.Find("Lit")) { name = "Gray" }));
        // The scene's avatar manager hides the rig's own hair, beard and clothes under worn ones.
        foreach (var (category, own) in new[] { ("hair", "Hair"), ("beard", "Beard"), ("shirts", "Body") }) {
            PelberiaAvatarManager.Instance.EquipmentEntryFromTag(PelberiaAvatarManager.CategoryTagPrefix + category).BlockedRenderers = new[] { own };
        }
        root.SetActive(true);
        return avatar;
    }

    /// <summary>The scene's player prefab (a view, the avatar controller with its voice indicator prefab and the
    /// networked player) and avatar prefab, given to the match maker; prefabs kept under an inactive holder.</summary>
    internal static void PlayerPrefabs() {
        var prefabs = new GameObject("Prefabs");
        prefabs.SetActive(false);
        var player = Node("Player", prefabs.transform).gameObject;
        player.AddComponent<PhotonView>();
        UnityHost.Serialize(player.AddComponent<PelberiaAvatarController>(),
            ("_voiceIndicatorPrefab", Node("Voice Indicator", prefabs.transform).gameObject.AddComponent<UserVoiceIndicator2D>()));
        UnityHost.Serialize(Object.FindObjectOfType<PhotonMatchMaker>(), ("_playerPrefab", player.AddComponent<NetworkedPlayer>()),
            ("_avatarPrefab", BuildAvatar("Avatar", prefabs.transform)));
    }

    /// <summary>The player object the program made for that player; null when none.</summary>
    internal static PelberiaAvatarController PlayerObject(Player player) =>
        Object.FindObjectsOfType<PelberiaAvatarController>().FirstOrDefault(c => c.PhotonPlayer == player);
}
