/*
 * Tests tooltips on a 1000 x 600 canvas. Triggers on wrist buttons get a TooltipManager to show a
 * box copied from a prefab and filled with text from the trigger, the button's alternate text and
 * permission or offline notes. The box is sized, placed, faded in, and closed on exit, timeout or
 * disable. Further tests cover controller hints, placed by camera yaw and faded by angle and a
 * global flag, and IoT dashboard cells that push live readings into a trigger's text and open a
 * panel on click. Time moves only through Run and Frame.
 */
using System.Linq;
using BelvoTo.ContentSystem.PermissionSystem;
using BelvoTo.ContentSystem.Viewers;
using BelvoTo.GenericWristMenu;
using BelvoTo.Pelberia.Shared;
using Pelberia.PelberiaAppState;
using Pelberia.StateManager;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;
using static UnityEngine.UnityHost;

namespace Pelberia.Tests {
    public class TooltipTests : Scene {
        readonly RectTransform _canvas;

        public TooltipTests() {
            StartApp();
            _canvas = (RectTransform)new GameObject("Canvas").AddComponent<Canvas>().transform;
            _canvas.sizeDelta = new Vector2(1000, 600);
            var prefabs = new GameObject("Prefabs");
            // The prefab sits under an inactive parent, so the template's own components never
            // enable as a live box.
            prefabs.SetActive(false);
            LoadComponent<TooltipManager>("Tooltips", null, ("_tooltipPrefab", Box(prefabs.transform)), ("_showMaxTime", 5f));
        }

        /// <summary>
        /// Builds the parts the tests read: a CanvasGroup for the fade alpha and a TextMeshPro
        /// child for Text.
        /// </summary>
        static TooltipDisplay Box(Transform parent) {
            var box = new GameObject("Tooltip", typeof(CanvasGroup));
            box.transform.SetParent(parent, false);
            new GameObject("Text").AddComponent<TextMeshProUGUI>().transform.SetParent(box.transform, false);
            return box.AddComponent<TooltipDisplay>();
        }

        PelberiaTooltipTrigger Trigger(params (string, object)[] fields) {
            var go = new GameObject("Button", typeof(Image), typeof(Button), typeof(WristButton), typeof(PermissionInteractable));
            // The object is kept inactive while it is parented and serialized, so the trigger
            // first enables with its fields in place. _toolTip defaults to "Draw", and a later
            // entry in fields replaces that default.
            go.SetActive(false);
            go.transform.SetParent(_canvas, false);
            var trigger = go.AddComponent<PelberiaTooltipTrigger>();
            Serialize(trigger, fields.Prepend(("_toolTip", "Draw")).ToArray());
            go.SetActive(true);
            return trigger;
        }

        static PointerEventData Pointer(int id = 0) => new(null) { pointerId = id };

        /// <summary>
        /// Takes the last display because a fading box can still exist beside a newly opened one.
        /// It is null when nothing is shown, and the Assert.False checks rely on that.
        /// </summary>
        RectTransform Shown => (RectTransform)_canvas.GetComponentsInChildren<TooltipDisplay>().LastOrDefault()?.transform;
        string Text => Shown.GetComponentInChildren<TMP_Text>().text;

        RectTransform Open(string tip, bool wrap = true) {
            // (440, 270) lies near the top-right corner of the canvas, whose half-size is 500 x
            // 300. There the box is expected to flip its pivot to (1, 1).
            var trigger = Trigger(("_toolTip", tip), ("WordWrap", wrap), ("TriggerImmediately", true));
            ((RectTransform)trigger.transform).anchoredPosition = new Vector2(440, 270);
            trigger.OnPointerEnter(Pointer());
            Frame();
            return Shown;
        }

        [Fact]
        public void Tooltip_OpensAfterDelay_ClosesOnExit() {
            var trigger = Trigger();
            var events = "";
            trigger.OnTooltipShown += () => events += "shown ";
            trigger.OnTooltipHidden += () => events += "hidden";
            trigger.OnPointerEnter(Pointer());
            // The delay falls between 0.95 s and 1.05 s.
            Run(0.95f);
            Assert.False(Shown);
            Run(0.1f);
            Assert.Equal("Draw", Text);
            trigger.OnPointerExit(Pointer());
            // Exit raises the hidden event at once, while the box itself takes up to 0.12 s to
            // disappear.
            Assert.Equal("shown hidden", events);
            trigger.OnPointerEnter(Pointer()); // back before the old box is gone
            Run(1.1f);
            // A leftover box does not block reopening: shown is raised again.
            Assert.Equal("shown hiddenshown ", events);
        }

