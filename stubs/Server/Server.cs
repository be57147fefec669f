// Plain stand-in for the game's server (UDP) and matchmaker (HTTP): keeps games, clients, the host of
// each game, the player ids it gives out and each player's XP/level in memory. Binds 127.0.0.1 only.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using InnerNet;

public class Server
{
    private class Client
    {
        public ClientData Data;
        public IPEndPoint EndPoint;
        public Game Game;
        public string PodType = "";
    }

    private class Game
    {
        public int Id, HostId, Impostors;
        public string HostPuid;
        public bool HostOwnsData, Started, Ended;
        public byte Map, Mode, Chat;
        public List<Client> Clients = new List<Client>();
        public List<Client> Waiting = new List<Client>();
        public Dictionary<int, byte> PlayerIds = new Dictionary<int, byte>();
    }

    private readonly UdpClient udp;
    private readonly HttpListener http = new HttpListener();
    private readonly bool modded;
    private readonly Dictionary<IPEndPoint, Client> clients = new Dictionary<IPEndPoint, Client>();
    private readonly Dictionary<int, Game> games = new Dictionary<int, Game>();
    private readonly Dictionary<string, string> tokens = new Dictionary<string, string>();
    private readonly Dictionary<string, (int Xp, int Level)> progress = new Dictionary<string, (int, int)>();
    private readonly ushort udpPort;
    private int nextClientId = 1;

    public static void Main(string[] args)
    {
        string Arg(string name, string fallback) => args.SkipWhile(a => a != name).Skip(1).FirstOrDefault() ?? fallback;
        new Server(int.Parse(Arg("--udp", "22023")), int.Parse(Arg("--http", "22024")), args.Contains("--modded"));
        Thread.Sleep(Timeout.Infinite);
    }

