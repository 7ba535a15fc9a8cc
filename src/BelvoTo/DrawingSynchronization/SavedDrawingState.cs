/*
 * Snapshot of a drawing that can be saved and restored: each DrawingItem is stored as its own byte
 * array, alongside a revision counter, and the whole object is converted to and from bytes with
 * JsonHelper. GetState decodes the items, and if any item reports that it needed migration it
 * raises Revision by one so the migrated state counts as a new revision.
 */
using System.Collections.Generic;
using UnityEngine;
using BelvoTo.ContentSystem;
using BelvoTo.ContentSystem.Drawing;
using BelvoTo.DrawingSynchronization;
using BelvoTo.UnityUtil;

namespace BelvoTo.DrawingSynchronization
{

    public class SavedDrawingState
    {
        /// <summary>
        /// One entry per DrawingItem, kept in the order SetState received them.
        /// </summary>
        public List<byte[]> encodedDrawings = new List<byte[]>();
        public long Revision;


        /// <summary>
        /// Replaces all previous entries; Revision is left unchanged.
        /// </summary>
        public void SetState(List<DrawingItem> drawingItems)
        {
            encodedDrawings.Clear();
            foreach (var drawing in drawingItems)
            {
                encodedDrawings.Add(drawing.Serialize());
            }
        }

        public List<DrawingItem> GetState()
        {
            bool migrated = false;
            
            List<DrawingItem> drawings = new List<DrawingItem>();
            foreach (byte[] encodedDrawing in encodedDrawings)
            {
                bool needMigrate;
                drawings.Add(DrawingItem.Deserialize(encodedDrawing, out needMigrate));
                migrated |= needMigrate;
            }

            // For example, Revision 4 with one migrated item becomes 5. encodedDrawings still
            // holds the old bytes until the state is saved again, so each later call raises the
            // revision again.
            if (migrated)
            {
                SetRevision(Revision + 1);
                Debug.LogWarning("Migrated drawing to version: " + Revision + ". Needs to be saved before taking effect.");
            }

            return drawings;
        }
        
        public void SetRevision(long revision)
        {
            Revision = revision;
        }

        public static SavedDrawingState Deserialize(byte[] bytes)
        {
            return  JsonHelper.FromJsonBytes<SavedDrawingState>(bytes);
        }

        /// <summary>
        /// Builds a new state from the items and the given revision, so existing instances are not
        /// changed.
        /// </summary>
        public static byte[] Serialize(List<DrawingItem> drawings, long revision)
        {
            var newState = new SavedDrawingState();
            newState.SetState(drawings);
            newState.SetRevision(revision);
            return JsonHelper.ToJsonBytes(newState);
        }
    }
}