        [Fact]
        public void TooltipBox_SizedPlacedFlippedFaded() {
            var box = Open("Save the drawing");
            // Wrapped text gives half the width and twice the height of the unwrapped 288 x 43.2
            // box.
            Near(new Vector2(144, 86.4f), box.sizeDelta);
            Near(new Vector2(890, 520), box.anchoredPosition);
            Near(Vector2.one, box.pivot);
            Assert.Same(_canvas, box.parent);
            Run(0.3f);
            Assert.Equal(1f, box.GetComponent<CanvasGroup>().alpha);
            _canvas.GetComponentInChildren<PelberiaTooltipTrigger>().OnPointerExit(Pointer());
            Run(0.12f);
            Assert.False(box);
        }

        [Fact]
        public void TooltipBox_WidthRule() {
            Near(new Vector2(252, 86.4f), Open("word word word word word word").sizeDelta);
            Near(new Vector2(288, 43.2f), Open("Save the drawing", false).sizeDelta);
        }

        [Fact]
        public void TooltipText_AlternateAndNotes() {
            PermissionManager.SetPermission(UserPermission.Conference_Participant);
            var trigger = Trigger(("_disableComment", "Locked"), ("TriggerImmediately", true));
            PelberiaStateManager.GetSingleton<PelberiaUserState>().OfflineMode.Set(false);
            Serialize(trigger.GetComponent<PermissionInteractable>(), ("_requiredPermission", UserPermission.Conference_Author));
            trigger.GetComponent<WristButton>().SetAlternateText("Stop");
            trigger.OnPointerEnter(Pointer());
            Frame();
            // An online participant without the Author permission sees the alternate text "Stop"
            // in place of "Draw", with a dimmed note on the next line.
            Assert.Equal("Stop\n<alpha=#80>(Not available offline)</color>", Text);
            PermissionManager.SetPermission(UserPermission.Conference_Author);
            trigger.GetComponent<Button>().interactable = false;
            // SetTooltip refreshes the open box. Because the button is not interactable, the
            // disable comment shows below the alternate text.
            trigger.SetTooltip("Draw");
            Assert.Equal("Stop\nLocked", Text);
            // A leading newline in the disable text is not doubled.
            trigger.SetDisableText("\nHost only");
            Assert.Equal("Stop\nHost only", Text);
        }

        [Fact]
        public void Tooltip_ClosesWhenTheLastPointerLeaves_TimeOut_Disable() {
            var trigger = Trigger(("_toolTip", new string('x', 80)));
            trigger.OnPointerEnter(Pointer());
            // Two pointers hover at once, and the box closes only after the last one exits.
            trigger.OnPointerEnter(Pointer(1));
            Run(1.1f);
            trigger.OnPointerExit(Pointer());
            Run(0.2f);
            Assert.True(Shown);
            trigger.OnPointerExit(Pointer(1));
            Run(0.2f);
            Assert.False(Shown);
            // Pointer 2 enters at 1.5 s and never leaves. The box is still up at 12.4 s and gone
            // by 12.7 s without any exit.
            trigger.OnPointerEnter(Pointer(2));
            Run(10.9f); // ten seconds from the opening
            Assert.True(Shown);
            Run(0.3f);
            Assert.False(Shown);
            trigger.OnPointerEnter(Pointer(3));
            Run(1.1f);
            // Disabling the trigger closes its open box.
            trigger.enabled = false;
            Run(0.2f);
            Assert.False(Shown);
        }

