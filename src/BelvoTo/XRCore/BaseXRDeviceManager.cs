using BelvoTo.Utilities;

namespace BelvoTo.XRCore
{
    /// <summary>
    /// The user's XR rig. Once another user has moved it, the load no longer places it, until the user
    /// leaves the room.
    /// </summary>
    public class BaseXRDeviceManager : MonoSingleton<BaseXRDeviceManager>
    {
        private bool _movedByMoveUser;

        public bool GetMovedByMoveUser()
        {
            return _movedByMoveUser;
        }

        public void ClearMoveByMoveUser()
        {
            _movedByMoveUser = false;
        }
    }
}
