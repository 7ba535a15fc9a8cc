// Stand-in for PUN's serialization of observed components: PhotonStream, PhotonMessageInfo and
// IPunObservable. The local owner of a view writes a stream at PhotonNetwork.SerializationRate; a
// stream from another player (PhotonHost.Serialize) is read by the observed components in order.
using System.Collections.Generic;

namespace Photon.Pun {
    public interface IPunObservable {
        void OnPhotonSerializeView(PhotonStream stream, PhotonMessageInfo info);
    }

    /// <summary>Nothing reads it here.</summary>
    public struct PhotonMessageInfo { }

    public class PhotonStream {
        readonly List<object> _data;
        int _read;

        internal PhotonStream(bool write, object[] incoming) {
            IsWriting = write;
            _data = new List<object>(incoming ?? new object[0]);
        }

        public bool IsWriting { get; }
        public bool IsReading => !IsWriting;

        public void SendNext(object obj) => _data.Add(obj);

        /// <summary>The values in the order they were sent; reading past the end throws.</summary>
        public object ReceiveNext() => _data[_read++];

        internal object[] ToArray() => _data.ToArray();
    }
}
