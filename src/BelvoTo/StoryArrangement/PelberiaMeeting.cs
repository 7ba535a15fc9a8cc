namespace BelvoTo.StoryArrangement
{
    /// <summary>
    /// A meeting booked in a content space.
    /// </summary>
    public class PelberiaMeeting
    {
        public string id;
        public string spaceId;
        public string title;
    }
}
