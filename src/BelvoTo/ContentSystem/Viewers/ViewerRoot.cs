using System;
using System.Linq;
using BelvoTo.ContentSystem.UI;
using BelvoTo.InternalBackend;
using Pelberia.StateManager;
using UnityEngine;

namespace BelvoTo.ContentSystem.Viewers
{
    /// <summary>
    /// The root of a viewer of content: it loads its content through the space manager's loader and
    /// holds the models built from it.
    /// </summary>
    public class ViewerRoot : CommonViewerRoot, IContentViewer
    {
        /// <summary>
        /// The viewer's name as shown to the users.
        /// </summary>
        public class DisplayState
        {
            public StateField<string> FormattedDisplayName = new StateField<string>("");
        }

        private GameObject _uiRoot;

        public event Action<ContentType> OnMediaContentLoaded;

        public string UniqueID => ContentViewerSetup.UniqueId;
        public bool MediaReady { get; private set; }
        public ContentViewerSetup ContentViewerSetup { get; set; }

        /// <summary>
        /// The kind of content the viewer shows: that of its first piece.
        /// </summary>
        public ContentType MediaType => ContentViewerSetup.ContentSetups.Count > 0 ? ContentViewerSetup.ContentSetups[0].ContentType : ContentType.Plane;

        /// <summary>
        /// Whether the viewer's bounds are shown; a drawing on it hides them.
        /// </summary>
        public bool BoundsVisible { get; private set; } = true;

        public void BoundsVisibilityUpdated(bool visible)
        {
            BoundsVisible = visible;
        }
        public DisplayState FormattedDisplayState { get; } = new DisplayState();

        /// <summary>
        /// The user who holds the viewer while working in it; null when no one does.
        /// </summary>
        public string OwnerId { get; private set; }

        /// <summary>
        /// A toggle-locked viewer stays where it is.
        /// </summary>
        public bool IsToggleLocked { get; private set; }

        /// <summary>
        /// Where the viewer's user interface hangs, with its edit menu.
        /// </summary>
        public GameObject UIRoot
        {
            get
            {
                if (_uiRoot == null)
                {
                    _uiRoot = new GameObject("UI");
                    _uiRoot.transform.SetParent(transform, false);
                    _uiRoot.AddComponent<ContentEditMenu>();
                }
                return _uiRoot;
            }
        }

        /// <summary>
        /// Control characters and runs of white space become single spaces, trimmed; null becomes empty.
        /// </summary>
        public static string SanitizeDisplayName(string name)
        {
            return string.Join(" ", (name ?? "").Split((char[])null, StringSplitOptions.RemoveEmptyEntries)
                .Select(word => new string(word.Where(c => !char.IsControl(c)).ToArray())).Where(word => word.Length > 0));
        }

        public GameObject AddCustomContentUiObject(GameObject prefab)
        {
            return Instantiate(prefab, UIRoot.transform);
        }

        /// <summary>
        /// The owner's lock replaces the toggle lock.
        /// </summary>
        public void SetOwnerLock(string userId)
        {
            OwnerId = userId;
            IsToggleLocked = false;
        }

        /// <summary>
        /// Only the owner, or anyone when no user is named, releases the lock.
        /// </summary>
        public void ReleaseOwnerLock(string userId = null)
        {
            if (userId == null || userId == OwnerId)
            {
                OwnerId = null;
            }
        }

        public void SetToggleLock(bool locked)
        {
            IsToggleLocked = locked;
        }

        /// <summary>
        /// Fits the viewer's grab box to its content's colliders after the content changed size.
        /// </summary>
        public void OnContentResized()
        {
            var box = GetComponent<BoxCollider>() ?? gameObject.AddComponent<BoxCollider>();
            var colliders = GetComponentsInChildren<Collider>().Where(c => c != box).ToList();
            if (colliders.Count == 0)
            {
                return;
            }
            var bounds = colliders[0].bounds;
            colliders.ForEach(c => bounds.Encapsulate(c.bounds));
            box.center = transform.InverseTransformPoint(bounds.center);
            box.size = Vector3.Scale(bounds.size, new Vector3(1 / transform.lossyScale.x, 1 / transform.lossyScale.y, 1 / transform.lossyScale.z));
        }

        /// <summary>
        /// Loads each piece of content; the viewer is ready once all of them have loaded, and
        /// onSettled runs when the last load has ended either way.
        /// </summary>
        public void Setup(ContentViewerSetup setup, Action onSettled = null)
        {
            ContentViewerSetup = setup;
            int remaining = setup.ContentSetups.Count;
            bool failed = false;
            void Settle(ContentType type)
            {
                if (--remaining > 0)
                {
                    return;
                }
                MediaReady = !failed;
                if (MediaReady)
                {
                    OnMediaContentLoaded?.Invoke(type);
                }
                onSettled?.Invoke();
            }

            foreach (var contentSetup in setup.ContentSetups)
            {
                IsEnvironmentViewer |= contentSetup.ContentType == ContentType.Environment;
                if (contentSetup.ContentType == ContentType.WebBrowser)
                {
                    // A browser loads nothing from the backend: its viewer builds it.
                    var viewer = Instantiate(ContentSpaceManager.Instance.WebBrowserViewerPrefab, transform);
                    viewer.gameObject.SetActive(true);
                    viewer.Setup(transform, this, contentSetup, out _);
                    viewer.LoadContent(contentSetup, () => Settle(ContentType.WebBrowser), error =>
                    {
                        failed = true;
                        Settle(ContentType.WebBrowser);
                    });
                    continue;
                }
                ContentSpaceManager.Instance.Loader.GetContent(contentSetup, OperationPriority.BlockingLoad, true, loaded =>
                {
                    if (loaded.Model != null)
                    {
                        loaded.Model.transform.SetParent(transform, false);
                    }
                    Settle(loaded.ContentType);
                }, error =>
                {
                    failed = true;
                    Settle(contentSetup.ContentType);
                });
            }
            if (setup.ContentSetups.Count == 0)
            {
                MediaReady = true;
                onSettled?.Invoke();
            }
        }

        public ContentViewerSetup GenerateSetupBasedOnInputFields()
        {
            var setup = ContentViewerSetup.GetCopy(ContentViewerSetup);
            setup.Position = transform.localPosition;
            setup.Rotation = transform.localRotation;
            setup.Scale = transform.localScale.x;
            return setup;
        }
    }
}
