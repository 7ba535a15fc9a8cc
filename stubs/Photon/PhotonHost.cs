// The Photon stand-in's own host API, no part of Photon: the example and the tests make the cloud
// unreachable, open rooms that others occupy, and add, remove and speak for the other players: their
// properties, RPCs, views they take over and the streams they send for them. The local client hears
// of what they do on the next frame. The microphone's level is theirs to set too.
using System;
using System.Linq;
using ExitGames.Client.Photon;
using Photon.Realtime;
using UnityEngine;

namespace Photon.Pun {
    public static class PhotonHost {
        /// <summary>False: ConnectUsingSettings ends in OnDisconnected(ExceptionOnConnect).</summary>
        public static bool Reachable { get; set; } = true;

        /// <summary>The local microphone's peak level (0 to 1) that every Recorder's LevelMeter reads.</summary>
        public static float MicrophoneLevel { get; set; }

        /// <summary>A room of the cloud that these players occupy, the first as master; maxPlayers 0: no limit.</summary>
        public static Room OpenRoom(string name, int maxPlayers, Hashtable properties, params string[] nickNames) {
            var room = PhotonNetwork._rooms[name] = new Room { Name = name, MaxPlayers = maxPlayers };
            room.CustomProperties.Merge(properties);
            foreach (var nickName in nickNames) {
                room.Add(new Player { NickName = nickName });
            }
            return room;
        }

        /// <summary>A remote player joins the local client's room.</summary>
        public static Player AddPlayer(string nickName, Hashtable properties = null) {
            var player = new Player { NickName = nickName };
            player.CustomProperties.Merge(properties);
            (PhotonNetwork.CurrentRoom ?? throw new InvalidOperationException("Not in a room")).Add(player);
            PhotonNetwork.Raise<IInRoomCallbacks>(c => c.OnPlayerEnteredRoom(player));
            foreach (var (view, method) in player._room._buffered.Where(b => b.view)) {
                Debug.Log($"[Photon] Buffered RPC {method} of view {view.ViewID} to {nickName}");
            }
            return player;
        }

        /// <summary>The master's leaving makes the next one master.</summary>
        public static void RemovePlayer(Player player) => Remote(player)._room.Remove(player);

        public static void SetProperties(Player player, Hashtable properties) => Remote(player).SetCustomProperties(properties);

        /// <summary>Calls the local view's [PunRPC] method on the next frame.</summary>
        public static void Rpc(Player sender, PhotonView view, string methodName, params object[] args) {
            Remote(sender);
            PhotonNetwork.Queue(() => view.Invoke(methodName, args));
        }

        /// <summary>The player takes the view over on the next frame (OnOwnerChange on its targets).</summary>
        public static void SetOwner(Player player, PhotonView view) {
            Remote(player);
            PhotonNetwork.Queue(() => view.SetOwner(player));
        }

        /// <summary>The player's stream for its view, read by the view's observed components on the next
        /// frame; one from a player who doesn't own the view then is dropped with a warning.</summary>
        public static void Serialize(Player sender, PhotonView view, params object[] values) {
            Remote(sender);
            PhotonNetwork.Queue(() => {
                if (view.OwnerActorNr != sender.ActorNumber) {
                    Debug.LogWarning($"[Photon] Stream for view {view.ViewID} from player {sender.ActorNumber}, not its owner, dropped");
                }
                else if (view) {
                    view.Serialize(false, values);
                }
            });
        }

        /// <summary>What the local client's view last wrote; null before its first stream.</summary>
        public static object[] Serialized(PhotonView view) => view._lastSent;

        /// <summary>No rooms, nothing pending, a new local player, disconnected, online; the cloud
        /// reachable, the microphone silent; view and user ids from 1.</summary>
        public static void Reset() {
            PhotonNetwork.Reset();
            Reachable = true;
            MicrophoneLevel = 0f;
            PhotonView._lastViewId = 0;
        }

        static Player Remote(Player player) =>
            player?._room != null && !player.IsLocal ? player : throw new ArgumentException("Not a remote player in a room");
    }
}
