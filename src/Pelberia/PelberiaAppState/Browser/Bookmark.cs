namespace Pelberia.PelberiaAppState.Browser
{
    /// <summary>
    /// A page the user keeps; two bookmarks of the same address are the same bookmark.
    /// </summary>
    public class Bookmark
    {
        public Bookmark(string url, string title)
        {
            Url = url;
            Title = title;
        }

        public string Url { get; set; }
        public string Title { get; set; }

        public override bool Equals(object obj) => obj is Bookmark other && other.Url == Url;

        public override int GetHashCode() => Url?.GetHashCode() ?? 0;
    }
}
