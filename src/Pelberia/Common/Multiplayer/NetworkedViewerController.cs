using BelvoTo.ContentSystem.Viewers;
using Photon.Pun;
using UnityEngine;

namespace Pelberia.Common.Multiplayer
{
    /// <summary>
    /// A viewer's owner lock across the session: a user holds it while working in the viewer, and
    /// the others see it held.
    /// </summary>
    public class NetworkedViewerController : MonoBehaviour
    {
        private static string LocalUser => PhotonNetwork.LocalPlayer.ActorNumber.ToString();

        /// <summary>
        /// This controller once the lock is the local user's; null while another user holds it.
        /// </summary>
        public NetworkedViewerController GrabOwnerLock()
        {
            var root = GetComponent<ViewerRoot>();
            if (root.OwnerId != null && root.OwnerId != LocalUser)
            {
                return null;
            }
            MultiplayerStateManager.Instance.SendViewerOwnerLock(root.UniqueID, LocalUser);
            return this;
        }

        public void ReleaseOwnerLock()
        {
            MultiplayerStateManager.Instance.SendViewerOwnerLock(GetComponent<ViewerRoot>().UniqueID, null);
        }
    }
}
