namespace BelvoTo.ContentSystem.PermissionSystem
{
    /// <summary>
    /// The user's role, from the lowest to the highest.
    /// </summary>
    public enum UserPermission
    {
        Conference_Participant,
        Conference_Author,
        ProcedureBuilder
    }
}
