namespace BelvoTo.Multiplayer
{
    /// <summary>
    /// The match maker the program runs, set by the program's start.
    /// </summary>
    public static class MatchMakerReference
    {
        public static IMatchMaker Implementation { get; set; }
    }
}
