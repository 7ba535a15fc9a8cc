// Stand-in for the engine's copying behind Object.Instantiate: the original's GameObject with its
// children, their transforms and components. A component is a fresh instance (its field
// initialisers run) given the values of the fields its own classes declare; references into the
// copied hierarchy point at the clone's counterparts, and arrays and lists are copied.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.Events;

namespace UnityEngine {
    static class Cloner {
        static readonly Type[] _engineBases = {
            typeof(Object), typeof(Component), typeof(Behaviour), typeof(MonoBehaviour), typeof(Transform)
        };

        /// <summary>The clone is built inactive (at pose when given, else where the original is), then
        /// parented and given the original's activeSelf.</summary>
        internal static T Clone<T>(T original, Transform parent, bool worldPositionStays, (Vector3 position, Quaternion rotation)? pose = null) where T : Object {
            var source = original as GameObject ?? (original as Component)?.gameObject;
            if (source == null) {
                throw new ArgumentException("The Object you want to instantiate is null or not a GameObject or Component.");
            }
            var map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            var root = CloneObject(source, null, map);
            root.name = source.name + "(Clone)";
            if (worldPositionStays) {
                root.transform.position = pose?.position ?? source.transform.position;
                root.transform.rotation = pose?.rotation ?? source.transform.rotation;
                root.transform.localScale = source.transform.lossyScale;
            }
            foreach (var (from, to) in map) {
                if (from is Component component && from is not Transform) {
                    CopyFields(component, (Component)to, map);
                }
            }
            root.transform.SetParent(parent, worldPositionStays);
            root.SetActive(source.activeSelf);
            return (T)map[original];
        }

        static GameObject CloneObject(GameObject source, Transform parent, Dictionary<Object, Object> map) {
            var clone = new GameObject(source.name) { tag = source.tag, layer = source.layer };
            clone.SetActive(parent != null && source.activeSelf);
            map[source] = clone;
            if (source.transform is RectTransform) {
                clone.MakeRectTransform();
            }
            clone.transform.SetParent(parent, false);
            CopyTransform(source.transform, clone.transform);
            map[source.transform] = clone.transform;
            foreach (var component in source._components) {
                if (component is not Transform) {
                    var copy = (Component)Activator.CreateInstance(component.GetType(), true);
                    clone.Attach(copy);
                    map[component] = copy;
                }
            }
            foreach (Transform child in source.transform) {
                CloneObject(child.gameObject, clone.transform, map);
            }
            return clone;
        }

        static void CopyTransform(Transform from, Transform to) {
            to.localPosition = from.localPosition;
            to.localRotation = from.localRotation;
            to.localScale = from.localScale;
            if (from is RectTransform fromRect && to is RectTransform toRect) {
                toRect.anchorMin = fromRect.anchorMin;
                toRect.anchorMax = fromRect.anchorMax;
                toRect.sizeDelta = fromRect.sizeDelta;
                toRect.pivot = fromRect.pivot;
                toRect.anchoredPosition = fromRect.anchoredPosition;
            }
        }

        /// <summary>Behaviour's enabled flag and the fields below the engine's base classes. Delegates,
        /// UnityEvents and [NonSerialized] fields are left as the fresh instance has them.</summary>
        static void CopyFields(Component from, Component to, Dictionary<Object, Object> map) {
            if (from is Behaviour behaviour) {
                ((Behaviour)to).enabled = behaviour.enabled;
            }
            for (var type = from.GetType(); Array.IndexOf(_engineBases, type) < 0; type = type.BaseType) {
                foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)) {
                    // Unity clones by serialization, copying only public or [SerializeField]
                    // fields of serializable types plus persistent UnityEvent listeners; this stub
                    // copies every other instance field, private ones included, and no UnityEvent
                    // at all.
                    if (!field.IsDefined(typeof(NonSerializedAttribute)) && !typeof(Delegate).IsAssignableFrom(field.FieldType) && !typeof(UnityEventBase).IsAssignableFrom(field.FieldType)) {
                        field.SetValue(to, Remap(field.GetValue(from), map));
                    }
                }
            }
        }

        static object Remap(object value, Dictionary<Object, Object> map) {
            switch (value) {
                case Object obj when map.TryGetValue(obj, out var counterpart):
                    return counterpart;
                case Array array when array.Rank == 1:
                    var arrayCopy = (Array)array.Clone();
                    for (int i = 0; i < array.Length; i++) {
                        arrayCopy.SetValue(Remap(array.GetValue(i), map), i);
                    }
                    return arrayCopy;
                case IList list when list.GetType().IsGenericType && list.GetType().GetGenericTypeDefinition() == typeof(List<>):
                    var listCopy = (IList)Activator.CreateInstance(list.GetType());
                    foreach (var item in list) {
                        listCopy.Add(Remap(item, map));
                    }
                    return listCopy;
                default:
                    // Any other reference, such as an instance of a [Serializable] class, is
                    // shared with the original here, whereas Unity gives the clone its own copy.
                    return value;
            }
        }
    }
}
