namespace BelvoTo.DrawingSystem
{
    /// <summary>
    /// The cross-section a stroke is drawn with.
    /// </summary>
    public enum DrawShapeType
    {
        Flat,
        Circle
    }
}
