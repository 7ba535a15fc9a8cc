/*
 * Drives one avatar in Unity. It places the hand visuals on tracker objects, clamps and splits
 * head rotation, shows a name, title and logo canvas, and dresses the rig with equipment loaded
 * from a content backend. Until Initialize supplies the manager, UpdateComponentsBody does
 * nothing. Initialize also records the original renderers, eye material and hand texture that
 * every later reset returns to. Requests from UpdateAvatar, UpdateEquipment and procedure-state
 * changes all lead into UpdateComponents. That method runs one update at a time, fetches file
 * infos, filters them by tags and equipment rules, loads models and turns each category tag into
 * an AvatarComponent. Applying components first strips the avatar back to its originals, then
 * copies each component's renderers onto the avatar's own bones, recording everything it adds or
 * hides so the next update can undo it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;
using Pelberia.Shared.Extensions;
using Pelberia.StateManager;
using Pelberia.PelberiaAppState;
using Pelberia.PelberiaAppState.Avatars;
using BelvoTo.ContentSystem;
using BelvoTo.ContentSystem.DataManagement;
using BelvoTo.InternalBackend;
using BelvoTo.Utilities;
using BelvoTo.utilities;

namespace Pelberia.Common.Multiplayer.Avatars
{
    public class PelberiaAvatar : MonoBehaviour
    {
        /// <summary>
        /// Hand offsets are local to the hand tracker objects, in metres. Remote avatars use a
        /// per-side offset, mirrored on x, plus whatever extra offset the caller passes. The local
        /// avatar ignores that extra offset and uses only _localHandPositionOffset. A remote left
        /// hand with no extra offset sits at (-0.01, -0.03, -0.07) under its tracker.
        /// </summary>
        private readonly Vector3 _remoteLeftHandPositionOffset = new Vector3(-0.01f, -0.03f, -0.07f);
        private readonly Vector3 _remoteRightHandPositionOffset = new Vector3(0.01f, -0.03f, -0.07f);
        private readonly Vector3 _localHandPositionOffset = new Vector3(0f, 0f, -0.07f);

        /// <summary>
        /// Euler angles in degrees, applied to local and remote hands alike. The right side mirrors
        /// the left by negating y and z, and callers can add more angles on top, as
        /// SetTabletVisibility does with -47 and +47 on z.
        /// </summary>
        private readonly Vector3 _leftHandRotationOffset = new Vector3(17.93f, 80.878f, 79.583f);
        private readonly Vector3 _rightHandRotationOffset = new Vector3(17.93f, -80.878f, -79.583f);

        /// <summary>
        /// Head limits in degrees, used by the Clamp calls in SetHeadLocalRotation and
        /// DecomposeRotation. Angles are first remapped to the (-180, 180] range, so a minimum of
        /// -50 on x is compared against -10 rather than 350.
        /// </summary>
        [SerializeField] private Vector3 _minHeadRotation = new Vector3(-50, -90, -30);
        [SerializeField] private Vector3 _maxHeadRotation = new Vector3(70, 90, 30);

        /// <summary>
        /// _headOffset is the head bone's position in this object's local space, and
        /// _headToEyeOffset is the estimated eye centre in head-local space. Awake captures both
        /// from the rig's starting pose, and DecomposeRotation relies on them to place the root
        /// from an eye pose.
        /// </summary>
        private Vector3 _headOffset = Vector3.zero;
        private Vector3 _headToEyeOffset = Vector3.zero;
        private bool _isLocalAvatar = true;

        /// <summary>
        /// Shader keyword and property IDs used by the colour and texture setters and by
        /// MakeMaterialTransparent. They are resolved once, as static fields shared by every avatar
        /// instance.
        /// </summary>
        private const string k_SURFACE_TYPE_TRANSPARENT = "_SURFACE_TYPE_TRANSPARENT";
        private static readonly int BaseColorShaderProperty = Shader.PropertyToID("_BaseColor");
        private static readonly int BaseTextureShaderProperty = Shader.PropertyToID("_BaseMap");
        private static readonly int p_DstBlend = Shader.PropertyToID("_DstBlend");
        private static readonly int p_DstBlendAlpha = Shader.PropertyToID("_DstBlendAlpha");
        private static readonly int p_SrcBlend = Shader.PropertyToID("_SrcBlend");
        private static readonly int p_SrcBlendAlpha = Shader.PropertyToID("_SrcBlendAlpha");
        private static readonly int p_Surface = Shader.PropertyToID("_Surface");
        private static readonly int p_ZWrite = Shader.PropertyToID("_ZWrite");


        /// <summary>
        /// Progress of component loading. Loading is the first load, shown with the gray material.
        /// LoadingOver is a reload that keeps the current look visible. Ready is set once the
        /// components have been applied.
        /// </summary>
        public enum LoadingState
        {
            Loading,
            LoadingOver,
            Ready
        }

        /// <summary>
        /// Created and published in Awake, so other code can observe LoadState. LoadState starts at
        /// Loading.
        /// </summary>
        public class AvatarLoadState : StateHolder<AvatarLoadState>
        {
            public StateField<LoadingState> LoadState = new StateField<LoadingState>(LoadingState.Loading);
        }

        [SerializeField] Pelberia.PelberiaAppState.Avatars.Gender _gender;
        public Pelberia.PelberiaAppState.Avatars.Gender Gender => _gender;
        [SerializeField] private Sprite _thumbnail;

        public Sprite Thumbnail => _thumbnail;

        private int _hairIndex;

        /// <summary>
        /// When false, SetAvatarSettings returns at once, so user settings never change this
        /// avatar's ids or stored settings.
        /// </summary>
        [SerializeField] public bool ChooseableByUser = true;
        

        public AvatarLoadState State;
        
        [SerializeField] private Pelberia.PelberiaAppState.Avatars.ClothesType _clothesType;
        public Pelberia.PelberiaAppState.Avatars.ClothesType ClothesType => _clothesType;


        [Header("Tracker References")]
        [SerializeField] private GameObject _rightHandTracker;
        [SerializeField] private GameObject _leftHandTracker;
        [SerializeField] private Transform _shoeParent;

        /// <summary>
        /// The head tracker is this avatar's own GameObject, so driving the head means moving this
        /// transform. The hand trackers are separate objects that the hand visuals are parented to.
        /// </summary>
        public GameObject HeadTrackerObject => gameObject;
        public GameObject LeftHandTrackerObject => _leftHandTracker;
        public GameObject RightHandTrackerObject => _rightHandTracker;


        [Header("Rig References")]
        [SerializeField] private GameObject _avatarModel;
        [SerializeField] private Transform _head;
        [SerializeField] private AvatarHand _rightHand;
        [SerializeField] private AvatarHand _leftHand;


        [Header("Renderer references")]
        [SerializeField] private Renderer _clothingVisuals;
        [SerializeField] private Renderer _headVisuals;
        [SerializeField] private Renderer _hairVisuals;
        [SerializeField] private Renderer _beardVisuals;


        /// <summary>
        /// Taken by RememberOriginalVisuals during Initialize. Equipping overwrites the live
        /// renderer fields, and InternalResetAvatarWithoutEquipment copies these back so each
        /// update starts from the bare model.
        /// </summary>
        private Renderer _originalClothingVisuals;
        private Transform[] _originalClothBones;
        private Renderer _originalHeadVisuals;
        private Renderer _originalHairVisuals;
        private Renderer _originalBeardVisuals;

        [SerializeField] private GameObject[] _hairTypes;

        [Header("UI References")]
        [SerializeField] private CanvasGroup _uiCanvas;
        [SerializeField] private TextMeshProUGUI _nameField;
        [SerializeField] private TextMeshProUGUI _titleField;
        [SerializeField] private Image _logoField;
        [SerializeField] private Transform _iconParent;
        [SerializeField] private Material _grayMaterial;

        /// <summary>
        /// _stubbleMaterial is the transparent material on the stubble head clone, which
        /// SetHairColor tints. _eyeMaterial is the one material that the eye renderers share, so a
        /// texture set on it shows on every eye at once.
        /// </summary>
        private Material _stubbleMaterial;
        private Material _eyeMaterial;
        private Texture _eyeTexture;
        private Texture _originalEyeTexture;
        private Material _originalEyeMaterial;
        private Texture _faceTexture;
        private Texture _originalHandTexture;
        
        
        /// <summary>
        /// Each component applied since the last reset, paired with the objects instantiated for
        /// it. InternalClearAllEquipment destroys those objects and queues the component so that
        /// its loaded model is destroyed afterwards.
        /// </summary>
        private List<ValueTuple<AvatarComponent,List<GameObject>>> _currentlyEquipped = new List<ValueTuple<AvatarComponent, List<GameObject>>>();

        private List<Texture2D> _currentImages = new List<Texture2D>();
        private Quaternion _unclampedHeadRotation;
        /// <summary>
        /// Base-rig objects hidden by equipment, such as blocked renderers and replaced hand
        /// meshes. The reset re-activates exactly these and then empties the list.
        /// </summary>
        private List<GameObject> _currentlyDisabled = new List<GameObject>();
        public bool LeftHandEnabled { get; private set; } = true;

        public bool RightHandEnabled { get; private set; } = true;

        [SerializeField] private Vector3 _eyeAdjustment = new Vector3(0, 0, 0.05f);

        /// <summary>
        /// Original local position, rotation and scale of each base-rig bone that
        /// CopyBonesRecursive overwrote. A pose is recorded only the first time a bone is touched,
        /// so repeated head swaps still restore the true original.
        /// </summary>
        private Dictionary<Transform, ValueTuple<Vector3, Quaternion, Vector3>> _originalBonePos =
            new Dictionary<Transform, ValueTuple<Vector3, Quaternion, Vector3>>();


        /// <summary>
        /// Scale bones are extra child transforms inserted under skeleton bones. Moving and scaling
        /// them resizes the copied shirts, beards and masks without touching the skeleton itself.
        /// Each dictionary maps a skeleton bone to the child inserted under it.
        /// </summary>
        private Vector3 _shirtScale = Vector3.one;
        private Vector3 _shirtOffset = Vector3.zero;
        private Dictionary<Transform, Transform> _shirtScaleBones = new Dictionary<Transform, Transform>();

     
        private Vector3 __beardOffset = Vector3.zero;
        /// <summary>
        /// The beard offset accumulates. UpdateComponents resets it to the manager's base value,
        /// head and beard tags add to it, and UpdateScaleBones then writes the total to every beard
        /// scale bone.
        /// </summary>
        private Vector3 _beardOffset
        {
            get { return __beardOffset; }
            set { __beardOffset = value; }
        }
        private Vector3 _maskOffset = Vector3.zero;
        private Dictionary<Transform, Transform> _beardScaleBones = new Dictionary<Transform, Transform>();
        private Dictionary<Transform, Transform> _maskScaleBones = new Dictionary<Transform, Transform>();

        /// <summary>
        /// _avatarIds come from the user's avatar settings and _equipmentIds come from
        /// UpdateEquipment. UpdateComponentsBody joins the two lists, but uses procedure ids in
        /// place of equipment ids while a procedure is active in the space.
        /// </summary>
        private List<string> _avatarIds = new List<string>();
        private List<string> _equipmentIds = new List<string>();
        private PelberiaAvatarManager _avatarManager;
        public bool leftHandTrackerActive { get; private set; } = true;
        public bool rightHandTrackerActive { get; private set; } = true;
        /// <summary>
        /// Filters applied in UpdateComponentsBody, where null means no filter. _includedTags keeps
        /// only infos that share at least one tag with it. _excludedTags drops infos that share any
        /// tag with it. _allowedEquipment drops loaded components of any other equipment type.
        /// </summary>
        private List<string> _includedTags;
        private List<string> _excludedTags;
        private EquipmentType[] _allowedEquipment;

        public Transform IconParent => _iconParent;
        private ProcedureActiveState _procedureActiveState;
        private Color _currentHairColor = Color.clear;

        public Texture FaceTexture => _faceTexture;

        private async void Awake()
        {
            // The offsets are measured before either hand is reparented and before any head
            // rotation is applied, so they reflect the rig's own pose.
            _headOffset = transform.InverseTransformPoint(_head.position);
            _headToEyeOffset = _head.InverseTransformPoint(EstimateEyePos());
            _originalEyeMaterial = null;
            SetRightHandTransform(Vector3.zero, Vector3.zero);
            SetLeftHandTransform(Vector3.zero, Vector3.zero);
            _unclampedHeadRotation = GetHeadLocalRotation();
            // State is created and published before the first await, so code that reads State
            // right after instantiation finds it.
            State = new AvatarLoadState();
            State.Publish();
            // The procedure state arrives later. From then on, every change of
            // ActiveProcedureInSpace runs UpdateComponents, which switches between equipment ids
            // and procedure ids.
            _procedureActiveState = await PelberiaStateManager.GetSingletonAsync<ProcedureActiveState>(this);
            PelberiaStateManager.Subscribe<PelberiaAvatar>(this, () =>
            {
                UpdateComponents();
            }, _procedureActiveState.ActiveProcedureInSpace);
        }
        //gets a very good estimate of the location of the eyes
        private Vector3 EstimateEyePos()
        {
            // Averages the world positions of every transform under the head whose lowercase name
            // contains "eye" but not "end". With eyes at (-0.03, 1.6, 0.1) and (0.03, 1.6, 0.1)
            // the result is (0, 1.6, 0.1). With no match, the sum stays zero and the world origin
            // is returned.
            var allTransforms = _head.GetComponentsInChildren<Transform>();
            var avgPos = Vector3.zero;
            var count = 0;
            foreach (var t in allTransforms)
            {
                if (t.name.ToLower().Contains("eye") && !t.name.ToLower().Contains("end"))
                {
                    avgPos += t.position;
                    count++;
                }
            }

            if (count != 0)
            {
                avgPos *= 1f / count;
            }
            return avgPos;

        }
        private void OnDestroy()
        {
            // During application quit, cleanup is skipped. Otherwise subscriptions are dropped
            // first, so that no state change can start an update on a dying object. Then the
            // equipped copies and queued models are destroyed and the avatar unregisters.
            if (PlatformState.IsQuitting)
            {
                return;
            }
            PelberiaStateManager.ClearAllSubscriptions(this);
            InternalClearAllEquipment();
            FinalModelCleanup();
            _avatarManager.UnRegisterAvatar(this);
        }

      
     

        /// <summary>
        /// The extra position offset reaches remote avatars only, while eulerAnglesOffset applies
        /// to both kinds. Awake, SetIsLocal and SetTabletVisibility all call this pair of methods,
        /// so the pose comes from whichever call ran last.
        /// </summary>
        private void SetRightHandTransform(Vector3 remotePositionOffset, Vector3 eulerAnglesOffset)
        {
            if (_rightHand != null)
            {
                var t = _rightHand.transform;
                t.SetParent(_rightHandTracker.transform);
                t.localPosition = _isLocalAvatar
                    ? _localHandPositionOffset
                    : _remoteRightHandPositionOffset + remotePositionOffset;
                t.localRotation = Quaternion.Euler(_rightHandRotationOffset + eulerAnglesOffset);
            }
        }

        private void SetLeftHandTransform(Vector3 remotePositionOffset, Vector3 eulerAnglesOffset)
        {
            if (_leftHand != null)
            {
                var t = _leftHand.transform;
                t.SetParent(_leftHandTracker.transform);
                t.localPosition = _isLocalAvatar
                    ? _localHandPositionOffset
                    : _remoteLeftHandPositionOffset + remotePositionOffset;

                t.localRotation = Quaternion.Euler(_leftHandRotationOffset + eulerAnglesOffset);
            }
        }

        /// <summary>
        /// Must run once before equipment can load. The order matters. Originals are recorded
        /// before anything is replaced. Eye materials are unified before SetGrayVisuals records
        /// each renderer's material, so restoring later puts the shared eye material back rather
        /// than separate copies.
        /// </summary>
        public void Initialize(PelberiaAvatarManager avatarManager)
        {
            _avatarManager = avatarManager;
            _avatarManager.RegisterAvatar(this);
            RememberOriginalVisuals();
            UnifyEyeMaterials();
            InitHands();
            SetGrayVisuals();
        }

        /// <summary>
        /// The hand texture read here is also the default face texture passed on by SetSkinTone.
        /// The right hand must be set. Clothing bones are recorded only when the clothing renderer
        /// is skinned.
        /// </summary>
        private void RememberOriginalVisuals()
        {
            _originalBeardVisuals = _beardVisuals;
            _originalHairVisuals = _hairVisuals;
            _originalHeadVisuals = _headVisuals;
            _originalHandTexture = _rightHand.AvatarHandVisuals.HandRenderer.material.GetTexture(BaseTextureShaderProperty);
            _faceTexture = _originalHandTexture;
            _originalClothingVisuals = _clothingVisuals;
            if (_originalClothingVisuals as SkinnedMeshRenderer != null)
            {
                _originalClothBones = (_originalClothingVisuals as SkinnedMeshRenderer).bones;
            }
        }

        /// <summary>
        /// The first renderer under the head's parent whose name contains "eye" provides the shared
        /// material and the original eye texture. Every later match is given that same material
        /// instance, so a single SetTexture call changes all the eyes.
        /// </summary>
        private void UnifyEyeMaterials()
        {
            foreach (var r in _headVisuals.transform.parent.GetComponentsInChildren<Renderer>())
            {
                if (r.name.ToLower().Contains("eye"))
                {
                    if (_originalEyeMaterial == null)
                    {
                        _originalEyeMaterial = r.material;
                        _originalEyeTexture = _originalEyeMaterial.GetTexture(BaseTextureShaderProperty);
                    }
                    else
                    {
                        r.material = _originalEyeMaterial;
                    }
                }
            }
        }

        /// <summary>
        /// Setup receives true for the left hand and false for the right.
        /// </summary>
        private void InitHands()
        {
            if (_rightHand != null)
            {
                _rightHand.Setup(false);
            }

            if (_leftHand != null)
            {
                _leftHand.Setup(true);
            }
        }
        private Dictionary<Renderer, Material> _originalMaterials;
        private Pelberia.PelberiaAppState.Avatars.AvatarSettings _latestSettings;
        /// <summary>
        /// On the first call, records the material of every renderer under the model, inactive ones
        /// included, and then puts the gray material on all of them. Later calls reuse that record,
        /// so renderers added afterwards, such as equipment copies, are never grayed or restored.
        /// Without a gray material nothing is recorded, which also leaves RestoreOriginalMaterials
        /// with nothing to do.
        /// </summary>
        private void SetGrayVisuals()
        {
            if (_grayMaterial == null)
            {
                return;
            }

            if (_originalMaterials == null)
            {
                var rs = _avatarModel.GetComponentsInChildren<Renderer>(true);
                _originalMaterials = new Dictionary<Renderer, Material>();
                foreach (var r in rs)
                {
                    _originalMaterials.Add(r,r.material);
                }
            }
            foreach (var kvp in _originalMaterials)
            {
                kvp.Key.material = _grayMaterial;
            }

        }

        private void RestoreOriginalMaterials()
        {
            if (_originalMaterials != null)
            {
                foreach (var kvp in _originalMaterials)
                {
                    kvp.Key.material = kvp.Value;
                }
                
            }
        }



        /// <summary>
        /// Remembers the settings so their colours are re-applied after every component update.
        /// Null settings clear the avatar ids, which leaves only the equipment or procedure ids.
        /// </summary>
        public async void SetAvatarSettings(AvatarSettings settings)     
        {
            if (!ChooseableByUser)
            {
                return;
            }
            _latestSettings = settings;
            var ids = settings != null ? settings.GetObjectIds() : new List<string>();
            await UpdateAvatar(ids);
        }

        /// <summary>
        /// Expects non-null settings. Hair colour reaches the hair, beard and stubble renderers
        /// that are current at the time of the call.
        /// </summary>
        public void UpdateColors(AvatarSettings settings)
        {
            SetSkinTone(settings.SkinTone);
            SetHairColor(settings.HairColor);
           
        }

        /// <summary>
        /// Hidden deactivates this whole object, which also stops Update and any coroutines running
        /// on it, such as the UI fade. OnlyInfoVisible keeps this object active but hides the
        /// model.
        /// </summary>
        public void SetVisibility(VisibilityState visibilityState)
        {
            switch (visibilityState)
            {
                case VisibilityState.Hidden:
                    gameObject.SetActive(false);
                    _avatarModel.SetActive(false);
                    break;
                case VisibilityState.OnlyInfoVisible:
                    gameObject.SetActive(true);
                    _avatarModel.SetActive(false);
                    break;
                case VisibilityState.FullyVisible:
                    gameObject.SetActive(true);
                    _avatarModel.SetActive(true);
                    break;
                default:
                    break;
            }
        }

        public enum VisibilityState
        {
            Hidden,
            OnlyInfoVisible,
            FullyVisible
        }

        /// <summary>
        /// While the tablet is shown, the hand visuals move 8 cm along the tracker's down axis and
        /// 2 cm forward, and roll 47 degrees. For a remote left hand this gives (-0.01, -0.03,
        /// -0.07) + (0, -0.08, 0.02) = (-0.01, -0.11, -0.05) and a rotation of (17.93, 80.878,
        /// 32.583). A local avatar gets only the rotation.
        /// </summary>
        public void SetTabletVisibility(bool visible)
        {
            LeftHand?.SetTabletVisibility(visible);
            RightHand?.SetTabletVisibility(visible);
            if (visible)
            {
                var handOffset = Vector3.down * 0.08f;
                var offset = Vector3.forward * 0.02f;
                var posOffset = handOffset + offset;
                SetLeftHandTransform(posOffset, new Vector3(0, 0, -47));
                SetRightHandTransform(posOffset, new Vector3(0, 0, +47));
            }
            else
            {
                SetLeftHandTransform(Vector3.zero, Vector3.zero);
                SetRightHandTransform(Vector3.zero, Vector3.zero);
            }
        }

        /// <summary>
        /// Stores the unclamped rotation for GetUnclampedHeadLocalRotation and limits only the
        /// rotation it applies. For example, eulerAngles of (80, 300, 0) remap to (80, -60, 0) and
        /// clamp to (70, -60, 0).
        /// </summary>
        public void SetHeadLocalRotation(Quaternion targetRotation)
        {
            _unclampedHeadRotation = targetRotation;
            var euler = RemapRotationBetweenNegative180ToPositive180(targetRotation.eulerAngles);
            Vector3 clamped = euler.Clamp(_minHeadRotation, _maxHeadRotation);
            _head.localRotation = Quaternion.Euler(clamped);
        }
        /// <summary>
        /// Splits an eye pose into a body part and a head pitch. Only the clamped x angle goes into
        /// localHeadRotation, while yaw and roll stay in baseRotation. Because baseRotation *
        /// localHeadRotation equals targetEyeRotation, the two together still make up the full eye
        /// rotation.
        /// </summary>
        public void DecomposeRotation(Vector3 targetEyePosition, Quaternion targetEyeRotation, out Quaternion baseRotation, out Vector3 baseOffset, out Quaternion localHeadRotation)
        {
            var euler = targetEyeRotation.eulerAngles;
            var mappedEuler = RemapRotationBetweenNegative180ToPositive180(euler);
            var clamped = mappedEuler.Clamp(_minHeadRotation, _maxHeadRotation);
            localHeadRotation = Quaternion.Euler(clamped.x, 0, 0);
            var inverseHeadRot = Quaternion.Inverse(localHeadRotation);
            baseRotation =  targetEyeRotation * inverseHeadRot;
            var localHeadOffset = inverseHeadRot * _headOffset;
            var rotation = baseRotation * localHeadRotation;
            //i know this looks glitchy but it can actually avoid a visible head glitch that would occur otherwise.
            var worldHeadPos = rotation * (-_headToEyeOffset + _eyeAdjustment) + targetEyePosition;
            // Since rotation * inverseHeadRot reduces to baseRotation, this line is worldHeadPos -
            // baseRotation * _headOffset. That is the root position that puts the head at
            // worldHeadPos when the root is turned by baseRotation. baseOffset then stores this
            // root position relative to the eye, in the eye's local frame.
            var to = rotation * -localHeadOffset + worldHeadPos;
            DebugPosition(targetEyePosition, Color.blue);
            DebugPosition(worldHeadPos, Color.red);
            DebugPosition(to, Color.cyan);
            baseOffset = Quaternion.Inverse(targetEyeRotation) * (to - targetEyePosition);
        }

        /// <summary>
        /// Draws three axis-aligned lines, size metres long, for a single frame. They are visible
        /// in the Scene view, or in the Game view with gizmos on.
        /// </summary>
        private void DebugPosition(Vector3 position, Color color, float size = 0.05f)
        {
            Debug.DrawLine(position,position + size * Vector3.right,color);
            Debug.DrawLine(position,position + size * Vector3.up,color);
            Debug.DrawLine(position,position + size * Vector3.forward,color);
        }

        /// <summary>
        /// Sets the world rotation directly, with no clamping, and leaves _unclampedHeadRotation
        /// unchanged.
        /// </summary>
        internal void SetHeadRotation(Quaternion headRotation)
        {
            _head.rotation = headRotation;
        }


        /// <summary>
        /// Polls the trackers' active flags every frame and calls into a hand only when its flag
        /// changes. Both flags start true, so a tracker that is inactive at start is reported on
        /// the first frame.
        /// </summary>
        void Update()
        {
           if (_leftHandTracker != null)
            {
                if ( _leftHandTracker.activeSelf != leftHandTrackerActive)
                {
                    leftHandTrackerActive = _leftHandTracker.activeSelf;
                    if (_leftHand != null)
                    {
                        _leftHand.SetTrackerVisible(leftHandTrackerActive);
                    }
           
                } 
            }
            
            if (_rightHandTracker != null)
            {
                if ( _rightHandTracker.activeSelf != rightHandTrackerActive)
                {
                    rightHandTrackerActive = _rightHandTracker.activeSelf;
                    if (_rightHand != null)
                    {
                        _rightHand.SetTrackerVisible(rightHandTrackerActive);
                    }
                } 
            }
            
            
        }

        /// <summary>
        /// Only the switch to remote re-applies the hand poses. Switching to local keeps the
        /// current positions until SetTabletVisibility places the hands again.
        /// </summary>
        public void SetIsLocal(bool isLocal)
        {
            _isLocalAvatar = isLocal;
            if (!isLocal)
            {
                SetRightHandTransform(Vector3.zero, Vector3.zero);
                SetLeftHandTransform(Vector3.zero, Vector3.zero);
            }
        }

        public Quaternion GetHeadLocalRotation() => _head.localRotation;
        public Transform GetHeadTransform() => _head;
        public Quaternion GetUnclampedHeadLocalRotation() => _unclampedHeadRotation;

        /// <summary>
        /// Only renderers on active objects are found, because GetComponentsInChildren is called
        /// without includeInactive. Equipment copies parented under this object are included.
        /// </summary>
        public void DisableAllRenderers()
        {
            foreach (var renderer in transform.GetComponentsInChildren<Renderer>())
            {
                renderer.enabled = false;
            }
        }

        public void EnableHands(bool enable)
        {
            SetLeftHandEnabled(enable);
            SetRightHandEnabled(enable);
        }

        /// <summary>
        /// Deactivating the tracker also makes Update report the tracker as hidden, and pass that
        /// to the hand, on the next frame.
        /// </summary>
        public void SetLeftHandEnabled(bool enable)
        {
            LeftHandEnabled = enable;
            if (_leftHand != null && _leftHand.AvatarHandVisuals != null)
            {
                _leftHand.AvatarHandVisuals.SetVisualsEnabled(enable);
            }

            _leftHandTracker.gameObject.SetActive(enable);
        }

        public void SetRightHandEnabled(bool enable)
        {
            RightHandEnabled = enable;

            if (_rightHand != null && _rightHand.AvatarHandVisuals != null)
            {
                _rightHand.AvatarHandVisuals.SetVisualsEnabled(enable);
            }

            _rightHandTracker.gameObject.SetActive(enable);
        }

        /// <summary>
        /// Uses _faceTexture, which is the original hand texture until a head component supplies
        /// its own. This keeps the hands matched to the equipped face.
        /// </summary>
        public void SetSkinTone(Color color)
        {
            if (_headVisuals != null)
            {
                _headVisuals.material.SetColor(BaseColorShaderProperty, color);
            }

            SetHandsSkinTone(color, _faceTexture);
        }

        public void SetHandsSkinTone(Color color, Texture faceTexture)
        {
            if (_leftHand != null && _leftHand.AvatarHandVisuals != null)
            {
                _leftHand.AvatarHandVisuals.SetSkinTone(color, faceTexture);
            }

            if (_rightHand != null && _rightHand.AvatarHandVisuals != null)
            {
                _rightHand.AvatarHandVisuals.SetSkinTone(color, faceTexture);
            }
        }


        /// <summary>
        /// Stubble is tinted on its material rather than through a renderer, because it lives on a
        /// cloned head whose texture must be kept.
        /// </summary>
        public void SetHairColor(Color color)
        {
            _currentHairColor = color;
            SetHairOrBeardColor(_hairVisuals, color);
            SetHairOrBeardColor(_beardVisuals, color);
            if (_stubbleMaterial != null)
            {
                _stubbleMaterial.SetColor(BaseColorShaderProperty, color);
            }
        }

        /// <summary>
        /// Clearing the base texture leaves the plain colour. renderer.material gives this renderer
        /// its own material copy, so other objects that use the same asset are not tinted.
        /// </summary>
        private void SetHairOrBeardColor(Renderer renderer, Color color)
        {
            if (renderer != null)
            {
                renderer.material.SetColor(BaseColorShaderProperty, color);
                renderer.material.SetTexture(BaseTextureShaderProperty, null);
            }
        }


        public void SetName(string newName)
        {
            _nameField.text = newName;
        }

        public void SetTitle(string newTitle)
        {
            _titleField.text = newTitle;
        }

        public void SetLogo(Sprite logoSprite)
        {
            _logoField.sprite = logoSprite;
        }

        public void SetLogoVisible(bool visible)
        {
            _logoField.gameObject.SetActive(visible);
        }

        private IEnumerator _uiFadeAnimationCoroutine;


        /// <summary>
        /// The previous fade is stopped first so that two coroutines never write alpha at once. The
        /// new fade starts from whatever alpha the canvas has reached.
        /// </summary>
        public void EnableUI(bool enable)
        {
            if (_uiFadeAnimationCoroutine != null)
                StopCoroutine(_uiFadeAnimationCoroutine);
            _uiFadeAnimationCoroutine = CanvasGroupFadeAnimation(enable ? 1 : 0);
            StartCoroutine(_uiFadeAnimationCoroutine);
        }

        /// <summary>
        /// Over 0.1 s, t climbs by deltaTime / 0.1 each frame, so at 60 fps it passes 1 after about
        /// six frames. Lerp clamps t, so the last step cannot overshoot, and the final assignment
        /// sets the exact target.
        /// </summary>
        private IEnumerator CanvasGroupFadeAnimation(float targetAlpha)
        {
            float startAlpha = _uiCanvas.alpha;
            float duration = 0.1f;
            if (duration > 0)
            {
                var t = 0f;
                while (t < 1f)
                {
                    t += Time.deltaTime / duration;
                    _uiCanvas.alpha = Mathf.Lerp(startAlpha, targetAlpha, t);
                    yield return null;
                }
            }

            _uiCanvas.alpha = targetAlpha;
        }

        /// <summary>
        /// Unity's eulerAngles lie in [0, 360), so subtracting 360 from anything above 180 gives
        /// (-180, 180]. For example, 270 becomes -90 and 180 stays 180.
        /// </summary>
        private Vector3 RemapRotationBetweenNegative180ToPositive180(Vector3 rotation)
        {

            Vector3 newEuler = rotation;
            for (int i = 0; i < 3; ++i)
            {
                if (newEuler[i] > 180f)
                {
                    newEuler[i] -= 360f;
                }
            }
            return newEuler;
        }

        /// <summary>
        /// None of the filter setters starts a reload. UpdateComponentsBody also skips an id list
        /// equal to the last one, so a new filter takes effect once a different id list arrives or
        /// after UserResetWithoutEquipment clears that memory.
        /// </summary>
        public void LimitToEquipment(params EquipmentType[] allowedEquipment)
        {
            _allowedEquipment = allowedEquipment;
            var tags = _avatarManager.TagsFromEquipmentType(_allowedEquipment);

            LimitToTags(tags);
        }

        public void LimitToTags(List<string> includedTags)
        {
            _includedTags = includedTags;
        }

        public void ExcludeTags(List<string> excludedTags)
        {
            _excludedTags = excludedTags;
        }


        public void ExcludeTags(params string[] excludedTags)
        {
            ExcludeTags(new List<string>(excludedTags));
        }


        public async Task UpdateEquipment(List<string> ids)
        {
            _equipmentIds = ids;
            await UpdateComponents();
        }

        public async Task UpdateAvatar(List<string> ids)
        {
            _avatarIds = ids;
            
            await UpdateComponents();
        }

        /// <summary>
        /// Holds the last combined id list that passed the duplicate check. It is cleared when an
        /// info request fails and by UserResetWithoutEquipment.
        /// </summary>
        private SemaphoreSlim _componentMutex = new SemaphoreSlim(1);
        List<string> _latestRequestedIds = new List<string>();
        /// <summary>
        /// SemaphoreSlim(1) lets one update run at a time. A later call waits asynchronously and
        /// then reads the newest ids. An exception from the body is logged rather than rethrown, so
        /// the Release after the catch still runs.
        /// </summary>
        public async Task UpdateComponents()
        {
            await _componentMutex.WaitAsync();
            try
            {
                await UpdateComponentsBody(); 
            }
            catch (Exception e)
            {
                Debug.LogError("Failed to update components "+e);
            }
            _componentMutex.Release();
          
        }

        /// <summary>
        /// Components whose copies were removed. FinalModelCleanup destroys their loaded models
        /// after the replacements have been built from the new components.
        /// </summary>
        List<AvatarComponent> _componentsToDestroy = new List<AvatarComponent>();
        
        
        private async Task UpdateComponentsBody()
        {
            if (PlatformState.IsQuitting || _avatarManager == null)
            {
                return;
            }

            // For example, avatar ids [a, b] with equipment ids [c] give [a, b, c]. A second call
            // with the same ids returns early, but an empty list is never treated as a repeat, so
            // it always strips the avatar back to its originals.
            List<string> ids = new List<string>(_avatarIds);
            if (_procedureActiveState != null && _procedureActiveState.ActiveProcedureInSpace.Value)
            {
                ids.AddRange(_avatarManager.GetProcedureIds());
            }
            else
            {
                ids.AddRange(_equipmentIds);
            }

            List<string> requestedIds = new List<string>(ids);
            if (ids.SequenceEqual(_latestRequestedIds) && _latestRequestedIds.Count != 0)
            {
                
                return;
            }

            _latestRequestedIds = new List<string>(ids);

            // A first load goes to Loading and shows the gray material. A reload after Ready goes
            // to LoadingOver and keeps the current look on screen until the new components replace
            // it.
            if (State.LoadState.Value == LoadingState.Ready)
            {
                State.LoadState.Set(LoadingState.LoadingOver);
            }
            else
            {
                State.LoadState.Set(LoadingState.Loading);
            }

            if (State.LoadState.Value == LoadingState.Loading)
            {
                SetGrayVisuals();
            }

            // Reset to the hand texture here so that a head component loaded below can supply a
            // new face texture through UpdatePointers.
            _faceTexture = _originalHandTexture;
            var loader = _avatarManager.Loader;

            List<AvatarComponent> components = new List<AvatarComponent>();
            if (ids.Count != 0)
            {
                var (list, err) =
                    await loader.StorageManager.RunRefreshMultipleInfoRequest(requestedIds,
                        OperationPriority.Medium, null, true);
                if (err != null)
                {
                    Debug.LogError(err);
                    // When the info request fails, the method returns with the state still Loading
                    // or LoadingOver and the old equipment still in place. The request is forgotten,
                    // so the same ids can be requested again.
                    _latestRequestedIds.Clear();
                    return;
                }

                // Procedure infos are appended after the backend list. Later entries overwrite
                // earlier ones in allInfos, so an id present in both resolves to the procedure
                // info.
                list.AddRange(_avatarManager.GetProcedureInfos());
                
                Dictionary<string, BackendFileInfo> allInfos = new Dictionary<string, BackendFileInfo>();
                Dictionary<string, BackendFileInfo> categoryInfos = new Dictionary<string, BackendFileInfo>();
                foreach (var info in list)
                {
                    allInfos[info.id] = info;

                }
                // An id is skipped when it has no info or no tags, when it shares no tag with
                // _includedTags, or when it shares any tag with _excludedTags.
                foreach (var id in ids)
                {
                    BackendFileInfo info;
                    if (!allInfos.TryGetValue(id, out info)||info == null)
                    {
                        Debug.Log("id "+id+" not found in info list");
                        continue;
                    }

                    if (info.tags == null)
                    {
                        Debug.Log("Info has no tags" );
                        continue;
                    }
                    if (_includedTags != null)
                    {
                        if (!info.tags.Intersect(_includedTags).Any())
                        {
                            continue;
                        }
                        Debug.Log("Found overlap between "+_includedTags.ToStringList()+" and "+info.tags.ToStringList());
                    }

                    if (_excludedTags != null)
                    {
                        if (info.tags.Intersect(_excludedTags).Any())
                        {
                            Debug.Log("Tag overlap with excluded _tags "+_excludedTags.ToStringList());
                            continue;
                        }
                    }

                    // categoryInfos is keyed by the full category tag, so when several ids share a
                    // category, the one later in ids wins. With hair ids h1 then h2, only h2 is
                    // loaded. An info with no category tag is logged and never loaded.
                    var anyCategory = false;
                    foreach (var tag in info.tags)
                    {
                        if (tag.StartsWith("|milarex|avatar|"))
                        {
                            categoryInfos[tag] = info;
                            anyCategory = true;
                        }
                    }

                    if (!anyCategory)
                    {
                        Debug.LogWarning("No category found for id "+id+" name "+info.GetDisplayTitle());
                    }
                }

                // processedFiles ensures that an info which won several categories is loaded only
                // once, and GetComponentsFromModel then makes one component per category tag it
                // carries. Procedure infos take the manager's model instead of a backend load.
                // Backend loads are awaited one after another.
                HashSet<string> processedFiles = new HashSet<string>();
                foreach (var kvp in categoryInfos)
                {
                    var info = kvp.Value;

                    if (!processedFiles.Contains(info.id))
                    {
                        processedFiles.Add(info.id);
                        if (info.IsSpecialProcedureInfo)
                        {
                            var model = _avatarManager.GetProcedureModel(info);
                            components.AddRange(GetComponentsFromModel(info, model));
                        }
                        else
                        {
                            components.AddRange(await LoadFromBackend(loader, info, _avatarManager));
                        }
                    }
                }

            }

            // Any loaded component can overshadow equipment types. Every component of a blocked
            // type is then destroyed, whatever order the components came in. For example, an entry
            // listing Hair in Overshadowed drops the hair component. Components outside
            // _allowedEquipment are dropped the same way.
            var blockedEquipment = new HashSet<EquipmentType>();

            foreach (var comp in components)
            {
                foreach (var entryOvershadowed in comp.Entry.Overshadowed)
                {
                    blockedEquipment.Add(entryOvershadowed);
                }
            }

            List<AvatarComponent> toDeleteEarly = components.Where(comp =>
                comp.Entry == null || blockedEquipment.Contains(comp.EType) ||
                _allowedEquipment != null && !_allowedEquipment.Contains(comp.EType)).ToList();
            components = components.Where(comp => !toDeleteEarly.Contains(comp)).ToList();
            foreach (var comp in toDeleteEarly)
            {
                DestroyComponent(comp);
            }
            // Colours are re-applied afterwards because the new hair, beard and stubble renderers
            // start with their own materials. Fades run only in self mode. The state becomes Ready
            // even when some components equipped nothing.
            UpdateComponents(components);
            if (_latestSettings !=null)
            {
                UpdateColors(_latestSettings);
            }

            if (SelfMode)
            {
                UpdateFades();
            }

            State.LoadState.Set(LoadingState.Ready);
        }

        /// <summary>
        /// Only a root component holds Model, so for child components this does nothing. Nulling
        /// Model makes a second call harmless.
        /// </summary>
        private void DestroyComponent(AvatarComponent comp)
        {
            if (comp.Model != null)
            {
                Destroy(comp.Model);
                comp.Model = null;
            }
        }

        /// <summary>
        /// Read while copying renderers, for the SelfBack offset, and after each update, to start
        /// fades. Changing it does not re-run either step.
        /// </summary>
        private bool _selfMode;

        public bool SelfMode
        {
            get => _selfMode;
            set => _selfMode = value;
        }

        /// <summary>
        /// Fade states keyed by info id. They carry over between updates, so an item that stays
        /// equipped keeps its original start time. An item that is no longer equipped loses its
        /// state, and its fade starts over if it is equipped again.
        /// </summary>
        private Dictionary<string, FadeState> _currentFadeStates = new Dictionary<string, FadeState>();

        private void UpdateFades()
        {
            var newFadeStates = new Dictionary<string, FadeState>();

            // Renderers of NearCameraObject entries go to the NearCameraObjects layer. All other
            // equipped renderers are forced back to Default.
            foreach (var kvp in _currentlyEquipped)
            {
                var comp = kvp.Item1;
                var gos = kvp.Item2;
                var renderers = GetRenderersFromObjects(gos);
                if (comp.Entry.NearCameraObject)
                {
                    var cameraLayer = LayerMask.NameToLayer("NearCameraObjects");
                    foreach (var renderer in renderers)
                    {
                        if (renderer.gameObject.layer != cameraLayer)
                        {
                            renderer.gameObject.layer = cameraLayer;
                        }
                    }
                }
                else
                {
                    var layer = LayerMask.NameToLayer("Default");
                    foreach (var renderer in renderers)
                    {
                        if (renderer.gameObject.layer != layer)
                        {
                            renderer.gameObject.layer = layer;
                        }
                    }
                }

                if (comp.Entry.FadeOutOnSelf)
                {
                    // Only an item's first component holds its info.
                    var info = comp.Info ?? comp.Parent.Info;
                    var id = info.id;
                    if (!_currentFadeStates.TryGetValue(id, out var fadeState))
                    {
                        fadeState = new FadeState();
                        fadeState.Id = id;
                        // Items tagged avatarvisual get a start 100 s in the past, so they are
                        // fully faded on the first frame unless the manager's fade window ends
                        // more than 100 s after the start.
                        if (info.tags != null && info.tags.Contains("|milarex|avatarvisual"))
                        {
                            fadeState.FadeStart = -100;
                        }
                        else
                        {
                            fadeState.FadeStart = Time.time;
                        }

                      
                    }

                    newFadeStates[id] = fadeState;
                    StartCoroutine(FadeObjects(renderers, fadeState));
                }
            }

            _currentFadeStates = newFadeStates;
        }

        private List<Renderer> GetRenderersFromObjects(List<GameObject> gos)
        {
            List<Renderer> renderers = new List<Renderer>();
            foreach (var o in gos)
            {
                renderers.AddRange(o.GetComponentsInChildren<Renderer>());
            }

            return renderers;
        }


        private IEnumerator FadeObjects(List<Renderer> renderers, FadeState fadeState)
        {
           
            // rend.materials returns per-renderer copies. Each copy is made transparent and
            // assigned back, and the same copies are then faded. Base colours are captured once,
            // after this step, so alpha is scaled from its starting value rather than compounding
            // each frame.
            var materials = new List<Material>();
            foreach (var rend in renderers)
            {
                var mats = rend.materials;
                for (var i = 0; i < mats.Length; i++)
                {
                    var material = mats[i];
                    MakeMaterialTransparent(material);
                    mats[i] = material;
                    materials.Add(material);
                }

                rend.materials = mats;
            }

            Color[] cols = new Color[materials.Count];
            for (var i = 0; i < materials.Count; i++)
            {
                var material = materials[i];
                cols[i] = material.GetColor("_BaseColor");
            }

                // progress runs from 0 to 1 between the manager's fade start and fade end, and
                // alpha falls as (1 - progress) squared. At progress 0.5, alpha is 0.25, so a
                // colour alpha of 0.8 becomes 0.2. The loop ends at progress 1, with alpha 0.
                var start = fadeState.FadeStart;
            var fadeStart = start + _avatarManager.FadeStart;
            var fadeEnd = start + _avatarManager.FadeEnd;

            while (true)
            {
                var t = Time.time;
                var progress = Mathf.Clamp01(Mathf.InverseLerp(fadeStart, fadeEnd, t));
                var alpha = 1- progress;
                alpha *= alpha; 
                for (var i = 0; i < materials.Count; i++)
                {
                    var col = cols[i];
                    col.a *= alpha;
                    materials[i].SetColor("_BaseColor", col);
                    

                }
                if (progress == 1)
                {
                    yield break;
                }

               
                
                yield return null;
            }
        }

        private void MakeMaterialTransparent(Material mat)
        {
            // Switches the material to alpha-blended transparency. It renders in the Transparent
            // queue with SrcAlpha / OneMinusSrcAlpha blending, surface type 1, and no depth
            // writes, so objects behind it stay visible through the faded parts.
            mat.EnableKeyword(k_SURFACE_TYPE_TRANSPARENT);
            mat.renderQueue = (int)RenderQueue.Transparent;
            mat.SetInt(p_SrcBlend, (int)BlendMode.SrcAlpha);
            mat.SetInt(p_DstBlend, (int)BlendMode.OneMinusSrcAlpha);
            mat.SetInt(p_SrcBlendAlpha, (int)BlendMode.One);
            mat.SetInt(p_DstBlendAlpha, (int)BlendMode.OneMinusSrcAlpha);
            mat.SetInt(p_Surface, 1);
            mat.SetInt(p_ZWrite, 0);
        }

        private async Task<List<AvatarComponent>> LoadFromBackend(LoadingSystem loader,
            BackendFileInfo info, PelberiaAvatarManager avatarManager)
        {
            // Wraps the callback-based GetContent in a task. The loaded model is deactivated on
            // arrival because it serves only as a source for copies. An error resolves to null,
            // and that gives an empty component list.
            var tcs = new TaskCompletionSource<ContentSetup>();
            var request = new ContentSetup { File = info };
            loader.GetContent(request, OperationPriority.Medium, true, (setup) =>
                {
                    setup.Model.SetActive(false);
                    tcs.SetResult(setup);
                }, (err) =>
                {
                    Debug.LogError(err);
                    tcs.SetResult(null);
                }
                , null
                , null);

            var res = await tcs.Task;
            if (res != null && res.Model != null)
            {
                return GetComponentsFromModel(info, res.Model);
            }

            return GetComponentsFromModel(info, null);
        }

        private List<AvatarComponent> GetComponentsFromModel(BackendFileInfo info, GameObject model)
        {
            var components = new List<AvatarComponent>();
            if (model == null)
            {
                // Without a model there are no components, so a failed load equips nothing for
                // this info.
                return components;
            }
            // Each "|milarex|avatar|" category tag becomes one component. The first one owns the
            // loaded model. Later ones point at a child renderer whose name contains the category
            // text.
            var categories = info.tags.Where(s => s.StartsWith("|milarex|avatar|")).ToList();
            AvatarComponent root = null;
            foreach (var categoryTag in categories)
            {
                var category = categoryTag.Substring("|milarex|avatar|".Length);
                var comp = new AvatarComponent();
                // Once a second category exists, the root's RootGo is cleared, so the root itself
                // equips nothing and only the children copy renderers. The match lowercases only
                // the renderer name, so a category containing capitals never matches and its
                // RootGo stays null.
                if (root == null)
                {
                    root = comp;
                    comp.Info = info;
                    comp.Model = model;
                    comp.RootGo = model;
                }
                else
                {
                    comp.Parent = root;
                    comp.RootGo = root.Model?.transform?.GetComponentsInChildren<Renderer>(true).FirstOrDefault(r=>r.name.ToLower().Contains(category))?.gameObject;
                    comp.Parent.RootGo = null;
                }
              
                ParseComponentFromTags(comp, categoryTag, info.tags);
                components.Add(comp);
            }
            return components;
        }

        private void ParseComponentFromTags(AvatarComponent comp,string categoryTag, List<string> infoTags)
        {
            // Each flag is set by the presence of an exact tag. An unknown category gets
            // EquipmentType.Undefined and an empty entry, so later code can always read Entry and
            // its lists.
            comp.Entry = _avatarManager.EquipmentEntryFromTag(categoryTag);
            comp.Small = infoTags.Contains("|milarex|avatarsmall");
            comp.Chin = infoTags.Contains("|milarex|avatarchin");
            comp.HalfChin = infoTags.Contains("|milarex|avatarhalfchin");
            comp.HalfUnChin = infoTags.Contains("|milarex|avatarhalfunchin");
            comp.Nose = infoTags.Contains("|milarex|avatarnose");
            comp.UpLip = infoTags.Contains("|milarex|avataruplip");
            comp.HalfLip = infoTags.Contains("|milarex|avatarhalflip");
            comp.SelfBack = infoTags.Contains("|milarex|avatarselfmoveback");
            comp.EType = comp.Entry==null? EquipmentType.Undefined: comp.Entry.EType;
            if (comp.EType == EquipmentType.Undefined)
            {
                comp.Entry = new PelberiaAvatarManager.EquipmentEntry();
            }
      
        }
        


        /// <summary>
        /// The order matters. The beard offset returns to its base value before UpdateAdjustments
        /// adds to it. The avatar is stripped to its originals before copies are added. Scale bones
        /// are written only after every component has adjusted the offsets, and the old models are
        /// destroyed last.
        /// </summary>
        public void UpdateComponents(List<AvatarComponent> eqList)
        {
           
            _beardOffset = _avatarManager.BaseBeardOffset;
            InternalResetAvatarWithoutEquipment();
            
            foreach (var comp in eqList)
            {
                UpdateComponent(comp);
            }

            UpdateScaleBones();
         
            FinalModelCleanup();
        }

        private void InternalClearAllEquipment()
        {
            // Objects are unparented before Destroy because Destroy takes effect only at the end
            // of the frame. Without this, lookups such as FindRecursive and
            // GetComponentsInChildren in the same update would still find the old copies.
            foreach (var kvp in _currentlyEquipped)
            {
                var comp = kvp.Item1;
                var gos = kvp.Item2;
                foreach (var go in gos)
                {
                    go.transform.SetParent(null);
                    Destroy(go);
                }
                _componentsToDestroy.Add(comp);
            }

            _currentlyEquipped.Clear();
        }

        private void FinalModelCleanup()
        {
            foreach (var comp in _componentsToDestroy)
            {
                DestroyComponent(comp);
            }
            _componentsToDestroy.Clear();
        }

        public async void UserResetWithoutEquipment()
        {
            
            // Takes the same semaphore as UpdateComponents, so a reset never interleaves with a
            // load. Clearing _latestRequestedIds lets the next request reload even when its ids
            // match the previous ones.
            await _componentMutex.WaitAsync();
            try
            {
                 
                _latestRequestedIds.Clear();
                InternalResetAvatarWithoutEquipment();
                FinalModelCleanup();
                
            }
            catch (Exception e)
            {
                Debug.LogError("Failed to reset equipment "+e);
            }

            _componentMutex.Release();
          
        }

        public void InternalResetAvatarWithoutEquipment()
        {
            // Every overwritten field returns to its Initialize-time value, the materials recorded
            // by SetGrayVisuals are restored, and every object hidden by equipment is re-enabled.
            InternalClearAllEquipment();

            foreach (var go in _currentlyDisabled)
            {
                go.SetActive(true);
            }

            _currentlyDisabled.Clear();
            RestoreOriginalMaterials();
            _beardVisuals = _originalBeardVisuals;
            _hairVisuals = _originalHairVisuals;
            _headVisuals = _originalHeadVisuals;
            _clothingVisuals = _originalClothingVisuals;
            // The original shirt is rebound through the shirt scale bones, so it shares the rig
            // that a copied shirt would use. While the clothing renderer is the original,
            // UpdateScaleBones gives those scale bones identity scale and zero offset, and the
            // Large values stored here are used only once a different shirt is equipped.
            var skinnedMeshRenderer = _clothingVisuals as SkinnedMeshRenderer;
            if (skinnedMeshRenderer != null)
            {
                skinnedMeshRenderer.bones = _originalClothBones;
                SetupScaleBones(_originalClothBones, skinnedMeshRenderer.rootBone.parent, out var newBones,
                    EquipmentType.Shirts);
                _shirtOffset = _avatarManager.LargeOffset;
                _shirtScale =_avatarManager.LargeScale;
                skinnedMeshRenderer.bones = newBones;
            }

            UpdateScaleBones();
            // Returns every bone changed by a head component to the pose recorded before its first
            // change.
            foreach (var kvp in _originalBonePos)
            {
                var key = kvp.Key;
                var value = kvp.Value;
                key.localPosition = value.Item1;
                key.localRotation = value.Item2;
                key.localScale = value.Item3;
            }

            _eyeMaterial = _originalEyeMaterial;
            _eyeTexture = _originalEyeTexture;
            _stubbleMaterial = null;
            if (_eyeMaterial != null)
            {
                _eyeMaterial.SetTexture(BaseTextureShaderProperty, _originalEyeTexture);
            }
          
        }

        public void UpdateComponent(AvatarComponent comp)
        {
      
            UpdateComponentModel(comp);
        }


        private void UpdateComponentModel(AvatarComponent comp)
        {
            // A component with nothing to copy is still recorded, so that its model is queued for
            // destruction at the next reset.
            if (comp.RootGo == null)
            {
                _currentlyEquipped.Add(new ValueTuple<AvatarComponent, List<GameObject>>(comp, new List<GameObject>()));
                Debug.Log("No RootGo for "+comp.EType.ToString());
                return;
            }
            var sourceGo = comp.Parent!=null? comp.Parent.Model: comp.Model;
            var sourceRoot = comp.RootGo.transform;
            // The search covers this whole object, so copies from components applied earlier in
            // the same update can be hidden too. Each hidden object is recorded so the reset can
            // re-enable it.
            DisableOldRenderersByName(transform, comp.Entry.BlockedRenderers);

            var renderers = sourceRoot.GetComponentsInChildren<Renderer>(true);

            List<GameObject> addedObjects = new List<GameObject>();
            foreach (var renderer in renderers)
            {
                UpdateSourceToDest(comp, sourceGo, renderer, ref addedObjects);
            }

            UpdateAdjustments(comp);
            UpdatePointers(comp, addedObjects);
            _finalModificationCallback?.Invoke(comp,addedObjects);
            FixBounds(addedObjects);
            _currentlyEquipped.Add(new ValueTuple<AvatarComponent, List<GameObject>>(comp, addedObjects));
        }

        private void UpdateAdjustments(AvatarComponent eq)
        {
            // Head tags choose the shirt scale and offset and add to the beard offset, while beard
            // tags add their own chin offset. For example, a head with Chin and UpLip gives base +
            // ChinOffset + UpLipOffset. HalfChin and HalfUnChin on the same head cancel out.
            if (eq.EType == EquipmentType.Head)
            {
                if (eq.Small)
                {
                    _shirtScale = _avatarManager.SmallScale;
                    _shirtOffset = _avatarManager.SmallOffset;
                }
                else
                {
                    _shirtScale = _avatarManager.LargeScale;
                    _shirtOffset = _avatarManager.LargeOffset;
                }

                if (eq.Chin)
                {
                    _beardOffset += _avatarManager.ChinOffset;
                }

                if (eq.HalfChin)
                {
                    _beardOffset += _avatarManager.ChinOffset * 0.5f;
                }

                if (eq.HalfUnChin)
                {
                    _beardOffset -= _avatarManager.ChinOffset * 0.5f;
                }

                if (eq.UpLip)
                {
                    _beardOffset += _avatarManager.UpLipOffset;
                }
                if (eq.HalfLip)
                {
                    _beardOffset += _avatarManager.UpLipOffset * 0.5f;
                }

                if (eq.Nose)
                {
                    _maskOffset = _avatarManager.MaskOffset;
                }
                else
                {
                    _maskOffset = _avatarManager.BaseMaskOffset;
                }
                
            }
            
            
            if (eq.EType == EquipmentType.Beard)
            {
                
                if (eq.Chin)
                {
                    _beardOffset +=  _avatarManager.BeardBigChinOffset;
                }

                if (eq.HalfChin)
                {
                    _beardOffset +=  _avatarManager.BeardBigChinOffset*0.5f;
                }
                 
            }
        }

        /// <summary>
        /// updateWhenOffscreen makes Unity recompute the skinned bounds each frame, so a copy bound
        /// to bones far from its original mesh is not culled while it is visible.
        /// </summary>
        private void FixBounds(List<GameObject> addedObjects)
        {
            var fixBounds = false;
            foreach (var go in addedObjects)
            {
                var rend = go.GetComponent<Renderer>();
                var skinned = rend as SkinnedMeshRenderer;
                if (skinned != null)
                {
                    skinned.updateWhenOffscreen = true;
                }

                if (fixBounds && rend.GetComponent<DrawRendererBounds>() == null)
                {
                    go.AddComponent<DrawRendererBounds>();
                }
            }
        }

        private void UpdatePointers(AvatarComponent eq, List<GameObject> addedObjects)
        {
            switch (eq.EType)
            {
                case EquipmentType.Hair:
                    // The first added object becomes the active hair, beard or clothing renderer,
                    // or none when nothing was added.
                    _hairVisuals = addedObjects?.FirstOrDefault()?.GetComponent<Renderer>();
                    break;
                case EquipmentType.Beard:
                    _beardVisuals = addedObjects?.FirstOrDefault()?.GetComponent<Renderer>();
                    break;
                case EquipmentType.Shirts:
                    _clothingVisuals = addedObjects?.FirstOrDefault()?.GetComponent<Renderer>();
                    break;
                case EquipmentType.Head:
                    // Added objects whose names contain "head" become the head renderer and supply
                    // the face texture. Every other object from a head model is treated as an eye
                    // and given the shared eye material, with the current eye texture re-applied
                    // to it.
                    foreach (var go in addedObjects)
                    {
                        if (go.name.ToLower().Contains("head"))
                        {
                            _headVisuals = go.GetComponent<Renderer>();
                            if (_headVisuals != null)
                            {
                                _faceTexture = _headVisuals.material.GetTexture(BaseTextureShaderProperty);
                            }
                        }
                        else
                        {
                            var rend = go.GetComponent<Renderer>();
                            if (_eyeMaterial == null)
                            {
                                _eyeMaterial = rend.material;
                            }
                            else
                            {
                                rend.material = _eyeMaterial;
                            }

                            if (_eyeTexture != null)
                            {
                                _eyeMaterial.SetTexture(BaseTextureShaderProperty, _eyeTexture);
                            }
                        }
                    }

                    break;
                case EquipmentType.Eyes:
                    // An eye component only supplies a texture. It is copied onto the shared eye
                    // material, and the added object is then hidden.
                    foreach (var go in addedObjects)
                    {
                        var rend = go.GetComponent<Renderer>();
                        if (rend != null)
                        {
                            if (rend.material != null)
                            {
                                _eyeTexture = rend.material.GetTexture(BaseTextureShaderProperty);

                            }

                            if (_eyeMaterial != null)
                            {
                                _eyeMaterial.SetTexture(BaseTextureShaderProperty, _eyeTexture);
                            }

                            go.SetActive(false);
                        }
                    }

                    break;
            }
        }

        private void UpdateSourceToDest(AvatarComponent eq, GameObject sourceGo, Renderer source,
            ref List<GameObject> addedObjects)
        {
            // There are three paths. Stubble becomes a textured clone of the head. A skinned
            // renderer is copied and bound to the avatar's bones by name. Any other renderer is
            // copied under the avatar bone that has the same name as its source parent.
            if (eq.EType == EquipmentType.Stubble)
            {
                PutStubbleOnHeadClone(eq, source, ref addedObjects);
            }
            else if (source as SkinnedMeshRenderer != null)
            {
                //Gloves are special because they are two separate model and a new mesh gets created

                if (eq.EType == EquipmentType.Gloves || eq.EType == EquipmentType.UnderGlove)
                {
                    AddOrReplaceSkinnedGloves((source as SkinnedMeshRenderer), sourceGo, addedObjects,
                        eq.EType != EquipmentType.UnderGlove);
                    return;
                }

                var myBody = _avatarModel.transform;
                var skinnedSource = source as SkinnedMeshRenderer;
                var skinnedDest = Instantiate(skinnedSource, myBody);

                addedObjects.Add(skinnedDest.gameObject);

                var sourceBones = skinnedSource.bones;

                var sourceRoot = skinnedSource.rootBone;
                // Bones are matched by name below this avatar's "Hips" transform. Shirts, beards
                // and masks are routed through scale bones so that their copies can be resized.
                var destRoot = transform.FindRecursive("Hips");
                if (destRoot == null)
                {
                    Debug.LogError("No target root found");
                    return;
                }

                if (eq.EType == EquipmentType.Head)
                {
                    // The head model's bone pose below the neck is copied onto the avatar first,
                    // so that the new head's proportions apply before it is bound.
                    CopyHeadBones(sourceRoot, destRoot);
                }

                SetupScaleBones(sourceBones, destRoot, out var destBones, eq.EType);

                skinnedDest.bones = destBones;

                skinnedDest.enabled = true;
                skinnedDest.gameObject.SetActive(true);
            }
            else
            {
                var destRoot = transform.FindRecursive("Hips");
                var sourceTransform = source.transform;
                // Mesh renderers are placed by their parent's name, so a source renderer with no
                // parent cannot be placed.
                if (sourceTransform.parent == null)
                {
                    Debug.Log("Could not find parent for "+sourceGo.name);
                    return;
                }
                var sourceBoneName = sourceTransform.parent.name;
                var destBone = destRoot.FindRecursive(sourceBoneName);
                destBone = GetScaleBoneIfNeeded(destBone, eq.EType);
                if (destBone == null)
                {
                    Debug.Log("Could not find destination parent for "+sourceGo.name+ " named "+sourceBoneName);
                    return;
                }

                if (eq.EType == EquipmentType.Shoes && _shoeParent != null)
                {
                    destBone = _shoeParent;
                }

                var dest = Instantiate(source, destBone);
                addedObjects.Add(dest.gameObject);


                var destTransform = dest.transform;
                destTransform.localPosition = sourceTransform.localPosition;
                // Copies the source's local pose onto the new parent. In self mode, SelfBack items
                // are pushed by the manager's offset.
                if (SelfMode && eq.SelfBack)
                {
                    destTransform.localPosition += _avatarManager.SelfBackOffset;
                }

                destTransform.localRotation = sourceTransform.localRotation;
                destTransform.localScale = sourceTransform.localScale;
                dest.enabled = true;
                dest.gameObject.SetActive(true);
            }
        }

        private void PutStubbleOnHeadClone(AvatarComponent eq, Renderer source, ref List<GameObject> addedObjects)
        {
            var texture = GetTextureFromRenderer(source);
            if (texture == null)
            {
                return;
            }
            // mipMapBias is set on the source texture itself, which other users of that texture
            // also see.
            texture.mipMapBias = _avatarManager.StubbleMipmapBias;

            // Clones the renderer that _headVisuals points at when this runs, which is either the
            // original head or a head equipped earlier in the same update.
            if (_headVisuals == null)
            {
                return;
            }

            var newHeadVisual = CloneRenderer(_headVisuals);
            newHeadVisual.name = "stubble";
            var stubble = newHeadVisual.material;

            // The clone is transparent, so the head beneath shows through the stubble texture.
            // Keeping its material lets SetHairColor tint it.
            MakeMaterialTransparent(stubble);
            stubble.SetTexture(BaseTextureShaderProperty, texture);
            _stubbleMaterial = stubble;
            addedObjects.Add(newHeadVisual.gameObject);
        }

        private Renderer CloneRenderer(Renderer source)
        {
            var parent = source.transform.parent;

            // worldPositionStays true keeps the clone exactly over the source. The shared parent
            // makes it follow the head.
            return Instantiate(source, parent, true);
        }

        private Texture GetTextureFromRenderer(Renderer source)
        {
            // Returns the base texture of the first shared material that has one, or null, which
            // makes the stubble step add nothing.
            var mats = source.sharedMaterials;
            foreach (var material in mats)
            {
                var texture = material.GetTexture(BaseTextureShaderProperty);
                if (texture != null)
                {
                    return texture;
                }
            }

            return null;
        }

        private void SetupScaleBones(Transform[] sourceBones, Transform destRoot, out Transform[] destBones,
            EquipmentType eType)
        {
            // The output array keeps the source bone order, because the mesh's bone weights index
            // into it. A source bone with no same-named bone under destRoot gives a null entry.
            destBones = new Transform[sourceBones.Length];
            for (var i = 0; i < sourceBones.Length; i++)
            {
                var bone = sourceBones[i];
                var destBone = destRoot.FindRecursive(bone.name);
                destBone = GetScaleBoneIfNeeded(destBone, eType);

                destBones[i] = destBone;
            }
        }

        private Transform GetScaleBoneIfNeeded(Transform destBone, EquipmentType eType)
        {
            // Only shirts, beards and face masks are routed through scale bones. Every other type
            // binds to the skeleton bone directly.
            if (destBone != null)
            {
                if (eType == EquipmentType.Shirts)
                {
                    destBone = GetScaleBone(destBone, "shirtScale_", ref _shirtScaleBones);
                }

                if (eType == EquipmentType.Beard)
                {
                    destBone = GetScaleBone(destBone, "beardScale_", ref _beardScaleBones);
                }

                if (eType == EquipmentType.FaceMasks)
                {
                    destBone = GetScaleBone(destBone, "maskScale_", ref _maskScaleBones);
                }
            }

            return destBone;
        }

        private void UpdateScaleBones()
        {
            // Shirt scale bones are resized only while a different shirt is equipped; otherwise
            // they return to identity. For example, a new shirt with a Small head gets SmallScale
            // and SmallOffset.
            var newShirt = _clothingVisuals != _originalClothingVisuals;
            foreach (var bones in _shirtScaleBones)
            {
                var dest = bones.Value;
                dest.localScale = newShirt ? _shirtScale : Vector3.one;
                dest.localPosition = newShirt ? _shirtOffset : Vector3.zero;
            }

            foreach (var bones in _beardScaleBones)
            {
                var dest = bones.Value;
                dest.localPosition = _beardOffset;
            }

            foreach (var bones in _maskScaleBones)
            {
                var dest = bones.Value;
                dest.localPosition = _maskOffset;
            }
        }

        private Transform GetScaleBone(Transform oldBone, string boneName,
            ref Dictionary<Transform, Transform> scaleBones)
        {
            // One scale bone is created per skeleton bone and reused afterwards. For example,
            // "Spine1" under shirts gains a child "shirtScale_Spine1". It starts with identity
            // pose, so it changes nothing until UpdateScaleBones moves it.
            Transform currentScaleBone;
            if (scaleBones.TryGetValue(oldBone, out currentScaleBone))
            {
                return currentScaleBone;
            }

            currentScaleBone = new GameObject(boneName + oldBone.name).transform;
            currentScaleBone.SetParent(oldBone, false);
            currentScaleBone.localPosition = Vector3.zero;
            currentScaleBone.localRotation = Quaternion.identity;
            currentScaleBone.localScale = Vector3.one;
            scaleBones[oldBone] = currentScaleBone;
            return currentScaleBone;
        }

        private void CopyHeadBones(Transform sourceRoot, Transform destRoot)
        {
            // Copies start at the "Neck" bone of each rig. If either rig lacks one, the head keeps
            // the avatar's current bone pose.
            var neckSource = sourceRoot?.FindRecursive("Neck");
            var neckDest = destRoot?.FindRecursive("Neck");
            if (neckSource == null)
            {
                Debug.LogWarning("No Source Root");
                return;
            }

            if (neckDest == null)
            {
                Debug.LogWarning(" No dest root");
                return;
            }

            CopyBonesRecursive(neckSource, neckDest);
        }

        private void CopyBonesRecursive(Transform neckSource, Transform neckDest)
        {
            // Children are matched by exact name at each level, using the non-recursive Find. A
            // missing child skips its whole subtree. Each original pose is recorded before it is
            // first overwritten.
            foreach (Transform child in neckSource)
            {
                var destChild = neckDest.Find(child.name);
                if (destChild == null)
                {
                    Debug.Log("Could not find dest bone " + child.name);
                    continue;
                }

                if (!_originalBonePos.ContainsKey(destChild))
                {
                    _originalBonePos[destChild] = new ValueTuple<Vector3, Quaternion, Vector3>(destChild.localPosition, destChild.localRotation, destChild.localScale);
                }

                destChild.localPosition = child.localPosition;
                destChild.localRotation = child.localRotation;
                destChild.localScale = child.localScale;

                CopyBonesRecursive(child, destChild);
            }
        }

        private void AddOrReplaceSkinnedGloves(SkinnedMeshRenderer skinnedSource, GameObject sourceGo,
            List<GameObject> addedObjects, bool replace)
        {
            // replace is false for under-gloves, so the original hand mesh stays visible beneath
            // them. Other gloves hide it and record it for the reset.
            SkinnedMeshRenderer addedHand = null;
            var assetLib = MonoSingleton<BelvoTo.ContentSystem.ContentSpaceManager>.Instance.Loader;
            GetOrCreateHandMeshes(sourceGo, skinnedSource.name, out var prefabRight, out var prefabLeft, out var remapPoses);
            if (prefabRight == null)
            {
                Debug.LogError("Could find no right hand in model");
                return;
            }
            addedHand = AddOrReplaceHand(prefabRight, RightHand, replace);
            if (addedHand != null)
            {
                addedHand.enabled = true;
                    addedHand.gameObject.SetActive(true);
                addedObjects.Add(addedHand.gameObject);
            }
            addedHand = AddOrReplaceHand(prefabRight, LeftHand, replace);
            if (addedHand != null)
            {
                addedHand.enabled = true;
                addedHand.gameObject.SetActive(true);
                addedObjects.Add(addedHand.gameObject);
            }
        }

        /// <summary>
        /// Reuses a sibling named "right_" plus the source name if the prefab already has one.
        /// Otherwise it creates that copy, so later loads of the same prefab find it. The bounds
        /// are written to the shared source mesh.
        /// </summary>
        private void GetOrCreateHandMeshes(GameObject prefabObject, string sourceName, out SkinnedMeshRenderer rightRenderer,
            out SkinnedMeshRenderer leftRenderer,out bool remapPoses)
        {
            remapPoses = false;
            if (prefabObject == null)
            {
                Debug.LogError("Prefab object not found");
                leftRenderer = rightRenderer = null;
                return;
            }

            if (prefabObject.transform.FindRecursive(sourceName) == null)
            {
                Debug.LogError("Could not find " + sourceName+" in "+prefabObject.name+prefabObject.GetInstanceID());
                leftRenderer = rightRenderer = null;
                return;
            }

            var skinnedSource = prefabObject.transform.FindRecursive(sourceName).GetComponent<SkinnedMeshRenderer>();
            var sourceMesh = skinnedSource.sharedMesh;
            var avatarModelTransform = skinnedSource.transform.parent;
            var rightSideTransform = avatarModelTransform.Find("right_" + sourceName);
            var leftSideTransform = avatarModelTransform.Find("left_" + sourceName);
            rightRenderer = rightSideTransform?.GetComponent<SkinnedMeshRenderer>();
            leftRenderer = leftSideTransform?.GetComponent<SkinnedMeshRenderer>();

            if (rightRenderer != null)
            {
                return;
            }

            rightRenderer = Instantiate(skinnedSource, avatarModelTransform);
            rightRenderer.name = "right_" + sourceName;
            var right = sourceMesh;
            right.RecalculateBounds();
            var bb = right.bounds;
            bb.Encapsulate((Vector3.zero)); //so it now contains all the bone positions
            var max = VectorExtensions.MaxComponentAbsolute(Vector3.Max(bb.max, bb.min));
            // The new bounds are a cube centred on the origin, four times the extent taken from
            // the old bounds, so the hand stays inside them wherever its bones move it.
            bb = new Bounds(Vector3.zero, Vector3.one * max * 4);
            right.bounds = bb;
        }

        private void AddUniformUvs(Mesh mesh, Vector2 uniformUv)
        {
            // Gives every vertex the same UV, so the whole mesh samples a single texel.
            var uvs = new Vector2[mesh.vertexCount];
            for (int i = 0; i < uvs.Length; i++)
            {
                uvs[i] = uniformUv;
            }

            mesh.uv = uvs;
        }
      

        private Mesh CloneMesh(Mesh sourceMesh)
        {
            // Instantiate returns an independent copy of the mesh, so edits to it leave the source
            // asset unchanged.
            return Instantiate(sourceMesh);
        }

        private Mesh GetPartOfOldMesh(Mesh oldMesh, Func<Vector3, bool> validVert,
            SkinnedMeshRenderer boneHolder = null)
        {
            // Keeps each triangle whose three vertices all pass validVert and compacts the used
            // vertices in first-use order. neededIndices maps an old index to its new one, with -1
            // for unseen, and possibleIndices maps new to old. For example, a kept triangle (5, 6,
            // 7) becomes (0, 1, 2).
            var newMesh = new Mesh();
            var oldVertices = new List<Vector3>();
            oldMesh.GetVertices(oldVertices);
            List<int> possibleIndices = new List<int>();
            List<int> neededIndices = new List<int>();
            for (var i = 0; i < oldVertices.Count; i++)
            {
                neededIndices.Add(-1);
            }

            List<List<int>> newTrisPerSubMesh = new List<List<int>>();

            for (var subMeshIndex = 0; subMeshIndex < oldMesh.subMeshCount; subMeshIndex++)
            {
                var oldSubMesh = new List<int>();
                oldMesh.GetIndices(oldSubMesh, subMeshIndex);
                var newSubMeshTris = new List<int>();
                // Indices are read in groups of three, which matches the Triangles topology the
                // new submeshes are written with.
                for (var triIndex = 0; triIndex < oldSubMesh.Count - 2; triIndex += 3)
                {
                    var good = true;
                    for (int j = 0; j < 3; j++)
                    {
                        if (!validVert(oldVertices[oldSubMesh[triIndex + j]]))
                        {
                            good = false;
                        }
                    }

                    if (good)
                    {
                        for (int j = 0; j < 3; j++)
                        {
                            var vertIndex = oldSubMesh[triIndex + j];
                            if (neededIndices[vertIndex] == -1)
                            {
                                neededIndices[vertIndex] = possibleIndices.Count;
                                possibleIndices.Add(vertIndex);
                            }

                            newSubMeshTris.Add(neededIndices[vertIndex]);
                        }
                    }
                }

                newTrisPerSubMesh.Add(newSubMeshTris);
            }

            newMesh.vertices = RemapArray(oldMesh.vertices, possibleIndices);
            newMesh.uv = RemapArray(oldMesh.uv, possibleIndices);
            newMesh.uv2 = RemapArray(oldMesh.uv2, possibleIndices);
            newMesh.normals = RemapArray(oldMesh.normals, possibleIndices);
            newMesh.tangents = RemapArray(oldMesh.tangents, possibleIndices);
            newMesh.colors = RemapArray(oldMesh.colors, possibleIndices);
            newMesh.colors32 = RemapArray(oldMesh.colors32, possibleIndices);

            var newBoneWeights = RemapArray(oldMesh.boneWeights, possibleIndices);

            // With a bone holder, unused bones are dropped, and the bind poses must shrink in step
            // so they keep matching the new bone indices.
            if (boneHolder != null)
            {
                var oldBindPoses = oldMesh.bindposes;

                ReduceBones(ref newBoneWeights, ref boneHolder, oldBindPoses, out var newBindPoses);
                newMesh.bindposes = newBindPoses;
            }

            newMesh.boneWeights = newBoneWeights;


            for (int subMeshIndex = 0; subMeshIndex < oldMesh.subMeshCount; subMeshIndex++)
            {
                newMesh.SetIndices(newTrisPerSubMesh[subMeshIndex], MeshTopology.Triangles, subMeshIndex, true);
            }

            return newMesh;
        }

        private void ReduceBones(ref BoneWeight[] boneWeights, ref SkinnedMeshRenderer boneHolder,
            Matrix4x4[] oldPoses, out Matrix4x4[] newPoses)
        {
            newPoses = oldPoses;
            if (boneHolder == null)
            {
                return;
            }


            // Keeps only the bones the weights reference, in first-reference order, together with
            // their bind poses. For example, weights that use old bones 4 and 9 turn them into
            // bones 0 and 1. Indices of zero-weight slots are remapped as well, so the bone they
            // point to is kept too.
            var oldBones = boneHolder.bones; // Full, original bone transforms array
            var newBones = new List<Transform>();
            var newPoseList = new List<Matrix4x4>();

            var boneIndexMapping = new int[oldBones.Length];

            int RemapBoneIndex(int oldIndex)
            {
                if (oldIndex < 0 || oldIndex >= boneIndexMapping.Length)
                    return oldIndex; // Keep unchanged if invalid

                int mappedIndex = boneIndexMapping[oldIndex];

                // If this bone hasn’t been added yet, add it to the new list
                if (mappedIndex == -1)
                {
                    mappedIndex = newBones.Count;
                    boneIndexMapping[oldIndex] = mappedIndex;
                    newBones.Add(oldBones[oldIndex]);
                    newPoseList.Add(oldPoses[oldIndex]);
                }

                return mappedIndex;
            }

            // Initialize the bone mapping array
            for (int i = 0; i < boneIndexMapping.Length; i++)
            {
                boneIndexMapping[i] = -1;
            }

            // Remap the BoneWeights to point to newly added bones only once referenced
            for (int i = 0; i < boneWeights.Length; i++)
            {
                var bw = boneWeights[i];
                bw.boneIndex0 = RemapBoneIndex(bw.boneIndex0);
                bw.boneIndex1 = RemapBoneIndex(bw.boneIndex1);
                bw.boneIndex2 = RemapBoneIndex(bw.boneIndex2);
                bw.boneIndex3 = RemapBoneIndex(bw.boneIndex3);
                boneWeights[i] = bw;
            }

            // Assign the optimized bone array to the mesh renderer
            boneHolder.bones = newBones.ToArray();
            newPoses = newPoseList.ToArray();
        }


        private T[] RemapArray<T>(T[] oldArray, List<int> neededIndices)
        {
            // Gathers the elements at the listed indices. It gives null when the source array is
            // missing or has fewer elements than the list.
            if (oldArray == null || oldArray.Length < neededIndices.Count)
            {
                return null;
            }

            var newArray = new T[neededIndices.Count];
            for (var i = 0; i < neededIndices.Count; i++)
            {
                newArray[i] = oldArray[neededIndices[i]];
            }

            return newArray;
        }

        private SkinnedMeshRenderer AddOrReplaceHand(SkinnedMeshRenderer newVisuals, AvatarHand hand, bool replace)
        {
            // Both hands look up the same "hands:Rhand" path under their visuals.
            var visualsPath = "hands:Rhand";
            var visualsParent = hand?.AvatarHandVisuals?.transform;
            if (visualsParent == null)
            {
                Debug.LogError("Could not find visuals under dest parent "+hand.name+hand.GetInstanceID());
                return null;
            }

            var oldVisuals = visualsParent.Find(visualsPath)?.GetComponent<SkinnedMeshRenderer>();
            if (oldVisuals == null)
            {
                Debug.LogError("Could not find old visuals " + visualsPath+" under visuals parent "+visualsParent.name+visualsParent.GetInstanceID());
                return null;
            }

            var oldBones = oldVisuals.bones;
            var newInstance = Instantiate(newVisuals,visualsParent);
            var newBones = newInstance.bones;
            var oldPrefix = "hands:";
            var newPrefix = "hands:";

            // Bones are matched by their lowercase names with the "hands:" prefix removed. For
            // example, "hands:R_Index1" on the new mesh finds the old bone stored under
            // "r_index1". Unmatched bones stay null, and "r_hand_world" becomes the root bone.
            var oldVisualsBones = new Dictionary<string, Transform>();
            BuildPrefixFreeDictRecursive(oldVisuals.rootBone, oldPrefix, oldVisualsBones, oldBones);

            Transform rootBone = null;
            var newBoneArray = new Transform[newBones.Length]; 
            for (int i = 0; i < newBones.Length; i++)
            {
                var bone =newBones[i].name.ToLower();
                if (bone.StartsWith(newPrefix))
                {
                    bone = bone.Substring(newPrefix.Length);
                }
                if (oldVisualsBones.TryGetValue(bone, out var newBone))
                {
                    newBoneArray[i] = newBone;
                    if (bone == "r_hand_world")
                    {
                        rootBone = newBone;
                    }
                   
                }
                else
                {
                    Debug.Log("Could not find a replacement for bone "+bone);
                }
            }
          
            newInstance.bones = newBoneArray;
            newInstance.rootBone = rootBone;
            if(replace)
            {
                oldVisuals.gameObject.SetActive(false);
                _currentlyDisabled.Add(oldVisuals.gameObject);
            }
            
            return newInstance;
        }

        private void BuildPrefixFreeDictRecursive(Transform bone, string bonePrefix, Dictionary<string, Transform> boneDict,
            Transform[] skinnedBones)
        {
            // Only bones that carry the prefix and belong to the old skinned bone list are added.
            // Dictionary.Add throws if two such bones reduce to the same name.
            var boneName = bone.name.ToLower();
            if (boneName.StartsWith(bonePrefix))
            {
                if (skinnedBones.Contains(bone))
                {
                    boneName = boneName.Substring(bonePrefix.Length);
                    boneDict.Add(boneName,bone);
                }
            }
          
            foreach (Transform child in bone)
            {
                BuildPrefixFreeDictRecursive(child,bonePrefix,boneDict,skinnedBones);
            }
        }


        private void DisableOldRenderersByName(Transform trans, params string[] names)
        {
            // Only active objects are hidden and recorded. Objects that were already inactive are
            // left alone, so the reset does not turn them on.
            foreach (var child in trans.FindAllRecursive(names))
            {
                if (child != null && child.gameObject.activeSelf)
                {
                    _currentlyDisabled.Add(child.gameObject);
                    child.gameObject.SetActive(false);
                }
            }
        }

        private Action<AvatarComponent,List<GameObject>> _finalModificationCallback;

        public Transform ShoeParent => _shoeParent;
        public AvatarHand LeftHand => _leftHand;
        public AvatarHand RightHand => _rightHand;
        
        /// <summary>
        /// The callback runs once per component, after its renderers are copied and its pointers
        /// updated and before the component is recorded. It receives the component and the objects
        /// added for it.
        /// </summary>
        public void SetFinalModifications(Action<AvatarComponent,List<GameObject>> finalModificationCallback)
        {
            _finalModificationCallback = finalModificationCallback;
        }
       
    }
}
