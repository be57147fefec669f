// The start: does the engine's part (boot, frames, scenes) and takes typed menu commands.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using AmongUs.Data;
using Assets.CoreScripts;
using InnerNet;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

public static class Program
{
    // Scenes have no files: these are the objects each scene holds.
    private static readonly Dictionary<string, Type[]> SceneObjects = new Dictionary<string, Type[]>
    {
        ["MainMenu"] = new[] { typeof(WaitForHostPopup) },
        ["EndGame"] = new[] { typeof(WaitForHostPopup) },
        ["OnlineGame"] = new[] { typeof(GameStartManager), typeof(LobbyInfoPane) },
        ["Tutorial"] = new[] { typeof(TutorialManager) },
        ["FindAGame"] = new[] { typeof(FindAGameManager) },
    };

    public static AmongUsClient Boot(params string[] args)
    {
        // Returns the token that follows the first occurrence of name, or fallback when name is
        // missing or comes last. With args "--name Red --udp", Arg("--name", "Player") gives "Red"
        // and Arg("--udp", "22023") gives "22023".
        string Arg(string name, string fallback) => args.SkipWhile(a => a != name).Skip(1).FirstOrDefault() ?? fallback;
        Engine.Start(typeof(AmongUsClient).Assembly);
        // The path must be set before DataManager.Player is read, because that getter reloads
        // whenever PlayerData.FilePath changes. Setting the name first would lose it on that
        // reload.
        Application.persistentDataPath = Arg("--data", "data");
        DataManager.Player.Customization.Name = Arg("--name", "Player");
        AprilFoolsMode.FlipSkeld = args.Contains("--flip-skeld");
        // Each scene change logs the name and creates a root object named after the new scene,
        // holding that scene's components. A scene that is not listed gets an empty object.
        SceneManager.activeSceneChanged += (from, to) =>
        {
            Console.WriteLine("Scene: " + to.name);
            var scene = new GameObject(to.name);
            foreach (var type in SceneObjects.GetValueOrDefault(to.name, Type.EmptyTypes))
                scene.AddComponent(type);
        };

        var boot = new GameObject("Boot");
        // DontDestroyOnLoad keeps these managers alive across every LoadScene call.
        Object.DontDestroyOnLoad(boot);
        // Components whose classes derive from DestroyableSingleton claim the instance slot in
        // Awake, so later Instance lookups resolve to this persistent object.
        foreach (var type in new[] { typeof(EOSManager), typeof(DiscordManager), typeof(ServerManager), typeof(HttpMatchmakerManager), typeof(InnerDiscover), typeof(InventoryManager), typeof(PlayerStorageManager), typeof(CosmicubeManager), typeof(FriendsListManager), typeof(LoadingBarManager), typeof(UnityTelemetry), typeof(DebugAnalytics) })
            boot.AddComponent(type);
        var server = boot.GetComponent<ServerManager>();
        // The endpoints point at the loopback address. --udp, --http and --discover override the
        // default ports, and --no-http clears IsHttp, so RequestGameList asks the game server over
        // UDP.
        server.UdpNetPort = ushort.Parse(Arg("--udp", "22023"));
        server.MatchmakerUrl = $"http://127.0.0.1:{Arg("--http", "22024")}/";
        server.IsHttp = !args.Contains("--no-http");
        boot.GetComponent<InnerDiscover>().Address = "127.0.0.1";
        boot.GetComponent<InnerDiscover>().Port = int.Parse(Arg("--discover", "47777"));

        var client = boot.AddComponent<AmongUsClient>();
        client.MainMenuScene = "MainMenu";
        client.OnlineScene = "OnlineGame";
        client.GameDataPrefab = Prefab<GameData>("GameData");
        client.VoteBanPrefab = Prefab<VoteBanSystem>("VoteBan");
        client.PlayerPrefab = Prefab<PlayerControl>("Player");
        // One ship prefab per MapNames entry in enum order, so a map id indexes this list; the
        // tutorial uses index 0.
        client.ShipPrefabs = Constants.MapNames.Select(map => new AssetReference(Prefab<ShipStatus>(map).gameObject)).ToList();
        client.TutorialMapId = (int)MapNames.Skeld;
        SceneManager.LoadScene("MainMenu");
        return client;
    }

    /// <summary>
    /// Creates an inactive GameObject named name that survives scene loads, adds a new T to it and
    /// returns that component.
    /// </summary>
    private static T Prefab<T>(string name) where T : Component
    {
        var prefab = new GameObject(name);
        prefab.SetActive(false);
        Object.DontDestroyOnLoad(prefab);
        return prefab.AddComponent<T>();
    }

