using UnityEngine;

namespace Pelberia.Common.Multiplayer
{
    public partial class SpawnVRPanorama
    {
        private const string ThumbnailSpawnPointNaming = "Thumbnail Spawn Point";
        private const string PanoramaSpawnPointNaming = "Panorama Spawn Point";
        private const string LookAtPointNaming = "Look At Point";

        /// <summary>
        /// Some environments name their thumbnail point instead of carrying the component: the named
        /// object gets it, looking at its "Look At Point" child. Null when there is none.
        /// </summary>
        private ThumbnailSpawnPoint AttemptMigrateBrokenThumbnailSpawnPoints()
        {
            var named = GameObject.Find(ThumbnailSpawnPointNaming);
            if (named == null)
            {
                return null;
            }
            var spawnPoint = named.AddComponent<ThumbnailSpawnPoint>();
            spawnPoint._spawnLookAtPoint = named.transform.Find(LookAtPointNaming);
            return spawnPoint;
        }

        private PanoramaSpawnpoint AttemptMigrateBrokenPanoramaSpawnPoints()
        {
            var named = GameObject.Find(PanoramaSpawnPointNaming);
            return named == null ? null : named.AddComponent<PanoramaSpawnpoint>();
        }
    }
}
