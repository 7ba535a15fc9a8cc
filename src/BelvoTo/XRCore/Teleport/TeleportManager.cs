using System;
using UnityEngine;

namespace BelvoTo.XRCore.Teleport
{
    /// <summary>
    /// Moves the user's rig to a point and tells when it arrived.
    /// </summary>
    public class TeleportManager : MonoBehaviour
    {
        public static TeleportManager Instance { get; private set; }

        public event Action<Vector3> OnTeleportComplete;

        private void Awake()
        {
            Instance = this;
        }

        public void Teleport(Vector3 position)
        {
            transform.position = position;
            OnTeleportComplete?.Invoke(position);
        }
    }
}
