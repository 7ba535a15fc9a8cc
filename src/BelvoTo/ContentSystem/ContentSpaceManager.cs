using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using BelvoTo.ContentSystem.DataManagement;
using BelvoTo.ContentSystem.Viewers;
using BelvoTo.InternalBackend;
using BelvoTo.Multiplayer.PlayerHandling;
using BelvoTo.UnityUtil;
using BelvoTo.Utilities;
using BelvoTo.XRCore;
using Pelberia.PelberiaAppState;
using Pelberia.StateManager;
using UnityEngine;

namespace BelvoTo.ContentSystem
{
    /// <summary>
    /// Holds the content space the user is in, with the content system and the storage behind it:
    /// loads a space from its file or from another client's copy, and tells when a space activates,
    /// loads or fails, and when its unit system changes.
    /// </summary>
    public class ContentSpaceManager : MonoSingleton<ContentSpaceManager>
    {
        public enum ContentSpaceLoadFailedReason
        {
            Timeout
        }

        public event Action OnContentSpaceActivatedEvent;
        public event Action LoadingTemplateRoom;
        public event Action<ContentSpaceLoadFailedReason, string, string> ContentSpaceLoadFailed;
        public event Action<ContentSpace> ContentSpaceLoaded;

        /// <summary>
        /// Raised after ContentSpaceLoaded, once the space is in place.
        /// </summary>
        public event Action<ContentSpace> ContentSpaceLoadedAnchorsSnapped;

        /// <summary>
        /// Raised with true when the current space switches to inches.
        /// </summary>
        public event Action<bool> UsingImperialSystem;

        public ContentSpace CurrentContentSpace { get; private set; }

        /// <summary>
        /// The activated space, the same as CurrentContentSpace; null before one is activated.
        /// </summary>
        public ContentSpace ActiveContentSpace => CurrentContentSpace;
        public ContentSystemManager ContentSystemManager { get; set; }
        public StorageManager StorageManager { get; set; }
        public LoadingSystem Loader { get; set; }
        public ContentSpaceManagerState State { get; } = new ContentSpaceManagerState();
        public string NetworkLoadedSpaceId { get; set; }

        /// <summary>
        /// The file the active space was loaded from; null for a template room or a copy of another
        /// client's space.
        /// </summary>
        public BackendFileInfo LoadedSpaceFile { get; private set; }

        /// <summary>
        /// False when the space's environment could not be had, and the space was loaded without it.
        /// </summary>
        public bool HealthyEnvironment { get; private set; } = true;

        /// <summary>
        /// True when the space's environment is not built for this platform, and was left out.
        /// </summary>
        public bool MissingPlatformAdressable { get; private set; }

        /// <summary>
        /// The viewer that shows web browser content.
        /// </summary>
        public Base2DViewer WebBrowserViewerPrefab;

        /// <summary>
        /// The viewer that shows a drawing.
        /// </summary>
        public MonoBehaviour DrawingViewerPrefab;
        public Material ScanMaterial;
        public Material ScanLineMaterial;
        public bool FlattenScanTriangles;
        public bool DrawLinesBetweenScanTriangles;

        /// <summary>
        /// Above this much memory in use, no viewer is added.
        /// </summary>
        public long MemoryBudgetMegabytes = 4096;

        private BackendFileInfo _environmentFile;
        private BackendFileInfo _requestedFile;

        /// <summary>
        /// An old scanned AR environment, which is no longer loaded.
        /// </summary>
        public bool IsScannedEnvironment()
        {
            return _environmentFile != null && _environmentFile.tags.Contains("|scanned");
        }

        /// <summary>
        /// Downloads the space's file and loads it; a failed download abandons the load.
        /// </summary>
        public void LoadContentSpace(BackendFileInfo file)
        {
            Loader.ClearAllCallbacks();
            _requestedFile = file;
            Loader.GetContent(new ContentSetup { File = file }, OperationPriority.BlockingLoad, true,
                setup => OnContentSpaceFileReady(File.ReadAllText(setup.CachePath), false), error => AbandonLoad(error.ToString()));
        }

