using System;
using System.Collections;
using UnityEngine;
using UnityEngine.Rendering;

namespace Pelberia.Common.Multiplayer 
{
    /// <summary>
    /// This attaches to an always existing Game object in lobby to take thumbnail and panorama images
    /// </summary>
    public partial class SpawnVRPanorama: MonoBehaviour
    {
        [Header("Regular Thumbnail Settings (Only for non-panorama)")]
        [SerializeField] private int _thumbnailWidth = 640;
        [SerializeField] private int _thumbnailHeight = 360;
        
        [Header("Camera References")] 
        public GameObject _VRPanoramaCamera;
        public GameObject _thumbnailCamera;
        
        // Debug functions
        [Header("Debug")] 
        [SerializeField] private bool _activateDebug = false;
        [SerializeField] private KeyCode _takeDebugThumbnailKey = KeyCode.F6;
        [SerializeField] private Texture2D _thumbnailVisualization;
        private Coroutine _takeThumbnailDebugCoroutine;
        
        private GameObject _thumbnailCameraClone;
        private GameObject _panoramaCameraClone;
        private Texture2D _panotexture;
        private Vector3 _defaultPosition;
        
        private byte[] _thumbnailImage;
        private byte[] _panoThumbnailImage;
        
        private float _defaultHeight = 1.5f;
        /// <summary>
        /// Debug capture only runs in the editor, even when the flag is set in a build.
        /// </summary>
        private bool ActivateDebug => _activateDebug && Application.isEditor;
        

        public byte[] PanoThumbnailImage => _panoThumbnailImage;

        void Update()
        {
            if (!ActivateDebug) return;

            if (Input.GetKeyDown(_takeDebugThumbnailKey))
            {
                // Stops any running capture before starting a new one, so only one debug capture
                // runs at a time.
                if (_takeThumbnailDebugCoroutine != null)
                {
                    StopCoroutine(_takeThumbnailDebugCoroutine);
                    _takeThumbnailDebugCoroutine = null;
                }
                _takeThumbnailDebugCoroutine = StartCoroutine(TakeThumbnailDebugMethod());
            }
        }

        private IEnumerator TakeThumbnailDebugMethod()
        {
            TakeThumbnail();
            yield return null;
        }

