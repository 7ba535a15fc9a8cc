using System;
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

        public void SetUsingInches(bool usingInches)
        {
            CurrentContentSpace.UsingInches = usingInches;
            UsingImperialSystem?.Invoke(usingInches);
        }
    }
}
