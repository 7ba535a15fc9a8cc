using System;
using System.Collections.Generic;
using System.Linq;
using BelvoTo.ContentSystem.DataManagement;
using BelvoTo.InternalBackend;
using BelvoTo.Utilities;
using UnityEngine;

namespace Pelberia.Common.Multiplayer.Avatars
{
    /// <summary>
    /// Keeps the live avatars, maps the item category tags ("|milarex|avatar|hair") to equipment
    /// entries, holds the items a running procedure puts on the avatars, and the fitting values the
    /// avatars apply.
    /// </summary>
    public class PelberiaAvatarManager : MonoSingleton<PelberiaAvatarManager>
    {
        [Serializable]
        public class EquipmentEntry
        {
            public string Tag;
            public EquipmentType EType = EquipmentType.Undefined;

            /// <summary>
            /// The equipment this one hides, which is then not worn.
            /// </summary>
            public List<EquipmentType> Overshadowed = new List<EquipmentType>();

            /// <summary>
            /// Names of the avatar's own objects to turn off while this is worn.
            /// </summary>
            public string[] BlockedRenderers = new string[0];
            public bool NearCameraObject;
            public bool FadeOutOnSelf;
        }

        /// <summary>
        /// An item a procedure requires, with the tags of its categories.
        /// </summary>
        [Serializable]
        public class ProcedureItem
        {
            public string Id;
            public List<string> Tags = new List<string>();
            public GameObject Model;
        }

        public const string CategoryTagPrefix = "|milarex|avatar|";

        [SerializeField] private List<EquipmentEntry> _equipment = Enum.GetValues(typeof(EquipmentType)).Cast<EquipmentType>()
            .Where(type => type != EquipmentType.Undefined).Select(type => new EquipmentEntry
            {
                Tag = CategoryTagPrefix + type.ToString().ToLower(),
                EType = type,
                Overshadowed = type == EquipmentType.FaceMasks ? new List<EquipmentType> { EquipmentType.Beard, EquipmentType.Stubble } : new List<EquipmentType>(),
                NearCameraObject = type == EquipmentType.Gloves || type == EquipmentType.UnderGlove,
                FadeOutOnSelf = type == EquipmentType.Head || type == EquipmentType.Hair || type == EquipmentType.Beard || type == EquipmentType.FaceMasks
            }).ToList();
        [SerializeField] private List<ProcedureItem> _procedureItems = new List<ProcedureItem>();

        private readonly List<PelberiaAvatar> _avatars = new List<PelberiaAvatar>();

        [Header("Self view fade, in seconds after an item is put on")]
        public float FadeStart = 0.5f;
        public float FadeEnd = 1.5f;

        [Header("Fitting")]
        public Vector3 BaseBeardOffset = Vector3.zero;
        public Vector3 LargeOffset = Vector3.zero;
        public Vector3 LargeScale = Vector3.one;
        public Vector3 SmallScale = new Vector3(0.9f, 0.9f, 0.9f);
        public Vector3 SmallOffset = new Vector3(0, -0.02f, 0);
        public Vector3 ChinOffset = new Vector3(0, 0, 0.01f);
        public Vector3 UpLipOffset = new Vector3(0, 0.005f, 0);
        public Vector3 MaskOffset = new Vector3(0, 0, 0.01f);
        public Vector3 BaseMaskOffset = Vector3.zero;
        public Vector3 BeardBigChinOffset = new Vector3(0, 0, 0.01f);
        public Vector3 SelfBackOffset = new Vector3(0, 0, -0.15f);
        public float StubbleMipmapBias = -1f;

        public LoadingSystem Loader { get; set; }
        public IReadOnlyList<PelberiaAvatar> Avatars => _avatars;

        public void RegisterAvatar(PelberiaAvatar avatar)
        {
            if (!_avatars.Contains(avatar))
            {
                _avatars.Add(avatar);
            }
        }

        public void UnRegisterAvatar(PelberiaAvatar avatar)
        {
            _avatars.Remove(avatar);
        }

        public List<string> TagsFromEquipmentType(EquipmentType[] types)
        {
            return _equipment.Where(entry => types.Contains(entry.EType)).Select(entry => entry.Tag).ToList();
        }

        /// <summary>
        /// Null for a category no entry has.
        /// </summary>
        public EquipmentEntry EquipmentEntryFromTag(string categoryTag)
        {
            return _equipment.FirstOrDefault(entry => entry.Tag == categoryTag);
        }

        public IEnumerable<string> GetProcedureIds()
        {
            return _procedureItems.Select(item => item.Id);
        }

        public IEnumerable<BackendFileInfo> GetProcedureInfos()
        {
            return _procedureItems.Select(item => new BackendFileInfo
            {
                id = item.Id, fileName = item.Id, tags = new List<string>(item.Tags), IsSpecialProcedureInfo = true
            });
        }

        /// <summary>
        /// A new, inactive copy of the item's model, which the caller owns.
        /// </summary>
        public GameObject GetProcedureModel(BackendFileInfo info)
        {
            var model = Instantiate(_procedureItems.First(item => item.Id == info.id).Model);
            model.SetActive(false);
            return model;
        }
    }
}
