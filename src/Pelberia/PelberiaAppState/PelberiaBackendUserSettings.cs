using System.Collections.Generic;
using Pelberia.PelberiaAppState.Browser;
using Pelberia.StateManager;

namespace Pelberia.PelberiaAppState
{
    /// <summary>
    /// The user's settings kept by the backend.
    /// </summary>
    public class PelberiaBackendUserSettings : StateHolder<PelberiaBackendUserSettings>
    {
        /// <summary>
        /// Stores the changes and sets the fields to the stored values.
        /// </summary>
        public interface ICallbackHandler
        {
            void AddBookmarkToPlayerSettings(Bookmark bookmark);
            void RemoveBookmarksFromPlayerSettings(Bookmark bookmark);
        }

        public ICallbackHandler CallbackHandler { get; set; }
        public StateField<string> UserDisplayName = new StateField<string>();
        public StateField<List<Bookmark>> BookMarks = new StateField<List<Bookmark>>(new List<Bookmark>());
    }
}
