// Stand-in for Photon's transport types (ExitGames.Client.Photon): the Hashtable that events and
// properties travel in, send options, received events and operation responses.
using System.Collections.Generic;

namespace ExitGames.Client.Photon
{
    /// <summary>A missing key reads as null, as Photon's Hashtable does.</summary>
    public class Hashtable : Dictionary<object, object>
    {
        public Hashtable() { }
        public Hashtable(int capacity) : base(capacity) { }
        public new object this[object key]
        {
            get => TryGetValue(key, out var v) ? v : null;
            set => base[key] = value;
        }
        public Hashtable Clone()
        {
            var h = new Hashtable();
            foreach (var kv in this) h[kv.Key] = kv.Value;
            return h;
        }
    }

    public struct SendOptions
    {
        /// <summary>
        /// Only the reliability flag is kept here. Photon's SendOptions also carries the delivery
        /// mode, the channel and the encryption flag.
        /// </summary>
        public bool Reliability;
        public static readonly SendOptions SendReliable = new SendOptions { Reliability = true };
        public static readonly SendOptions SendUnreliable = new SendOptions { Reliability = false };
    }

    public enum ConnectionProtocol : byte { Udp = 0, Tcp = 1, WebSocket = 4, WebSocketSecure = 5 }

    public class PhotonPeer
    {
        public ConnectionProtocol UsedProtocol { get; set; } = ConnectionProtocol.Udp;
    }

    public class EventData
    {
        public byte Code;
        public int Sender;
        public object CustomData;
        public readonly Dictionary<byte, object> Parameters = new Dictionary<byte, object>();
    }

    public class OperationResponse
    {
        public byte OperationCode;
        public short ReturnCode;
        public string DebugMessage;
        public Dictionary<byte, object> Parameters = new Dictionary<byte, object>();
        public object this[byte parameterCode]
        {
            get => Parameters.TryGetValue(parameterCode, out var v) ? v : null;
            set => Parameters[parameterCode] = value;
        }
    }
}
