/*
 * Drops an animated marker on the floor beneath the main camera and reports back once its
 * animation ends. RunLocalBehaviour marks this copy as owned and running. Update then keeps the
 * owned marker at the camera's horizontal position and the stored floor height, and invokes the
 * callback a single time when the base layer finishes. Copies that are not owned or running turn
 * to face along the camera's view, and every copy hides its beacon child once the animation is
 * done.
 */
using System;
using UnityEngine;

public class AttentionPingController : MonoBehaviour
{
    private Animator _animator;
    private Transform _cameraMain;
    private float _startYHeight;
    private readonly float _defaultHeight = -1.5f;
    public GameObject attentionBeaconChild;

    private bool _iOwnThis;
    private bool _running;
    private Action<GameObject> _finishedRunning;

    void Awake()
    {
        _animator = GetComponent<Animator>();
        _cameraMain = Camera.main.transform;
    }

    public void RunLocalBehaviour(Action<GameObject> finishedRunning)
    {
        // Floor height is sampled only here, so later changes in camera height never move the
        // marker up or down.
        _startYHeight = RaycastFloor();
        _iOwnThis = true;
        _running = true;
        _finishedRunning = finishedRunning;
    }

    // Update is called once per frame
    void Update()
    {
        if (_iOwnThis && _running)
        {
            if (AnimatorIsFinished())
            {
                _running = false;
                _finishedRunning?.Invoke(gameObject);
            }
            MovePingBody();
        }
        else
        {
            FaceUser();
        }

        if (AnimatorIsFinished())
            attentionBeaconChild.SetActive(false);
    }

    private bool AnimatorIsFinished()
    {
        return _animator.GetCurrentAnimatorStateInfo(0).normalizedTime > 1.0f && !_animator.IsInTransition(0);
    }

    void MovePingBody()
    {
        transform.position = new Vector3(_cameraMain.position.x, _startYHeight, _cameraMain.position.z);
    }

    void FaceUser()
    {
        var thisPos = this.transform.position;
        var camPos = _cameraMain.position;
        // Flattening both points keeps the marker upright, turning it only about the vertical
        // axis.
        thisPos.y = 0;
        camPos.y = 0;

        // Rotate the billboard so that it always faces the same direction as main camera.
        transform.rotation = Quaternion.LookRotation(thisPos - camPos, Vector3.up);
    }

    float RaycastFloor()
    {
        int layerMask = 1 << LayerMask.NameToLayer("TeleportSurface");
        var hasFoundFloor = Physics.Raycast(_cameraMain.position, Vector3.down, out var hit, 10f, layerMask);
        // If no TeleportSurface collider lies within 10 units below the camera, the fixed default
        // height is used instead.
        return hasFoundFloor ? hit.point.y : _defaultHeight;
    }
}