        [Fact]
        public void Hints_PlacedByYaw_FadeByAngleAndFlag() {
            // The hint flag is static. It is switched off at the end, and that fades the label to
            // zero alpha.
            HintHolder.ShowControllerHints(true);
            var renderer = new GameObject("Controller").AddComponent<MeshRenderer>();
            renderer.sharedMaterials = new Material[3];
            var line = renderer.gameObject.AddComponent<LineRenderer>();
            var label = Box(_canvas).transform;
            var camera = MainCamera(new Vector3(0.8f, 0, 0));
            LoadComponent<HintHolder>("Hint", renderer.transform, ("_parentMaterial", new Material(Shader.Find("Ghost"))), ("_highlightMaterial", new Material(Shader.Find("Glow"))),
                ("_offsetInCamSpace", new Vector3(0.1f, 0.1f, 0)), ("_cameraTransform", camera), ("_hintOrigo", renderer.transform),
                ("_tooltipHolder", label), ("_lineHolder", line));
            // Yaw -90 turns the camera's right axis to (0, 0, 1), so the camera-space offset (0.1,
            // 0.1, 0) from the origin lands at (0, 0.1, 0.1).
            camera.rotation = Quaternion.Euler(0, -90, 0);
            Run(0.1f);
            Assert.Equal(new[] { "Ghost", "Glow", "Ghost" }, renderer.sharedMaterials.Select(m => m.shader.name));
            Near(new Vector3(0, 0.1f, 0.1f), label.position);
            Near(label.position, line.GetPosition(1));
            // Label (0, 0.1, 0.1) minus camera (0.8, 0, 0), flattened onto Y, gives (-0.8, 0,
            // 0.1). The label faces away from the camera.
            Near(new Vector3(-0.8f, 0, 0.1f).normalized, label.parent.forward);
            Assert.Equal(1 / 3f, label.GetComponent<CanvasGroup>().alpha, 2);
            // The asserted sequence is width 1 at 40 degrees, 0 at 50, and still 0 after returning
            // to 30.
            foreach (var (yaw, width) in new[] { (40f, 1f), (50f, 0f), (30f, 0f) }) {
                camera.rotation = Quaternion.Euler(0, yaw - 90, 0);
                Run(0.35f);
                Assert.Equal(width, line.endWidth);
            }
            HintHolder.ShowControllerHints(false);
            Run(0.35f);
            Assert.Equal(0f, label.GetComponent<CanvasGroup>().alpha);
        }

        IotDashboardCell Cell(PelberiaTooltipTrigger trigger, bool ios) {
            PelberiaStateManager.GetSingleton<PlatformState>()?.IsIOS.Set(ios);
            var cell = LoadComponent<IotDashboardCell>("Sensor", null, ("MoreInfoButton", trigger.GetComponent<Button>()),
                ("TooltipPanel", new GameObject("Panel", typeof(RectTransform))), ("MoreInfoButtonImage", trigger.GetComponent<Image>()),
                ("SensorName", "Heat"), ("Unit", "C"), ("_valueText", new GameObject("Value").AddComponent<TextMeshProUGUI>()));
            LoadComponent<IotCellDataPropagater>("Data", cell.transform, ("IotDashboardCell", cell), ("TooltipTrigger", trigger));
            trigger.OnPointerEnter(Pointer());
            return cell;
        }

        [Fact]
        public void IotCell_Refreshes_PanelUntilHidden_ExceptOnIos() {
            var trigger = Trigger();
            var cell = Cell(trigger, false);
            cell.Reading = 21;
            Run(1.1f);
            // The text reads "SensorName: Reading Unit" and keeps updating while the box is open.
            Assert.Equal("Heat: 21 C", Text);
            cell.Reading = 22;
            Run(1f);
            Assert.Equal("Heat: 22 C", Text);
            cell.MoreInfoButton.onClick.Invoke();
            // The click opens the panel and makes the icon ignore raycasts. Exiting the trigger
            // closes the panel.
            Assert.False(cell.MoreInfoButtonImage.raycastTarget);
            Assert.True(cell.TooltipPanel.activeSelf);
            trigger.OnPointerExit(Pointer());
            Assert.False(cell.TooltipPanel.activeSelf);
            trigger = Trigger();
            ((RectTransform)trigger.transform).sizeDelta = Vector2.one;
            var panel = (RectTransform)Cell(trigger, true).TooltipPanel.transform;
            // On iOS the panel takes the trigger's size, the trigger's pivot becomes (0.5, 1.3),
            // and the panel survives exit.
            Assert.Equal(Vector2.one, panel.sizeDelta);
            Assert.Equal(new Vector2(0.5f, 1.3f), trigger.Pivot);
            Run(1.1f);
            trigger.OnPointerExit(Pointer());
            Assert.True(panel.gameObject.activeSelf);
        }

        [Fact]
        public void IotCell_EnabledBeforeThePlatformState_SetsUpOnceItComes() {
            var platform = PelberiaStateManager.GetSingleton<PlatformState>();
            // The cell enables with no PlatformState published, and it finishes setting up once
            // the state is published.
            platform.UnPublish();
            var cell = Cell(Trigger(), false);
            platform.Publish();
            Run(1.1f);
            Assert.False(cell.TooltipPanel.activeSelf);
        }
    }
}