        /// <summary>
        /// Builds the space of that file: its environment, if built for this platform, then its
        /// viewers. ContentSpaceLoaded follows once their loads have ended.
        /// </summary>
        /// <param name="forceLocalLoad">The file is another client's copy, not one of the backend's.</param>
        public void OnContentSpaceFileReady(string json, bool forceLocalLoad)
        {
            var setup = JsonHelper.FromJson<ContentSpaceSetup>(json);
            var space = NewSpace(setup.Title, transform);
            LoadedSpaceFile = forceLocalLoad ? null : _requestedFile;
            space.IsARSpace = setup.IsARSpace;
            space.IsOldARSpace = setup.IsOldARSpace;
            space.IsQrSpace = setup.IsQrSpace;
            space.IsPhysicalSpace = setup.IsPhysicalSpace;
            space.UsingInches = setup.UsingInches;
            space.StartPosition = setup.StartPosition;
            if (string.IsNullOrEmpty(setup.EnvironmentId))
            {
                IntroduceViewers(space, setup, null);
                return;
            }
            StorageManager.GetNewestFileInfo(setup.EnvironmentId, OperationPriority.BlockingLoad, info =>
            {
                _environmentFile = info;
                MissingPlatformAdressable = !info.tags.Contains("|" + PelberiaStateManager.GetSingleton<PlatformState>().PlatformType.Value);
                IntroduceViewers(space, setup, MissingPlatformAdressable || IsScannedEnvironment() ? null : info);
            }, error =>
            {
                HealthyEnvironment = false;
                IntroduceViewers(space, setup, null);
            });
        }

        private void IntroduceViewers(ContentSpace space, ContentSpaceSetup setup, BackendFileInfo environment)
        {
            int remaining = setup.Viewers.Count + 1;
            void Settle()
            {
                if (--remaining > 0)
                {
                    return;
                }
                foreach (var failed in space.GetEnvironmentList().Where(viewer => !viewer.GetComponent<IContentViewer>().MediaReady))
                {
                    HealthyEnvironment = false;
                    DestroyImmediate(failed);
                }
                ContentSpaceLoaded?.Invoke(space);
                ContentSpaceLoadedAnchorsSnapped?.Invoke(space);
            }

            if (environment != null)
            {
                remaining++;
                space.LoadEnvironmentViewer(environment, Vector3.zero, Quaternion.identity, Settle);
            }
            foreach (var viewer in setup.Viewers)
            {
                space.IntroduceContentViewer(viewer, Settle);
            }
            Settle();
        }

        /// <summary>
        /// An empty space without a file, as a template room has.
        /// </summary>
        public void CreateContentSpace(string name, Transform parent)
        {
            NewSpace(name, parent);
            LoadingTemplateRoom?.Invoke();
        }

        private ContentSpace NewSpace(string name, Transform parent)
        {
            CloseWithoutSaving(null);
            var space = new GameObject(name).AddComponent<ContentSpace>();
            space.transform.SetParent(parent, false);
            space.Title = name;
            ActivateContentSpace(space);
            return space;
        }

        public void CloseWithoutSaving(Action onClosed)
        {
            if (CurrentContentSpace != null)
            {
                Destroy(CurrentContentSpace.gameObject);
            }
            CurrentContentSpace = null;
            LoadedSpaceFile = null;
            _environmentFile = null;
            HealthyEnvironment = true;
            MissingPlatformAdressable = false;
            State.LoadState.Set(ContentSpaceManagerState.SpaceLoadState.None);
            onClosed?.Invoke();
        }

        public void AbandonLoad(string error)
        {
            Loader.ClearAllCallbacks();
            var (title, message) = error.GetHighLevelDownloadError();
            ContentSpaceLoadFailed?.Invoke(ContentSpaceLoadFailedReason.Timeout, title, message);
        }

        public void MovePlayerToStartPosition()
        {
            MonoSingleton<BaseXRDeviceManager>.Instance.transform.position = CurrentContentSpace.GetStartPosition();
        }

        /// <summary>
        /// The viewer of that id in the active space; nulls when there is none.
        /// </summary>
        public (GameObject contentObject, IContentViewer viewer) GetViewer(string uniqueId)
        {
            var viewer = CurrentContentSpace == null ? null
                : CurrentContentSpace.GetComponentsInChildren<IContentViewer>().FirstOrDefault(root => root.UniqueID == uniqueId);
            return viewer == null ? (null, null) : (((MonoBehaviour)viewer).gameObject, viewer);
        }

