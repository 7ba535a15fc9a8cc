using System;

namespace BelvoTo.ContentSystem.PermissionSystem
{
    /// <summary>
    /// The signed-in user's permission.
    /// </summary>
    public static class PermissionManager
    {
        public static event Action<UserPermission> PermissionsChanged;

        public static UserPermission Permission { get; private set; }

        /// <summary>
        /// Called by the sign-in with the role the backend gives the user.
        /// </summary>
        public static void SetPermission(UserPermission permission)
        {
            Permission = permission;
            PermissionsChanged?.Invoke(permission);
        }

        public static bool AuthorOrHigher()
        {
            return Permission >= UserPermission.Conference_Author;
        }
    }
}
