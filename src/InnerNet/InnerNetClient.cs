/*
 * Runs a client's UDP session with the game server and keeps a set of network objects in step with
 * it. Each new socket gets a background thread that pushes every received datagram, or null on
 * failure, onto a locked queue. Update empties that queue on the main thread, skips messages from
 * earlier sockets, dispatches by tag in Handle, then sends state for each dirty object. Connecting
 * means sending Hello and waiting for its reply, then sending HostGame or JoinGame; the server's
 * replies drive GameState and the abstract callbacks that a subclass implements. Spawn gives
 * objects net ids and announces them, and Despawn or the loss of their owner removes them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading;
using AmongUs.Data;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace InnerNet
{
    public abstract class InnerNetClient : MonoBehaviour
    {
        /// <summary>
        /// Only carries the number of games in a list response.
        /// </summary>
        public class TotalGameData
        {
            public int TotalGames;
        }

        public NetworkModes NetworkMode;
        public int GameId;
        /// <summary>
        /// -1 means no id has been assigned; DisconnectInternal resets both ids to -1.
        /// </summary>
        public int ClientId = -1;
        public int HostId = -1;
        /// <summary>
        /// Set by Connect. HostAndClient asks the server for a new game; any other mode joins
        /// GameId.
        /// </summary>
        public MatchMakerModes mode;
        public DisconnectReasons LastDisconnectReason;
        public GameStates GameState;
        public List<ClientData> allClients = new List<ClientData>();
        public List<InnerNetObject> allObjects = new List<InnerNetObject>();

        /// <summary>
        /// Shared by the receive threads and the main thread, so every access holds its lock. Each
        /// entry keeps its socket so that stale traffic can be recognised.
        /// </summary>
        private readonly Queue<(UdpClient, byte[])> messages = new Queue<(UdpClient, byte[])>();
        private UdpClient socket;
        private string address;
        private int port;
        private bool connected;
        private bool moddedServer;
        /// <summary>
        /// Pre-incremented in Spawn, so this client's first object gets counter 1.
        /// </summary>
        private int netIdCounter;

        /// <summary>
        /// The ClientId &gt;= 0 test keeps the unconnected state, where both ids are -1, from
        /// counting as host.
        /// </summary>
        public bool AmHost => ClientId >= 0 && HostId == ClientId;
        public bool AmModdedHost => AmHost && moddedServer;
        public bool IsGameStarted => GameState == GameStates.Started;

        protected InnerNetClient()
        {
            // Reports local scene changes to the server while in a game. The `this` test skips a
            // destroyed client, because the handler stays subscribed.
            SceneManager.activeSceneChanged += (from, to) =>
            {
                if (this && GameState != GameStates.NotJoined)
                    Send(Tags.SceneChange, to.name);
            };
        }

        /// <summary>
        /// Only records where the next CoConnect should connect.
        /// </summary>
        public void SetEndpoint(string address, ushort port, bool useDtls)
        {
            this.address = address;
            this.port = port;
        }

        public void Connect(MatchMakerModes mode, string matchmakerToken)
        {
            this.mode = mode;
            StartCoroutine(CoConnectAndEnter(matchmakerToken));
        }

        /// <summary>
        /// Sends HostGame or JoinGame only after the server has answered Hello. If the socket was
        /// closed or replaced first, nothing is sent. The last HostGame field is true in local and
        /// free-play modes.
        /// </summary>
        private IEnumerator CoConnectAndEnter(string matchmakerToken)
        {
            yield return CoConnect(matchmakerToken);
            var options = GameOptionsManager.Instance.CurrentGameOptions;
            if (!connected)
                yield break;
            if (mode == MatchMakerModes.HostAndClient)
                Send(Tags.HostGame, options.MapId, options.NumImpostors, (byte)options.GameMode, (byte)DataManager.Settings.Multiplayer.ChatMode, NetworkMode != NetworkModes.OnlineGame);
            else
                Send(Tags.JoinGame, GameId);
        }

        /// <summary>
        /// Closes any previous socket, which also sends it Disconnect, then opens a new socket with
        /// its own receive thread and sends Hello with the player's name. It then yields every
        /// frame until the reply arrives.
        /// </summary>
        public IEnumerator CoConnect(string matchmakerToken)
        {
            LastDisconnectReason = DisconnectReasons.ExitGame;
            CloseSocket();
            connected = false;
            var s = socket = new UdpClient();
            s.Connect(address, port);
            new Thread(() => Receive(s)) { IsBackground = true }.Start();
            Send(Tags.Hello, matchmakerToken ?? "", DataManager.Player.Customization.Name, EOSManager.Instance.FriendCode, EOSManager.Instance.ProductUserId);
            // Comparing against s rather than null also ends the wait when an error disconnect or
            // a newer CoConnect has replaced this socket.
            while (!connected && socket == s)
                yield return null;
        }

        /// <summary>
        /// Ends once a game is joined or once the socket is closed.
        /// </summary>
        public IEnumerator WaitForConnectionOrFail()
        {
            while (GameState == GameStates.NotJoined && socket != null)
                yield return null;
        }

        private void Receive(UdpClient s)
        {
            // A dead socket reaches the main thread as an empty message.
            byte[] data = null;
            // UdpClient.Receive blocks, and closing the socket makes it throw. The resulting null
            // is queued and ends the thread.
            do
            {
                IPEndPoint from = null;
                try
                {
                    data = s.Receive(ref from);
                }
                catch (Exception)
                {
                    data = null;
                }
                lock (messages)
                    messages.Enqueue((s, data));
            }
            while (data != null);
        }

        /// <summary>
        /// The dynamic call picks the BinaryWriter.Write overload from each value's runtime type:
        /// an int writes 4 bytes, a bool 1 byte and a string a length-prefixed string. Enums are
        /// cast to byte first because no overload takes them.
        /// </summary>
        public static void Write(BinaryWriter w, params object[] values)
        {
            foreach (dynamic value in values)
                w.Write(value);
        }

        private void Send(Tags tag, params object[] values) => Send(tag, w => Write(w, values));

        /// <summary>
        /// Every datagram is the tag byte followed by the payload. With no socket nothing is sent,
        /// and send errors are swallowed.
        /// </summary>
        private void Send(Tags tag, Action<BinaryWriter> write)
        {
            var stream = new MemoryStream();
            var writer = new BinaryWriter(stream);
            writer.Write((byte)tag);
            write(writer);
            try
            {
                socket?.Send(stream.ToArray(), (int)stream.Length);
            }
            catch (SocketException)
            {
            }
        }

        public virtual void Update()
        {
            (UdpClient from, byte[] data) message;
            while (true)
            {
                lock (messages)
                {
                    if (messages.Count == 0)
                        break;
                    message = messages.Dequeue();
                }
                // Skips datagrams from a socket that has since been closed or replaced, including
                // its failure marker, so a reconnect never sees the old session.
                if (message.from != socket)
                    continue;
                try
                {
                    // Null is the receive thread's sign that its socket failed.
                    if (message.data == null)
                    {
                        DisconnectInternal(DisconnectReasons.Error, null);
                        OnDisconnected();
                    }
                    else
                    {
                        Handle(new BinaryReader(new MemoryStream(message.data)));
                    }
                }
                catch (Exception e)
                {
                    // A message that fails to parse or handle is logged, and the rest of the queue
                    // still runs.
                    Debug.LogException(e, this);
                }
            }
            // The ToList snapshot keeps the loop stable while sends happen. The payload is target
            // -1, as Spawn uses, then the net id, then the object's own state; dirty is cleared
            // before sending.
            foreach (var obj in allObjects.Where(o => o && o.dirty).ToList())
            {
                obj.dirty = false;
                Send(Tags.Data, w =>
                {
                    Write(w, -1, obj.NetId);
                    obj.Serialize(w);
                });
            }
        }

        /// <summary>
        /// Reads the tag byte and then that tag's fields in the exact order the server writes them.
        /// Reading one field out of order would misparse everything after it.
        /// </summary>
        private void Handle(BinaryReader r)
        {
            var json = HttpMatchmakerManager.Json;
            switch ((Tags)r.ReadByte())
            {
                case Tags.Hello:
                    // This flag ends CoConnect's wait.
                    connected = true;
                    break;
                case Tags.Disconnect:
                    DisconnectInternal((DisconnectReasons)r.ReadByte(), null);
                    OnDisconnected();
                    break;
                case Tags.GameCreated:
                    GameId = r.ReadInt32();
                    Debug.Log($"Game created: {GameCode.IntToGameName(GameId)} ({GameId})");
                    OnGameCreated(GameCode.IntToGameName(GameId));
                    // The host joins the game it created by id, just as any other client does.
                    Send(Tags.JoinGame, GameId);
                    break;
                case Tags.JoinedGame:
                    // The fields are game id, own id, host id, the server flag, map, impostor
                    // count, mode and a client list prefixed by its count. These values overwrite
                    // the local options.
                    GameId = r.ReadInt32();
                    ClientId = r.ReadInt32();
                    HostId = r.ReadInt32();
                    moddedServer = r.ReadBoolean();
                    var options = GameOptionsManager.Instance.CurrentGameOptions;
                    options.MapId = r.ReadByte();
                    options.NumImpostors = r.ReadInt32();
                    options.GameMode = (GameModes)r.ReadByte();
                    allClients.Clear();
                    for (int n = r.ReadInt32(); n > 0; n--)
                        allClients.Add(ClientData.Read(r));
                    GameState = GameStates.Joined;
                    OnGameJoined(GameCode.IntToGameName(GameId));
                    break;
                case Tags.PlayerJoined:
                    var joined = ClientData.Read(r);
                    allClients.Add(joined);
                    OnPlayerJoined(joined);
                    break;
                case Tags.WaitForHost:
                    OnWaitForHost(GameCode.IntToGameName(r.ReadInt32()));
                    break;
                case Tags.SceneChange:
                    var changed = FindClientById(r.ReadInt32());
                    string scene = r.ReadString();
                    // Scene changes for unknown client ids are ignored.
                    if (changed != null)
                        StartCoroutine(CoOnPlayerChangedScene(changed, scene));
                    break;
                case Tags.AddPlayer:
                    var owner = FindClientById(r.ReadInt32());
                    byte playerId = r.ReadByte();
                    // Allows at most one player per client, and only while GameData exists.
                    // Spawning assigns the new player a net id and announces it.
                    if (owner != null && GameData.Instance && !GameData.Instance.HasPlayer(owner))
                        Spawn(GameData.Instance.AddPlayer(playerId, owner));
                    break;
                case Tags.StartGame:
                    // GameState is set before CoStartGame runs, so the coroutine already sees a
                    // started game.
                    GameState = GameStates.Started;
                    StartCoroutine(CoStartGame());
                    break;
                case Tags.Ready:
                    var ready = FindClientById(r.ReadInt32());
                    if (ready != null)
                        ready.IsReady = true;
                    break;
                case Tags.EndGame:
                    var reason = (GameOverReason)r.ReadByte();
                    bool showAd = r.ReadBoolean();
                    // The grants arrive as three JSON strings, read in the order XP, beans, pods.
                    var xp = JsonSerializer.Deserialize<ProgressionManager.XpGrantResult>(r.ReadString(), json);
                    var beans = JsonSerializer.Deserialize<ProgressionManager.CurrencyGrantResult>(r.ReadString(), json);
                    var pods = JsonSerializer.Deserialize<ProgressionManager.CurrencyGrantResult>(r.ReadString(), json);
                    GameState = GameStates.Ended;
                    OnGameEnd(new EndGameResult(reason, showAd, xp, beans, pods));
                    break;
                case Tags.PlayerLeft:
                    var left = FindClientById(r.ReadInt32());
                    var why = (DisconnectReasons)r.ReadByte();
                    int hostId = r.ReadInt32();
                    // Computed before HostId changes, so OnBecomeHost fires only on the change.
                    // Example: with ClientId 5 and HostId 2, a message naming host 5 flips AmHost
                    // to true. This happens before the leaver is removed and reported, and an
                    // unknown leaver still updates the host.
                    bool becameHost = hostId == ClientId && !AmHost;
                    HostId = hostId;
                    if (becameHost)
                        OnBecomeHost();
                    allClients.Remove(left);
                    if (left != null)
                        OnPlayerLeft(left, why);
                    break;
                case Tags.GameList:
                    var games = JsonSerializer.Deserialize<HttpMatchmakerManager.FindGamesListFilteredResponse>(r.ReadString(), json);
                    // TotalGames is simply the length of the returned list.
                    OnGetGameList(new TotalGameData { TotalGames = games.Games.Length }, games);
                    break;
                case Tags.Spawn:
                    // The fields mirror SendSpawn: target (skipped), type FullName, object name,
                    // net id, owner, flags, then state.
                    r.ReadInt32();
                    var type = Type.GetType(r.ReadString());
                    var obj = (InnerNetObject)new GameObject(r.ReadString()).AddComponent(type);
                    obj.NetId = r.ReadInt32();
                    obj.OwnerId = r.ReadInt32();
                    obj.flags = (SpawnFlags)r.ReadByte();
                    obj.Deserialize(r);
                    AddObject(obj);
                    break;
                case Tags.Data:
                    r.ReadInt32();
                    // Data for an unknown net id is dropped.
                    FindObject(r.ReadInt32())?.Deserialize(r);
                    break;
                case Tags.Despawn:
                    r.ReadInt32();
                    var gone = FindObject(r.ReadInt32());
                    // Removes the object locally without telling the server again.
                    if (gone)
                        Despawned(gone);
                    break;
            }
        }

        private InnerNetObject FindObject(int netId)
        {
            // Destroyed objects are skipped, so a stale id finds nothing.
            return allObjects.Find(o => o && o.NetId == netId);
        }

        private void AddObject(InnerNetObject obj)
        {
            allObjects.Add(obj);
            // Character objects are also linked to their owning client. They become
            // PlayerControl.LocalPlayer when this client owns them.
            if (!obj.flags.HasFlag(SpawnFlags.IsClientCharacter))
                return;
            var owner = FindClientById(obj.OwnerId);
            if (owner != null)
                UpdateCachedClients(owner, (PlayerControl)obj);
            if (obj.OwnerId == ClientId)
                PlayerControl.LocalPlayer = (PlayerControl)obj;
        }

        public ClientData FindClientById(int id)
        {
            return allClients.Find(c => c.Id == id);
        }

        public void UpdateCachedClients(ClientData clientData, PlayerControl character)
        {
            var client = FindClientById(clientData.Id);
            if (client != null)
                client.Character = character;
        }

        public void Spawn(InnerNetObject obj, int ownerId = -2, SpawnFlags flags = SpawnFlags.None)
        {
            // The client id goes in the upper bits and a per-client counter in the low 16 bits.
            // Example: client 3's second object gets (3 << 16) | 2 = 196610. Owner -2 marks an
            // object that no client owns, which RemoveUnownedObjects keeps.
            obj.NetId = (ClientId << 16) | ++netIdCounter;
            obj.OwnerId = ownerId;
            obj.flags = flags;
            AddObject(obj);
            SendSpawn(obj, -1);
        }

        private void SendSpawn(InnerNetObject obj, int target)
        {
            Send(Tags.Spawn, w =>
            {
                Write(w, target, obj.GetType().FullName, obj.gameObject.name, obj.NetId, obj.OwnerId, (byte)obj.flags);
                obj.Serialize(w);
            });
        }

        /// <summary>
        /// Announces every live object again, addressed to the single client clientId.
        /// </summary>
        public void SendInitialData(int clientId)
        {
            foreach (var obj in allObjects.Where(o => o))
                SendSpawn(obj, clientId);
        }

        /// <summary>
        /// Tells the server, then removes the object locally. Remote removals go straight to
        /// Despawned.
        /// </summary>
        public void Despawn(InnerNetObject obj)
        {
            Send(Tags.Despawn, -1, obj.NetId);
            Despawned(obj);
        }

        private void Despawned(InnerNetObject obj)
        {
            allObjects.Remove(obj);
            Destroy(obj.gameObject);
        }

        public void RemoveUnownedObjects()
        {
            // Drops destroyed entries and objects whose owner is no longer in allClients; objects
            // owned by -2 stay.
            foreach (var obj in allObjects.Where(o => !o || (o.OwnerId != -2 && FindClientById(o.OwnerId) == null)).ToList())
                Despawned(obj);
        }

        /// <summary>
        /// Over UDP the list comes back later as a GameList message. Over HTTP the callback
        /// delivers it, and a null response is skipped.
        /// </summary>
        public void RequestGameList()
        {
            if (!ServerManager.Instance.IsHttp)
                Send(Tags.GetGameList);
            else
                StartCoroutine(HttpMatchmakerManager.Instance.CoFindGames(games =>
                {
                    if (games != null)
                        OnGetGameList(new TotalGameData { TotalGames = games.Games.Length }, games);
                }));
        }

        public void SendStartGame() => Send(Tags.StartGame);

        public void SendClientReady() => Send(Tags.Ready);

        public void SendLateRejection(int clientId, DisconnectReasons reason) => Send(Tags.LateRejection, clientId, (byte)reason);

        public void SetActivePodType(string podType) => Send(Tags.SetActivePodType, podType);

        public void SendEndGame(GameOverReason reason)
        {
            // Marks the game ended locally first, which keeps GameManager.Update from sending
            // EndGame again on the next frame.
            GameState = GameStates.Ended;
            Send(Tags.EndGame, (byte)reason, false);
        }

        public void DisconnectInternal(DisconnectReasons reason, string stringReason)
        {
            // The subclass hook runs while ids and lists are still intact. OnDisconnected is not
            // called here; callers call it themselves when needed.
            PreDisconnectInternal();
            CloseSocket();
            LastDisconnectReason = reason;
            ClientId = HostId = -1;
            GameState = GameStates.NotJoined;
            allClients.Clear();
            allObjects.Clear();
        }

        private void CloseSocket()
        {
            // Disconnect goes out before the socket closes. Closing ends the receive thread, and
            // its final null is then ignored because the socket no longer matches.
            Send(Tags.Disconnect);
            socket?.Close();
            socket = null;
        }

        protected abstract void OnGetGameList(TotalGameData totalGames, HttpMatchmakerManager.FindGamesListFilteredResponse gamesResponse);

        protected abstract void OnReportedPlayer(ReportOutcome outcome, int clientId, string playerName, ReportReasons reason);

        protected abstract void OnGameCreated(string gameIdString);

        protected abstract void OnWaitForHost(string gameIdString);

        protected abstract IEnumerator CoStartGame();

        protected abstract void OnBecomeHost();

        protected abstract void OnGameEnd(EndGameResult endGameResult);

        protected abstract void OnPlayerJoined(ClientData data);

        protected abstract void OnGameJoined(string gameIdString);

        protected abstract void OnPlayerLeft(ClientData data, DisconnectReasons reason);

        protected abstract void PreDisconnectInternal();

        protected abstract void OnDisconnected();

        protected abstract IEnumerator CoOnPlayerChangedScene(ClientData client, string currentScene);
    }
}
