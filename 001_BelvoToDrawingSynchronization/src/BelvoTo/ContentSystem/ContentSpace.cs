using System;
using System.Collections.Generic;
using System.Linq;
using BelvoTo.ContentSystem.DataManagement.Memory;
using BelvoTo.ContentSystem.Viewers;
using BelvoTo.InternalBackend;
using BelvoTo.UnityUtil;
using UnityEngine;

namespace BelvoTo.ContentSystem
{
    /// <summary>
    /// A space of content the users meet in, with the flags its file sets and the viewers in it.
    /// </summary>
    public class ContentSpace : MonoBehaviour
    {
        public bool UsingInches { get; set; }
        public bool IsARSpace { get; set; }
        public bool IsQrSpace { get; set; }
        public bool IsOldARSpace { get; set; }
        public bool IsPhysicalSpace { get; set; }
        public string Title { get; set; }

        /// <summary>
        /// In the space's own coordinates.
        /// </summary>
        public Vector3 StartPosition { get; set; }

        public Vector3 GetStartPosition()
        {
            return transform.TransformPoint(StartPosition);
        }

        public List<GameObject> GetEnvironmentList()
        {
            return GetComponentsInChildren<CommonViewerRoot>().Where(viewer => viewer.IsEnvironmentViewer)
                .Select(viewer => viewer.gameObject).ToList();
        }

        public ViewerRoot LoadEnvironmentViewer(BackendFileInfo info, Vector3 position, Quaternion rotation, Action onSettled = null)
        {
            var setup = new ContentViewerSetup { Position = position, Rotation = rotation };
            setup.ContentSetups.Add(new ContentSetup { ContentType = ContentType.Environment, File = info });
            return IntroduceContentViewer(setup, onSettled);
        }

        /// <summary>
        /// Places a new viewer at a world pose, unless the memory in use is over the manager's budget.
        /// </summary>
        public ContentResult IntroduceNewContentViewerWorldPos(ContentViewerSetup setup, Vector3 worldPos, Quaternion worldRot,
            string parentId, string uniqueId)
        {
            if (MemoryUtil.UsedMegabytes > ContentSpaceManager.Instance.MemoryBudgetMegabytes)
            {
                return new ContentResult { MemoryError = "Using " + MemoryUtil.UsedMegabytes + " MB of " + ContentSpaceManager.Instance.MemoryBudgetMegabytes };
            }
            setup.UniqueId = uniqueId;
            setup.ParentId = parentId;
            var viewer = IntroduceContentViewer(setup);
            viewer.transform.position = worldPos;
            viewer.transform.rotation = worldRot;
            return new ContentResult { SpawnedObject = viewer.gameObject };
        }

        /// <summary>
        /// Places a viewer at its setup's pose in its parent viewer, or in the space, and loads its
        /// content; onSettled runs when the loads have ended either way.
        /// </summary>
        public ViewerRoot IntroduceContentViewer(ContentViewerSetup setup, Action onSettled = null)
        {
            var parent = string.IsNullOrEmpty(setup.ParentId) ? null : ContentSpaceManager.Instance.GetViewer(setup.ParentId).contentObject;
            var viewer = new GameObject("Viewer " + setup.UniqueId).AddComponent<ViewerRoot>();
            viewer.transform.SetParent(parent != null ? parent.transform : transform, false);
            viewer.transform.localPosition = setup.Position;
            viewer.transform.localRotation = setup.Rotation;
            viewer.transform.localScale = Vector3.one * setup.Scale;
            viewer.Setup(setup, onSettled);
            return viewer;
        }

        /// <summary>
        /// The space as it stands now, in the form of its file.
        /// </summary>
        public string ToJson()
        {
            var viewers = GetComponentsInChildren<ViewerRoot>();
            return JsonHelper.ToJson(new ContentSpaceSetup
            {
                Title = Title,
                IsARSpace = IsARSpace,
                IsOldARSpace = IsOldARSpace,
                IsQrSpace = IsQrSpace,
                IsPhysicalSpace = IsPhysicalSpace,
                UsingInches = UsingInches,
                StartPosition = StartPosition,
                EnvironmentId = viewers.FirstOrDefault(viewer => viewer.IsEnvironmentViewer)?.GenerateSetupBasedOnInputFields().ContentSetups[0].File.id,
                Viewers = viewers.Where(viewer => !viewer.IsEnvironmentViewer).Select(viewer => viewer.GenerateSetupBasedOnInputFields()).ToList()
            });
        }
    }
}
