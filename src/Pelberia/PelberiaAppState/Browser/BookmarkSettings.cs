/*
 * Reads the bookmark list from player preferences once, on construction, then rewrites the stored
 * JSON and the settings' list together on every add or remove.
 */
using System.Collections.Generic;
using BelvoTo.UnityUtil;
using UnityEngine;

namespace Pelberia.PelberiaAppState.Browser
{
    /// <summary>
    /// Keeps the user's bookmarks in the player preferences, and the settings' bookmark list in step
    /// with them.
    /// </summary>
    public class BookmarkSettings : PelberiaBackendUserSettings.ICallbackHandler
    {
        private const string BookmarksKey = "Prefs_Bookmarks";
        private readonly PelberiaBackendUserSettings _settings;

        public BookmarkSettings(PelberiaBackendUserSettings settings)
        {
            _settings = settings;
            // A missing key reads as "[]", so a first run starts with an empty list.
            _settings.BookMarks.Set(JsonHelper.FromJson<List<Bookmark>>(PlayerPrefs.GetString(BookmarksKey, "[]")));
        }

        public void AddBookmarkToPlayerSettings(Bookmark bookmark)
        {
            Store(new List<Bookmark>(_settings.BookMarks.Value) { bookmark });
        }

        public void RemoveBookmarksFromPlayerSettings(Bookmark bookmark)
        {
            // Drops every stored bookmark equal to the argument, duplicates included; adding never
            // checks for duplicates.
            Store(_settings.BookMarks.Value.FindAll(kept => !kept.Equals(bookmark)));
        }

        private void Store(List<Bookmark> bookmarks)
        {
            PlayerPrefs.SetString(BookmarksKey, JsonHelper.ToJson(bookmarks));
            PlayerPrefs.Save();
            _settings.BookMarks.Set(bookmarks);
        }
    }
}
