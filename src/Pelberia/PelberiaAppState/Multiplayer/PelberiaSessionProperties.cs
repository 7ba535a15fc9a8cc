namespace Pelberia.PelberiaAppState.Multiplayer
{
    /// <summary>
    /// The values of the session's room properties.
    /// </summary>
    public static class PelberiaSessionProperties
    {
        public static class IncludeSharedWorkSpaceOptions
        {
            public static string Get(bool includeSharedWorkSpace)
            {
                return includeSharedWorkSpace ? "true" : "false";
            }
        }
    }
}
