// Stand-in for Photon.Pun's PhotonView, RpcTarget, PunRPC and MonoBehaviourPunCallbacks. An RPC whose
// targets include the local client calls the [PunRPC] methods of that name on the view's object; one
// that reaches other players is written to the console.
using System;
using System.Linq;
using System.Reflection;
using ExitGames.Client.Photon;
using Photon.Realtime;
using UnityEngine;

namespace Photon.Pun {
    public enum RpcTarget { All, Others, MasterClient, AllBuffered, OthersBuffered, AllViaServer }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class PunRPC : Attribute { }

    public class PhotonView : MonoBehaviour {
        internal static int _lastViewId;

        public int ViewID { get; private set; }
        /// <summary>Null: a scene view belongs to the room; the master client controls it.</summary>
        public Player Owner => null;
        public bool IsMine => !PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient;

        void Awake() => ViewID = ++_lastViewId;

        /// <summary>Runs here at once for All, AllBuffered and MasterClient (when master), on the next
        /// frame for AllViaServer.</summary>
        public void RPC(string methodName, RpcTarget target, params object[] parameters) {
            bool toMaster = target == RpcTarget.MasterClient, master = PhotonNetwork.IsMasterClient;
            if (Sent(methodName, target, toMaster ? !master : PhotonNetwork.PlayerList.Length > 1)) {
                if (target == RpcTarget.AllViaServer) {
                    PhotonNetwork.Queue(() => Invoke(methodName, parameters));
                }
                else if (target is RpcTarget.All or RpcTarget.AllBuffered || toMaster && master) {
                    Invoke(methodName, parameters);
                }
            }
        }

        public void RPC(string methodName, Player targetPlayer, params object[] parameters) {
            if (Sent(methodName, "#" + targetPlayer.ActorNumber, !targetPlayer.IsLocal) && targetPlayer.IsLocal) {
                Invoke(methodName, parameters);
            }
        }

        bool Sent(string methodName, object target, bool remote) {
            if (!PhotonNetwork.InRoom) {
                Debug.LogError($"RPC {methodName} not sent: the client is not in a room");
            }
            else if (remote) {
                Debug.Log($"[Photon] RPC {methodName} to {target}");
            }
            return PhotonNetwork.InRoom;
        }

        /// <summary>Calls each method of that name with [PunRPC] (private ones too) that takes as many
        /// arguments, on the behaviours of the view's object.</summary>
        internal void Invoke(string methodName, object[] parameters) {
            parameters ??= new object[0];
            var calls = GetComponentsInChildren<MonoBehaviour>(true).Where(b => b.gameObject == gameObject)
                .SelectMany(b => b.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                    .Where(m => m.Name == methodName && m.IsDefined(typeof(PunRPC)) && m.GetParameters().Length == parameters.Length)
                    .Select(m => (b, m))).ToList();
            if (calls.Count == 0) {
                Debug.LogError($"PhotonView with ID {ViewID} has no RPC method '{methodName}' that takes {parameters.Length} argument(s)");
            }
            foreach (var (behaviour, method) in calls) {
                try {
                    method.Invoke(behaviour, parameters);
                }
                catch (Exception e) {
                    Debug.LogException(e.InnerException ?? e);
                }
            }
        }
    }

    public class MonoBehaviourPunCallbacks : MonoBehaviour, IConnectionCallbacks, IMatchmakingCallbacks, IInRoomCallbacks {
        public PhotonView photonView => GetComponent<PhotonView>();

        public virtual void OnEnable() => PhotonNetwork.AddCallbackTarget(this);
        public virtual void OnDisable() => PhotonNetwork.RemoveCallbackTarget(this);
        public virtual void OnConnectedToMaster() { }
        public virtual void OnDisconnected(DisconnectCause cause) { }
        public virtual void OnCreatedRoom() { }
        public virtual void OnJoinedRoom() { }
        public virtual void OnCreateRoomFailed(short returnCode, string message) { }
        public virtual void OnJoinRoomFailed(short returnCode, string message) { }
        public virtual void OnLeftRoom() { }
        public virtual void OnPlayerEnteredRoom(Player newPlayer) { }
        public virtual void OnPlayerLeftRoom(Player otherPlayer) { }
        public virtual void OnRoomPropertiesUpdate(Hashtable propertiesThatChanged) { }
        public virtual void OnPlayerPropertiesUpdate(Player targetPlayer, Hashtable changedProps) { }
        public virtual void OnMasterClientSwitched(Player newMasterClient) { }
    }
}
