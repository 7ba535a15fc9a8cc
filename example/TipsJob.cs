/*
 * Sets a platform and a signed-out login state, then prints every tip the TipState publishes. It
 * waits for a first tip, activates content spaces with pauses between them, and finally signs in
 * and switches to the offline flow. TimedWriter prefixes each console line with simulated time, so
 * the spacing between tips shows.
 */
using System;
using System.IO;
using System.Text;
using BelvoTo.ContentSystem;
using Pelberia.PelberiaAppState;
using Pelberia.StateManager;
using UnityEngine;

static partial class Program {
    /// <summary>Puts the simulated time before each console line, so the retries' delays show.</summary>
    sealed class TimedWriter : TextWriter {
        /// <summary>
        /// The field initializer runs inside new TimedWriter(), before Console.SetOut replaces the
        /// output. The writer therefore forwards to the original stream rather than to itself.
        /// </summary>
        readonly TextWriter _out = Console.Out;
        public override Encoding Encoding => _out.Encoding;
        /// <summary>
        /// Only WriteLine(string) gets the time prefix.
        /// </summary>
        public override void WriteLine(string line) => _out.WriteLine($"t={Time.time:F2} {line}");
    }

    static void Tips(string[] args) {
        Console.SetOut(new TimedWriter());
        var platform = PelberiaStateManager.GetSingleton<PlatformState>();
        // The second argument defaults to StandaloneVR. "visionOS" is handled through the
        // IsVisionOS flag, and any other value must be a PlatformState.Type name.
        string type = args.Length > 1 ? args[1] : "StandaloneVR";
        if (type == "visionOS") {
            platform.IsVisionOS.Set(true);
        }
        else {
            platform.PlatformType.Set(Enum.Parse<PlatformState.Type>(type));
        }
        // As the login screens do: the online flow, then the sign-in screen shown.
        var user = PelberiaStateManager.GetSingleton<PelberiaUserState>();
        user.UserFlowState.Set(PelberiaUserState.FlowState.OnlineFlow);
        user.UserLoginState.Set(PelberiaUserState.LoginState.ScreenShown);
        var tips = PelberiaStateManager.GetSingleton<TipState>();
        // The handler dereferences both Tip.Value and Image.Value, so both must be set whenever it
        // fires.
        PelberiaStateManager.Subscribe(tips, () =>
            Console.WriteLine($"shown \"{tips.Tip.Value.title}\" ({tips.Tip.Value.category}), image {tips.Image.Value.Length} bytes"), tips.Image);
        // A timeout is only reported; the job carries on with the content spaces either way.
        if (!UnityHost.RunUntil(() => tips.Tip.Value != null, 12)) {
            Console.WriteLine("no tip shown");
        }
        // The count comes from args[2] and defaults to 3. The spaces are named "Space 1" up to
        // "Space n".
        for (int i = 1; i <= (args.Length > 2 ? int.Parse(args[2]) : 3); i++) {
            // The condition never holds, so this just advances the host for the full 0.5 limit as
            // a fixed pause.
            UnityHost.RunUntil(() => false, 0.5f);
            Console.WriteLine($"content space {i} activated");
            ContentSpaceManager.Instance.ActivateContentSpace(UnityHost.LoadComponent<ContentSpace>("Space " + i));
        }
        Console.WriteLine("signed in, offline flow");
        // Login is set to LoggedIn before the flow switches to offline.
        user.UserLoginState.Set(PelberiaUserState.LoginState.LoggedIn);
        user.UserFlowState.Set(PelberiaUserState.FlowState.OfflineFlow);
        UnityHost.RunUntil(() => false, 0.5f);
    }
}
