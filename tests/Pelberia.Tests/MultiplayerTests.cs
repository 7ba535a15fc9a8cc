/*
 * Tests FaceCameraAroundParentY, which yaws a label away from the camera about its parent's up
 * axis and can snap to 90° steps, and RoomSpawnPoints, which migrates spawn and look-at points
 * from named direct children.
 */
using System.Linq;
using Pelberia.Common.Multiplayer;
using UnityEngine;
using Xunit;

namespace Pelberia.Tests {
    public class MultiplayerTests : Scene {
        [Fact]
        public void FaceCamera_YawsAwayFromTheCameraAboutTheParentsUp() {
            MainCamera(new Vector3(3, 1, 3));
            var parent = new GameObject("Parent").transform;
            // Rolling the parent 90° about z turns its up axis to world -x.
            parent.rotation = Quaternion.Euler(0, 0, 90);
            var label = UnityHost.LoadComponent<FaceCameraAroundParentY>("Label", parent);
            UnityHost.Frame();
            Near(parent.up, label.transform.up);
            // The camera at (3,1,3) projected onto the plane normal to x is (0,1,3), so facing
            // away gives (0,-1,-3) normalized.
            Near(new Vector3(0, -1, -3).normalized, label.transform.forward);
        }

        [Fact]
        public void FaceCamera_SnapsTheYawToTheNearest90Degrees_AndFollowsASetCamera() {
            MainCamera(new Vector3(-3, 0, -4));
            var label = UnityHost.LoadComponent<FaceCameraAroundParentY>("Label", null, ("_snapToNearest90Degrees", true));
            UnityHost.Frame();
            // Facing away from (-3,0,-4) means looking along (3,0,4), a yaw of about 36.9°, which
            // snaps to 0.
            Assert.Equal(0f, label.transform.rotation.eulerAngles.y, 3);

            var other = new GameObject("Other Camera").transform;
            other.position = new Vector3(-4, 0, 3);
            label.SetCamera(other);
            UnityHost.Frame();
            // Facing away from (-4,0,3) means looking along (4,0,-3), a yaw of about 126.9°, which
            // snaps to 90.
            Assert.Equal(90f, label.transform.rotation.eulerAngles.y, 3);
        }

        static Transform Child(Transform parent, string name, Vector3 position) {
            var child = new GameObject(name).transform;
            child.SetParent(parent, false);
            child.localPosition = position;
            return child;
        }

        [Fact]
        public void SpawnPoints_MigrateFromDirectChildrenByName() {
            var points = UnityHost.LoadComponent<RoomSpawnPoints>(RoomSpawnPoints.SpawnpointParentNaming);
            // Before any children exist, validation fails and the look-at point is zero.
            Assert.False(points.Validate());
            Assert.Equal(Vector3.zero, points.SpawnLookAtPoint);

            // Only direct children named exactly "Spawn Point" count. The nested one and the
            // lower-case "Spawn point" are both left out.
            var first = Child(points.transform, "Spawn Point", new Vector3(1, 0, 0));
            Child(first, "Spawn Point", Vector3.zero);
            Child(points.transform, "Spawn point", Vector3.zero);
            Child(points.transform, "Look At Point", new Vector3(0, 0, 5));
            points.AttemptMigration();

            Assert.True(points.Validate());
            Assert.Equal(new Vector3(0, 0, 5), points.SpawnLookAtPoint);
            var spawnPoints = points.SpawnPoints;
            Assert.Equal(new[] { first }, spawnPoints);
            // SpawnPoints hands out a separate array, so nulling an entry leaves the component's
            // list unchanged.
            spawnPoints[0] = null;
            Assert.Equal(first, points.SpawnPoints.Single());
        }
    }
}
