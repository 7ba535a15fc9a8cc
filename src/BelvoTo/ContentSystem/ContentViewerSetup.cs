using System.Collections.Generic;
using BelvoTo.UnityUtil;
using Newtonsoft.Json;
using UnityEngine;

namespace BelvoTo.ContentSystem
{
    /// <summary>
    /// A viewer as a space file stores it: its id, its content, and its pose in its parent.
    /// </summary>
    public class ContentViewerSetup
    {
        /// <summary>
        /// "-1" until the master assigns one.
        /// </summary>
        public string UniqueId = "-1";
        public string ParentId = "";
        public List<ContentSetup> ContentSetups = new List<ContentSetup>();
        public Vector3 Position;
        public Quaternion Rotation = Quaternion.identity;
        public float Scale = 1f;

        /// <summary>
        /// A deep copy of the same kind of setup.
        /// </summary>
        public static ContentViewerSetup GetCopy(ContentViewerSetup setup)
        {
            return DecodeFromJson(JsonHelper.ToJson(new[] { setup }, false, TypeNameHandling.Auto));
        }

        /// <summary>
        /// The first setup of a JSON array of them.
        /// </summary>
        public static ContentViewerSetup DecodeFromJson(string json)
        {
            return JsonHelper.FromJson<ContentViewerSetup[]>(json)[0];
        }
    }
}
