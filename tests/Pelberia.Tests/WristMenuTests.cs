/*
 * Checks wrist menu buttons and WristMenuFunctions against shared app state: permissions, offline
 * mode, procedures, LMS training, platform type, content spaces and a procedure viewer. Helpers
 * create named button objects in _ui, and Shown lists the active ones, so each assertion compares
 * a space-separated string of names. Menu reflects over the serialized fields of
 * WristMenuFunctions, wires a generated object to each one, and keeps the root inactive until
 * every field is set.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BelvoTo.ContentSystem;
using BelvoTo.ContentSystem.PermissionSystem;
using BelvoTo.ContentSystem.Viewers;
using BelvoTo.GenericWristMenu;
using BelvoTo.Pelberia.Shared;
using BelvoTo.Pelberia.Shared.WristMenu;
using BelvoTo.VRVoiceConnector;
using Pelberia.PelberiaAppState;
using Pelberia.StateManager;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Pelberia.Tests {
    public class WristMenuTests : Scene {
        readonly Dictionary<string, GameObject> _ui = new();
        WristMenu _menu;
        WristMenuFunctions _f;

        public WristMenuTests() => StartApp();

        static T State<T>() where T : StateHolder<T> => PelberiaStateManager.GetSingleton<T>();

        static StateField<bool> Procedure => State<ProcedureActiveState>().ActiveProcedureInSpace;

        /// <summary>
        /// Every element gets a RectTransform and a Button. The extra types are added in order and
        /// the last one is returned, so callers list the component they want back last.
        /// </summary>
        Component Ui(string name, Transform parent, params System.Type[] types) {
            var go = new GameObject(name, typeof(RectTransform), typeof(Button));
            go.transform.SetParent(parent, false);
            _ui[name] = go;
            return types.Select(go.AddComponent).ToArray().Last();
        }

        /// <summary>
        /// Names come from the given list, or from every key in _ui when none is given. Only
        /// activeSelf is checked, so a hidden parent does not hide its child here.
        /// </summary>
        string Shown(string names = null) => string.Join(" ", (names?.Split(' ') ?? _ui.Keys.ToArray()).Where(n => _ui[n].activeSelf));

        /// <summary>
        /// Toggling the object off and on runs its disable and enable handlers again, which makes
        /// the components reapply their rules.
        /// </summary>
        static void Reenable(Component c) {
            c.gameObject.SetActive(false);
            c.gameObject.SetActive(true);
        }

        static void Activate(bool arQrInches = false) {
            var space = new GameObject("Space").AddComponent<ContentSpace>();
            // One flag sets AR, QR and inches together, giving either a plain space or an AR/QR
            // space in inches.
            space.IsARSpace = space.IsQrSpace = space.UsingInches = arQrInches;
            ContentSpaceManager.Instance.ActivateContentSpace(space);
        }

        Transform Buttons() {
            var panel = new GameObject("Panel").transform;
            // Equipment sits under category, so each one's own flag is checked separately.
            Ui("equipment", Ui("category", panel, typeof(WristButton)).transform, typeof(WristButton), typeof(EquipmentButtonSetup));
            Ui("iot", panel, typeof(WristButton), typeof(IotWristButtonSetup));
            Ui("lms", panel, typeof(WristButton), typeof(LmsDisableButtonSetup));
            return panel;
        }

        // UI for each serialized reference, named after its field ("_alignARButton": "alignAR").
        void Menu(bool vr = false) {
            State<PlatformState>().IsVR.Set(vr);
            var root = new GameObject("Menu");
            // Inactive while wiring, so both components first enable with every reference set.
            root.SetActive(false);
            _menu = root.AddComponent<WristMenu>();
            _f = root.AddComponent<WristMenuFunctions>();
            UnityHost.Serialize(_menu, ("_defaultGroup", Ui("main", root.transform, typeof(WristMenuGroup))));
            foreach (var f in typeof(WristMenuFunctions).GetFields(BindingFlags.NonPublic | BindingFlags.Instance)) {
                // A GameObject field gets a WristButton object and receives its GameObject. A
                // component field receives the component itself.
                var type = f.FieldType == typeof(GameObject) ? typeof(WristButton) : f.FieldType;
                if (f.IsDefined(typeof(SerializeField)) && type.IsSubclassOf(typeof(Component))) {
                    var ui = Ui(f.Name[1..].Replace("Button", ""), root.transform, type);
                    UnityHost.Serialize(_f, (f.Name, type == f.FieldType ? ui : ui.gameObject));
                }
            }
            root.SetActive(true);
            UnityHost.Frame();
        }

        [Fact]
        public void WristButtons_FollowSignInProcedureSettingsAndTraining() {
            PermissionManager.SetPermission(UserPermission.Conference_Participant);
            Buttons();
            State<PelberiaUserState>().OfflineMode.Set(false);
            // An online participant with no procedure running sees category, equipment and LMS,
            // but not IoT.
            Assert.Equal("category equipment lms", Shown());
            Procedure.Set(true);
            ContentSpaceManager.Instance.ContentSystemManager.AppSettings = new AppSettings { iotEnabled = true };
            State<LmsStateHolder>().TrainingStatus.Set(LmsTrainingStatus.InTraining);
            Activate();
            // A running procedure, IoT enabled in settings and training status leave only IoT once
            // a space activates.
            Assert.Equal("iot", Shown());
        }

        [Fact]
        public void AButtonMadeBeforeTheContentSpaceManager_LeavesTheAppStartsInPlace() {
            // The button is enabled before any ContentSpaceManager exists, and StartApp must still
            // create ContentSystemManager.
            UnityHost.Reset();
            Ui("lms", new GameObject("Panel").transform, typeof(WristButton), typeof(LmsDisableButtonSetup));
            StartApp();
            Assert.NotNull(ContentSpaceManager.Instance.ContentSystemManager);
        }

        [Fact]
        public void ButtonRules_LobbyKeepsTheCategoryOffTheTrainer_AuthorsSeeLms_EnableReapplies() {
            PermissionManager.SetPermission(UserPermission.Conference_Author);
            State<LmsStateHolder>().TrainingStatus.Set(LmsTrainingStatus.InTraining);
            var panel = Buttons();
            State<PlatformState>().PlatformSubState.Set(PlatformState.SubState.Lobby);
            Procedure.Set(true);
            // In the lobby an author in training keeps category and LMS. On the VR trainer client
            // with no procedure, category drops. After the panel re-enables, a participant sees
            // nothing.
            Assert.Equal("category lms", Shown());
            State<PlatformState>().PlatformType.Set(PlatformState.Type.VrTrainerClient);
            Procedure.Set(false);
            Assert.Equal("lms", Shown());
            PermissionManager.SetPermission(UserPermission.Conference_Participant);
            Reenable(panel);
            Assert.Equal("", Shown());
        }

        [Fact]
        public void WristMenu_ContentNamesParse_BadOnesAreLogged_GrabsNeedInteractable() {
            Menu();
            var events = new List<object>();
            _f.OnContentEvent = t => events.Add(t);
            _f.OnEraserGrabEvent += (b, e) => events.Add(b.name);
            var button = _ui["alignAR"].GetComponent<WristButton>();
            // "buildingLINK" parses to BuildingLink. "sofa" is logged and raises no event, and the
            // eraser click on a non-interactable button is ignored.
            _f.OnContentClicked("buildingLINK");
            _f.OnContentClicked("sofa");
            button.Button.interactable = false;
            _f.OnEraserClicked(button);
            button.Button.interactable = true;
            _f.OnEraserClicked(button);
            Assert.Equal(new object[] { ContentType.BuildingLink, "alignAR" }, events);
            Assert.Contains("Can't parse 'sofa' to ContentType", Log.ToString());
        }

        [Fact]
        public void Microphone_TogglesVoiceAndTooltip_ActivationResyncsTheToggle() {
            PlayerAudio.SetIsVoiceEnabled(true);
            Menu();
            var toggle = _ui["microphoneToggle"].GetComponent<Toggle>();
            var tip = _ui["mutetooltip"].GetComponent<PelberiaTooltipTrigger>();
            _f.OnMicrophoneToggled();
            // Each toggle flips voice, the toggle state and the tooltip together. Activating a
            // space later copies voice-off back into the toggle.
            Assert.Equal((false, false, "Unmute microphone"), (PlayerAudio.GetIsVoiceEnabled(), toggle.isOn, tip.GetTooltip()));
            _f.OnMicrophoneToggled();
            Assert.Equal((true, "Mute microphone"), (toggle.isOn, tip.GetTooltip()));
            PlayerAudio.SetIsVoiceEnabled(false);
            Activate();
            Assert.False(toggle.isOn);
        }

        [Fact]
        public void Refresh_FollowsTheSpace_AlignStartsByQrOrAnchor() {
            State<PlatformState>().IsARSupported.Set(true);
            Activate(true);
            Menu();
            var alignment = State<AnchorAlignmentState>().AlignmentState;
            const string buttons = "measurementSwapToInch measurementSwapToCM alignAR global3DDrawerAllow global3DDrawerDisallow";
            _f.UpdateGlobal3DDrawingAllowedState(true);
            _f.OnAlignARSpace();
            // The inch AR/QR space offers the switch to centimetres, shows align and sets
            // alignment to Starting. The plain space below offers inches and disallow, and sets
            // PreInitiating.
            Assert.Equal("measurementSwapToCM alignAR Starting", Shown(buttons) + " " + alignment.Value);
            Activate();
            // Re-enabling makes the functions refresh their buttons for the newly active space.
            Reenable(_f);
            _f.UpdateGlobal3DDrawingAllowedState(true);
            _f.OnAlignARSpace();
            Assert.Equal("measurementSwapToInch global3DDrawerDisallow PreInitiating", Shown(buttons) + " " + alignment.Value);
        }

        [Fact]
        public void ProcedureButtonsFollowTheViewer_VrOpensTheirGroupWhileOneRuns() {
            Menu(true);
            var viewer = UnityHost.LoadComponent<ProcedureViewer>("Viewer");
            var state = viewer.GetRuntimeState();
            const string buttons = "procedurePrevious procedureNext repeatSpeak";
            state.JumpEnabled.Set(true);
            // JumpEnabled alone shows nothing. Player mode shows previous and next, and disabling
            // the viewer hides them. repeatSpeak never shows.
            Assert.Equal("", Shown(buttons));
            state.Mode.Set(ProcedurePlayerMode.Player);
            Assert.Equal("procedurePrevious procedureNext", Shown(buttons));
            viewer.enabled = false;
            Assert.Equal("", Shown(buttons));

            Procedure.Set(true);
            _menu.SetMenuActive(true);
            // In VR, opening the menu during a procedure selects the procedure group, and ending
            // the procedure restores the default group.
            Assert.Equal("procedureShowMenuGroup", _menu.activeGroup.name);
            Procedure.Set(false);
            Assert.Same(_menu.DefaultGroup, _menu.activeGroup);
        }
    }
}
