/*
 * Integration tests that drive the client through Program.Boot and Program.Command, with two
 * Server instances and raw Peer sockets playing the other side of the game protocol. Nothing
 * advances by itself: every wait goes through Engine.RunUntil, which pumps engine frames
 * (next-frame callbacks, Update calls, coroutine steps) until a condition holds or a timeout
 * passes. Each test boots a fresh client, and Dispose disconnects it, resets the engine and
 * restores default game options, so static state does not carry over between tests. Parallel runs
 * are switched off for the assembly because tests share that static state and fixed local ports.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using AmongUs.Data;
using AmongUs.Data.Player;
using InnerNet;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// A raw UDP peer that speaks the game's protocol; waiting for a message runs the engine's frames.
public class Peer : IDisposable
{
    /// <summary>
    /// Connected once to a single loopback port, so Receive only ever returns that server's
    /// datagrams.
    /// </summary>
    private readonly UdpClient udp = new UdpClient();

    public Peer(int port = 24023, string puid = null)
    {
        udp.Connect("127.0.0.1", port);
        // A new GUID per peer makes each one a distinct player; passing the same puid lets a later
        // peer come back as the same player, as WaitForHostUntilItComesBack does with "host".
        Send(Tags.Hello, "", "Raw", "raw#1", puid ?? Guid.NewGuid().ToString());
        Expect(Tags.Hello);
    }

    public void Send(Tags tag, params object[] values)
    {
        var stream = new MemoryStream();
        // The tag byte is prepended and the whole array is encoded by the client's own
        // InnerNetClient.Write, so peer and client serialize values the same way.
        InnerNetClient.Write(new BinaryWriter(stream), new object[] { (byte)tag }.Concat(values).ToArray());
        udp.Send(stream.ToArray(), (int)stream.Length);
    }

    /// <summary>
    /// Messages with other tags are read and thrown away until the wanted one arrives; each wait
    /// pumps frames for up to 20 s so the in-process client keeps running, and a timeout fails the
    /// test. The returned reader is positioned just after the tag byte.
    /// </summary>
    public BinaryReader Expect(Tags tag)
    {
        IPEndPoint from = null;
        BinaryReader reader;
        do
        {
            Assert.True(Engine.RunUntil(() => udp.Available > 0, 20));
            reader = new BinaryReader(new MemoryStream(udp.Receive(ref from)));
        }
        while ((Tags)reader.ReadByte() != tag);
        return reader;
    }

    public int Host(QuickChatModes chat = QuickChatModes.FreeChatOrQuickChat)
    {
        Send(Tags.HostGame, (byte)0, 1, (byte)0, (byte)chat, false);
        // GameCreated carries the new game's id first; the peer then joins its own game with no
        // scene change, so it never asks for a character.
        int id = Expect(Tags.GameCreated).ReadInt32();
        Join(id, null);
        return id;
    }

    public void Join(int gameId, string scene = "OnlineGame")
    {
        Send(Tags.JoinGame, gameId);
        Expect(Tags.JoinedGame);
        // A null scene leaves the peer joined but without a scene change, which tests use to get a
        // player that has no character.
        if (scene != null)
            Send(Tags.SceneChange, scene);
    }

    public void Dispose()
    {
        // Disconnect is sent before the socket closes so the server learns the peer left, which
        // tests that wait for the client count to drop rely on.
        Send(Tags.Disconnect);
        udp.Dispose();
    }
}

public class ClientTests : IDisposable
{
    private static readonly Server Online = new Server(24023, 24024, false);
    private static readonly Server Modded = new Server(24033, 24034, true);
    /// <summary>
    /// xUnit makes a new instance for every test, so each test gets its own temporary data
    /// directory.
    /// </summary>
    private readonly string data = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
    private AmongUsClient client;

    /// <summary>
    /// An explicit static constructor stops the type being marked beforefieldinit, so Online and
    /// Modded are created when the first test instance is built; otherwise, since no test reads
    /// those fields, the servers might never start.
    /// </summary>
    static ClientTests()
    {
    }

    private void Boot(params string[] args)
    {
        // Disposing first lets a test boot twice, as JoinListedGameOnlyWithToken does, and tears
        // down the earlier client and engine state.
        Dispose();
        // Caller arguments come ahead of the fixed defaults for name, data directory and ports.
        client = Program.Boot(args.Concat(new[] { "--name", "P1", "--data", data, "--udp", "24023", "--http", "24024", "--discover", "24025" }).ToArray());
    }

    private void Run(string command) => Program.Command(client, command);

    private static void Until(Func<bool> condition, double seconds = 10) => Assert.True(Engine.RunUntil(condition, seconds));

    private static string Scene => SceneManager.GetActiveScene().name;

    public void Dispose()
    {
        // The client may be null or already destroyed, in which case disconnecting is skipped.
        if (client)
            client.DisconnectInternal(DisconnectReasons.ExitGame, null);
        Engine.Reset();
        GameOptionsManager.Instance.CurrentGameOptions = new GameOptions();
    }

    private void Create()
    {
        Run("create");
        // Waiting for Data as well as LocalPlayer ensures the player's info has been spawned, not
        // just the character.
        Until(() => PlayerControl.LocalPlayer && PlayerControl.LocalPlayer.Data != null);
    }

    private void PlayMatch()
    {
        Create();
        Run("start");
        Until(() => Scene == "EndGame");
    }

    // The client joined to a raw host that made its player.
    private Peer JoinRawHostWithPlayer()
    {
        var host = new Peer();
        Run("join " + host.Host());
        Until(() => GameData.Instance);
        // The raw host spawns a NetworkedPlayerInfo and then a PlayerControl owned by
        // client.ClientId and flagged as the client's character, giving the client a local player
        // without a real host behind it.
        host.Send(Tags.Spawn, -1, "NetworkedPlayerInfo", "info", 1, -2, (byte)0, (byte)0, client.ClientId, "P1", 0, (byte)0, (byte)0);
        host.Send(Tags.Spawn, -1, "PlayerControl", "player", 2, client.ClientId, (byte)SpawnFlags.IsClientCharacter, (byte)0);
        Until(() => PlayerControl.LocalPlayer && PlayerControl.LocalPlayer.Data != null);
        return host;
    }

    // A raw peer in the game the client hosts: why the server disconnects it after the command.
    private DisconnectReasons PeerRejectedAfter(string command, string scene)
    {
        Boot();
        Create();
        using var peer = new Peer();
        // With scene null the peer stays without a character, which is the case the kick test
        // needs.
        peer.Join(client.GameId, scene);
        // Two entries mean the host and the raw peer are both known before the command runs.
        Until(() => client.allClients.Count == 2);
        Run(command);
        return (DisconnectReasons)peer.Expect(Tags.Disconnect).ReadByte();
    }

    [Fact]
    public void OneClientSurvivesSceneLoadsAndEachChangeCleansUp()
    {
        Boot();
        var second = new GameObject().AddComponent<AmongUsClient>();
        var log = new StringWriter();
        var console = Console.Out;
        // Stub Debug output goes to Console, so redirecting it captures the scene-change message
        // logged during the load; it is restored before the asserts.
        Console.SetOut(log);
        SceneManager.LoadScene("OnlineGame");
        Console.SetOut(console);
        // The extra client added after boot must be gone after the load, while the booted one
        // survives and stays Instance.
        Assert.False(second);
        Assert.True(client);
        Assert.Same(client, AmongUsClient.Instance);
        Assert.Contains("Scene change detected", log.ToString());
    }

    [Fact]
    public void CheckOnlinePermissions()
    {
        Boot();
        var ban = DataManager.Player.Ban;
        bool Check()
        {
            bool ok = false;
            client.CheckOnlinePermissions(() => ok = true, null, null);
            return ok;
        }
        Assert.True(Check());
        EOSManager.Instance.HasOnlineAccount = false;
        Assert.False(Check());
        Assert.Equal("Disconnected: NotAuthorized", DisconnectPopup.Instance.Text);
        EOSManager.Instance.HasOnlineAccount = true;
        ban.PreviousGameStartDate = DateTime.UtcNow;
        // A recent game start together with points at BanThreshold must block.
        ban.BanPoints = BanData.BanThreshold;
        Assert.False(Check());
        Assert.Equal("Disconnected: IntentionalLeaving", DisconnectPopup.Instance.Text);
        // Just under the threshold the check passes again, so the threshold itself is the first
        // blocked value.
        ban.BanPoints -= 0.1f;
        Assert.True(Check());
    }

    [Fact]
    public void HostOnlineGameWithServerGivenPlayerId()
    {
        Boot();
        Create();
        Assert.Equal("OnlineGame", Scene);
        Assert.True(client.AmHost && !client.AmModdedHost);
        Assert.Equal(0, PlayerControl.LocalPlayer.PlayerId);
    }

    [Fact]
    public void JoinByCodeOrBackToEnterCode()
    {
        Boot();
        // No game has id 1, so the client falls back to the enter-code menu and stays in MainMenu.
        Run("join 1");
        Until(() => client.MenuTarget == AmongUsClient.MainMenuTarget.EnterCodeMenu);
        Assert.Equal("MainMenu", Scene);
        using var host = new Peer();
        Run("join " + host.Host());
        Until(() => client.GameState == GameStates.Joined);
        Assert.Equal("OnlineGame", Scene);
        Assert.False(client.AmHost);
    }

    [Fact]
    public void JoinListedGameOnlyWithToken()
    {
        using var host = new Peer();
        int id = host.Host();
        // HTTP on port 1 leaves no matchmaker reachable, so the listed-game join cannot get a
        // token and must leave the client untouched.
        Boot("--http", "1");
        Run($"public {id} 127.0.0.1 24023");
        // RunUntil with a condition that is never met simply pumps frames for one second; its
        // false result is ignored.
        Engine.RunUntil(() => false, 1);
        Assert.Equal(GameStates.NotJoined, client.GameState);
        Assert.Equal(AmongUsClient.MainMenuTarget.None, client.MenuTarget);
        Boot();
        Run($"public {id} 127.0.0.1 24023");
        Until(() => client.GameState == GameStates.Joined);
    }

    [Fact]
    public void FindGameInfoThenJoinWithItsChatMode()
    {
        using var host = new Peer();
        int id = host.Host(QuickChatModes.QuickChatOnly);
        Boot();
        HttpMatchmakerManager.FindGameByCodeResponse found = null;
        client.StartCoroutine(client.CoFindGameInfoFromCode(id, (response, token) => found = response));
        Until(() => found != null);
        Assert.Equal(QuickChatModes.QuickChatOnly, found.Game.QuickChat);
        Run("infojoin " + id);
        Until(() => client.GameState == GameStates.Joined);
        // Joining through the game info must carry the host's QuickChatOnly mode into the local
        // settings.
        Assert.Equal(QuickChatModes.QuickChatOnly, DataManager.Settings.Multiplayer.ChatMode);
    }

    [Fact]
    public void GameBrowserListsOpenGames()
    {
        using var host = new Peer();
        int id = host.Host();
        Boot();
        Run("find");
        Until(() => UnityEngine.Object.FindObjectOfType<FindAGameManager>()?.Games.Any(g => g.GameId == id) == true);
        Assert.Equal("FindAGame", Scene);
    }

    [Fact]
    public void UdpOnlyServer()
    {
        using var host = new Peer();
        int id = host.Host();
        // With HTTP off, the game list and joins by code still have to work over UDP alone.
        Boot("--no-http");
        Run("find");
        Until(() => UnityEngine.Object.FindObjectOfType<FindAGameManager>()?.Games.Any(g => g.GameId == id) == true);
        // Joining the nonexistent id 1 here returns to the online menu rather than the enter-code
        // menu.
        Run("join 1");
        Until(() => client.MenuTarget == AmongUsClient.MainMenuTarget.OnlineMenu && Scene == "MainMenu");
        Run("join " + id);
        Until(() => client.GameState == GameStates.Joined);
        Run("exit");
        Create();
    }

    [Fact]
    public void StartAsHostSpawnsShipRolesTasksAndBanPoint()
    {
        Boot("--flip-skeld");
        Create();
        Run("start");
        Until(() => ShipStatus.Instance && PlayerControl.LocalPlayer.Data.Role != null);
        // The --flip-skeld option makes the ship come up as Dleks.
        Assert.Equal("Dleks", ShipStatus.Instance.name);
        Assert.Equal(3, PlayerControl.LocalPlayer.myTasks.Count);
        Assert.Equal(1.75f, PlayerControl.LocalPlayer.transform.position.x, 3);
        // Starting a match writes one ban point to the saved player file.
        Assert.Contains("\"BanPoints\": 1", File.ReadAllText(PlayerData.FilePath));
    }

    [Fact]
    public void StartAsClientWithRealHost()
    {
        string dir = Path.GetDirectoryName(typeof(Program).Assembly.Location);
        // A second client process gets its own data directory (data + "host") and the same ports,
        // and acts as a real host driven through its standard input.
        var start = new ProcessStartInfo("dotnet", $"{dir}/Example.dll --name Host --data {data}host --udp 24023 --http 24024") { RedirectStandardInput = true, RedirectStandardOutput = true };
        using var host = Process.Start(start);
        host.StandardInput.WriteLine("create");
        string line;
        while (!(line = host.StandardOutput.ReadLine()).StartsWith("Game created"))
        {
        }
        Boot();
        // The game id is read from between parentheses in the host's output; for "Game created
        // (12345)", Split('(', ')')[1] gives "12345".
        Run("join " + line.Split('(', ')')[1]);
        Until(() => PlayerControl.LocalPlayer && PlayerControl.LocalPlayer.Data != null);
        host.StandardInput.WriteLine("start");
        Until(() => ShipStatus.Instance && PlayerControl.LocalPlayer.myTasks.Count == 3);
        Assert.NotNull(PlayerControl.LocalPlayer.Data.Role);
        Until(() => Scene == "EndGame");
        Assert.Equal(GameOverReason.ImpostorsWin, EndGameResult.CachedGameOverReason);
        host.Kill();
    }

    /// <summary>
    /// A raw peer that joined with a scene but never finishes loading is dropped with ClientTimeout
    /// once the host starts.
    /// </summary>
    [Fact]
    public void HostRejectsClientThatIsNotReady() => Assert.Equal(DisconnectReasons.ClientTimeout, PeerRejectedAfter("start", "OnlineGame"));

    [Fact]
    public void ClientWithoutShipExitsWithError()
    {
        Boot();
        using var host = JoinRawHostWithPlayer();
        host.Send(Tags.StartGame);
        // The 25 s limit leaves room for the client to give up on a ship that never arrives and
        // return to MainMenu.
        Until(() => client.LastDisconnectReason == DisconnectReasons.Error && Scene == "MainMenu", 25);
    }

    [Fact]
    public void RejectedByHostLeavesTheGame()
    {
        Boot();
        using var host = JoinRawHostWithPlayer();
        host.Send(Tags.LateRejection, client.ClientId, (byte)DisconnectReasons.Error);
        Until(() => Scene == "MainMenu");
        Assert.Equal(DisconnectReasons.Error, client.LastDisconnectReason);
        Assert.Null(UnityEngine.Object.FindObjectOfType<NetworkedPlayerInfo>());
    }

    [Fact]
    public void EndOfMatchBookkeepingWithAndWithoutLevelUp()
    {
        Boot();
        PlayMatch();
        var stats = DataManager.Player.Stats;
        // After one match: 100 XP, level 0, 150 needed for the next level.
        Assert.Equal((100, 0, 150), (stats.Xp, stats.Level, stats.XpForNextLevel));
        Assert.Equal(GameOverReason.CrewmatesWin, EndGameResult.CachedGameOverReason);
        Assert.Equal("P1", Assert.Single(EndGameResult.CachedWinners).PlayerName);
        Assert.Equal("P1", EndGameResult.CachedLocalPlayer.PlayerName);
        Assert.Equal(-0.5f, DataManager.Player.Ban.BanPoints);
        Run("exit");
        PlayMatch();
        // The second match levels up: XP goes from 100 to 50 while the level goes from 0 to 1 and
        // the next threshold rises from 150 to 200.
        Assert.Equal((50, 1, 200), (stats.Xp, stats.Level, stats.XpForNextLevel));
        Assert.Equal(20, InventoryManager.Instance.UnusedBeans);
        Assert.Equal(2, InventoryManager.Instance.Pods["standard_pod"]);
    }

    [Fact]
    public void ExitSavesAndReturnsToOnlineMenu()
    {
        Boot();
        Create();
        Run("exit");
        Assert.Equal((-1, GameStates.NotJoined, "MainMenu"), (client.ClientId, client.GameState, Scene));
        Assert.Equal(AmongUsClient.MainMenuTarget.OnlineMenu, client.MenuTarget);
        Assert.True(File.Exists(PlayerData.FilePath));
    }

    [Fact]
    public void HostMakesJoinerOnceAndCleansUpWhenItLeaves()
    {
        Boot();
        Create();
        var peer = new Peer();
        peer.Join(client.GameId);
        // The scene change is sent a second time on purpose; the single-PlayerControl assertion
        // below shows the duplicate gives no second character.
        peer.Send(Tags.SceneChange, "OnlineGame");
        Until(() => client.allClients.All(c => c.Character));
        // Extra frames give any duplicate spawn time to appear before counting.
        Engine.RunUntil(() => false, 0.5);
        var character = client.allClients.Last().Character;
        Assert.Single(client.allObjects.OfType<PlayerControl>(), p => p.OwnerId == client.allClients.Last().Id);
        peer.Dispose();
        Until(() => client.allClients.Count == 1);
        // Once the peer leaves, its character must be destroyed and recorded once in the lobby's
        // Left list.
        Assert.False(character);
        Assert.Single(GameStartManager.Instance.Left);
    }

    [Fact]
    public void ModdedHostGivesIdsAndRejectsAFullRoom()
    {
        Boot("--udp", "24033", "--http", "24034");
        Create();
        Assert.True(client.AmModdedHost);
        // One peer per player color plus the hosting client is one more than the room holds, so
        // the last peer to join is refused with GameFull.
        var peers = Enumerable.Range(0, Palette.PlayerColors.Length).Select(i => new Peer(24033)).ToList();
        peers.ForEach(p => p.Join(client.GameId));
        Assert.Equal(DisconnectReasons.GameFull, (DisconnectReasons)peers.Last().Expect(Tags.Disconnect).ReadByte());
        // The player count equals the color count: the host plus every peer except the refused
        // last one.
        Assert.Equal(Palette.PlayerColors.Length, GameData.Instance.PlayerCount);
        peers.ForEach(p => p.Dispose());
    }

    [Fact]
    public void ClientBecomesHostMakesItsPlayerAndStarts()
    {
        Boot();
        var host = new Peer();
        Run("join " + host.Host());
        Until(() => GameData.Instance);
        // The raw host leaves before the client has a player, so the client must take over hosting
        // and create its own player.
        host.Dispose();
        Until(() => client.AmHost && PlayerControl.LocalPlayer);
        Run("start");
        Until(() => Scene == "EndGame");
    }

    [Fact]
    public void WaitForHostUntilItComesBack()
    {
        var host = new Peer(puid: "host");
        int id = host.Host();
        // The host starts and ends a game and then leaves under puid "host", so a client joining
        // afterwards has to wait for that same host to return.
        host.Send(Tags.StartGame);
        host.Send(Tags.EndGame, (byte)0, false);
        host.Expect(Tags.EndGame);
        host.Dispose();
        Boot();
        // The popup is captured before joining so its IsShown state can be checked as the host
        // comes back.
        var popup = WaitForHostPopup.Instance;
        Run("join " + id);
        Until(() => popup.IsShown);
        using var back = new Peer(puid: "host");
        back.Join(id);
        Until(() => client.GameState == GameStates.Joined);
        Assert.False(popup.IsShown);
    }

    [Fact]
    public void KickRejectsPlayersWithoutCharacter() => Assert.Equal(DisconnectReasons.Error, PeerRejectedAfter("kick", null));

    [Fact]
    public void FreeplayPutsPlayerAtTutorialStart()
    {
        Boot();
        Run("freeplay");
        Until(() => PlayerControl.LocalPlayer && Scene == "Tutorial");
        Assert.Equal("Skeld", ShipStatus.Instance.name);
        // Vector2.ToString formats two decimals, so this checks the tutorial start position to
        // hundredths.
        Assert.Equal("(-1.90, 3.25)", PlayerControl.LocalPlayer.transform.position.ToString());
        Run("exit");
        Assert.Equal(AmongUsClient.MainMenuTarget.None, client.MenuTarget);
    }

    [Fact]
    public void LocalGameBroadcastsUntilStart()
    {
        // Listens on the port passed to the client as --discover, where the local game is
        // announced.
        using var listener = new UdpClient(new IPEndPoint(IPAddress.Loopback, 24025));
        string last = null;
        bool Heard()
        {
            IPEndPoint from = null;
            // Drains every pending datagram and keeps only the newest, so last reflects the
            // current announcement.
            while (listener.Available > 0)
                last = Encoding.UTF8.GetString(listener.Receive(ref from));
            return last != null;
        }
        Boot();
        Run("local");
        // The broadcast shows the host name, an open state and the player count, which rises from
        // 1 to 2 once the peer joins.
        Until(() => Heard() && last == "P1~Open~1~");
        using var peer = new Peer();
        peer.Join(client.GameId);
        Until(() => Heard() && last == "P1~Open~2~");
        Run("start");
        // After start, old broadcasts are drained for 1.5 s and last is cleared; the next 1.5 s
        // must bring no new datagram.
        Engine.RunUntil(() => false, 1.5);
        last = null;
        Engine.RunUntil(Heard, 1.5);
        Assert.Null(last);
    }
}
