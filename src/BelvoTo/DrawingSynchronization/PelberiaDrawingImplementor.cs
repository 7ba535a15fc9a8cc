/*
 * Extends the synchronized drawer in three ways. Activation depends on the drawer's forced-drawing
 * state, new drawings are anchored under the current content space, and the drawing color is also
 * applied to a set of extra model renderers.
 */
using UnityEngine;
using BelvoTo.ContentSystem;
using BelvoTo.ContentSystem.Drawing;
using BelvoTo.DrawingSystem;
using BelvoTo.ScriptableObjects;
using BelvoTo.Utilities;

namespace BelvoTo.DrawingSynchronization
{
    public class PelberiaDrawingImplementor : BaseSynchronizedDrawer
    {

        [SerializeField]private GameObject[] _modelColorHolders;

        /// <summary>
        /// Base activation runs only when SetForcedDrawingState(true) reports that drawing is on.
        /// If the drawer refuses, for example because 3D drawing is disallowed, the implementor
        /// stays inactive.
        /// </summary>
        public override void Activate()
        {
            if (_drawer.SetForcedDrawingState(true))
            {
                base.Activate();
            }
        }

        public override void Deactivate()
        {
            _drawer.SetForcedDrawingState(false);
            base.Deactivate();
        }

        protected override Transform ParentAnchor
        {
            get
            {
                // Null when there is no content space manager or no current space.
                Transform parentAnchor = null;
                if (ContentSpaceManager.SafeInstance != null && ContentSpaceManager.SafeInstance.CurrentContentSpace != null)
                    parentAnchor = ContentSpaceManager.SafeInstance.CurrentContentSpace.transform;

                return parentAnchor;
            }
        }

        protected override void UpdateColors(Color originalColor, Color finalColor)
        {
            base.UpdateColors(originalColor, finalColor);
            // Each holder needs a Renderer. Reading Renderer.material gives every holder its own
            // material instance before the color is set.
            foreach (var holder in _modelColorHolders)
            {
                holder.GetComponent<Renderer>().material.SetColor(DrawingCollection.BASE_COLOR_PROPERTY, finalColor);
            }
        }

    }

  
}