    // Each command is the call a menu makes.
    private static readonly Dictionary<string, Action<AmongUsClient, string[]>> Commands = new Dictionary<string, Action<AmongUsClient, string[]>>
    {
        ["create"] = (c, a) => c.StartCoroutine(c.CoCreateOnlineGame()),
        ["join"] = (c, a) => c.StartCoroutine(c.CoJoinOnlineGameFromCode(int.Parse(a[1]), true)),
        ["info"] = (c, a) => c.StartCoroutine(c.CoFindGameInfoFromCode(int.Parse(a[1]), (r, t) => Console.WriteLine(r == null ? "No such game" : $"Game {r.Game.GameId} at {r.Game.IPString}:{r.Game.Port}, {r.Game.QuickChat}"))),
        ["infojoin"] = (c, a) => c.StartCoroutine(c.CoFindGameInfoFromCodeAndJoin(int.Parse(a[1]))),
        ["public"] = (c, a) => c.StartCoroutine(c.CoJoinOnlinePublicGame(int.Parse(a[1]), a[2], ushort.Parse(a[3]))),
        ["find"] = (c, a) => c.StartCoroutine(c.CoFindGame()),
        ["local"] = (c, a) => Host(c, NetworkModes.LocalGame, "OnlineGame"),
        ["freeplay"] = (c, a) => Host(c, NetworkModes.FreePlay, "Tutorial"),
        ["start"] = (c, a) => c.StartGame(),
        ["kick"] = (c, a) => c.KickNotJoinedPlayers(),
        ["check"] = (c, a) => c.CheckOnlinePermissions(() => Console.WriteLine("Online permissions: success"), null, null),
        ["exit"] = (c, a) => c.ExitGame(DisconnectReasons.ExitGame),
        ["status"] = (c, a) => Status(c),
        ["quit"] = (c, a) =>
        {
            // Disconnecting also sends Disconnect to the server before the socket closes; only
            // then does the process exit.
            c.DisconnectInternal(DisconnectReasons.ExitGame, null);
            Environment.Exit(0);
        },
    };

    /// <summary>
    /// Splits on spaces and drops empty entries, so a blank line looks up "" and prints Unknown
    /// command. Each handler gets the command word at index 0, so "join 123" passes "123" as a[1].
    /// Lookups are case-sensitive.
    /// </summary>
    public static void Command(AmongUsClient client, string line)
    {
        string[] args = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        Commands.GetValueOrDefault(args.FirstOrDefault() ?? "", (c, a) => Console.WriteLine("Unknown command"))(client, args);
    }

    // A game hosted on the server with the host giving player ids.
    private static void Host(AmongUsClient client, NetworkModes mode, string scene)
    {
        // Mode and scene must be set before Connect, because CoConnectAndEnter reads NetworkMode
        // when it sends HostGame.
        client.NetworkMode = mode;
        client.OnlineScene = scene;
        client.SetEndpoint(ServerManager.Instance.UdpNetAddress, ServerManager.Instance.UdpNetPort, false);
        client.Connect(MatchMakerModes.HostAndClient, null);
    }

    private static void Status(AmongUsClient client)
    {
        var stats = DataManager.Player.Stats;
        var inventory = InventoryManager.Instance;
        Console.WriteLine($"Scene {SceneManager.GetActiveScene().name}, game {GameCode.IntToGameName(client.GameId)} ({client.GameId}), client {client.ClientId}, host {client.HostId}, {client.GameState}, ship {(ShipStatus.Instance ? ShipStatus.Instance.name : "-")}");
        // Falls back to an empty list when no GameData exists, so no player lines are printed.
        foreach (var p in GameData.Instance ? GameData.Instance.AllPlayers : new List<NetworkedPlayerInfo>())
            Console.WriteLine($"  player {p.PlayerId} {p.PlayerName} (client {p.ClientId}): {(p.Role == null ? "-" : p.Role.IsImpostor ? "Impostor" : "Crewmate")}, tasks {string.Join(",", p.Tasks)}, at {(p.Object ? p.Object.transform.position.ToString() : "-")}");
        Console.WriteLine($"XP {stats.Xp}/{stats.XpForNextLevel}, level {stats.Level}, beans {inventory.UnusedBeans}, pods {string.Join(",", inventory.Pods)}, ban points {DataManager.Player.Ban.BanPoints}");
    }

    public static void Main(string[] args)
    {
        // Console input is read on a background thread into a concurrent queue, while the main
        // thread runs every command and every engine frame. Client code therefore runs only on the
        // main thread. When input ends, quit is queued.
        var client = Boot(args);
        var commands = new ConcurrentQueue<string>();
        new Thread(() =>
        {
            for (string line; (line = Console.ReadLine()) != null;)
                commands.Enqueue(line);
            commands.Enqueue("quit");
        }) { IsBackground = true }.Start();
        while (true)
        {
            while (commands.TryDequeue(out string line))
            {
                try
                {
                    Command(client, line);
                }
                catch (Exception e)
                {
                    // A failing command, such as one with a missing or non-numeric argument,
                    // prints its message and the loop carries on.
                    Console.WriteLine(e.Message);
                }
            }
            Engine.RunFrame();
            // A 16 ms pause caps the loop at about 62 frames a second, less whatever time the
            // frame itself takes.
            Thread.Sleep(16);
        }
    }
}
