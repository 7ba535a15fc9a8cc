using UnityEngine;

namespace Pelberia.Common.Multiplayer.Avatars
{
    /// <summary>
    /// One hand of an avatar under its tracker. The hand's visuals are made for the right hand and
    /// mirrored for the left; they hide while the tracker has lost the hand. An AR device's hand can
    /// hold a tablet.
    /// </summary>
    public class AvatarHand : MonoBehaviour
    {
        [SerializeField] private AvatarHandVisuals _avatarHandVisuals;
        [SerializeField] private GameObject _tablet;

        public AvatarHandVisuals AvatarHandVisuals => _avatarHandVisuals;

        public void Setup(bool isLeft)
        {
            var scale = _avatarHandVisuals.transform.localScale;
            scale.x = isLeft ? -Mathf.Abs(scale.x) : Mathf.Abs(scale.x);
            _avatarHandVisuals.transform.localScale = scale;
        }

        public void SetTrackerVisible(bool visible)
        {
            _avatarHandVisuals.gameObject.SetActive(visible);
        }

        public void SetTabletVisibility(bool visible)
        {
            if (_tablet != null)
            {
                _tablet.SetActive(visible);
            }
        }

        public void SetTabletTransform(Vector3 position, Quaternion rotation)
        {
            if (_tablet != null)
            {
                _tablet.transform.position = position;
                _tablet.transform.rotation = rotation;
            }
        }

        public void SetHandVisibility(bool visible, bool showTablet)
        {
            _avatarHandVisuals.gameObject.SetActive(visible);
            SetTabletVisibility(showTablet);
        }
    }
}
