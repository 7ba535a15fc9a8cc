/*
 * Tooltip test jobs. TipScene builds a canvas, a TooltipManager whose prefab sits under an
 * inactive parent, and a button carrying a PelberiaTooltipTrigger. Steps parses step strings into
 * pointer events, waits and trigger settings, runs a frame after each, and prints the tooltip
 * box's text and alpha along with the shown and hidden events. Tooltip, TooltipBox, Hints and
 * IotCell each build a variant scene and feed it steps or fixed sequences.
 */
using System;
using System.Collections.Generic;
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
using static UnityEngine.UnityHost;

static partial class Program {
    /// <summary>
    /// Appends ",0" and casts the result to Vector2, so the z part is dropped.
    /// </summary>
    static Vector2 V2(string s) => (Vector2)V(s + ",0");

    /// <summary>
    /// A tooltip box is a CanvasGroup root with a TMP label child. It serves as the manager's
    /// prefab and, in Hints, as a plain label.
    /// </summary>
    static TooltipDisplay Box(Transform parent, string text = "") {
        var box = new GameObject("Tooltip", typeof(CanvasGroup));
        box.transform.SetParent(parent, false);
        var label = new GameObject("Text").AddComponent<TextMeshProUGUI>();
        label.transform.SetParent(box.transform, false);
        label.text = text;
        return box.AddComponent<TooltipDisplay>();
    }

    // A canvas, the tooltip manager (prefab kept inactive) and a wrist button with a tooltip.
    static PelberiaTooltipTrigger TipScene(float showMaxTime, string size = "1000,600", params (string, object)[] fields) {
        var canvas = (RectTransform)new GameObject("Canvas").AddComponent<Canvas>().transform;
        canvas.sizeDelta = V2(size);
        var prefabs = new GameObject("Prefabs");
        // Under an inactive parent the prefab's components stay inactive in the hierarchy, so the
        // prefab itself does not behave as a live tooltip.
        prefabs.SetActive(false);
        LoadComponent<TooltipManager>("Tooltips", null, ("_tooltipPrefab", Box(prefabs.transform)), ("_showMaxTime", showMaxTime));
        var go = new GameObject("Button", typeof(Image), typeof(Button), typeof(WristButton), typeof(PermissionInteractable));
        // The button stays inactive while the trigger is added and its fields applied. Activating
        // it afterwards means the trigger's startup code sees the serialized values.
        go.SetActive(false);
        go.transform.SetParent(canvas, false);
        var trigger = go.AddComponent<PelberiaTooltipTrigger>();
        Serialize(trigger, fields);
        go.SetActive(true);
        return trigger;
    }

    /// <summary>
    /// The pointer id is parsed from the step value. A value that is not an integer, including the
    /// default empty string, gives id 0.
    /// </summary>
    static PointerEventData Pointer(string id = "") => new PointerEventData(EventSystem.current) { pointerId = int.TryParse(id, out var i) ? i : 0 };

    static string BoxState() {
        // FindObjectOfType skips inactive objects by default, so the inactive prefab is never
        // reported as the box.
        var box = UnityEngine.Object.FindObjectOfType<TooltipDisplay>();
        // The implicit bool check treats a destroyed box as absent. Newlines are escaped so each
        // status stays on one console line.
        return box ? $"box \"{box.GetComponentInChildren<TMP_Text>().text.Replace("\n", "\\n")}\" alpha {box.GetComponent<CanvasGroup>().alpha:F2}" : "no box";
    }

    static void Tooltip(string[] args) {
        PelberiaStateManager.GetSingleton<PelberiaUserState>().OfflineMode.Set(args.Contains("offline"));
        // The user holds ProcedureBuilder while the button requires Conference_Author. The
        // "no-permission" step later switches the user to Conference_Participant.
        PermissionManager.SetPermission(UserPermission.ProcedureBuilder);
        var trigger = TipScene(5, "1000,600", ("_toolTip", args[0]), ("_disableComment", "Locked"));
        Serialize(trigger.GetComponent<PermissionInteractable>(), ("_requiredPermission", UserPermission.Conference_Author));
        // args[0] is the tooltip text. Every other argument except "offline" is a step. The status
        // function returns empty, so only the box state and events print.
        Steps(trigger, args.Skip(1).Where(a => a != "offline"), null, () => "");
    }

