namespace BelvoTo.ContentSystem
{
    public enum ContentType
    {
        SelectCashed,
        IoT,
        BuildingLink,
        Environment,
        Plane,
        WebBrowser
    }
}
