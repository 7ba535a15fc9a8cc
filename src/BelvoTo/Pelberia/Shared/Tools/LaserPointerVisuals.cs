/*
 * Draws a pointer beam and a reticle. Update raycasts from the pointer origin up to 100 units
 * against the layer mask, places and turns the reticle at the hit and scales it with distance;
 * LateUpdate then stretches the beam child to that end point. Awake takes per-renderer materials
 * and colors them; SetBeamColor recolors them while keeping the first alpha. When a remote player
 * leaves, the master client destroys this networked object if its view has no owner.
 */
using System;
using UnityEngine;
using BelvoTo.Multiplayer;
using BelvoTo.Multiplayer.PhotonImplementation;

namespace BelvoTo.Pelberia.Shared.Tools {
    /// <summary>
    /// Used for rendering a visual for the player's attached pointing
    /// device casting into the 3D world space.
    /// </summary>
    public class LaserPointerVisuals : MonoBehaviour {
        /// <summary>
        /// Changed only by SetBeamActive; Update does nothing while false, leaving the last beam
        /// end point for LateUpdate.
        /// </summary>
        public bool beamActive { get; private set; }



        [Header("Customization")]
        [SerializeField]
        private LayerMask _layerMask = 0;
        [SerializeField]
        private float _reticleSize = 1.0f;
        [SerializeField]
        private float _beamWidth = 0.02f;
        [SerializeField]
        private Transform _pointerOrigin = null;
        [SerializeField]
        private Transform _graphicChild = null;
        [SerializeField]
        private Transform _reticle = null;
        [SerializeField]
        private Texture _reticleTexture = null;
        [SerializeField]
        private Color _ownerColor;
        [SerializeField]
        private Material _additionalMaterial = null;
        [SerializeField]
        private GameObject _laserPointerModel;

        /// <summary>
        /// Limits on the reticle's distance scale factor, in raycast distance units.
        /// </summary>
        private const float MinSize = 0.3f;
        private const float MaxSize = 1.0f;

        Material _beamMaterial;
        Material _reticleMaterial;
        /// <summary>
        /// Kept so SetBeamColor always applies the alpha of the inspector color.
        /// </summary>
        float _originalAlpha;
        private Vector3 _reticleOriginalScale;
        private Vector3 _beamPosition;
        private IMatchMaker _matchMaker;
        private Photon.Pun.PhotonView _photonView;


        void Awake() {
            // Reading .material gives this renderer its own material copy, so color changes affect
            // only this pointer.
            _beamMaterial = _graphicChild.GetComponentInChildren<Renderer>().material;
            _reticleMaterial = _reticle.GetComponent<Renderer>().material;
            // Base reticle scale already includes the size setting; Update multiplies it by the
            // limited distance.
            _reticleOriginalScale = _reticle.localScale * _reticleSize;
            _reticleMaterial.mainTexture = _reticleTexture;
            _originalAlpha = _ownerColor.a;

            _beamMaterial.color = _ownerColor;
            _reticleMaterial.color = _ownerColor;

            _photonView = GetComponent<Photon.Pun.PhotonView>();

            _matchMaker = MatchMakerReference.Implementation;
            _matchMaker.EventRemotePlayerLeftRoom += MatchMaker_EventRemotePlayerLeftRoom;
        }

        void Update() {
            if (!beamActive) {
                return;
            }

            float distance;
            Vector3 reticleUp;
            Vector3 reticlePosition;

            if (Physics.Raycast(_pointerOrigin.position, _pointerOrigin.forward, out RaycastHit hit, 100.0f, _layerMask.value)) {
                distance = Vector3.Distance(_pointerOrigin.position, hit.point);
                // LookRotation on the negated normal turns the reticle's forward into the surface.
                reticleUp = -hit.normal;
                reticlePosition = hit.point;
            }
            else {
                // On a miss the beam ends 100 units ahead and the reticle faces back along the
                // ray.
                distance = 100.0f;
                reticleUp = _pointerOrigin.forward * -1.0f;
                reticlePosition = _pointerOrigin.position + _pointerOrigin.forward * distance;
            }
            _beamPosition = _pointerOrigin.position + (_pointerOrigin.forward * distance);

            // For example distance 0.5 scales by 0.5, 0.1 by 0.3 and 4 by 1.0.
            if (distance > MinSize && distance < MaxSize) {
                _reticle.localScale = _reticleOriginalScale * distance;
            }
            else if (distance < MinSize) {
                _reticle.localScale = _reticleOriginalScale * MinSize;
            }
            else if (distance > MaxSize) {
                _reticle.localScale = _reticleOriginalScale * MaxSize;
            }


            _reticle.rotation = Quaternion.LookRotation(reticleUp);
            _reticle.position = reticlePosition;
        }

