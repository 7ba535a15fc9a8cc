/*
 * Lists the test runner's modes: startup menu, playback, command-line playback, result, recording,
 * saving, screenshot, and notMapped.
 */
using Pelberia.PelberiaAppState;
using Pelberia.TestRunner;
using UnityEngine;
using UnityEngine.UI;

namespace Pelberia.TestRunner
{
    public enum AutoTestState
    {
        startupMenu,
        playback,
        cmdLinePlayback,

        playbackResult,

        recordingStarted,
        saveRecording,

        screenshot,

        notMapped
    }
}
