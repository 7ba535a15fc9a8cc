/*
 * Records mouse clicks and key presses with the test sequence recorder, saves them as JSON, and
 * plays them back against a small UI made of a Join button and a text input. The constructor
 * builds an EventSystem and a 1000×500 canvas centred at (500, 250). Screen point (300, 250)
 * therefore hits the button at x -200, and (700, 250) hits the input at x 200. Record feeds one
 * input per frame between StartRecording and StopRecording, then saves to _file for playback.
 */
using System.IO;
using Pelberia.PelberiaAppState;
using Pelberia.StateManager;
using Pelberia.TestRunner;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

namespace Pelberia.Tests {
    public class TestRunnerTests : Scene {
        readonly string _file = Path.Combine(Path.GetTempPath(), "pelberia-tests", "sequence.json");
        readonly TestSequencePlayback _runner;
        readonly Button _join;
        readonly TMP_InputField _name;
        string _clicks = "";

        public TestRunnerTests() {
            StartApp();
            new GameObject("EventSystem").AddComponent<EventSystem>();
            var canvas = (RectTransform)new GameObject("Canvas", typeof(Canvas)).transform;
            canvas.sizeDelta = new Vector2(1000, 500);
            canvas.position = new Vector3(500, 250, 0);
            // The Image gives each control a graphic that UI raycasts can hit.
            T Control<T>(string name, float x) where T : Component {
                var go = new GameObject(name, typeof(Image), typeof(T));
                go.transform.SetParent(canvas, false);
                ((RectTransform)go.transform).anchoredPosition = new Vector2(x, 0);
                return go.GetComponent<T>();
            }
            _join = Control<Button>("Join", -200);
            _join.onClick.AddListener(() => _clicks += "join ");
            _name = Control<TMP_InputField>("Name", 200);
            _runner = UnityHost.LoadComponent<TestSequencePlayback>("Test Runner");
        }

        void Record(params object[] inputs) {
            _runner.StartRecording();
            foreach (var input in inputs) {
                // A Vector3 is a click at that screen point. Anything else is cast to KeyCode, so
                // it must be one.
                if (input is Vector3 click) {
                    Input.SetMouse(click, true);
                }
                else {
                    Input.PressKey((KeyCode)input);
                }
                UnityHost.Frame();
            }
            _runner.StopRecording();
            _runner.SaveRecording(_file);
        }

        [Fact]
        public void RecordedClicksAndKeysPlayBackAgainstTheUi() {
            // Clicks the button, then the field, then types h, i, backspace, 2 and tab, which
            // should leave "h2".
            Record(new Vector3(300, 250, 0), new Vector3(700, 250, 0), KeyCode.H, KeyCode.I, KeyCode.Backspace, KeyCode.Alpha2, KeyCode.Tab);
            // KeyCode.H has the value 104.
            Assert.Contains("\"key\": 104", File.ReadAllText(_file));
            bool done = false;
            _runner.PlaybackSequence(_file, () => done = true, 0.5f);
            // After 4.2 s only the button click has replayed. By 7.8 s the keys have replayed and
            // the completion callback has run.
            UnityHost.Run(4.2f);
            Assert.Equal("join ", _clicks);
            Assert.Equal("", _name.text);
            UnityHost.Run(3.6f);
            Assert.Equal("h2", _name.text);
            Assert.True(done);
        }

        [Fact]
        public void APlainFileNameIsSavedInTheWorkingFolder() {
            // A name with no folder is saved relative to the working directory.
            _runner.SaveRecording("pelberia-sequence.json");
            Assert.True(File.Exists("pelberia-sequence.json"));
            File.Delete("pelberia-sequence.json");
        }

        [Fact]
        public void AMissingFileIsReported_AHardBreakStopsAndResetsToTheLobby() {
            bool done = false;
            _runner.PlaybackSequence(_file + ".missing", () => done = true, 0.5f);
            Assert.Contains("No sequence found at location -> " + _file + ".missing", Log.ToString());

            Record(new Vector3(300, 250, 0), new Vector3(300, 250, 0));
            _runner.PlaybackSequence(_file, () => done = true, 0.5f);
            UnityHost.Run(2f);
            // The hard break comes 2 s in, after one click has replayed. The completion callback
            // never runs, and the user is reset to the lobby with the cached Photon state.
            _runner.SetHardBreak();
            UnityHost.Run(10f);
            Assert.Equal("join ", _clicks);
            Assert.False(done);
            var user = PelberiaStateManager.GetSingleton<PelberiaUserState>();
            Assert.Equal(PelberiaUserState.LoginState.Lobby, user.UserLoginState.Value);
            Assert.Equal(PelberiaUserState.PhotonConnectionState.Cached, user.PhotonState.Value);
        }
    }
}
