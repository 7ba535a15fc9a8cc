// Stand-in for PUN's classic transform-view parts: the serialized models saying what is synced, and
// the controls that write the owner's values to the stream and, on the other clients, follow the
// values read: each packet's value is reached one send interval (1 / SerializationRate) after it
// arrives, at an even speed; a position farther than the model's teleport distance is taken at once.
using System;
using UnityEngine;

namespace Photon.Pun {
    [Serializable]
    public class PhotonTransformViewPositionModel {
        public bool SynchronizeEnabled = true;
        public float TeleportIfDistanceGreaterThan = 3f;
        /// <summary>The owner also sends the speed and turn speed given to SetSynchronizedValues; the
        /// others then move at that speed.</summary>
        public bool SynchronizeValues;
    }

    [Serializable]
    public class PhotonTransformViewRotationModel {
        public bool SynchronizeEnabled = true;
    }

    [Serializable]
    public class PhotonTransformViewScaleModel {
        public bool SynchronizeEnabled;
    }

    /// <summary>Follows the last value read, as the header says.</summary>
    sealed class VectorFollow {
        float _speed;
        bool _fresh;

        internal Vector3 Target { get; private set; }

        internal void Read(Vector3 value) {
            Target = value;
            _fresh = true;
        }

        internal Vector3 Step(Vector3 current, float teleportDistance, float speed = 0f) {
            if (_fresh) {
                _fresh = false;
                _speed = speed > 0f ? speed : Vector3.Distance(current, Target) * PhotonNetwork.SerializationRate;
            }
            return Vector3.Distance(current, Target) > teleportDistance ? Target : Vector3.MoveTowards(current, Target, _speed * Time.deltaTime);
        }
    }

    public class PhotonTransformViewPositionControl {
        readonly PhotonTransformViewPositionModel _model;
        readonly VectorFollow _follow = new VectorFollow();
        Vector3 _speed;
        float _turnSpeed;

        public PhotonTransformViewPositionControl(PhotonTransformViewPositionModel model) {
            _model = model;
        }

        /// <summary>On the owner: its speed and turn speed, sent in SynchronizeValues mode.</summary>
        public void SetSynchronizedValues(Vector3 speed, float turnSpeed) {
            _speed = speed;
            _turnSpeed = turnSpeed;
        }

        public void OnPhotonSerializeView(Vector3 currentPosition, PhotonStream stream, PhotonMessageInfo info) {
            if (!_model.SynchronizeEnabled) {
                return;
            }
            if (stream.IsWriting) {
                stream.SendNext(currentPosition);
                if (_model.SynchronizeValues) {
                    stream.SendNext(_speed);
                    stream.SendNext(_turnSpeed);
                }
                return;
            }
            var position = (Vector3)stream.ReceiveNext();
            if (_model.SynchronizeValues) {
                _speed = (Vector3)stream.ReceiveNext();
                _turnSpeed = (float)stream.ReceiveNext();
            }
            _follow.Read(position);
        }

        public Vector3 GetNetworkPosition() => _follow.Target;

        public Vector3 UpdatePosition(Vector3 currentPosition) =>
            _follow.Step(currentPosition, _model.TeleportIfDistanceGreaterThan, _model.SynchronizeValues ? _speed.magnitude : 0f);
    }

    public class PhotonTransformViewRotationControl {
        readonly PhotonTransformViewRotationModel _model;
        Quaternion _target = Quaternion.identity;
        float _degreesPerSecond;
        bool _fresh;

        public PhotonTransformViewRotationControl(PhotonTransformViewRotationModel model) {
            _model = model;
        }

        public void OnPhotonSerializeView(Quaternion currentRotation, PhotonStream stream, PhotonMessageInfo info) {
            if (!_model.SynchronizeEnabled) {
                return;
            }
            if (stream.IsWriting) {
                stream.SendNext(currentRotation);
            }
            else {
                _target = (Quaternion)stream.ReceiveNext();
                _fresh = true;
            }
        }

        public Quaternion GetNetworkRotation() => _target;

        public Quaternion GetRotation(Quaternion currentRotation) {
            if (_fresh) {
                _fresh = false;
                _degreesPerSecond = Quaternion.Angle(currentRotation, _target) * PhotonNetwork.SerializationRate;
            }
            return Quaternion.RotateTowards(currentRotation, _target, _degreesPerSecond * Time.deltaTime);
        }
    }

    public class PhotonTransformViewScaleControl {
        readonly PhotonTransformViewScaleModel _model;
        readonly VectorFollow _follow = new VectorFollow();

        public PhotonTransformViewScaleControl(PhotonTransformViewScaleModel model) {
            _model = model;
        }

        public void OnPhotonSerializeView(Vector3 currentScale, PhotonStream stream, PhotonMessageInfo info) {
            if (!_model.SynchronizeEnabled) {
                return;
            }
            if (stream.IsWriting) {
                stream.SendNext(currentScale);
            }
            else {
                _follow.Read((Vector3)stream.ReceiveNext());
            }
        }

        public Vector3 GetNetworkScale() => _follow.Target;

        public Vector3 GetScale(Vector3 currentScale) => _follow.Step(currentScale, float.PositiveInfinity);
    }
}
