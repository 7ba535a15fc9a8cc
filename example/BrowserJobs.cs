/*
 * Jobs that drive the web browser viewer and its helper components in a hosted scene and print
 * their state. BrowserRun registers page titles, builds the browser prefab, signs in, creates a
 * room, adds the given other players and opens one browser. Each step acts through the browser UI,
 * input, state singletons or RPCs sent as another player, then runs time and calls PrintBrowser.
 * PrintBrowser shares the popups string by reference, so popups print only when they change.
 * BrowserViewer, BrowserShare and BrowserStream differ only in which players join. The other jobs
 * test the wheel handler, the audio workaround and address comparison on their own.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Agora.Rtc;
using BelvoTo.Common;
using BelvoTo.Common.Multiplayer;
using BelvoTo.ContentSystem.UI;
using BelvoTo.Multiplayer;
using BelvoTo.XRCore.Teleport;
using Modules.StreamingConnectionManager;
using Pelberia.Common.Multiplayer;
using Pelberia.Modules.PopupSystem;
using Pelberia.PelberiaAppState;
using Pelberia.StateManager;
using Photon.Pun;
using UnityEngine;
using UnityEngine.EventSystems;
using Vuplex.WebView;
using Object = UnityEngine.Object;

static partial class Program {
    /// <summary>A browser in a room this client opened (with others joining when given), driven by steps:
    /// request, take, giveup, release (the edit menu's button), escape, rclick, teleport, align, realign, offline,
    /// url=<address>, focus, unfocus, key=<char|Enter|Backspace|Left|Right>, bookmark, wheel=<delta>,
    /// remote=<nick> (that player asks for control), idle=<nick> (that player's idle message), leave=<nick>,
    /// late=<nick> (a player joins and asks for the browser's state), press=<label>, fail (the stream channel fails),
    /// budget=<MB>, save, destroy, wait=<s>. Pages: page=<address>|<title>.</summary>
    static void BrowserRun(string[] args, params string[] others) {
        // The welcome page gets a title before the browser opens on it. page= arguments add more
        // pages.
        WebHost.Pages["https://portal.example/welcome/"] = "Welcome";
        // a[5..] drops the "page=" prefix. The rest is split at '|' into address and title, and
        // only the first two pieces are used.
        foreach (var page in args.Where(a => a.StartsWith("page=")).Select(a => a[5..].Split('|'))) {
            WebHost.Pages[page[0]] = page[1];
        }
        BrowserPrefab(2, ScrollDirection.Down);
        UnityHost.Serialize(AgoraConnectionManager.Instance, ("_agoraAppId", "0123456789abcdef0123456789abcdef"));
        MpLogIn();
        // The room is created by this client, so it is the room's first player.
        MatchMakerReference.Implementation.CreateRoom("Room", "", 8, new Dictionary<string, string>(), null, true, false);
        UnityHost.Run(0.2f);
        // The others join after the room exists, keyed by nick for remote, idle and leave. A
        // repeated nick makes ToDictionary throw.
        var players = others.ToDictionary(nick => nick, nick => PhotonHost.AddPlayer(nick));
        // The browser opens after the others are in the room.
        var viewer = Browser("https://portal.example/welcome/");
        var popups = "";
        UnityHost.Run(0.2f);
        // page= arguments were consumed above and are not steps.
        foreach (var step in args.Where(a => !a.StartsWith("page="))) {
            var (key, value) = (step.Split('=')[0], step.Split('=', 2)[^1]);
            // Found again every step, because destroy removes the viewer. Once it is gone, Unity's
            // bool test leaves ui null.
            var ui = viewer ? viewer.GetComponentInParent<BelvoTo.ContentSystem.Viewers.ViewerRoot>().GetComponentInChildren<WebBrowserUI>(true) : null;
            var webView = ui?.WebView?.WebView as StandaloneWebView;
            // RPCs sent as other players go through the multiplayer state manager's view.
            var stateView = MultiplayerStateManager.Instance.GetComponent<PhotonView>();
            switch (key) {
                case "request": ui.PressRequestButton(); break;
                case "take": ui.PressTakeControlButton(); break;
                case "giveup": ui.PressReleaseButton(); break;
                // Unlike giveup, this goes through the content edit menu on the viewer root's UI.
                case "release": viewer.GetComponentInParent<BelvoTo.ContentSystem.Viewers.ViewerRoot>().UIRoot.GetComponent<ContentEditMenu>().PressWebBrowserReleaseButton(); break;
                case "escape": Input.PressKey(KeyCode.Escape); break;
                case "rclick": Input.PressKey(KeyCode.Mouse1); break;
                case "teleport": TeleportManager.Instance.Teleport(new Vector3(3, 0, 3)); break;
                case "align": PelberiaStateManager.GetSingleton<AnchorAlignmentState>().AlignmentState.Set(AnchorAlignmentState.EAlignmentState.InProgress); break;
                case "realign": PelberiaStateManager.GetSingleton<AnchorAlignmentState>().AlignmentState.Set(AnchorAlignmentState.EAlignmentState.None); break;
                case "offline": PelberiaStateManager.GetSingleton<PelberiaUserState>().OfflineMode.Set(true); break;
                case "url": viewer.LoadUrl(value); break;
                case "focus": WebHost.Focus(webView, true); break;
                case "unfocus": WebHost.Focus(webView, false); break;
                case "key": Object.FindObjectOfType<UiKeyboard>().Press(value); break;
                case "bookmark": ui.PressBookmarkButton(); break;
                case "wheel":
                    // The pointer enters the viewer before the axis is set, so the scroll counts
                    // as over the browser.
                    ExecuteEvents.Execute<IPointerEnterHandler>(viewer.gameObject, new PointerEventData(EventSystem.current), (h, d) => h.OnPointerEnter((PointerEventData)d));
                    Input.SetAxis("Mouse ScrollWheel", F(value));
                    break;
                // Sent as that player with its actor number, asking for the ActiveBrowsing role.
                case "remote": PhotonHost.Rpc(players[value], stateView, "RpcRequestActiveBrowser", "1", (int)WebBrowserViewer.WebBrowserRole.ActiveBrowsing, players[value].ActorNumber, ""); break;
                case "idle": PhotonHost.Rpc(players[value], stateView, "RpcSetActiveBrowserIdle"); break;
                case "leave": PhotonHost.RemovePlayer(players[value]); break;
                case "late":
                    // The new player is given 0.1 seconds to join before asking for the browser
                    // state with its own actor number.
                    var late = PhotonHost.AddPlayer(value);
                    UnityHost.Run(0.1f);
                    PhotonHost.Rpc(late, stateView, "RpcGetActiveBrowser", late.ActorNumber);
                    break;
                case "press": PopupManager.Instance.GetComponentsInChildren<PelberiaPopup>().Last().Press(value); break;
                // Marks the streaming engine's channel as failed, as a connection callback would.
                case "fail": AgoraConnectionManager.SetChannelConnectionState(Object.FindObjectOfType<AgoraStreamingEngine>().GetChannelName(), CONNECTION_STATE_TYPE.CONNECTION_STATE_FAILED); break;
                case "budget": BelvoTo.ContentSystem.ContentSpaceManager.Instance.MemoryBudgetMegabytes = long.Parse(value); break;
                case "save":
                    // Reads back the setup the viewer would save, showing its URL and page title.
                    var setup = (WebBrowserViewerSetup)viewer.GetSpecificContentViewerSetup();
                    Console.WriteLine($"  saved url \"{setup.Url}\" title \"{setup.WebPageTitle}\"");
                    break;
                // Later steps find no viewer, and PrintBrowser then prints "no browser".
                case "destroy": viewer.DestroyViewer(); break;
            }
            // A wheel's turn lasts one frame.
            UnityHost.Run(key == "wait" ? F(value) : key == "wheel" ? UnityHost.TimeStep : 0.2f);
            PrintBrowser(viewer, step, ref popups);
        }
    }

    static void PrintBrowser(WebBrowserViewer viewer, string step, ref string popups) {
        // Newlines are replaced, so each popup stays on one output line.
        var now = string.Join(" | ", PopupManager.Instance.GetComponentsInChildren<PelberiaPopup>().Select(p => p.ToString().Replace("\n", " ")));
        if (now != popups) {
            Console.WriteLine("  popups: " + ((popups = now) == "" ? "none" : now));
        }
        // Popups are printed before this check, so they still show after the browser is destroyed.
        if (!viewer) {
            Console.WriteLine($"t={Time.time:F2} {step}: no browser");
            return;
        }
        var root = viewer.GetComponentInParent<BelvoTo.ContentSystem.Viewers.ViewerRoot>();
        var ui = root.GetComponentInChildren<WebBrowserUI>(true);
        var web = ui.WebView ? ui.WebView.WebView as StandaloneWebView : null;
        var engine = Object.FindObjectOfType<AgoraStreamingEngine>();
        var surface = ui.GetReceivingVideoSurface();
        // A role counts as shown when the viewer's child "<role> State" is active.
        var shown = BrowserRoles.Where(role => viewer.transform.Find(role + " State").gameObject.activeSelf);
        Console.WriteLine($"t={Time.time:F2} {step}: role {viewer.GetBrowserRole()} (shows {string.Join(",", shown)}), ui {ui.Role} \"{ui.Url}\" \"{ui.Title}\" spinner {ui.Spinning} "
            + $"secure {ui.Secure} bookmarked {ui.Bookmarked} back/forward {ui.BackwardInteractable}/{ui.ForwardInteractable}, controller \"{ui.ActiveUserName}\"");
        Console.WriteLine($"  web view {(web == null ? "none" : $"\"{web.Url}\" \"{web.Title}\" scroll {web.LastScroll.y:F2} keys [{string.Join(",", web.KeysSent)}]")}, keyboard {(Object.FindObjectOfType<UiKeyboard>() ? "open" : "closed")}, "
            + $"owner {root.OwnerId ?? "none"}, movement locked {PelberiaStateManager.GetSingleton<NavigationInputState>().MovementLock.IsLocked}, grab box {root.GetComponent<BoxCollider>()?.enabled}, "
            + $"stream \"{engine.GetRole()}\" frames {AgoraHost.PushedFrames}, surface {(surface.Enabled ? $"user {surface.Uid}" : "off")}, bookmarks [{string.Join(",", PelberiaStateManager.GetSingleton<PelberiaBackendUserSettings>().BookMarks.Value.Select(b => b.Url))}]");
    }

    static void BrowserViewer(string[] args) => BrowserRun(args);
    static void BrowserShare(string[] args) => BrowserRun(args, "Bob", "Cara");
    static void BrowserStream(string[] args) => BrowserRun(args, "Bob");

    /// <summary>Reads the handler's delta after the frame's updates, as the browser does.</summary>
    sealed class DeltaProbe : MonoBehaviour {
        /// <summary>
        /// Must be set before the first frame. Delta keeps the last frame's value until the next
        /// LateUpdate.
        /// </summary>
        public WebBrowserMouseWheelScrollHandler Handler;
        public float Delta;

        void LateUpdate() => Delta = Handler.Delta;
    }

    /// <summary>WebBrowserMouseWheelScrollHandler: a wheel turn per step, <delta>@over|@out; options up, sensitivity=.</summary>
    static void Wheel(string[] args) {
        // Sensitivity defaults to 1, and the direction is Down unless the up flag is given.
        var handler = UnityHost.LoadComponent<WebBrowserMouseWheelScrollHandler>("Browser", null,
            ("_scrollSensitivity", F(Option(args, "sensitivity") ?? "1")), ("_scrollDirection", args.Contains("up") ? ScrollDirection.Up : ScrollDirection.Down));
        var probe = handler.gameObject.AddComponent<DeltaProbe>();
        probe.Handler = handler;
        // Only arguments with '@' are steps. "0.5@over" enters, then scrolls 0.5, and any text
        // after '@' other than over exits first.
        foreach (var step in args.Where(a => a.Contains('@'))) {
            var (delta, where) = (F(step.Split('@')[0]), step.Split('@')[1]);
            var pointer = new PointerEventData(EventSystem.current);
            if (where == "over") {
                handler.OnPointerEnter(pointer);
            }
            else {
                handler.OnPointerExit(pointer);
            }
            Input.SetAxis("Mouse ScrollWheel", delta);
            // One frame per step, so the probe reads the delta of that single turn.
            UnityHost.Frame();
            Console.WriteLine($"{step}: delta {probe.Delta:F2}");
        }
    }

    /// <summary>WebBrowserOculusQuestAudioWorkaround on a Quest scene object.</summary>
    static void QuestAudio(string[] args) {
        UnityHost.LoadComponent<WebBrowserOculusQuestAudioWorkaround>("Quest Audio");
        // Gives the component 0.1 seconds to act before the web host's camera, microphone and
        // off-screen view counts are read.
        UnityHost.Run(0.1f);
        Console.WriteLine($"camera and microphone {WebHost.CameraAndMicrophoneEnabled}, off-screen web views {WebHost.WebViews.Count(w => w.IsInitialized)} initialized");
    }

    /// <summary>
    /// Compares the first two arguments with the viewer's address comparison.
    /// </summary>
    static void AddressCompare(string[] args) => Console.WriteLine($"same page: {WebBrowserViewer.WebAddressCompare(args[0], args[1])}");
}
