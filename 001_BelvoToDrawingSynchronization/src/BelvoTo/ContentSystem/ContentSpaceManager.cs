using System;
using System.Collections.Generic;
using System.Linq;
using BelvoTo.InternalBackend;
using BelvoTo.Multiplayer.PlayerHandling;
using BelvoTo.Utilities;
using UnityEngine;

namespace BelvoTo.ContentSystem
{
    /// <summary>
    /// Holds the content space the user is in, with the content system and the storage behind it,
    /// and tells when a space activates and when its unit system changes.
    /// </summary>
    public class ContentSpaceManager : MonoSingleton<ContentSpaceManager>
    {
        public event Action OnContentSpaceActivatedEvent;

        /// <summary>
        /// Raised with true when the current space switches to inches.
        /// </summary>
        public event Action<bool> UsingImperialSystem;

        public ContentSpace CurrentContentSpace { get; private set; }

        /// <summary>
        /// The activated space, the same as CurrentContentSpace; null before one is activated.
        /// </summary>
        public ContentSpace ActiveContentSpace => CurrentContentSpace;
        public ContentSystemManager ContentSystemManager { get; set; }
        public StorageManager StorageManager { get; set; }

        public void ActivateContentSpace(ContentSpace contentSpace)
        {
            CurrentContentSpace = contentSpace;
            OnContentSpaceActivatedEvent?.Invoke();
        }

        /// <summary>
        /// Without onError, a failed listing gives onDone null.
        /// </summary>
        public void ListAllContentSpaces(Action<List<BackendFileInfo>> onDone, bool includeSharedWorkSpace = false, Action<string> onError = null)
        {
            StorageManager.ListContentSpaces(includeSharedWorkSpace, onDone, error =>
            {
                if (onError != null)
                {
                    onError(error.ToString());
                }
                else
                {
                    onDone(null);
                }
            });
        }

        /// <summary>
        /// Gives found the space of that id, or null when there is none.
        /// </summary>
        public void FindSpaceAndExecute(string id, bool includeSharedWorkSpace, Action<BackendFileInfo> found, Action<string> error)
        {
            ListAllContentSpaces(spaces => found(spaces.FirstOrDefault(space => space.id == id)), includeSharedWorkSpace, error);
        }

        /// <summary>
        /// A world pose made local to the active space, for sending; unchanged without one.
        /// </summary>
        public static TransformPackage AvatarToContentSpaceSpace(TransformPackage package)
        {
            return ConvertAvatar(package, (space, position) => space.InverseTransformPoint(position),
                (space, rotation) => Quaternion.Inverse(space.rotation) * rotation);
        }

        /// <summary>
        /// A pose local to the active space, as received, made a world pose; unchanged without one.
        /// </summary>
        public static TransformPackage AvatarFromContentSpaceSpace(TransformPackage package)
        {
            return ConvertAvatar(package, (space, position) => space.TransformPoint(position),
                (space, rotation) => space.rotation * rotation);
        }

        private static TransformPackage ConvertAvatar(TransformPackage package, Func<Transform, Vector3, Vector3> position,
            Func<Transform, Quaternion, Quaternion> rotation)
        {
            var space = SafeInstance?.ActiveContentSpace;
            if (space == null)
            {
                return package;
            }
            var t = space.transform;
            return new TransformPackage
            {
                HeadPosition = position(t, package.HeadPosition),
                HeadRotation = rotation(t, package.HeadRotation),
                LeftHandPosition = position(t, package.LeftHandPosition),
                LeftHandRotation = rotation(t, package.LeftHandRotation),
                RightHandPosition = position(t, package.RightHandPosition),
                RightHandRotation = rotation(t, package.RightHandRotation)
            };
        }

        public void SetUsingInches(bool usingInches)
        {
            CurrentContentSpace.UsingInches = usingInches;
            UsingImperialSystem?.Invoke(usingInches);
        }
    }
}