        // update the graph stuffs in late update
        void LateUpdate() {
            // The child is moved to half the length along its parent's forward and scaled in z to
            // the full length, so a unit mesh centred on its origin spans from start to end.
            var beamStart = _graphicChild.parent.position;

            Vector3 direction = _beamPosition - beamStart;

            // A zero length would give a degenerate scale, so the beam is left as it was.
            if (direction.magnitude <= 0) {
                return;
            }

            var cachedDirectionMagnitude = direction.magnitude;
            _graphicChild.localPosition = Vector3.forward * (cachedDirectionMagnitude * 0.5f);
            _graphicChild.localScale = new Vector3(_beamWidth, _beamWidth, cachedDirectionMagnitude);
        }

        private void OnDestroy() {
            if (_matchMaker != null) {
                _matchMaker.EventRemotePlayerLeftRoom -= MatchMaker_EventRemotePlayerLeftRoom;
            }
        }
        /// <summary>
        /// Returns the current color and active flag together as one tuple.
        /// </summary>
        public (Color, bool) GetBeamStateDouple() {
            return (_ownerColor, beamActive);
        }
        public void SetBeamColor(Color color) {
            _ownerColor = color;
            _ownerColor.a = _originalAlpha;
            _beamMaterial.color = _ownerColor;
            // Both the main color and the "_BaseColor" property are set, so shaders using either
            // one pick up the color.
            _beamMaterial.SetColor("_BaseColor", _ownerColor);
            _reticleMaterial.color = _ownerColor;
        }
        public void SetBeamActive(bool beamState) {
            this.beamActive = beamState;
            _graphicChild.gameObject.SetActive(beamState);
            _reticle.gameObject.SetActive(beamState);
        }

        public void SetModelActive(bool active) {
            _laserPointerModel.SetActive(active);
        }


        public bool GetBeamState() {
            return beamActive;
        }

        public void ActivateAdditionalMaterial() {
            if (_additionalMaterial == null || _laserPointerModel == null) {
                return;
            }

            MeshRenderer meshRenderer = _laserPointerModel.GetComponent<MeshRenderer>();

            if (meshRenderer != null) {
                // Get original materials
                var originalMaterials = meshRenderer.materials;
                // The extra material goes first and the existing ones follow, so [A, B] becomes
                // [extra, A, B]; each call prepends another copy.
                Material[] newMaterials = new Material[originalMaterials.Length + 1];

                //Add additinal material
                newMaterials[0] = _additionalMaterial;

                //Copiar los otros materiales
                for (int i = 1; i < originalMaterials.Length + 1; i++) {
                    newMaterials[i] = originalMaterials[i - 1];
                }

                // Set combined materials
                meshRenderer.materials = newMaterials;
            }
        }

        public void RotateLaserPointerOnHL(bool left) {
            if (_laserPointerModel == null) {
                return;
            }
            Vector3 rotator = _laserPointerModel.transform.localRotation.eulerAngles;
            // Only the x angle changes, to -180 for left or 0 otherwise; y and z are kept.
            rotator.x = left ? -180 : 0;
            _laserPointerModel.transform.localRotation = Quaternion.Euler(rotator);
        }

        private void MatchMaker_EventRemotePlayerLeftRoom(string id, string displayName) {
            // Only the master client acts, and only for a view left without an owner; if the
            // networked destroy throws, the object is destroyed locally.
            if (Photon.Pun.PhotonNetwork.IsMasterClient && _photonView.Owner == null) {
                try {
                    Photon.Pun.PhotonNetwork.Destroy(this.gameObject);
                }
                catch (Exception e) {
                    Debug.LogError("LaserPointerBeam: Exception trying to self destroy photon object'" + gameObject.name + "': " + e.Message);
                    Destroy(this.gameObject);
                }
            }
        }
    }
}
