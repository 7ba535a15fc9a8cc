/*
 * Measures one download span. Start records the real time and the storage manager's byte total.
 * Stop writes the elapsed seconds and the average rate into the clock state. The running flag ties
 * each stop to the start before it.
 */
using Pelberia.PelberiaAppState;
using UnityEngine;

namespace BelvoTo.InternalBackend
{
    /// <summary>
    /// Times a load's downloads from the storage manager into the download clock state.
    /// </summary>
    public class DownloadClock : DownloadClockState.ICallbackHandler
    {
        private readonly DownloadClockState _state;
        private readonly StorageManager _storageManager;
        private float _startTime;
        private long _startBytes;
        private bool _running;

        public DownloadClock(DownloadClockState state, StorageManager storageManager)
        {
            _state = state;
            _storageManager = storageManager;
        }

        public void StartDownloadClock()
        {
            // Calling start again before a stop begins a new span and discards the old one.
            _startTime = Time.realtimeSinceStartup;
            _startBytes = _storageManager.TotalBytesDownloaded;
            _running = true;
        }

        /// <summary>
        /// Only the first stop after a start counts.
        /// </summary>
        public void StopDownloadClock()
        {
            if (!_running)
            {
                return;
            }
            _running = false;
            float seconds = Time.realtimeSinceStartup - _startTime;
            _state.DownloadClockStopwatch.Set(seconds);
            // The rate is KiB per second: 2,048,000 bytes over 4 s gives 2000 / 4 = 500. A
            // zero-length span gives 0 rather than dividing by zero.
            _state.TotalAverageDownloadRate.Set(seconds > 0 ? (_storageManager.TotalBytesDownloaded - _startBytes) / 1024f / seconds : 0);
        }
    }
}
