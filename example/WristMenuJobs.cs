/*
 * Wrist-menu test jobs. WristUi makes button objects. WristRun replays text steps through
 * reflection against a fixed list of state singletons, managers and extra objects, and prints
 * which buttons are hidden or not interactable after each frame. WristButtons builds a panel of
 * setup buttons. WristMenu builds a menu whose WristMenuFunctions fields are filled by reflection
 * and whose events and Action fields print every invocation through WristPrinter.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using BelvoTo.ContentSystem;
using BelvoTo.ContentSystem.PermissionSystem;
using BelvoTo.ContentSystem.Viewers;
using BelvoTo.GenericWristMenu;
using BelvoTo.Pelberia.Shared;
using BelvoTo.Pelberia.Shared.WristMenu;
using Pelberia.PelberiaAppState;
using Pelberia.StateManager;
using UnityEngine;
using UnityEngine.UI;

static partial class Program {
    static T WristState<T>() where T : StateHolder<T> => PelberiaStateManager.GetSingleton<T>();

    static GameObject WristUi(string name, Transform parent, params Type[] types) {
        // Each Prepend puts its type first, so the order is RectTransform, Button, then the given
        // types or a WristButton by default.
        var go = new GameObject(name, (types.Length > 0 ? types : new[] { typeof(WristButton) }).Prepend(typeof(Button)).Prepend(typeof(RectTransform)).ToArray());
        go.transform.SetParent(parent, false);
        return go;
    }

    // Runs steps as the missing screens and the scene's buttons would: "<field>=<value>" sets, "<method> [arg]" calls, a member
    // of the first object having it (a WristButton argument: the button of that name).
    static void WristRun(string[] steps, GameObject root, Func<string> more, params object[] objects) {
        // Inactive buttons are included so that hidden ones can still be listed and targeted.
        var buttons = root.GetComponentsInChildren<WristButton>(true);
        string Names(Func<WristButton, bool> which) => string.Join(" ", buttons.Where(which).Select(b => b.name));
        var spaces = ContentSpaceManager.Instance;
        // A leading "start" step prints the initial state without acting.
        foreach (var step in steps.Prepend("start")) {
            // Splitting on spaces and '=' puts the member name in w[0] and the argument in w[1].
            // The button is the one named by the last word; "iotEnabled=true" finds no button
            // named "true", so it gets null.
            var w = step.Split(' ', '=');
            var button = buttons.FirstOrDefault(b => b.name == w.Last());
            // A WristButton parameter takes the named button, and a ContentSpace parameter takes a
            // fresh empty space. An enum is parsed from w[1], and anything else is converted from
            // w[1].
            object Arg(Type t) => t == typeof(WristButton) ? button : t == typeof(ContentSpace) ? new GameObject("Space").AddComponent<ContentSpace>()
                : t.IsEnum ? Enum.Parse(t, w[1]) : Convert.ChangeType(w[1], t);
            // iotEnabled is special-cased: "none" clears AppSettings, and otherwise new settings
            // carry the parsed bool.
            if (w[0] == "iotEnabled") {
                spaces.ContentSystemManager.AppSettings = w[1] == "none" ? null : new AppSettings { iotEnabled = bool.Parse(w[1]) };
            } else if (step != "start") {
                // The candidates are tried in a fixed order, and the first with a public member of
                // that name wins, so an earlier object shadows a later one. The PermissionManager
                // type stands in for its static members. First throws if no candidate has the
                // member.
                var target = new object[] { button?.Button, WristState<PlatformState>(), WristState<PelberiaUserState>(), WristState<ProcedureActiveState>(),
                    WristState<LmsStateHolder>(), typeof(PermissionManager), spaces, spaces.CurrentContentSpace }.Concat(objects).Append(root)
                    .First(o => o != null && (o as Type ?? o.GetType()).GetMember(w[0]).Length > 0);
                var type = target as Type ?? target.GetType();
                var field = type.GetField(w[0]);
                // Generic fields (state values) are set through their Set method, with the
                // argument converted to the generic parameter type. Other "=" steps set a plain
                // field or property, and only bool values parse.
                if (field?.FieldType.IsGenericType == true) {
                    ((dynamic)field.GetValue(target)).Set((dynamic)Arg(field.FieldType.GetGenericArguments()[0]));
                } else if (step.Contains('=')) {
                    (field ?? (dynamic)type.GetProperty(w[0])).SetValue(target, bool.Parse(w[1]));
                } else {
                    // Picks the first overload whose arguments all resolve to non-null. A
                    // parameterless method has an empty argument list and always qualifies.
                    var call = type.GetMethods().Where(m => m.Name == w[0]).Select(m => (m, args: m.GetParameters().Select(p => Arg(p.ParameterType)).ToArray()))
                        .First(c => !c.args.Contains(null));
                    call.m.Invoke(target, call.args);
                }
            }
            // Running a frame before the report lets setup components react to the change.
            UnityHost.Frame();
            Console.WriteLine($"{step}: hidden [{Names(b => !b.gameObject.activeSelf)}], not interactable [{Names(b => !b.Button.interactable)}]{more?.Invoke()}");
        }
    }

    static void WristButtons(string[] args) {
        var panel = new GameObject("Wrist Buttons");
        // The equipment button is nested under a category button.
        WristUi("equipment", WristUi("category", panel.transform).transform).AddComponent<EquipmentButtonSetup>();
        WristUi("iot", panel.transform, typeof(WristButton), typeof(IotWristButtonSetup));
        WristUi("lms", panel.transform, typeof(WristButton), typeof(LmsDisableButtonSetup));
        EquipmentButtonSetup.OnEquipmentButtonDeactivated += () => Console.WriteLine("  OnEquipmentButtonDeactivated");
        WristRun(args, panel, null);
    }

    /// <summary>
    /// Builds a delegate of any delegate type. Its parameters are boxed into an object array and
    /// printed with the given name. For example, an Action&lt;int, bool&gt; called with 2 and true
    /// prints "  name(2, True)". Unity objects print by name, and null prints as "null".
    /// </summary>
    static Delegate WristPrinter(Type type, string name) {
        var ps = type.GetMethod("Invoke").GetParameters().Select(p => Expression.Parameter(p.ParameterType)).ToArray();
        Action<object[]> print = a => Console.WriteLine($"  {name}({string.Join(", ", a.Select(x => x is UnityEngine.Object o ? o.name : x ?? "null"))})");
        var args = ps.Select(p => Expression.Convert(p, typeof(object)));
        return Expression.Lambda(type, Expression.Invoke(Expression.Constant(print), Expression.NewArrayInit(typeof(object), args)), ps).Compile();
    }

    static void WristMenu(string[] args) {
        // IsVR is true only when the first argument is "vr".
        WristState<PlatformState>().IsVR.Set(args.FirstOrDefault() == "vr");
        var root = new GameObject("Wrist Menu");
        // The root stays inactive until every field is assigned, so the menu components start with
        // their references already in place.
        root.SetActive(false);
        var menu = root.AddComponent<BelvoTo.GenericWristMenu.WristMenu>();
        var functions = root.AddComponent<WristMenuFunctions>();
        UnityHost.Serialize(menu, ("_defaultGroup", WristUi("main", root.transform, typeof(WristMenuGroup)).GetComponent<WristMenuGroup>()));
        UnityHost.Serialize(functions, ("_cameraSpeedButtons", new[] { 1, 2, 3 }.Select(i => WristUi("speed" + i, root.transform).GetComponent<WristButton>()).ToArray()));
        // Each private [SerializeField] field of Component type, with GameObject treated as
        // WristButton, gets a child named after the field minus its first character. The field
        // receives the component WristUi added last, or the GameObject itself.
        foreach (var f in typeof(WristMenuFunctions).GetFields(BindingFlags.NonPublic | BindingFlags.Instance)) {
            var type = f.FieldType == typeof(GameObject) ? typeof(WristButton) : f.FieldType;
            if (f.IsDefined(typeof(SerializeField)) && type.IsSubclassOf(typeof(Component))) {
                var go = WristUi(f.Name[1..], root.transform, type);
                UnityHost.Serialize(functions, (f.Name, type == f.FieldType ? go.GetComponentsInChildren<Component>(true).Last() : go));
            }
        }
        foreach (var name in new[] { "pen0", "pen1", "laser", "eraser" }) {
            WristUi(name, menu.DefaultGroup.transform);
        }
        // Every public event gets a printing handler. Every public field whose type name starts
        // with "Action" is replaced by a printer.
        foreach (var m in typeof(WristMenuFunctions).GetMembers()) {
            if (m is EventInfo e) {
                e.AddEventHandler(functions, WristPrinter(e.EventHandlerType, e.Name));
            } else if (m is FieldInfo f && f.FieldType.Name.StartsWith("Action")) {
                f.SetValue(functions, WristPrinter(f.FieldType, f.Name));
            }
        }
        var video = new WristMenuFunctions.RemoteVideoState();
        // The request always returns the same state object. That object is also passed to
        // WristRun, so steps can change what the menu reads.
        functions.RequestRemoteVideoState = () => video;
        root.SetActive(true);
        var alignment = WristState<AnchorAlignmentState>();
        // The status line adds the active group or "closed", the first toggle's state, the first
        // tooltip trigger's text, and the anchor alignment state.
        WristRun(args.Where(a => a != "vr").ToArray(), root, () => $", menu {(menu.activeGroup ? menu.activeGroup.name : "closed")}\n  microphone "
            + $"{root.GetComponentInChildren<Toggle>(true).isOn}, tooltip \"{root.GetComponentInChildren<PelberiaTooltipTrigger>(true).GetTooltip()}\", alignment {alignment.AlignmentState.Value}/{alignment.GuidanceFlow.Value}",
            functions, menu, video, UnityHost.LoadComponent<ProcedureViewer>("Procedure Viewer").GetRuntimeState());
    }
}
