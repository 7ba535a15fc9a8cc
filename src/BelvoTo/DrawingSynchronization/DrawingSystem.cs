using System;
using BelvoTo.ContentSystem;
using BelvoTo.Utilities;
using Pelberia.Common.Multiplayer;
using UnityEngine;

namespace BelvoTo.DrawingSynchronization
{
    /// <summary>
    /// Spawns drawing viewers for the session through the content spawner.
    /// </summary>
    public class DrawingSystem : MonoSingleton<DrawingSystem>
    {
        [SerializeField] private bool _useGarbageCollectorOnDestroy = true;

        public bool UseGarbageCollectorOnDestroy => _useGarbageCollectorOnDestroy;

        /// <summary>
        /// A new drawing viewer at the pose, under the viewer of that id ("" for none), given to onSpawned
        /// once it stands here.
        /// </summary>
        public void SpawnDrawing(Vector3 position, Quaternion rotation, string parentUniqueId, Action<IContentViewer> onSpawned)
        {
            var setup = new DrawingViewerSetup();
            setup.ContentSetups.Add(new ContentSetup { ContentType = ContentType.Drawing });
            ContentNetworkSpawner.Instance.RequestSpawnContent(setup, position, rotation, parentUniqueId,
                id => onSpawned?.Invoke(ContentSpaceManager.Instance.GetViewer(id).viewer));
        }
    }
}