    static void Steps(PelberiaTooltipTrigger trigger, IEnumerable<string> steps, Action<string> other, Func<string> status) {
        // Shown and hidden events raised during a step and its frame accumulate here and are
        // cleared after printing.
        var events = "";
        trigger.OnTooltipShown += () => events += " [shown]";
        trigger.OnTooltipHidden += () => events += " [hidden]";
        foreach (var step in steps) {
            // Splitting into at most two parts keeps any further '=' in the value. A step without
            // '=' gets the whole step as its value, so "exit" uses Pointer("exit"), which gives id
            // 0.
            var kv = step.Split('=', 2);
            var value = kv[^1];
            switch (kv[0]) {
                case "enter": trigger.OnPointerEnter(Pointer(value)); break;
                case "exit": trigger.OnPointerExit(Pointer(value)); break;
                case "wait": Run(F(value)); break;
                case "set": trigger.SetTooltip(value); break;
                case "alt": trigger.GetComponent<WristButton>().SetAlternateText(value); break;
                case "disable": trigger.enabled = false; break;
                case "immediate": trigger.TriggerImmediately = true; break;
                case "no-permission": PermissionManager.SetPermission(UserPermission.Conference_Participant); break;
                case "not-interactable": trigger.GetComponent<Button>().interactable = false; break;
                case "disable-text": trigger.SetDisableText(value); break;
                default: other(step); break;
            }
            // One frame after each step lets the trigger and manager react before the state is
            // printed.
            Frame();
            Console.WriteLine($"t={Time.time:F2} {step}: {BoxState()}{events}{status()}");
            events = "";
        }
    }

    /// <summary>
    /// Places the button at args[1] and opens its tooltip at once, because TriggerImmediately is
    /// set. It then prints the box's size, position, pivot and parent. The options are "canvas"
    /// (default 1000,600), "pivot" (default 1,1) and "nowrap".
    /// </summary>
    static void TooltipBox(string[] args) {
        var trigger = TipScene(5, Option(args, "canvas") ?? "1000,600", ("_toolTip", args[0]),
            ("Pivot", V2(Option(args, "pivot") ?? "1,1")), ("WordWrap", !args.Contains("nowrap")), ("TriggerImmediately", true));
        var rect = (RectTransform)trigger.transform;
        // With both anchors at zero, the anchored position is measured from the canvas's
        // bottom-left corner.
        rect.anchorMin = rect.anchorMax = Vector2.zero;
        rect.anchoredPosition = V2(args[1]);
        trigger.OnPointerEnter(Pointer());
        Frame();
        var display = UnityEngine.Object.FindObjectOfType<TooltipDisplay>();
        if (display == null) {
            Console.WriteLine("no box opened");
            return;
        }
        var box = (RectTransform)display.transform;
        Console.WriteLine($"box {box.sizeDelta} at {box.anchoredPosition}, pivot {box.pivot}, under {box.parent.name}");
        // The fixed sequence waits 0.3 seconds in three steps, exits, then waits 0.1 seconds. The
        // status marks the box "(destroyed)" once its object is gone.
        Steps(trigger, "wait=0.1 wait=0.1 wait=0.1 exit wait=0.05 wait=0.05".Split(), null, () => box ? "" : " (destroyed)");
    }

