using System;
using System.Collections.Generic;
using System.Linq;
using BelvoTo.InternalBackend;
using BelvoTo.Utilities;

namespace BelvoTo.ContentSystem
{
    /// <summary>
    /// Holds the content space the user is in, with the content system and the storage behind it,
    /// and tells when a space activates and when its unit system changes.
    /// </summary>
    public class ContentSpaceManager : MonoSingleton<ContentSpaceManager>
    {
        public event Action OnContentSpaceActivatedEvent;

        /// <summary>
        /// Raised with true when the current space switches to inches.
        /// </summary>
        public event Action<bool> UsingImperialSystem;

        public ContentSpace CurrentContentSpace { get; private set; }
        public ContentSystemManager ContentSystemManager { get; set; }
        public StorageManager StorageManager { get; set; }

        public void ActivateContentSpace(ContentSpace contentSpace)
        {
            CurrentContentSpace = contentSpace;
            OnContentSpaceActivatedEvent?.Invoke();
        }

        /// <summary>
        /// Without onError, a failed listing gives onDone null.
        /// </summary>
        public void ListAllContentSpaces(Action<List<BackendFileInfo>> onDone, bool includeSharedWorkSpace = false, Action<string> onError = null)
        {
            StorageManager.ListContentSpaces(includeSharedWorkSpace, onDone, error =>
            {
                if (onError != null)
                {
                    onError(error.ToString());
                }
                else
                {
                    onDone(null);
                }
            });
        }

        /// <summary>
        /// Gives found the space of that id, or null when there is none.
        /// </summary>
        public void FindSpaceAndExecute(string id, bool includeSharedWorkSpace, Action<BackendFileInfo> found, Action<string> error)
        {
            ListAllContentSpaces(spaces => found(spaces.FirstOrDefault(space => space.id == id)), includeSharedWorkSpace, error);
        }

        public void SetUsingInches(bool usingInches)
        {
            CurrentContentSpace.UsingInches = usingInches;
            UsingImperialSystem?.Invoke(usingInches);
        }
    }
}