    public Server(int udpPort, int httpPort, bool modded)
    {
        this.udpPort = (ushort)udpPort;
        this.modded = modded;
        udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, udpPort));
        http.Prefixes.Add($"http://127.0.0.1:{httpPort}/");
        http.Start();
        new Thread(ReceiveLoop) { IsBackground = true }.Start();
        new Thread(HttpLoop) { IsBackground = true }.Start();
        Console.WriteLine($"Server listening: udp 127.0.0.1:{udpPort}, http 127.0.0.1:{httpPort}{(modded ? ", modded" : "")}");
    }

    private void HttpLoop()
    {
        while (true)
        {
            var context = http.GetContext();
            string[] path = context.Request.Url.AbsolutePath.Trim('/').Split('/');
            string puid = context.Request.QueryString["puid"] ?? "";
            object result;
            lock (this)
                result = path[0] == "token" ? tokens.TryGetValue(puid, out var token) ? token : tokens[puid] = Guid.NewGuid().ToString("N")
                    : path[0] == "host" ? new HttpMatchmakerManager.HostServer { Ip = "127.0.0.1", Port = udpPort }
                    : path[0] != "games" ? null
                    : path.Length == 1 ? GameList()
                    : int.TryParse(path[1], out int id) && games.TryGetValue(id, out var game) ? new HttpMatchmakerManager.FindGameByCodeResponse { Game = Listing(game) } : null;
            context.Response.StatusCode = result == null ? 404 : 200;
            context.Response.OutputStream.Write(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(result, HttpMatchmakerManager.Json)));
            context.Response.Close();
        }
    }

    private HttpMatchmakerManager.FindGamesListFilteredResponse GameList() => new HttpMatchmakerManager.FindGamesListFilteredResponse { Games = games.Values.Where(g => !g.Started && !g.Ended && g.Clients.Any(c => c.Data.Id == g.HostId)).Select(Listing).ToArray() };

    private GameListing Listing(Game game) => new GameListing { GameId = game.Id, IPString = "127.0.0.1", Port = udpPort, QuickChat = (QuickChatModes)game.Chat };

    private void ReceiveLoop()
    {
        while (true)
        {
            IPEndPoint from = null;
            try
            {
                byte[] data = udp.Receive(ref from);
                lock (this)
                    Handle(from, new BinaryReader(new MemoryStream(data)), data);
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
            }
        }
    }

    private void Send(Client to, Tags tag, params object[] values)
    {
        var stream = new MemoryStream();
        var writer = new BinaryWriter(stream);
        InnerNetClient.Write(writer, (byte)tag);
        InnerNetClient.Write(writer, values);
        udp.Send(stream.ToArray(), (int)stream.Length, to.EndPoint);
    }

    private void Handle(IPEndPoint from, BinaryReader r, byte[] data)
    {
        var tag = (Tags)r.ReadByte();
        clients.TryGetValue(from, out var c);
        var g = c?.Game;
        bool fromHost = g != null && c.Data.Id == g.HostId;
        switch (tag)
        {
            case Tags.Hello:
                string token = r.ReadString();
                c = new Client { EndPoint = from, Data = new ClientData { Id = nextClientId++, PlayerName = r.ReadString(), FriendCode = r.ReadString(), ProductUserId = r.ReadString() } };
                // A matchmaker token, where one is given, must be one this matchmaker issued.
                if (token != "" && !tokens.ContainsValue(token))
                {
                    Send(c, Tags.Disconnect, (byte)DisconnectReasons.NotAuthorized);
                    break;
                }
                clients[from] = c;
                Send(c, Tags.Hello);
                break;
            case Tags.Disconnect when c != null:
                Leave(c, DisconnectReasons.ExitGame);
                break;
            case Tags.HostGame when c != null:
                var game = new Game { Id = new Random().Next(1, 308915776), HostPuid = c.Data.ProductUserId, Map = r.ReadByte(), Impostors = r.ReadInt32(), Mode = r.ReadByte(), Chat = r.ReadByte(), HostOwnsData = r.ReadBoolean() };
                games[game.Id] = game;
                Send(c, Tags.GameCreated, game.Id);
                break;
            case Tags.JoinGame when c != null:
                if (games.TryGetValue(r.ReadInt32(), out var joined))
                    Join(c, joined);
                else
                    Reject(c, DisconnectReasons.GameNotFound);
                break;
            case Tags.GetGameList when c != null:
                Send(c, Tags.GameList, JsonSerializer.Serialize(GameList(), HttpMatchmakerManager.Json));
                break;
            case Tags.SetActivePodType when c != null:
                c.PodType = r.ReadString();
                break;
            case Tags.SceneChange when g != null:
                string scene = r.ReadString();
                g.Clients.ForEach(o => Send(o, Tags.SceneChange, c.Data.Id, scene));
                // Where the server owns player data it gives each client a player id once and tells the host.
                if (g.HostOwnsData || modded || g.Ended)
                    break;
                if (!g.PlayerIds.TryGetValue(c.Data.Id, out byte playerId))
                    g.PlayerIds[c.Data.Id] = playerId = (byte)Enumerable.Range(0, 256).First(i => !g.PlayerIds.ContainsValue((byte)i));
                Send(g.Clients.Find(o => o.Data.Id == g.HostId), Tags.AddPlayer, c.Data.Id, playerId);
                break;
            case Tags.StartGame when fromHost:
                g.Started = true;
                g.Clients.ForEach(o => Send(o, Tags.StartGame));
                break;
            case Tags.Ready when g != null:
                g.Clients.ForEach(o => Send(o, Tags.Ready, c.Data.Id));
                break;
            case Tags.LateRejection when fromHost:
                int rejected = r.ReadInt32();
                var reason = (DisconnectReasons)r.ReadByte();
                g.Clients.Where(o => o.Data.Id == rejected).ToList().ForEach(o => Reject(o, reason));
                break;
            case Tags.EndGame when fromHost:
                g.Ended = true;
                byte overReason = r.ReadByte();
                bool showAd = r.ReadBoolean();
                g.Clients.ForEach(o => Send(o, Tags.EndGame, new object[] { overReason, showAd }.Concat(Grants(o)).ToArray()));
                break;
            case var relay when relay >= Tags.Spawn && g != null:
                int target = r.ReadInt32();
                g.Clients.Where(o => o != c && (target == -1 || o.Data.Id == target)).ToList().ForEach(o => udp.Send(data, data.Length, o.EndPoint));
                break;
        }
    }

    // Grants: 100 XP a match; a level takes 150 XP plus 50 for each level reached, and what is over it
    // carries on; 10 beans and one pod of the player's active pod type.
    private IEnumerable<object> Grants(Client client)
    {
        var p = progress.GetValueOrDefault(client.Data.ProductUserId);
        var xp = new ProgressionManager.XpGrantResult { OldXpAmount = p.Xp, GrantedXp = 100, OldLevel = p.Level, XpRequiredToLevelUp = 150 + 50 * p.Level };
        p.Xp += 100;
        xp.LevelledUp = p.Xp >= xp.XpRequiredToLevelUp;
        if (xp.LevelledUp)
            p = (p.Xp - xp.XpRequiredToLevelUp, p.Level + 1);
        xp.NewLevel = p.Level;
        xp.XpRequiredToLevelUpNextLevel = 150 + 50 * p.Level;
        progress[client.Data.ProductUserId] = p;
        var beans = new ProgressionManager.CurrencyGrantResult { GrantedPodsWithMultiplierApplied = 10 };
        var pods = new ProgressionManager.CurrencyGrantResult { PodId = client.PodType, GrantedPodsWithMultiplierApplied = 1 };
        return new object[] { xp, beans, pods }.Select(grant => JsonSerializer.Serialize(grant, grant.GetType(), HttpMatchmakerManager.Json));
    }

    // A game whose host left after the match ended keeps the host's place: who joins then waits
    // until that host comes back.
    private void Join(Client c, Game g)
    {
        bool hostHere = g.Clients.Any(o => o.Data.Id == g.HostId);
        if (!hostHere && c.Data.ProductUserId != g.HostPuid)
        {
            g.Waiting.Add(c);
            Send(c, Tags.WaitForHost, g.Id);
            return;
        }
        if (!hostHere)
        {
            g.HostId = c.Data.Id;
            g.Started = g.Ended = false;
        }
        foreach (var joiner in hostHere ? new List<Client> { c } : g.Waiting.Prepend(c).ToList())
        {
            g.Clients.ForEach(o => Send(o, Tags.PlayerJoined, joiner.Data.Id, joiner.Data.PlayerName, joiner.Data.FriendCode, joiner.Data.ProductUserId));
            g.Clients.Add(joiner);
            joiner.Game = g;
            var stream = new MemoryStream();
            var w = new BinaryWriter(stream);
            InnerNetClient.Write(w, g.Id, joiner.Data.Id, g.HostId, modded, g.Map, g.Impostors, g.Mode, g.Clients.Count);
            g.Clients.ForEach(o => o.Data.Write(w));
            Send(joiner, Tags.JoinedGame, stream.ToArray());
        }
        g.Waiting.Clear();
    }

    private void Reject(Client c, DisconnectReasons reason)
    {
        Send(c, Tags.Disconnect, (byte)reason);
        Leave(c, reason);
    }

    private void Leave(Client c, DisconnectReasons reason)
    {
        clients.Remove(c.EndPoint);
        games.Values.ToList().ForEach(o => o.Waiting.Remove(c));
        var g = c.Game;
        if (g == null || !g.Clients.Remove(c))
            return;
        g.PlayerIds.Remove(c.Data.Id);
        if (c.Data.Id == g.HostId && !g.Ended && g.Clients.Count > 0)
        {
            var host = g.Clients.OrderBy(o => o.Data.Id).First();
            g.HostId = host.Data.Id;
            g.HostPuid = host.Data.ProductUserId;
        }
        g.Clients.ForEach(o => Send(o, Tags.PlayerLeft, c.Data.Id, (byte)reason, g.HostId));
        if (g.Clients.Count == 0 && !g.Ended)
            games.Remove(g.Id);
    }
}
