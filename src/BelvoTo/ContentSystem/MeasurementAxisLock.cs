/*
 * Three axis modes, numbered 0 (Vertical) to 2 (Freeform).
 */
namespace BelvoTo.ContentSystem
{
    public enum MeasurementAxisLock
    {
        Vertical,
        Horizontal,
        Freeform
    }
}
