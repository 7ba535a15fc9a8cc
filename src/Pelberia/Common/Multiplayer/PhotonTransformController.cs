/*
 * Synchronizes one transform's position, rotation and scale, plus an integer holder id, between
 * Photon peers. Position and rotation are sent relative to the content space, so peers whose
 * spaces sit in different world places still agree. The owner writes a has-data flag followed by
 * each channel in OnPhotonSerializeView, and remote copies read them in the same order. Update on
 * remote copies then blends the transform toward the received values, or snaps straight to them.
 * The first packet after enabling, and the frame after the controlled transform is replaced, skip
 * blending and jump to the network values.
 */
using System;
using Photon.Pun;
using UnityEngine;
using BelvoTo.ContentSystem;
using BelvoTo.ContentSystem.Viewers;
using BelvoTo.Utilities;

namespace Pelberia.Common.Multiplayer
{
    /// <summary>
    /// Awake fetches the PhotonView unguarded, so this keeps one on the object.
    /// </summary>
    [RequireComponent(typeof(PhotonView))]
    public class PhotonTransformController : MonoBehaviour, IPunObservable
    {
        [SerializeField] private PhotonTransformViewPositionModel _positionModel = new PhotonTransformViewPositionModel();
        [SerializeField] private PhotonTransformViewRotationModel _rotationModel = new PhotonTransformViewRotationModel();
        [SerializeField] private PhotonTransformViewScaleModel _scaleModel = new PhotonTransformViewScaleModel();
        [SerializeField] private PhotonTransformViewHolderClientIDModel _holderClientID = new PhotonTransformViewHolderClientIDModel();
        
        /// <summary>
        /// When set, a viewer root nested under another viewer root neither sends nor applies
        /// transform data.
        /// </summary>
        [SerializeField] private bool _disableNetworkIfViewerIsChild;
        /// <summary>
        /// Recomputed each Update only when the option above is set and the root is not an
        /// environment viewer; otherwise it keeps its last value.
        /// </summary>
        private bool _viewerIsChild;
        
        private PhotonView _photonView; 
        /// <summary>
        /// Cleared for environment viewers and restored only by OnEnable; while false, the owner
        /// sends a bare false flag.
        /// </summary>
        private bool _doSync = true;
        
        private PhotonTransformViewPositionControl _positionControl;
        private PhotonTransformViewRotationControl _rotationControl;
        private PhotonTransformViewScaleControl _scaleControl;
        private PhotonTransformViewHolderClientIDControl _holderClientIDControl;
        
        /// <summary>
        /// Set by the first packet read; until then UpdatePosition, UpdateRotation and UpdateScale
        /// leave the transform untouched.
        /// </summary>
        private bool _receivedNetworkUpdate = false;
        /// <summary>
        /// While true, the next packet read writes the network pose straight onto the transform. It
        /// is also kept true while the viewer is a child, so the snap waits until it is no longer
        /// nested.
        /// </summary>
        private bool _firstTake;
        
        private CommonViewerRoot _viewerRoot;

        [SerializeField] private Transform _controlledTransform;

        public PhotonTransformViewHolderClientIDControl HolderClientIDControl => _holderClientIDControl;

        public Transform ControlledTransform {
            get => _controlledTransform;
            set {
                _controlledTransform = value;
                // A new target would otherwise blend from its own pose, so the next applied Update
                // jumps to the network values instead.
                _snapNextUpdate = true;
            }
        }
        
        private bool _snapNextUpdate = false;
        
        void Awake()
        {
            _photonView = GetComponent<PhotonView>();

            // Defaults to this object's own transform when nothing is assigned.
            if (_controlledTransform == null) {
                _controlledTransform = transform;
            }
            
            _positionControl = new PhotonTransformViewPositionControl(_positionModel);
            _rotationControl = new PhotonTransformViewRotationControl(_rotationModel);
            _scaleControl = new PhotonTransformViewScaleControl(_scaleModel);
            _holderClientIDControl = new PhotonTransformViewHolderClientIDControl(_holderClientID);

            _viewerRoot = GetComponent<CommonViewerRoot>();
        }

        void OnEnable()
        {
            _firstTake = true;
            _doSync = true;
        }

