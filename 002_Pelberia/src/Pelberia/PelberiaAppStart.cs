using BelvoTo.ContentSystem;
using BelvoTo.InternalBackend;
using BelvoTo.Pelberia.Shared.TipsAndTricks;
using Pelberia.PelberiaAppState;
using UnityEngine;

namespace Pelberia
{
    /// <summary>
    /// The program's start, carried by the scene's root object: creates and publishes what the
    /// program's components expect to find running, and sets it going.
    /// </summary>
    [AddComponentMenu("Scripts/Pelberia/PelberiaAppStart")]
    public class PelberiaAppStart : MonoBehaviour
    {
        [SerializeField] private string _backendAddress = "http://127.0.0.1:5080/";

        private void Awake()
        {
            new PlatformState().Publish();
            new PelberiaUserState().Publish();
            new ProcedureActiveState().Publish();
            new LiveProcedureState().Publish();
            new AnchorAlignmentState().Publish();
            new LmsStateHolder().Publish();

            var contentSpaceManager = gameObject.AddComponent<ContentSpaceManager>();
            contentSpaceManager.ContentSystemManager = new ContentSystemManager();
            contentSpaceManager.StorageManager = new StorageManager(_backendAddress);
            _ = gameObject.AddComponent<TipsManager>().Init(contentSpaceManager.StorageManager);
        }
    }
}
