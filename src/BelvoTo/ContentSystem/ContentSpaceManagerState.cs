using Pelberia.StateManager;

namespace BelvoTo.ContentSystem
{
    /// <summary>
    /// How far the loading of the content space has come.
    /// </summary>
    public class ContentSpaceManagerState
    {
        public enum SpaceLoadState
        {
            None,
            Busy,
            Loaded
        }

        public StateField<SpaceLoadState> LoadState = new StateField<SpaceLoadState>(SpaceLoadState.None);
    }
}
