using System;
using System.Collections.Generic;
using System.Linq;
using BelvoTo.ContentSystem.DataManagement.Memory;
using BelvoTo.ContentSystem.Viewers;
using BelvoTo.InternalBackend;
using BelvoTo.UnityUtil;
using Pelberia.Common.Multiplayer;
using UnityEngine;

namespace BelvoTo.ContentSystem
{
    /// <summary>
    /// A space of content the users meet in, with the flags its file sets and the viewers in it, each
    /// with its owner lock.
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
            return (ViewerRoot)IntroduceContentViewer(setup, onSettled);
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
        /// content; onSettled runs when the loads have ended either way. A drawing gets a light
        /// viewer root.
        /// </summary>
        public MonoBehaviour IntroduceContentViewer(ContentViewerSetup setup, Action onSettled = null)
        {
            var parent = string.IsNullOrEmpty(setup.ParentId) ? null : ContentSpaceManager.Instance.GetViewer(setup.ParentId).contentObject;
            var viewerObject = new GameObject("Viewer " + setup.UniqueId);
            viewerObject.transform.SetParent(parent != null ? parent.transform : transform, false);
            viewerObject.transform.localPosition = setup.Position;
            viewerObject.transform.localRotation = setup.Rotation;
            viewerObject.transform.localScale = Vector3.one * setup.Scale;
            if (setup.ContentSetups.Any(content => content.ContentType == ContentType.Drawing))
            {
                var drawing = viewerObject.AddComponent<SimpleViewerRoot>();
                drawing.Setup(setup, onSettled);
                return drawing;
            }
            var viewer = viewerObject.AddComponent<ViewerRoot>();
            viewerObject.AddComponent<NetworkedViewerController>();
            viewer.Setup(setup, onSettled);
            return viewer;
        }

        /// <summary>
        /// The space as it stands now, in the form of its file.
        /// </summary>
        public string ToJson()
        {
            var viewers = GetComponentsInChildren<IContentViewer>();
            var environment = viewers.OfType<ViewerRoot>().FirstOrDefault(viewer => viewer.IsEnvironmentViewer);
            return JsonHelper.ToJson(new ContentSpaceSetup
            {
                Title = Title,
                IsARSpace = IsARSpace,
                IsOldARSpace = IsOldARSpace,
                IsQrSpace = IsQrSpace,
                IsPhysicalSpace = IsPhysicalSpace,
                UsingInches = UsingInches,
                StartPosition = StartPosition,
                EnvironmentId = environment?.GenerateSetupBasedOnInputFields().ContentSetups[0].File.id,
                Viewers = viewers.Where(viewer => viewer != (IContentViewer)environment).Select(viewer => viewer.GenerateSetupBasedOnInputFields()).ToList()
            });
        }
    }
}
