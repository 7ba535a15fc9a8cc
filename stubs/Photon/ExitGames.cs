// Stand-in for ExitGames.Client.Photon, Photon's transport library: its Hashtable and the protocols.
using System.Collections.Generic;

namespace ExitGames.Client.Photon {
    public enum ConnectionProtocol { Udp, Tcp, WebSocket, WebSocketSecure }

    /// <summary>Reading a missing key gives null.</summary>
    public class Hashtable : Dictionary<object, object> {
        public new object this[object key] {
            get => TryGetValue(key, out var value) ? value : null;
            set => base[key] = value;
        }

        internal void Merge(Hashtable changes) {
            foreach (var (key, value) in changes ?? new Hashtable()) {
                if (value == null) {
                    Remove(key);
                }
                else {
                    base[key] = value;
                }
            }
        }
    }
}