    /// <summary>
    /// args[0] places the camera. Each further step is either "hide" or a point the camera turns
    /// toward. After each step, four 0.1-second runs print the label alpha and line width, then the
    /// angle and positions are printed.
    /// </summary>
    static void Hints(string[] args) {
        var camera = MainCamera(V(args[0]));
        var renderer = new GameObject("Controller").AddComponent<MeshRenderer>();
        // The controller gets three named materials, and the hint holder receives separate ghost
        // and glow materials.
        renderer.sharedMaterials = new[] { LineMaterial("Body", 1), LineMaterial("Trigger", 1), LineMaterial("Grip", 1) };
        var line = new GameObject("Origin").AddComponent<LineRenderer>();
        line.transform.SetParent(renderer.transform, false);
        var canvas = new GameObject("Hint Canvas").AddComponent<Canvas>().transform;
        canvas.SetParent(renderer.transform, false);
        var label = Box(canvas, "Grab").transform;
        LoadComponent<HintHolder>("Hint", renderer.transform, ("_parentMaterial", LineMaterial("Ghost", 1)), ("_highlightMaterial", LineMaterial("Glow", 1)),
            ("_offsetInCamSpace", new Vector3(0.1f, 0.1f, 0)), ("_cameraTransform", camera), ("_hintOrigo", line.transform),
            ("_tooltipHolder", label), ("_lineHolder", line));
        foreach (var step in args.Skip(1)) {
            if (step == "hide") {
                HintHolder.ShowControllerHints(false);
            }
            else {
                camera.rotation = Quaternion.LookRotation(V(step) - camera.position, Vector3.up);
            }
            for (int i = 0; i < 4; i++) {
                Run(0.1f);
                Console.WriteLine($"t={Time.time:F2} {step}: alpha {label.GetComponent<CanvasGroup>().alpha:F2}, line width {line.startWidth:F2}");
            }
            // The angle is measured between the camera's forward direction and the direction to
            // the line origin.
            Console.WriteLine($"angle {Vector3.Angle(camera.forward, line.transform.position - camera.position):F1}, label at {label.position}, line to {line.transform.TransformPoint(line.GetPosition(1))}, canvas faces {canvas.forward}");
        }
        Console.WriteLine($"materials {string.Join(", ", renderer.sharedMaterials.Select(m => m.name))}, size {((RectTransform)label).sizeDelta}");
    }

    /// <summary>
    /// An IotDashboardCell is wired to the tooltip button through an IotCellDataPropagater. The
    /// tooltip's show limit is 60 so it does not time out during the run, and "ios" sets the iOS
    /// platform flag.
    /// </summary>
    static void IotCell(string[] args) {
        PelberiaStateManager.GetSingleton<PlatformState>().IsIOS.Set(args.Contains("ios"));
        var trigger = TipScene(60);
        var button = (RectTransform)trigger.transform;
        // The button gets a top-right pivot and a 40 by 40 size before the cell reads it.
        button.pivot = Vector2.one;
        button.sizeDelta = new Vector2(40, 40);
        var panel = (RectTransform)new GameObject("Panel", typeof(RectTransform)).transform;
        var value = new GameObject("Value").AddComponent<TextMeshProUGUI>();
        var cell = LoadComponent<IotDashboardCell>("Sensor", null, ("MoreInfoButton", trigger.GetComponent<Button>()),
            ("TooltipPanel", panel.gameObject), ("MoreInfoButtonImage", trigger.GetComponent<Image>()), ("SensorName", "Temperature"),
            ("Unit", "°C"), ("_valueText", value));
        LoadComponent<IotCellDataPropagater>("Data", cell.transform, ("IotDashboardCell", cell), ("TooltipTrigger", trigger));
        Console.WriteLine($"panel at {panel.anchoredPosition} size {panel.sizeDelta} pivot {panel.pivot}, tooltip pivot {trigger.Pivot}");
        // Unrecognised steps come here. "click" fires the more-info button, and anything else is a
        // sensor reading followed by a one-unit run.
        Steps(trigger, args.Where(a => a != "ios"), step => {
            if (step == "click") {
                cell.MoreInfoButton.onClick.Invoke();
            }
            else {
                cell.Reading = F(step);
                Run(1);
            }
        }, () => $"; value \"{value.text}\", tooltip \"{trigger.GetTooltip()}\", panel {panel.gameObject.activeSelf}, raycast {cell.MoreInfoButtonImage.raycastTarget}");
    }
}