        /// <summary>
        /// A world pose made local to the active space, for sending; unchanged without one.
        /// </summary>
        public static void ToContentSpaceSpace(Vector3 position, Quaternion rotation, float scale,
            out Vector3 csPosition, out Quaternion csRotation, out float csScale)
        {
            var space = SafeInstance?.ActiveContentSpace;
            var t = space == null ? null : space.transform;
            csPosition = t == null ? position : t.InverseTransformPoint(position);
            csRotation = t == null ? rotation : Quaternion.Inverse(t.rotation) * rotation;
            csScale = t == null ? scale : scale / t.lossyScale.x;
        }

        /// <summary>
        /// A pose local to the active space, as received, made a world pose; unchanged without one.
        /// </summary>
        public static void FromContentSpaceSpace(Vector3 csPosition, Quaternion csRotation, float csScale,
            out Vector3 position, out Quaternion rotation, out float scale)
        {
            var space = SafeInstance?.ActiveContentSpace;
            var t = space == null ? null : space.transform;
            position = t == null ? csPosition : t.TransformPoint(csPosition);
            rotation = t == null ? csRotation : t.rotation * csRotation;
            scale = t == null ? csScale : csScale * t.lossyScale.x;
        }

        public void ActivateContentSpace(ContentSpace contentSpace)
        {
            CurrentContentSpace = contentSpace;
            OnContentSpaceActivatedEvent?.Invoke();
        }

        /// <summary>
        /// Without onError, a failed listing gives onDone null.
        /// </summary>
        public void ListAllContentSpaces(Action<List<BackendFileInfo>> onDone, bool includeSharedWorkSpace = false, Action<string> onError = null)
        {
            StorageManager.ListContentSpaces(includeSharedWorkSpace, onDone, error =>
            {
                if (onError != null)
                {
                    onError(error.ToString());
                }
                else
                {
                    onDone(null);
                }
            });
        }

        /// <summary>
        /// Gives found the space of that id, or null when there is none.
        /// </summary>
        public void FindSpaceAndExecute(string id, bool includeSharedWorkSpace, Action<BackendFileInfo> found, Action<string> error)
        {
            ListAllContentSpaces(spaces => found(spaces.FirstOrDefault(space => space.id == id)), includeSharedWorkSpace, error);
        }

        private delegate void PoseMap(Vector3 position, Quaternion rotation, float scale,
            out Vector3 mappedPosition, out Quaternion mappedRotation, out float mappedScale);

        /// <summary>
        /// A world pose made local to the active space, for sending; unchanged without one.
        /// </summary>
        public static TransformPackage AvatarToContentSpaceSpace(TransformPackage package)
        {
            return ConvertAvatar(package, ToContentSpaceSpace);
        }

        /// <summary>
        /// A pose local to the active space, as received, made a world pose; unchanged without one.
        /// </summary>
        public static TransformPackage AvatarFromContentSpaceSpace(TransformPackage package)
        {
            return ConvertAvatar(package, FromContentSpaceSpace);
        }

        private static TransformPackage ConvertAvatar(TransformPackage package, PoseMap map)
        {
            if (SafeInstance?.ActiveContentSpace == null)
            {
                return package;
            }
            map(package.HeadPosition, package.HeadRotation, 1, out var headPosition, out var headRotation, out _);
            map(package.LeftHandPosition, package.LeftHandRotation, 1, out var leftPosition, out var leftRotation, out _);
            map(package.RightHandPosition, package.RightHandRotation, 1, out var rightPosition, out var rightRotation, out _);
            return new TransformPackage
            {
                HeadPosition = headPosition,
                HeadRotation = headRotation,
                LeftHandPosition = leftPosition,
                LeftHandRotation = leftRotation,
                RightHandPosition = rightPosition,
                RightHandRotation = rightRotation,
                InvalidFlags = package.InvalidFlags
            };
        }

        /// <summary>
        /// The scene's manager of that kind; null when there is none.
        /// </summary>
        public static T GetManager<T>() where T : Component
        {
            return FindObjectOfType<T>();
        }

        public void SetUsingInches(bool usingInches)
        {
            CurrentContentSpace.UsingInches = usingInches;
            UsingImperialSystem?.Invoke(usingInches);
        }
    }
}