        void Update()
        {
            if(_viewerRoot != null) {
                // Environment viewers stop syncing and turn this component off, so Update does not
                // run again until re-enabled.
                if (_viewerRoot.IsEnvironmentViewer) {
                    _doSync = false;
                    enabled = false;
                } else if(_disableNetworkIfViewerIsChild) {
                    _viewerIsChild = _viewerRoot.transform.parent != null && _viewerRoot.transform.parent.GetComponentInParent<CommonViewerRoot>() != null;

                    if(_viewerIsChild)
                        _firstTake = true;
                }
            }

            // Only a remote copy on a connected client applies incoming values; the owner's pose
            // is the source.
            if (_photonView == null || _photonView.IsMine || !PhotonNetwork.IsConnected)
                return;

            if (MonoSingleton<ContentSpaceManager>.Instance == null ||
                MonoSingleton<ContentSpaceManager>.Instance.ActiveContentSpace == null) return;

            if (_viewerIsChild) return;
            
            if (_controlledTransform == null)
                return;
            
            if (!_doSync) return;
            
            UpdatePosition();
            UpdateRotation();
            UpdateScale();
            // The snap request is consumed after one applied frame; later frames blend.
            _snapNextUpdate = false;
        }

        public void SetSynchronizedValues(Vector3 speed, float turnSpeed)
        {
            _positionControl.SetSynchronizedValues(speed, turnSpeed);
        }

        public void OnPhotonSerializeView(PhotonStream stream, PhotonMessageInfo info)
        {
            if (stream.IsWriting)
            {
                // A single false is written, so the reader reads nothing else from this packet.
                if (_viewerIsChild || !_doSync || _controlledTransform == null)
                {
                    //Do not send data. Tell receivers to ignore the packet by writing explicit false in stream.
                    stream.SendNext(false);
                    return;
                }
                //Send data. On receiver side, the first byte will be converted to boolean and receiver will know the data should follow.
                stream.SendNext(true);
            }
            else
            {
                // The flag is read first; when it is false, the packet holds no further values.
                var hasData = (bool) stream.ReceiveNext();
                
                if (!hasData) return;
            }

            // ActiveContentSpace can be null when attempting to disconnect, this is a hotfix for the time being
            var contentSpace = MonoSingleton<ContentSpaceManager>.Instance.ActiveContentSpace;
            if (contentSpace == null)
                contentSpace = FindObjectOfType<ContentSpace>();
            
            Vector3 localPosition = Vector3.zero;
            Quaternion localRotation = Quaternion.identity;
            Vector3 localScale = Vector3.one;
            
            Transform spaceTransform = null;
            
            if (_controlledTransform != null) {
                // With no content space found, the controlled transform is used as its own
                // reference frame.
                spaceTransform = contentSpace == null ? _controlledTransform : contentSpace.transform;
                
                // Example: space at (10,0,0), unrotated and unit-scaled, object at (12,1,0) gives
                // local (2,1,0); a receiver whose space is at (0,0,5) places it at (2,1,5).
                localPosition = spaceTransform.InverseTransformPoint(_controlledTransform.position);
                localRotation = Quaternion.Inverse(spaceTransform.rotation) * _controlledTransform.rotation;
                // Scale is sent as local scale, with no conversion into the space.
                localScale = _controlledTransform.localScale;
            }

            // Writer and reader call the channels in this same order, so their values line up in
            // the stream.
            _positionControl.OnPhotonSerializeView(localPosition, stream, info);
            _rotationControl.OnPhotonSerializeView(localRotation, stream, info);
            _scaleControl.OnPhotonSerializeView(localScale, stream, info);
            
            // When writing, the current id is sent; when reading, the argument is ignored and the
            // received id replaces it.
            _holderClientIDControl.OnPhotonSerializeView(_holderClientIDControl.GetHolderClientID(), stream, info);

            // Everything below runs only on the receiving side.
            if (!stream.IsReading) return;
            
            _receivedNetworkUpdate = true;

            // Only the first packet after enabling, or after leaving the nested-viewer state,
            // snaps the transform.
            if (!_firstTake || _viewerIsChild) return;
            
            _firstTake = false;

            if (_controlledTransform != null)
            {
                if (_positionModel.SynchronizeEnabled == true)
                {
                    Vector3 localPos = _positionControl.GetNetworkPosition();
                    // The space-local value is turned back into world space using the receiver's
                    // own space.
                    Vector3 targetNetWorkPositionLocal = spaceTransform.TransformPoint(localPos);
                    _controlledTransform.position = targetNetWorkPositionLocal;
                }

                if (_rotationModel.SynchronizeEnabled == true)
                {
                    Quaternion networkLocalRotation = _rotationControl.GetNetworkRotation();
                    // World rotation is rebuilt as space rotation times the local rotation, the
                    // inverse of the conversion used when sending.
                    Quaternion targetNetworkRotationLocal = spaceTransform.rotation * networkLocalRotation;
                    _controlledTransform.rotation = targetNetworkRotationLocal;
                }

                if (_scaleModel.SynchronizeEnabled == true)
                {
                    Vector3 networkScale = _scaleControl.GetNetworkScale();
                    _controlledTransform.localScale = networkScale;
                }
            }
        }

