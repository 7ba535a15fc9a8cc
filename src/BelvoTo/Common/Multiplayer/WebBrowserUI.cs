/*
 * Holds the browser panel's state as plain properties that other code sets through one-line
 * setters. Nothing here renders or validates those values. The press methods turn button presses
 * into events, so listeners decide what a bookmark change, request, take-over or release does.
 * PressBookmarkButton chooses add or delete from the last bookmarked state it was told about.
 */
using System;
using System.Collections.Generic;
using Agora.Rtc;
using Pelberia.PelberiaAppState.Browser;
using UnityEngine;
using Vuplex.WebView;

namespace BelvoTo.Common.Multiplayer
{
    /// <summary>
    /// The browser's controls: address and title, bookmarks, back and forward, the loading spinner, the
    /// secure-connection icon, the buttons that ask for, take and release control, the controller's
    /// name, the surface the others' stream shows on, and the thumbnail shown while inactive.
    /// </summary>
    public class WebBrowserUI : MonoBehaviour
    {
        /// <summary>
        /// Serialized surface that GetReceivingVideoSurface hands out unchanged.
        /// </summary>
        [SerializeField] private VideoSurface _receivingVideoSurface;

        /// <summary>
        /// Raised with a Bookmark built from the current Url and Title, not with an entry taken
        /// from Bookmarks.
        /// </summary>
        public event Action<Bookmark> BookmarkDeletedEvent;
        public event Action<string, string> BookmarkAddedEvent;
        public event Action RequestActiveBrowserEvent;
        public event Action TakeControlOfActiveBrowserEvent;
        public event Action ReleaseControlOfActiveBrowserEvent;

        /// <summary>
        /// Starts empty, so it is never null.
        /// </summary>
        public List<Bookmark> Bookmarks { get; private set; } = new List<Bookmark>();
        public string Url { get; private set; }
        public string Title { get; private set; }
        public string ActiveUserName { get; private set; }
        public bool Bookmarked { get; private set; }
        public bool BookmarkInteractable { get; private set; }
        public bool ForwardInteractable { get; private set; }
        public bool BackwardInteractable { get; private set; }
        public bool Spinning { get; private set; }
        public bool Secure { get; private set; }
        public WebBrowserViewer.WebBrowserRole Role { get; private set; }
        public CanvasWebViewPrefab WebView { get; private set; }
        /// <summary>
        /// Stored as a Texture2D and returned as its Texture base.
        /// </summary>
        private Texture2D _inactiveThumbnail;

        /// <summary>
        /// Copies the list, so later changes to the caller's list do not reach Bookmarks.
        /// </summary>
        public void BuildBookmarkListFromPlayerPrefs(List<Bookmark> bookmarks) => Bookmarks = new List<Bookmark>(bookmarks);
        public void SetBookmarkBtnState(bool bookmarked) => Bookmarked = bookmarked;
        public void SetBookmarkBtnInteractableState(bool interactable) => BookmarkInteractable = interactable;
        public void SetForwardBtnInteractable(bool interactable) => ForwardInteractable = interactable;
        public void SetBackwardBtnInteractable(bool interactable) => BackwardInteractable = interactable;
        public void SetSpinnerEnable(bool enable) => Spinning = enable;
        public void SetSecureConnectionIconState(bool secure) => Secure = secure;
        public void SetActiveUserName(string userName) => ActiveUserName = userName;
        public void SetUrl(string url) => Url = url;
        public void SetTitle(string title) => Title = title;
        public void ChangeWebBrowserUIState(WebBrowserViewer.WebBrowserRole role) => Role = role;
        public void ParseWebviewReference(CanvasWebViewPrefab webView) => WebView = webView;
        public VideoSurface GetReceivingVideoSurface() => _receivingVideoSurface;
        public void SetGeneratedInactiveThumbnail(Texture2D thumbnail) => _inactiveThumbnail = thumbnail;
        public Texture GetGeneratedInactiveThumbnail() => _inactiveThumbnail;

        /// <summary>
        /// The bookmark button: marks the page shown, or unmarks it.
        /// </summary>
        public void PressBookmarkButton()
        {
            // Bookmarked changes only through SetBookmarkBtnState, so a caller must update it
            // after handling the event. BookmarkInteractable is not checked here.
            if (Bookmarked)
            {
                BookmarkDeletedEvent?.Invoke(new Bookmark(Url, Title));
            }
            else
            {
                BookmarkAddedEvent?.Invoke(Url, Title);
            }
        }

        /// <summary>
        /// Each press is a no-op when no listener is attached.
        /// </summary>
        public void PressRequestButton() => RequestActiveBrowserEvent?.Invoke();
        public void PressTakeControlButton() => TakeControlOfActiveBrowserEvent?.Invoke();
        public void PressReleaseButton() => ReleaseControlOfActiveBrowserEvent?.Invoke();
    }
}
