// Stand-in for Photon.Pun's PhotonView, RpcTarget, PunRPC, the view callbacks, MonoBehaviourPun and
// MonoBehaviourPunCallbacks. An RPC whose targets include the local client calls the [PunRPC] methods
// of that name on the view's object; one that reaches other players is written to the console, and a
// buffered one is kept by the room for players who join later. A view belongs to the player whose
// actor number it holds (0: the room's, which the master client controls, as it does a view whose
// owner has left); ownership changes tell the view's IOnPhotonViewOwnerChange targets.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using ExitGames.Client.Photon;
using Photon.Realtime;
using UnityEngine;

namespace Photon.Pun {
    public enum RpcTarget { All, Others, MasterClient, AllBuffered, OthersBuffered, AllViaServer }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class PunRPC : Attribute { }

    public interface IPhotonViewCallback { }

    public interface IOnPhotonViewOwnerChange : IPhotonViewCallback {
        void OnOwnerChange(Player newOwner, Player previousOwner);
    }

    public class PhotonView : MonoBehaviour {
        internal static int _lastViewId;
        readonly List<IPhotonViewCallback> _callbackTargets = new List<IPhotonViewCallback>();
        internal object[] _lastSent;
        int _viewId;

        /// <summary>A view the program numbers itself (an actor's block of PhotonNetwork.MAX_VIEW_IDS
        /// ids) belongs to that actor.</summary>
        public int ViewID {
            get => _viewId;
            set {
                _viewId = value;
                OwnerActorNr = value / PhotonNetwork.MAX_VIEW_IDS;
            }
        }
        /// <summary>0 for a view of the room.</summary>
        public int OwnerActorNr { get; internal set; }
        /// <summary>Null for a view of the room and once the owner has left.</summary>
        public Player Owner => PhotonNetwork.CurrentRoom?._players.FirstOrDefault(p => OwnerActorNr != 0 && p.ActorNumber == OwnerActorNr);
        /// <summary>The owner; else the master client in a room, the local player outside one.</summary>
        public Player Controller => Owner ?? (PhotonNetwork.InRoom ? PhotonNetwork.MasterClient : PhotonNetwork.LocalPlayer);
        /// <summary>Outside a room every view is the local client's.</summary>
        public bool IsMine => Owner?.IsLocal ?? (!PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient);

        void Awake() {
            _viewId = ++_lastViewId;
            PhotonNetwork.Dispatch();
        }

        public void AddCallbackTarget(IPhotonViewCallback obj) {
            if (!_callbackTargets.Contains(obj)) {
                _callbackTargets.Add(obj);
            }
        }

        public void RemoveCallbackTarget(IPhotonViewCallback obj) => _callbackTargets.Remove(obj);

        /// <summary>The other players grant every request here (PUN's Takeover option): the local client
        /// owns the view from the next frame.</summary>
        public void RequestOwnership() {
            if (PhotonNetwork.InRoom) {
                Debug.Log($"[Photon] Ownership of view {ViewID} requested");
                PhotonNetwork.Queue(() => SetOwner(PhotonNetwork.LocalPlayer));
            }
        }

        internal void SetOwner(Player newOwner) {
            if (!this || newOwner.ActorNumber == OwnerActorNr) {
                return;
            }
            var previous = Owner;
            OwnerActorNr = newOwner.ActorNumber;
            foreach (var target in _callbackTargets.OfType<IOnPhotonViewOwnerChange>().ToList()) {
                try {
                    target.OnOwnerChange(newOwner, previous);
                }
                catch (Exception e) {
                    Debug.LogException(e);
                }
            }
        }

        /// <summary>The observed components: every IPunObservable on the view's object, in order.</summary>
        internal void Serialize(bool write, object[] incoming) {
            var stream = new PhotonStream(write, incoming);
            foreach (var observed in GetComponents<IPunObservable>()) {
                try {
                    observed.OnPhotonSerializeView(stream, new PhotonMessageInfo());
                }
                catch (Exception e) {
                    Debug.LogException(e);
                }
            }
            if (write) {
                _lastSent = stream.ToArray();
            }
        }

        /// <summary>Runs here at once for All, AllBuffered and MasterClient (when master), on the next
        /// frame for AllViaServer.</summary>
        public void RPC(string methodName, RpcTarget target, params object[] parameters) {
            if (PhotonNetwork.InRoom && target is RpcTarget.AllBuffered or RpcTarget.OthersBuffered) {
                PhotonNetwork.CurrentRoom._buffered.Add((this, methodName));
            }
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
            var calls = GetComponents<MonoBehaviour>()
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

    public class MonoBehaviourPun : MonoBehaviour {
        public PhotonView photonView => GetComponent<PhotonView>();
    }

    public class MonoBehaviourPunCallbacks : MonoBehaviourPun, IConnectionCallbacks, IMatchmakingCallbacks, IInRoomCallbacks {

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
