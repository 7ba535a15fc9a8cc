using UnityEngine;
using UnityEngine.UI;

namespace BelvoTo.ContentSystem.PermissionSystem
{
    /// <summary>
    /// Lets the user use a control only with the permission it needs.
    /// </summary>
    public class PermissionInteractable : MonoBehaviour
    {
        [SerializeField] private UserPermission _requiredPermission;

        public bool HasPermission => PermissionManager.Permission >= _requiredPermission;

        public void RefreshCondition()
        {
            var selectable = GetComponent<Selectable>();
            if (selectable != null)
            {
                selectable.interactable = HasPermission;
            }
        }
    }
}
