using UnityEngine;

namespace Pelberia.Common.Multiplayer
{
    public partial class ContentSystemLoaderBase
    {
        /// <summary>
        /// Some environments hold their spawn points as objects named after the old system: the
        /// "Spawn Points" object gets the component, which takes up its children. Null when there is
        /// none or its points are incomplete.
        /// </summary>
        private RoomSpawnPoints AttemptMigrateBrokenAdressableSpawnPoints()
        {
            var named = GameObject.Find(RoomSpawnPoints.SpawnpointParentNaming);
            if (named == null)
            {
                return null;
            }
            var spawnPoints = named.AddComponent<RoomSpawnPoints>();
            spawnPoints.AttemptMigration();
            if (spawnPoints.Validate())
            {
                return spawnPoints;
            }
            Destroy(spawnPoints);
            return null;
        }
    }
}
