using UnityEngine;

namespace VRMeetingRoom.Avatar
{
    /// <summary>
    /// The pointer ray of another user's hand, shown while that hand is tracked.
    /// </summary>
    public class WandPointerNetworked : MonoBehaviour
    {
        [SerializeField] private GameObject _ray;
        private bool _state;

        public bool State
        {
            get => _state;
            set
            {
                _state = value;
                if (_ray != null)
                {
                    _ray.SetActive(value);
                }
            }
        }
    }
}
