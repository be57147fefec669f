/*
 * Holds the basic networking pieces: a base for network objects, per-client identity data, a
 * game-code formatter and a LAN announcer. SetDirty only raises a flag, and the base Serialize and
 * Deserialize do nothing, so each subclass decides entirely what goes on the wire. ClientData
 * reads back exactly what it writes, in one fixed field order. The announcer owns a single UDP
 * socket: StartAsServer replaces it and starts a repeating broadcast, and StopServer ends both.
 */
using System.Collections;
using System.IO;
using System.Net.Sockets;
using System.Text;
using UnityEngine;

namespace InnerNet
{
    public class InnerNetObject : MonoBehaviour
    {
        public int NetId;
        public int OwnerId;
        internal SpawnFlags flags;
        internal bool dirty;

        public void SetDirty() => dirty = true;

        public virtual void Serialize(BinaryWriter writer)
        {
        }

        public virtual void Deserialize(BinaryReader reader)
        {
        }
    }

    public class ClientData
    {
        public int Id;
        public string PlayerName;
        public string FriendCode;
        public string ProductUserId;
        public bool IsReady;
        public bool InScene;
        public bool IsBeingCreated;
        public PlayerControl Character;

        /// <summary>
        /// Reads the four fields in exactly the order Write emits them; IsReady, InScene,
        /// IsBeingCreated and Character are not on the wire and start at their defaults.
        /// </summary>
        public static ClientData Read(BinaryReader reader) => new ClientData { Id = reader.ReadInt32(), PlayerName = reader.ReadString(), FriendCode = reader.ReadString(), ProductUserId = reader.ReadString() };

        public void Write(BinaryWriter writer)
        {
            // BinaryWriter throws on a null string, so PlayerName, FriendCode and ProductUserId
            // must all be set before writing.
            writer.Write(Id);
            writer.Write(PlayerName);
            writer.Write(FriendCode);
            writer.Write(ProductUserId);
        }
    }

    public static class GameCode
    {
        public static string IntToGameName(int gameId)
        {
            var name = new StringBuilder();
            // Emits the id in base 26, least significant digit first: 27 gives B, B, then four A,
            // so "BBAAAA". Only six digits are written, so ids of 26^6 = 308915776 and above lose
            // their high digits; a negative id is first reinterpreted as uint.
            for (uint v = (uint)gameId, i = 0; i < 6; i++, v /= 26)
                name.Append((char)('A' + v % 26));
            return name.ToString();
        }
    }

    public class InnerDiscover : DestroyableSingleton<InnerDiscover>
    {
        public float Interval = 1f;
        public string Address = "255.255.255.255";
        public int Port = 47777;
        private UdpClient socket;

        public void StartAsServer(string text)
        {
            // Stopping first leaves at most one broadcast loop and one open socket.
            StopServer();
            socket = new UdpClient { EnableBroadcast = true };
            StartCoroutine(CoBroadcast(Encoding.UTF8.GetBytes(text)));
        }

        private IEnumerator CoBroadcast(byte[] data)
        {
            while (true)
            {
                socket.Send(data, data.Length, Address, Port);
                // Waits in real time, so Time.timeScale does not stretch or shrink the interval.
                for (float next = Time.realtimeSinceStartup + Interval; Time.realtimeSinceStartup < next;)
                    yield return null;
            }
        }

        public void StopServer()
        {
            StopAllCoroutines();
            socket?.Close();
            socket = null;
        }
    }
}
