using System.Collections.Generic;
using BelvoTo.ContentSystem;
using BelvoTo.ContentSystem.Drawing;
using BelvoTo.ContentSystem.UI;
using BelvoTo.ContentSystem.Viewers;
using BelvoTo.DrawingSynchronization;
using BelvoTo.Multiplayer;
using BelvoTo.UnityUtil;
using Pelberia.Common.Multiplayer;
using UnityEngine;
using UnityEngine.EventSystems;

/// <summary>The drawing parts a scene holds, for the example and the tests.</summary>
static partial class Program {
    /// <summary>As login does, to the main menu, so the multiplayer manager connects; then the frames that settle it.</summary>
    internal static void MpLogIn(float settle = 0.1f) {
        var user = Pelberia.StateManager.PelberiaStateManager.GetSingleton<Pelberia.PelberiaAppState.PelberiaUserState>();
        user.OfflineMode.Set(false);
        user.UserLoginState.Set(Pelberia.PelberiaAppState.PelberiaUserState.LoginState.MainMenu);
        user.UserFlowState.Set(Pelberia.PelberiaAppState.PelberiaUserState.FlowState.MainMenu);
        UnityHost.Run(settle);
    }

    /// <summary>A room this client opened, an active space, the content spawner, an event system, and the
    /// drawing viewer prefab the content system uses for drawings.</summary>
    internal static void DrawingScene() {
        MpLogIn();
        MatchMakerReference.Implementation.CreateRoom("Room", "", 8, new Dictionary<string, string>(), null, true, false);
        UnityHost.Run(0.2f);
        ContentSpaceManager.Instance.ActivateContentSpace(new GameObject("Space").AddComponent<ContentSpace>());
        var snapper = UnityHost.LoadComponent<MultipleOfValueSnapper>("Snapper", null, ("value", 0.25f));
        UnityHost.LoadComponent<ContentNetworkSpawner>("Spawner", null, ("_translationSnapper", snapper));
        UnityHost.LoadComponent<EventSystem>("EventSystem");
        var prefab = new GameObject("Drawing Viewer");
        prefab.SetActive(false);
        prefab.AddComponent<DrawingSurface>();
        ContentSpaceManager.Instance.DrawingViewerPrefab = prefab.AddComponent<DrawingViewer>();
    }

    /// <summary>A flat content viewer of that kind, a metre square facing -z, with a drawing surface on its UI.</summary>
    internal static ViewerRoot Board(string id, ContentType type, Vector3 position) {
        var setup = new ContentViewerSetup();
        setup.ContentSetups.Add(new ContentSetup { ContentType = type });
        var root = ContentSpaceManager.Instance.ActiveContentSpace.IntroduceNewContentViewerWorldPos(setup, position, Quaternion.identity, "", id)
            .SpawnedObject.GetComponent<ViewerRoot>();
        var surface = Node("Surface", root.UIRoot.transform).gameObject;
        surface.AddComponent<ContentDrawingUI>();
        surface.AddComponent<Projection2DSurface>();
        return root;
    }

    /// <summary>A pen whose tip is the tracer, with its model, materials and indicator line.</summary>
    internal static PelberiaDrawingImplementor Pen(out Transform tip) {
        tip = Node("Pen Tip", Node("Controller", null));
        var model = Node("Pen Model", null).gameObject;
        model.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Lit")) { name = "Pen" };
        Material Named(string name) => new Material(Shader.Find("Lit")) { name = name };
        return UnityHost.LoadComponent<PelberiaDrawingImplementor>("Pen", null, ("_tracer", tip), ("_material2D", Named("Ink 2D")), ("_material3D", Named("Ink 3D")),
            ("_indicatorLineMaterial", Named("Indicator Line")), ("_modelColorHolders", new[] { model }));
    }
}
