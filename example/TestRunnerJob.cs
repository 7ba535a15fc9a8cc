/*
 * Builds a small lobby-like UI and then either records or plays back input with the
 * TestSequencePlayback component. args[0] picks the mode and args[1] names the file. In record
 * mode each remaining argument becomes one click or key press per frame, and the saved recording
 * is printed afterwards. In play mode the host advances frame by frame until playback reports
 * completion, the optional stop time passes, or 60 seconds of simulated time elapse. When the stop
 * time ends the run, a hard break is issued before the summary line.
 */
using System;
using System.IO;
using System.Linq;
using Pelberia.TestRunner;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

static partial class Program {
    /// <summary>A screen-space canvas at pixel scale with a button, a toggle and a text field, as the lobby's UI.</summary>
    static TMP_InputField TestRunnerUi() {
        // UI components only receive pointer and keyboard input when an EventSystem exists, so it
        // is created before any control.
        new GameObject("EventSystem").AddComponent<EventSystem>();
        var canvas = new GameObject("Canvas", typeof(Canvas)).transform as RectTransform;
        // Sizing the canvas to the screen and centring it at half width and height makes recorded
        // screen coordinates match canvas positions.
        canvas.sizeDelta = new Vector2(Screen.width, Screen.height);
        canvas.position = new Vector3(Screen.width / 2f, Screen.height / 2f, 0);
        // Each control gets an Image so it has a graphic to hit, plus the requested control type.
        // It is parented without keeping world position, so the anchored position is measured from
        // the canvas centre.
        GameObject Control(string name, Type type, float x, float y) {
            var go = new GameObject(name, typeof(Image), type);
            go.transform.SetParent(canvas, false);
            ((RectTransform)go.transform).anchoredPosition = new Vector2(x, y);
            return go;
        }
        // The three controls sit 300 units apart along x. Each listener prints, so the console
        // shows which control received the recorded or replayed input.
        Control("Join", typeof(Button), -300, 0).GetComponent<Button>().onClick.AddListener(() => Console.WriteLine("Join pressed"));
        Control("Mute", typeof(Toggle), 0, 0).GetComponent<Toggle>().onValueChanged.AddListener(on => Console.WriteLine("Mute " + on));
        var field = Control("Name", typeof(TMP_InputField), 300, 0).GetComponent<TMP_InputField>();
        field.onValueChanged.AddListener(text => Console.WriteLine($"Name \"{text}\""));
        return field;
    }

    /// <summary>record: a click is x,y on the screen (the canvas's centre is 960,540), a key its KeyCode; the gaps
    /// recorded are real time. play: stop=s breaks off the playback after s seconds.</summary>
    static void TestRunner(string[] args) {
        TestRunnerUi();
        var runner = UnityHost.LoadComponent<TestSequencePlayback>("Test Runner");
        string file = Path.GetFullPath(args[1]);
        if (args[0] == "record") {
            runner.StartRecording();
            foreach (var input in args.Skip(2)) {
                // An argument containing a comma is a screen click. Any other argument must be a
                // KeyCode name, and Enum.Parse throws on an unknown name.
                if (input.Contains(',')) {
                    Input.SetMouse(V(input + ",0"), true);
                }
                else {
                    Input.PressKey(Enum.Parse<KeyCode>(input));
                }
                // One frame per input keeps each event in its own frame of the recording.
                UnityHost.Frame();
            }
            runner.StopRecording();
            runner.SaveRecording(file);
            Console.WriteLine(File.ReadAllText(file));
            return;
        }
        bool done = false;
        // The completion callback is the only thing that sets done.
        runner.PlaybackSequence(file, () => done = true, 0.5f);
        // Without a stop option the stop time is float.MaxValue, so only the 60-second cap
        // applies.
        float stop = Option(args, "stop") is string s ? F(s) : float.MaxValue;
        // The loop ends at min(stop, 60). For example, stop=2 ends once Time.time reaches 2, and
        // no stop option ends at 60.
        while (!done && Time.time < Math.Min(stop, 60)) {
            UnityHost.Frame();
        }
        // A hard break is issued only when the stop option ended the run. With stop=100 the loop
        // exits at 60, this test fails, and no break is sent.
        if (!done && Time.time >= stop) {
            runner.SetHardBreak();
            UnityHost.Run(5);
        }
        Console.WriteLine($"t={Time.time:F1} done: {done}");
    }
}
