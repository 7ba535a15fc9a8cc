using Pelberia.StateManager;

namespace Pelberia.PelberiaAppState
{
    /// <summary>
    /// The clock of a space's downloads: how long the last load took and how fast it downloaded.
    /// </summary>
    public class DownloadClockState : StateHolder<DownloadClockState>
    {
        public interface ICallbackHandler
        {
            void StartDownloadClock();
            void StopDownloadClock();
        }

        public ICallbackHandler CallbackHandler { get; set; }
        public StateField<float> DownloadClockStopwatch = new StateField<float>();

        /// <summary>
        /// In kilobytes a second.
        /// </summary>
        public StateField<float> TotalAverageDownloadRate = new StateField<float>();
    }
}
