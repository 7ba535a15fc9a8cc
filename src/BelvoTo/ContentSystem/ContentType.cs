/*
 * Kinds of content, numbered by declaration order from 0 to 9.
 */
namespace BelvoTo.ContentSystem
{
    public enum ContentType
    {
        SelectCashed,
        IoT,
        BuildingLink,
        Environment,
        Plane,
        WebBrowser,
        Drawing,
        IOT,
        UNITY_MODEL,
        GOOGLE_MAP_TILE
    }
}
