/*
 * Tests three scene tools by building their objects directly, loading each component with
 * serialized fields and advancing the host's simulated clock or frames. The tools are a delayed
 * swap between two object lists, a billboard that turns about an axis toward the main camera or a
 * target, and a component that copies its activation onto another object. The delay tests share
 * _splash and _content.
 */
using System.Collections.Generic;
using BelvoTo.Pelberia.Shared.Tools;
using UnityEngine;
using Xunit;

namespace Pelberia.Tests {
    public class ToolsTests : Scene {
        readonly GameObject _splash = new GameObject("Splash");
        readonly GameObject _content = new GameObject("Content");

        /// <summary>
        /// Each call loads a new swapper whose end state has _content active and _splash inactive.
        /// </summary>
        ActivateAfterSeconds Swapper(float seconds) => UnityHost.LoadComponent<ActivateAfterSeconds>("Swapper", null,
            ("_seconds", seconds),
            ("_objectsToActivate", new List<GameObject> { _content }),
            ("_objectsToDeactivate", new List<GameObject> { _splash }));

        void Shown(bool splash) {
            Assert.Equal(splash, _splash.activeSelf);
            Assert.Equal(!splash, _content.activeSelf);
        }

        [Fact]
        public void ActivateAfterSeconds_SwapsAtOnceAndBackAfterTheDelay() {
            Swapper(2f);
            Shown(splash: true);
            UnityHost.Run(1.9f);
            Shown(splash: true);
            // 1.9 s plus 0.2 s passes the 2 s delay, so the swap happens only in this step.
            UnityHost.Run(0.2f);
            Shown(splash: false);
        }

        [Fact]
        public void ActivateAfterSeconds_DisablingForcesTheFinalStateAndStopsTheOldDelay() {
            var swapper = Swapper(2f);
            UnityHost.Run(1f);
            // Disabling at t = 1 s forces the end state. Re-enabling brings the splash back and
            // starts a new 2 s delay. At 2.5 s the old deadline has passed with the splash still
            // up, and content shows only 2.1 s after re-enabling.
            swapper.enabled = false;
            Shown(splash: false);
            swapper.enabled = true;
            Shown(splash: true);
            UnityHost.Run(1.5f);
            Shown(splash: true);
            UnityHost.Run(0.6f);
            Shown(splash: false);
        }

        [Fact]
        public void Billboard_TurnsItsBackToTheMainCameraAboutY() {
            MainCamera(new Vector3(3, 2, 4));
            var billboard = UnityHost.LoadComponent<BillboardLocal>("Label");
            UnityHost.Frame();
            // With the camera at (3, 2, 4) and the label at the origin, the flattened direction is
            // (3, 0, 4) / 5 = (0.6, 0, 0.8), and forward is its opposite.
            Near(new Vector3(-0.6f, 0, -0.8f), billboard.transform.forward);
            Near(Vector3.up, billboard.transform.up);
        }

        [Fact]
        public void Billboard_PivotIsTheParentsAxis_AndATargetOnItLeavesTheRotation() {
            MainCamera(Vector3.zero);
            var parent = new GameObject("Parent").transform;
            parent.rotation = Quaternion.Euler(0, 0, 90);
            var target = new GameObject("Target").transform;
            target.position = new Vector3(3, 1, 3);
            var billboard = UnityHost.LoadComponent<BillboardLocal>("Label", parent, ("targetTransform", target));
            UnityHost.Frame();
            // A 90-degree Z rotation makes parent.up equal (-1, 0, 0). Removing that axis from the
            // target direction (3, 1, 3) leaves (0, 1, 3), and forward points the opposite way.
            Near(parent.up, billboard.transform.up);
            Near(new Vector3(0, -1, -3).normalized, billboard.transform.forward);

            var before = billboard.transform.rotation;
            target.position = parent.up * 5;
            UnityHost.Frame();
            // A target on the pivot axis gives no direction to turn toward, so the rotation is
            // left exactly as it was.
            Assert.Equal(0f, Quaternion.Angle(before, billboard.transform.rotation));
        }

        [Fact]
        public void Billboard_FreePivotFacesTheTargetFully() {
            MainCamera(Vector3.zero);
            var target = new GameObject("Target").transform;
            target.position = new Vector3(3, 2, 4);
            var billboard = UnityHost.LoadComponent<BillboardLocal>("Label", null,
                ("targetTransform", target), ("pivotAxis", BillboardLocal.PivotAxis.Free));
            UnityHost.Frame();
            Near(-target.position.normalized, billboard.transform.forward);
        }

        [Fact]
        public void CopyActivation_KeepsTheOtherActiveUntilTheLastCopyDisables() {
            var other = new GameObject("Other");
            other.SetActive(false);
            var first = UnityHost.LoadComponent<CopyActivationToOther>("First", null, ("_other", other));
            // The other object stays on while any copy is active. It goes off only when the second
            // copy goes too, and it returns when one copy re-enables.
            Assert.True(other.activeSelf);
            var second = UnityHost.LoadComponent<CopyActivationToOther>("Second", null, ("_other", other));
            first.gameObject.SetActive(false);
            Assert.True(other.activeSelf);
            second.gameObject.SetActive(false);
            Assert.False(other.activeSelf);
            first.gameObject.SetActive(true);
            Assert.True(other.activeSelf);
        }
    }
}
