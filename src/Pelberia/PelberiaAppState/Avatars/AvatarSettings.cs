using System.Collections.Generic;
using UnityEngine;

namespace Pelberia.PelberiaAppState.Avatars
{
    /// <summary>
    /// The user's avatar choice: the items worn and the skin and hair colours.
    /// </summary>
    public class AvatarSettings
    {
        public List<string> ObjectIds = new List<string>();
        public Color SkinTone = Color.white;
        public Color HairColor = Color.white;

        public List<string> GetObjectIds()
        {
            return ObjectIds;
        }
    }
}
