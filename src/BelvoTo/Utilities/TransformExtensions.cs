using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace BelvoTo.Utilities
{
    public static class TransformExtensions
    {
        /// <summary>
        /// The first descendant of that name, depth first, inactive ones included; null when none.
        /// </summary>
        public static Transform FindRecursive(this Transform root, string name)
        {
            foreach (Transform child in root)
            {
                var found = child.name == name ? child : child.FindRecursive(name);
                if (found != null)
                {
                    return found;
                }
            }
            return null;
        }

        /// <summary>
        /// Every descendant with one of the names.
        /// </summary>
        public static IEnumerable<Transform> FindAllRecursive(this Transform root, params string[] names)
        {
            return root.GetComponentsInChildren<Transform>(true).Where(t => t != root && names.Contains(t.name));
        }

        public static string ToStringList<T>(this IEnumerable<T> items)
        {
            return "[" + string.Join(", ", items) + "]";
        }
    }
}
