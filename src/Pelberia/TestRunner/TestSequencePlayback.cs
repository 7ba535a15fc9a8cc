/*
 * Records mouse clicks and key presses as a timed list and replays them against the UI by
 * raycasting and sending pointer events. While recording, Update turns each click or key-down into
 * an InputFrame whose waitTime is the seconds since the previous input, and SaveRecording writes
 * the list as JSON. PlaybackSequence reads such a file and starts PlaybackRoutine, which clicks a
 * button, toggle or input field under each click point and types key frames into a field found
 * among the last click's raycast hits. Recording, playback and SetHardBreak all call
 * ResetToNeutralState, which needs the references OnEnable fetches.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using BelvoTo.Multiplayer;
using Pelberia.StateManager;
using Pelberia.PelberiaAppState;

namespace Pelberia.TestRunner
{
    /// <summary>
    /// JsonUtility serializes only public fields of classes marked Serializable, so this attribute
    /// and the public fields are what let frames pass through SaveRecording and PlaybackSequence.
    /// </summary>
    [Serializable]
    public class InputFrame
    {
        public bool click; // true = Click, false = Key
        public KeyCode key;
        /// <summary>
        /// Screen coordinates from Input.mousePosition; they stay 0 for key frames, while key keeps
        /// its default value for click frames.
        /// </summary>
        public float x;
        public float y;
        /// <summary>
        /// Seconds since the previous recorded input, or since StartRecording for the first frame;
        /// playback waits this long, plus the buffer, only before clicks.
        /// </summary>
        public float waitTime;
    }

    [Serializable]
    public class InputRecording
    {
        public List<InputFrame> inputs = new List<InputFrame>();
    }

    public class TestSequencePlayback : MonoBehaviour
    {
        [SerializeField] Button _cancelPlaybackBtn;

        InputRecording _recording = new InputRecording();
        bool _isRecording = false;
        Action _sequenceDone;
        Action<string> _log;

        /// <summary>
        /// Extra seconds added to every click's wait during playback; PlaybackSequence overwrites
        /// it on each call. With waitTime 0.5 and the default 2, the routine waits 2.5 seconds
        /// before that click.
        /// </summary>
        float _waitBuffer = 2f;
        /// <summary>
        /// Timestamps of the last two recorded inputs; each record call shifts the newer one into
        /// the older before taking the current time, and their difference becomes waitTime.
        /// </summary>
        DateTime _nowInput = DateTime.Now;
        DateTime _prevInput = DateTime.Now;

        /// <summary>
        /// Handle of the running PlaybackRoutine, kept so SetHardBreak can stop it.
        /// </summary>
        Coroutine _sequencePlayback;

        IMatchMaker _matchMaker;
        PelberiaUserState _userState;

        /// <summary>
        /// Set by SetHardBreak and cleared by PlaybackSequence; the routine checks it before each
        /// frame.
        /// </summary>
        bool _hardBreak;

        /// <summary>
        /// The user state arrives after an await, so _userState stays null until it completes;
        /// StartRecording, PlaybackSequence and SetHardBreak reach ResetToNeutralState and must
        /// come after that.
        /// </summary>
        async void OnEnable()
        {
            _matchMaker = MatchMakerReference.Implementation;
            _userState = await PelberiaStateManager.GetSingletonAsync<PelberiaUserState>(this);
        }
        void Update()
        {
            // Input is polled only while recording; StopRecording clears the flag and leaves the
            // collected frames in _recording for SaveRecording.
            if (_isRecording)
            {
                if (Input.GetMouseButtonDown(0))
                {
                    RecordClick();
                }

                // Check key presses
                foreach (KeyCode keyCode in Enum.GetValues(typeof(KeyCode)))
                {
                    // Mouse buttons are KeyCodes too; skipping them keeps a left click from being
                    // stored a second time as a key frame, since RecordClick already handles it.
                    if (keyCode >= KeyCode.Mouse0 && keyCode <= KeyCode.Mouse6)
                        continue;

                    if (Input.GetKeyDown(keyCode))
                    {
                        RecordKeyPress(keyCode);
                    }
                }
            }
        }

        public void StartRecording(Action<string> log = null)
        {
            _log = log;
            // Puts the app in the same starting state playback uses, then restarts the clock so
            // the first frame's wait counts from here.
            ResetToNeutralState();
            ResetTimeCount();

            _isRecording = true;
            // A fresh list replaces any earlier recording, so frames not yet saved are discarded.
            _recording = new InputRecording();
            PushLog("Recording started");
        }
        public void StopRecording() { _isRecording = false; }

        public void SaveRecording(string path)
        {
            // A plain file name goes to the working folder, so the directory comes from the full path.
            string dir = Path.GetDirectoryName(Path.GetFullPath(path));
            // CreateDirectory also creates any missing parent folders.
            if (!Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }

            // The true argument produces indented JSON.
            string json = JsonUtility.ToJson(_recording, true);
            File.WriteAllText(path, json);
            PushLog("Recording saved to: " + path);
        }
        public void PlaybackSequence(string path, Action sequenceDone, float waitBuffer = 2, Action<string> log = null)
        {
            _hardBreak = false;
            _log = log;
            _waitBuffer = waitBuffer;
            _sequenceDone = sequenceDone;

            ResetToNeutralState();
            PushLog("Starting playback");

            // When the file is missing only a log line is written; no coroutine starts and
            // sequenceDone is not invoked.
            if (File.Exists(path))
            {
                string json = File.ReadAllText(path);
                _recording = JsonUtility.FromJson<InputRecording>(json);
                _sequencePlayback = StartCoroutine(PlaybackRoutine());
            }
            else
            {
                PushLog("No sequence found at location -> " + path);
            }
        }


        void RecordClick()
        {
            Vector3 mousePos = Input.mousePosition;

            _prevInput = _nowInput;
            _nowInput = DateTime.Now;

            // Example: inputs at 10.0 s and 12.5 s give the second frame a waitTime of 2.5.
            float waitTime = (float)_nowInput.Subtract(_prevInput).TotalSeconds;

            _recording.inputs.Add(new InputFrame()
            {
                click = true,
                x = mousePos.x,
                y = mousePos.y,
                waitTime = waitTime
            });

            PushLog("Click recorded at: " + mousePos.ToString());
        }
        void RecordKeyPress(KeyCode keyDown)
        {
            _prevInput = _nowInput;
            _nowInput = DateTime.Now;

            float waitTime = (float)_nowInput.Subtract(_prevInput).TotalSeconds;

            _recording.inputs.Add(new InputFrame()
            {
                click = false,
                key = keyDown,
                waitTime = waitTime
            });

            PushLog("Key recorded " + keyDown.ToString());
        }

        IEnumerator PlaybackRoutine()
        {
            PushLog("Running sequence");
            // Holds the raycast hits of the most recent click; key frames search these, so keys
            // replayed before any click find no target.
            List<RaycastResult> results = new List<RaycastResult>();

            GameObject previousObject = null;
            int inputCount = _recording.inputs.Count;

            // One-second settle delay before the first frame.
            yield return new WaitForSeconds(1);
            for (int i = 0; i < inputCount; i++)
            {
                if(_hardBreak)
                {
                    break;
                }
                InputFrame input = _recording.inputs[i];

                if (input.click)
                {
                    // Clicks replay the recorded gap plus the buffer; key frames further down
                    // ignore their waitTime.
                    yield return new WaitForSeconds(input.waitTime + _waitBuffer);

                    PointerEventData pointerEvent = new PointerEventData(EventSystem.current);
                    pointerEvent.position = new Vector2(input.x, input.y);

                    results = new List<RaycastResult>();
                    // RaycastAll fills results with every UI object under the point, sorted
                    // front-most first.
                    EventSystem.current.RaycastAll(pointerEvent, results);

                    GameObject currentObject = null;

                    // Assume first result is anoter UI Component
                    // This implementation is too broad and would require a bunch of filtering if actual game is used
                    foreach (RaycastResult raycastResult in results)
                    {
                        GameObject resultObject = raycastResult.gameObject;

                        if (resultObject != null)
                        {
                            // Find a button
                            Button button = resultObject.GetComponentInParent<Button>();

                            // Find a toggle
                            Toggle toggle = resultObject.GetComponentInParent<Toggle>();

                            // Find an input field
                            TMP_InputField inputField = resultObject.GetComponentInParent<TMP_InputField>();

                            // The checks run in the order button, toggle, input field, so when a
                            // hit sits inside several of them the input field wins, then the
                            // toggle.
                            if (button != null)
                            {
                                currentObject = button.gameObject;
                            }
                            if (toggle != null)
                            {
                                currentObject = toggle.gameObject;
                            }
                            if (inputField != null)
                            {
                                currentObject = inputField.gameObject;
                            }


                            // The first hit that resolves to a control gets the whole click
                            // sequence and ends the search; hits with no such control are passed
                            // over.
                            if (currentObject != null)
                            {
                                // Replays a hover: pointer enter, the click 0.2 s later, then
                                // after 1 s pointer exit on the control clicked before, which can
                                // be the same object.
                                ExecuteEvents.Execute(currentObject.gameObject, pointerEvent, ExecuteEvents.pointerEnterHandler);
                                PushLog("Mouse entered UI button: " + currentObject.gameObject.name);

                                // Mouse Click
                                yield return new WaitForSeconds(0.2f);
                                // Execute button click
                                ExecuteEvents.Execute(currentObject.gameObject, pointerEvent, ExecuteEvents.pointerClickHandler);
                                PushLog("Clicked on UI button: " + currentObject.gameObject.name);

                                yield return new WaitForSeconds(1);
                                if (previousObject != null)
                                {
                                    // Mouse Exit
                                    ExecuteEvents.Execute(previousObject.gameObject, pointerEvent, ExecuteEvents.pointerExitHandler);
                                    PushLog("Mouse exited UI button: " + previousObject.gameObject.name);
                                }

                                // Update state
                                previousObject = currentObject;
                                break;
                            }

                        }

                    }

                    currentObject = null;
                }
                else
                {
                    PushLog("Pressing " + input.key.ToString());

                    // Key frames reuse the last click's hits and search their children for a
                    // legacy or TextMeshPro input field, stopping at the first field that takes
                    // the key.
                    foreach (RaycastResult raycastResult in results)
                    {
                        GameObject resultObject = raycastResult.gameObject;

                        if (resultObject != null)
                        {
                            InputField inputField = resultObject.GetComponentInChildren<InputField>();
                            TMP_InputField tmpInputField = resultObject.GetComponentInChildren<TMP_InputField>();

                            // Backspace removes the last character; an empty field moves on to the
                            // next hit rather than stopping.
                            if (input.key == KeyCode.Backspace)
                            {
                                if (inputField != null && inputField.text.Length > 0)
                                {
                                    inputField.text = inputField.text.Substring(0, inputField.text.Length - 1);
                                    inputField.ForceLabelUpdate();
                                    // The label is refreshed and onValueChanged raised explicitly
                                    // so listeners see the new text.
                                    inputField.onValueChanged.Invoke(inputField.text);
                                    break;
                                }

                                if (tmpInputField != null && tmpInputField.text.Length > 0)
                                {
                                    tmpInputField.text = tmpInputField.text.Substring(0, tmpInputField.text.Length - 1);
                                    tmpInputField.ForceLabelUpdate();
                                    tmpInputField.onValueChanged.Invoke(tmpInputField.text);
                                    break;
                                }
                                continue;
                            }
                            else
                            {
                                // Keys with no mapped character give null and change nothing; a
                                // legacy field is preferred over a TextMeshPro field on the same
                                // hit.
                                string keyChar = KeyCodeToString(input.key);
                                if (!string.IsNullOrEmpty(keyChar))
                                {
                                    if (inputField != null)
                                    {
                                        inputField.text += keyChar;
                                        inputField.ForceLabelUpdate();
                                        inputField.onValueChanged.Invoke(inputField.text);
                                        break;
                                    }
                                    else if (tmpInputField != null)
                                    {
                                        tmpInputField.text += keyChar;
                                        tmpInputField.ForceLabelUpdate();
                                        tmpInputField.onValueChanged.Invoke(tmpInputField.text);
                                        break;
                                    }
                                }
                            }
                        }
                    }

                    // Short pause between key frames so each change settles before the next.
                    yield return new WaitForSeconds(0.1f);
                }
            }

            PushLog("Playback complete.");

            yield return new WaitForSeconds(1);
            // Reached only when the loop ends normally or through the hard-break flag;
            // StopCoroutine in SetHardBreak ends the routine before this line.
            _sequenceDone?.Invoke();
        }

        /// <summary>
        /// Maps a key to the text it types: letters become lowercase (KeyCode.A gives "a"), digit
        /// keys become their number by offset (Alpha7 minus Alpha0 gives 7, written "7"), space and
        /// underscore map directly, and any other key gives null. No shift state is read.
        /// </summary>
        string KeyCodeToString(KeyCode keyCode)
        {
            if (keyCode >= KeyCode.A && keyCode <= KeyCode.Z)
                return keyCode.ToString().ToLower();

            if (keyCode >= KeyCode.Alpha0 && keyCode <= KeyCode.Alpha9)
                return (keyCode - KeyCode.Alpha0).ToString();

            switch (keyCode)
            {
                case KeyCode.Space: return " ";
                case KeyCode.Backspace: return "";
                case KeyCode.Underscore: return "_";
                default: return null;
            }
        }

        /// <summary>
        /// Leaves any matchmaking room and sets the user's flow, login, network and connection
        /// states to fixed values so recording and playback start alike; it relies on the
        /// references OnEnable assigns.
        /// </summary>
        public void ResetToNeutralState()
        {

            _matchMaker.LeaveRoom();

            _userState.UserFlowState.Set(PelberiaUserState.FlowState.Standard, false);
            _userState.UserLoginState.Set(PelberiaUserState.LoginState.Lobby, true);
            _userState.ConnectionState.Set(PelberiaUserState.NetworkState.Connected, true);
            _userState.PhotonState.Set(PelberiaUserState.PhotonConnectionState.Cached, true);
        }
        void ResetTimeCount()
        {
            _nowInput = DateTime.Now;
            _prevInput = DateTime.Now;
        }
        void PushLog(string msg)
        {
            // Every message goes to the Unity console with a prefix and to the optional callback
            // passed to StartRecording or PlaybackSequence.
            Debug.Log("[Test Runner] " + msg);
            _log?.Invoke(msg);
        }

        /// <summary>
        /// Stops playback at once: StopCoroutine ends the routine even mid-wait, the flag stops the
        /// loop at its next check if it still runs, and the timestamps and app state are reset.
        /// sequenceDone is not called.
        /// </summary>
        public void SetHardBreak()
        {
            _hardBreak = true;

            if (_sequencePlayback != null)
                StopCoroutine(_sequencePlayback);

            ResetTimeCount();
            ResetToNeutralState();
        }
    }
}