        public byte[] TakeThumbnail()
        {
            _thumbnailCameraClone = null;
            
            // Look for thumbnailSpawn point
            var spawnPoint = FindObjectOfType<ThumbnailSpawnPoint>();
            if(spawnPoint == null) spawnPoint = AttemptMigrateBrokenThumbnailSpawnPoints();

            if (spawnPoint != null)
            {
                // The clone is parented to the spawn point, so it takes that point's pose before
                // being turned toward the look-at target.
                _thumbnailCameraClone = Instantiate(_thumbnailCamera,spawnPoint.transform);
                _thumbnailCameraClone.transform.LookAt(spawnPoint._spawnLookAtPoint);
            }

            if (_thumbnailCameraClone == null)
            {
                // Look for SpawnPoint
                var roomSpawnPoints = FindObjectOfType<RoomSpawnPoints>();
                if (roomSpawnPoints != null)
                {
                    // Take first position for that
                    _defaultPosition = roomSpawnPoints.transform.position;
                    // Raises the camera from floor level to roughly eye height, 1.5 units above
                    // the spawn.
                    _defaultPosition.y += _defaultHeight;
                    
                    _thumbnailCameraClone = 
                        Instantiate(_thumbnailCamera, _defaultPosition, roomSpawnPoints.transform.rotation);
                    
                    // Turn around to spawn look at point
                    _thumbnailCameraClone.transform.LookAt(roomSpawnPoints._spawnLookAtPoint);
                }
            }

            if (_thumbnailCameraClone == null)
            {
                // replace
                _defaultPosition = Vector3.zero;
                _defaultPosition.y = _defaultHeight;
                _thumbnailCameraClone = Instantiate(_thumbnailCamera, _defaultPosition, Quaternion.identity);
            }

            var renderTexture = new RenderTexture(_thumbnailWidth, _thumbnailHeight, 16);
            var thumbnailCamera = _thumbnailCameraClone.GetComponent<Camera>();
            
            // Configure the camera to render to this RenderTexture
            thumbnailCamera.targetTexture = renderTexture;

            // Set the RenderTexture active and render the camera view
            RenderTexture.active = renderTexture;
            thumbnailCamera.Render();

            // Create a new Texture2D and read the pixels from the RenderTexture
            // This is the actual thumbnail photo that we can show when previewing or uploading
            var thumbnail = new Texture2D(renderTexture.width, renderTexture.height);
            thumbnail.ReadPixels(new Rect(0, 0, thumbnail.width, thumbnail.height), 0, 0);

            // Reset the active RenderTexture
            RenderTexture.active = null;

            // Encode the Texture2D to JPG
            _thumbnailImage = thumbnail.EncodeToJPG();
            // The JPEG bytes are already encoded, so the readback texture can be freed here.
            Destroy(thumbnail);
            
            if (ActivateDebug)
            {
                // Destroy existing texture if any
                if(_thumbnailVisualization != null) Destroy(_thumbnailVisualization);
            
                // This is for debugging only as its too heavy for runtime
                _thumbnailVisualization = new Texture2D(renderTexture.width, renderTexture.height);
                _thumbnailVisualization.LoadImage(_thumbnailImage);
            }
            
            Debug.Log("Thumbnail Image taken");
            
            // Unlinks the texture from the camera before destroying both; the camera clone itself
            // is removed at the end of the frame.
            thumbnailCamera.targetTexture = null;
            Destroy(renderTexture);
            Destroy(_thumbnailCameraClone);

            return _thumbnailImage;
        }
        
        public void TakePanorama(Action callback = null)
        {
            _panoramaCameraClone = null;
            
            // Look for panoramaSpawn point
            var spawnPoint = FindObjectOfType<PanoramaSpawnpoint>();
            if(spawnPoint == null) spawnPoint = AttemptMigrateBrokenPanoramaSpawnPoints();
            if (spawnPoint != null)
            {
                // The clone is parented to the spawn point with a zero local offset and rotation,
                // so it matches that point's pose exactly.
                _panoramaCameraClone = Instantiate(_VRPanoramaCamera,spawnPoint.transform);
                _panoramaCameraClone.transform.localPosition = Vector3.zero;
                _panoramaCameraClone.transform.localRotation = Quaternion.identity;
            }

            if (_panoramaCameraClone == null)
            {
                // Look for SpawnPoint
                var roomSpawnPoints = FindObjectOfType<RoomSpawnPoints>();
                if (roomSpawnPoints != null)
                {
                    // Take first position for that
                    _defaultPosition = roomSpawnPoints.transform.position;
                    _defaultPosition.y += _defaultHeight;
                    
                    _panoramaCameraClone = 
                        Instantiate(_VRPanoramaCamera, _defaultPosition, roomSpawnPoints.transform.rotation);
                }
            }

            if (_panoramaCameraClone == null)
            {
                // replace
                _defaultPosition = Vector3.zero;
                _defaultPosition.y = _defaultHeight;
                _panoramaCameraClone = Instantiate(_VRPanoramaCamera, _defaultPosition, Quaternion.identity);
            }
            
            // The panorama camera prefab must carry both a Camera and a MILAREXPanoramaCapture
            // component. Capture returns null on failure, so PanoThumbnailImage can be null
            // afterward.
            _panoThumbnailImage = _panoramaCameraClone.GetComponent<MILAREXPanoramaCapture>().Capture();

            Destroy(_panoramaCameraClone);
            
            // The callback runs even when capture failed, so callers should check
            // PanoThumbnailImage for null.
            callback?.Invoke();
        }

        private void OnDestroy()
        {
            if(_thumbnailVisualization != null) Destroy(_thumbnailVisualization);
        }
    }
}
