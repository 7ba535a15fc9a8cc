namespace BelvoTo.ScriptableObjects
{
    /// <summary>
    /// The pens' colours and the material property they set.
    /// </summary>
    public static class DrawingCollection
    {
        public const string BASE_COLOR_PROPERTY = "_BaseColor";
    }
}