        private void UpdatePosition()
        {
            // Update checks that ActiveContentSpace is not null before this runs. The current
            // world position is moved into space-local coordinates, stepped toward the network
            // value by the position control, and then turned back into world space.
            if (!_positionModel.SynchronizeEnabled || !_receivedNetworkUpdate) return;

            var contentSpace = MonoSingleton<ContentSpaceManager>.Instance.ActiveContentSpace;

            Vector3 localDir = contentSpace.transform.InverseTransformPoint(_controlledTransform.position);
            Vector3 newPos = _snapNextUpdate ? _positionControl.GetNetworkPosition() : _positionControl.UpdatePosition(localDir);
            _controlledTransform.position = contentSpace.transform.TransformPoint(newPos);
        }

        private void UpdateRotation()
        {
            if (!_rotationModel.SynchronizeEnabled || !_receivedNetworkUpdate) return;
            
            var contentSpace = MonoSingleton<ContentSpaceManager>.Instance.ActiveContentSpace;
            
            Quaternion localRotation = Quaternion.Inverse(contentSpace.transform.rotation) * _controlledTransform.rotation;
            // Uses the same space-local conversion as position: local = inverse(space) × world,
            // and world = space × local.
            Quaternion newRotation = _snapNextUpdate ? _rotationControl.GetNetworkRotation() : _rotationControl.GetRotation(localRotation);
            _controlledTransform.rotation = contentSpace.transform.rotation * newRotation;
        }

        private void UpdateScale()
        {
            if (!_scaleModel.SynchronizeEnabled || !_receivedNetworkUpdate) return;

            // Scale stays in local scale, with no conversion into the content space.
            Vector3 scale = _snapNextUpdate ? _scaleControl.GetNetworkScale() : _scaleControl.GetScale(_controlledTransform.localScale);
            _controlledTransform.localScale = scale;
        }
    }

	[Serializable]
	public class PhotonTransformViewHolderClientIDModel
	{
		public bool SynchronizeEnabled;
	}

	public class PhotonTransformViewHolderClientIDControl
	{
		private PhotonTransformViewHolderClientIDModel m_Model;
		/// <summary>
		/// Holds -1 until an id is set or received.
		/// </summary>
		int _holderClientID = -1;

		public PhotonTransformViewHolderClientIDControl(PhotonTransformViewHolderClientIDModel model)
		{
			m_Model = model;
		}
		
		public void SetHolderClientID(int holderClientID)
		{
			_holderClientID = holderClientID;
		}

		public int GetHolderClientID()
		{
			return _holderClientID;
		}

		public void OnPhotonSerializeView(int holderID, PhotonStream stream, PhotonMessageInfo info)
		{
			// When disabled, nothing is read or written, so both ends must share this setting for
			// the stream to line up.
			if (m_Model.SynchronizeEnabled == false)
			{
				return;
			}

			if (stream.IsWriting == true)
			{
				stream.SendNext(holderID);
                // The writer also records the id it sent.
                _holderClientID = holderID;

            }
            else
            {
                _holderClientID = (int)stream.ReceiveNext();
			}
		}
	}
}
