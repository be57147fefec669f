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
        string Arg(string name, string fallback) => args.SkipWhile(a => a != name).Skip(1).FirstOrDefault() ?? fallback;
        Engine.Start(typeof(AmongUsClient).Assembly);
        Application.persistentDataPath = Arg("--data", "data");
        DataManager.Player.Customization.Name = Arg("--name", "Player");
        AprilFoolsMode.FlipSkeld = args.Contains("--flip-skeld");
        SceneManager.activeSceneChanged += (from, to) =>
        {
            Console.WriteLine("Scene: " + to.name);
            var scene = new GameObject(to.name);
            foreach (var type in SceneObjects.GetValueOrDefault(to.name, Type.EmptyTypes))
                scene.AddComponent(type);
        };

        var boot = new GameObject("Boot");
        Object.DontDestroyOnLoad(boot);
        foreach (var type in new[] { typeof(EOSManager), typeof(DiscordManager), typeof(ServerManager), typeof(HttpMatchmakerManager), typeof(InnerDiscover), typeof(InventoryManager), typeof(PlayerStorageManager), typeof(CosmicubeManager), typeof(FriendsListManager), typeof(LoadingBarManager), typeof(UnityTelemetry), typeof(DebugAnalytics) })
            boot.AddComponent(type);
        var server = boot.GetComponent<ServerManager>();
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
        client.ShipPrefabs = Constants.MapNames.Select(map => new AssetReference(Prefab<ShipStatus>(map).gameObject)).ToList();
        client.TutorialMapId = (int)MapNames.Skeld;
        SceneManager.LoadScene("MainMenu");
        return client;
    }

    private static T Prefab<T>(string name) where T : Component
    {
        var prefab = new GameObject(name);
        prefab.SetActive(false);
        Object.DontDestroyOnLoad(prefab);
        return prefab.AddComponent<T>();
    }

    // Each command is the call a menu makes.
    public static void Command(AmongUsClient client, string line)
    {
        string[] a = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        switch (a.FirstOrDefault())
        {
            case "create":
                client.StartCoroutine(client.CoCreateOnlineGame());
                break;
            case "join":
                client.StartCoroutine(client.CoJoinOnlineGameFromCode(int.Parse(a[1]), true));
                break;
            case "info":
                client.StartCoroutine(client.CoFindGameInfoFromCode(int.Parse(a[1]), (response, token) => Console.WriteLine(response == null ? "No such game" : $"Game {GameCode.IntToGameName(response.Game.GameId)} ({response.Game.GameId}) at {response.Game.IPString}:{response.Game.Port}, {response.Game.QuickChat}")));
                break;
            case "infojoin":
                client.StartCoroutine(client.CoFindGameInfoFromCodeAndJoin(int.Parse(a[1])));
                break;
            case "public":
                client.StartCoroutine(client.CoJoinOnlinePublicGame(int.Parse(a[1]), a[2], ushort.Parse(a[3])));
                break;
            case "find":
                client.StartCoroutine(client.CoFindGame());
                break;
            case "local":
            case "freeplay":
                client.NetworkMode = a[0] == "local" ? NetworkModes.LocalGame : NetworkModes.FreePlay;
                client.OnlineScene = a[0] == "local" ? "OnlineGame" : "Tutorial";
                client.MainMenuScene = "MainMenu";
                client.SetEndpoint(ServerManager.Instance.UdpNetAddress, ServerManager.Instance.UdpNetPort, false);
                client.Connect(MatchMakerModes.HostAndClient, null);
                break;
            case "start":
                client.StartGame();
                break;
            case "kick":
                client.KickNotJoinedPlayers();
                break;
            case "check":
                client.CheckOnlinePermissions(() => Console.WriteLine("Online permissions: success"), null, null);
                break;
            case "exit":
                client.ExitGame(DisconnectReasons.ExitGame);
                break;
            case "status":
                Status(client);
                break;
            case "quit":
                client.DisconnectInternal(DisconnectReasons.ExitGame, null);
                Environment.Exit(0);
                break;
        }
    }

    private static void Status(AmongUsClient client)
    {
        var stats = DataManager.Player.Stats;
        Console.WriteLine($"Scene {SceneManager.GetActiveScene().name}, game {GameCode.IntToGameName(client.GameId)} ({client.GameId}), client {client.ClientId}, host {client.HostId}, {client.GameState}, {client.NetworkMode}");
        foreach (var player in GameData.Instance ? GameData.Instance.AllPlayers : new List<NetworkedPlayerInfo>())
        {
            var control = player.Object;
            string role = player.Role == null ? "no role" : player.Role.IsImpostor ? "Impostor" : "Crewmate";
            Console.WriteLine($"  player {player.PlayerId} {player.PlayerName} (client {player.ClientId}): {role}, tasks {string.Join(",", player.Tasks)}, at {(control ? control.transform.position.ToString() : "-")}");
        }
        if (ShipStatus.Instance)
            Console.WriteLine("  ship " + ShipStatus.Instance.name);
        var inventory = InventoryManager.Instance;
        Console.WriteLine($"XP {stats.Xp}/{stats.XpForNextLevel}, level {stats.Level}, beans {inventory.UnusedBeans}, pods {string.Join(",", inventory.Pods.Select(p => p.Key + ":" + p.Value))}, ban points {DataManager.Player.Ban.BanPoints}");
    }

    public static void Main(string[] args)
    {
        var client = Boot(args);
        var commands = new ConcurrentQueue<string>();
        new Thread(() =>
        {
            for (string line; (line = Console.ReadLine()) != null;)
                commands.Enqueue(line);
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
                    Console.WriteLine(e.Message);
                }
            }
            Engine.RunFrame();
            Thread.Sleep(16);
        }
    }
}
