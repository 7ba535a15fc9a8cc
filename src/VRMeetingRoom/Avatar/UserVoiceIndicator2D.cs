using UnityEngine;

namespace VRMeetingRoom.Avatar
{
    /// <summary>
    /// The icon over an avatar that shows its user speaking.
    /// </summary>
    public class UserVoiceIndicator2D : MonoBehaviour
    {
    }
}
