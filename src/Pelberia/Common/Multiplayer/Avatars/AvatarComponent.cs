using BelvoTo.InternalBackend;
using UnityEngine;

namespace Pelberia.Common.Multiplayer.Avatars
{
    /// <summary>
    /// One category of an item an avatar wears: the item's model, the part of it for this category,
    /// and the fitting flags its tags set.
    /// </summary>
    public class AvatarComponent
    {
        public BackendFileInfo Info;
        public GameObject Model;
        public GameObject RootGo;
        public AvatarComponent Parent;
        public PelberiaAvatarManager.EquipmentEntry Entry;
        public EquipmentType EType;
        public bool Small;
        public bool Chin;
        public bool HalfChin;
        public bool HalfUnChin;
        public bool Nose;
        public bool UpLip;
        public bool HalfLip;
        public bool SelfBack;
    }
}
