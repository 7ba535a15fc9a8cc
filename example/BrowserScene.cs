using System.Linq;
using Agora.Rtc;
using BelvoTo.Common;
using BelvoTo.Common.Multiplayer;
using BelvoTo.ContentSystem;
using UnityEngine;

/// <summary>The web browser viewer prefab a scene holds, for the example and the tests.</summary>
static partial class Program {
    internal static readonly string[] BrowserRoles = { "Active", "Viewer", "Inactive", "Unassigned", "ActiveBrowsing", "Terminated" };

    /// <summary>The viewer with an object per role, its UI prefab (with the surface the others' stream shows on)
    /// and its keyboard prefab; prefabs are kept inactive. The content space manager takes it for browser content.</summary>
    internal static WebBrowserViewer BrowserPrefab(float scrollSensitivity = 1, ScrollDirection direction = ScrollDirection.Down) {
        var prefab = new GameObject("Web Browser");
        prefab.SetActive(false);
        // Each role's canvas is 160 by 96 units; the page is drawn at one pixel a unit.
        var states = BrowserRoles.Select(role => {
            var state = Node(role + " State", prefab.transform).gameObject;
            state.SetActive(false);
            state.AddComponent<RectTransform>().sizeDelta = new Vector2(160, 96);
            return state;
        }).ToArray();
        var ui = new GameObject("Web Browser UI");
        ui.SetActive(false);
        var surface = Node("Receiving Surface", ui.transform).gameObject;
        surface.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Unlit")) { mainTexture = new Texture2D(16, 9) };
        UnityHost.Serialize(ui.AddComponent<WebBrowserUI>(), ("_receivingVideoSurface", surface.AddComponent<VideoSurface>()));
        var keyboard = new GameObject("Keyboard");
        keyboard.SetActive(false);
        keyboard.AddComponent<UiKeyboard>();
        var viewer = prefab.AddComponent<WebBrowserViewer>();
        UnityHost.Serialize(prefab.AddComponent<WebBrowserMouseWheelScrollHandler>(), ("_scrollSensitivity", scrollSensitivity), ("_scrollDirection", direction));
        UnityHost.Serialize(viewer, ("_activeState", states[0]), ("_viewerState", states[1]), ("_inActiveState", states[2]), ("_unassignedState", states[3]),
            ("_activeBrowsingState", states[4]), ("_terminatedState", states[5]), ("_webBrowserUIPrefab", ui), ("_keyboardPrefab", keyboard));
        ContentSpaceManager.Instance.WebBrowserViewerPrefab = viewer;
        return viewer;
    }

    /// <summary>A browser showing the address, placed in the active space (a new one when there is none).</summary>
    internal static WebBrowserViewer Browser(string url, string id = "1") {
        var manager = ContentSpaceManager.Instance;
        if (manager.ActiveContentSpace == null) {
            manager.ActivateContentSpace(new GameObject("Space").AddComponent<ContentSpace>());
        }
        var setup = new WebBrowserViewerSetup { Url = url };
        setup.ContentSetups.Add(new ContentSetup { ContentType = ContentType.WebBrowser });
        var root = manager.ActiveContentSpace.IntroduceNewContentViewerWorldPos(setup, new Vector3(0, 1.5f, 2), Quaternion.identity, "", id).SpawnedObject;
        return root.GetComponentInChildren<WebBrowserViewer>();
    }
}
