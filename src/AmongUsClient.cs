/*
 * Runs the client side of a networked match on top of InnerNetClient. Join and create coroutines
 * pick a server, either through the HTTP matchmaker or at a fixed UDP address, and connect through
 * CoConnectToGameServer. If they get no host server or no client id, they fall back to a menu
 * scene. Base-client events then drive overrides: OnGameJoined loads the online scene, the host
 * spawns shared objects and characters in CoOnPlayerChangedScene and CreatePlayer, and CoStartGame
 * splits into host and client start-up that wait on readiness with timeouts. OnGameEnd caches
 * results for the end scene, and ExitGame and OnDisconnected tear down and load MainMenuScene.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using AmongUs.Data;
using AmongUs.Data.Player;
using Assets.CoreScripts;
using InnerNet;
using Sentry;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Events;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.SceneManagement;
using Random = System.Random;

/// <summary>
/// One instance is meant to live across scenes through Instance. Coroutines started on it are
/// stopped together by ExitGame's StopAllCoroutines.
/// </summary>
public class AmongUsClient : InnerNetClient
{
    /// <summary>
    /// Seconds the host waits in CoStartGameHost for each other client to report ready before
    /// rejecting it. The loop raises the limit to 15 for Fungle and Airship.
    /// </summary>
    private const int MAX_CLIENT_WAIT_SECONDS = 10;
    private const float SPAWN_TESTER_WAIT_SECONDS = 0.11f;
    /// <summary>
    /// Set by the first Awake. Any later AmongUsClient is destroyed, so this stays the first one.
    /// </summary>
    public static AmongUsClient Instance;

    /// <summary>
    /// Scene that OnGameJoined loads when it is not blank. The connect paths set it to
    /// "OnlineGame", and ExitGame tests it for "Tutorial" to decide the menu target.
    /// </summary>
    public string OnlineScene;
    /// <summary>
    /// Scene loaded by ExitGame and OnDisconnected. CoConnectToGameServer and CoWaitForDisconnect
    /// reset it to "MainMenu".
    /// </summary>
    public string MainMenuScene;
    public GameData GameDataPrefab;
    public VoteBanSystem VoteBanPrefab;
    public PlayerControl PlayerPrefab;
    /// <summary>
    /// Indexed by map id. CoStartGameHost clamps the index first, but the tutorial path indexes
    /// with TutorialMapId as given.
    /// </summary>
    public List<AssetReference> ShipPrefabs;
    public int TutorialMapId;

    /// <summary>
    /// CoBroadcastManager sets this to Broadcast and loops only while it stays Broadcast. StartGame
    /// and ExitGame set it to Off, which ends that loop on its next frame.
    /// </summary>
    public DiscoveryState discoverState;

    public CrossplayPrivilegeErrorType CrossplayPrivilegeError;
    /// <summary>
    /// Chooses the menu shown after a return to the main menu. The join paths set it, and so do the
    /// failure branches and ExitGame.
    /// </summary>
    public MainMenuTarget MenuTarget;

    public float SpawnRadius = 1.75f;
    /// <summary>
    /// OnPlayerLeft notifies these handlers and prunes any that were destroyed or that throw.
    /// ExitGame clears the list, and OnGameEnd keeps only handlers with IsPersistent set.
    /// </summary>
    public
        List<IDisconnectHandler> DisconnectHandlers = new List<IDisconnectHandler>();
    /// <summary>
    /// OnGetGameList gives each of these the game list. A throwing handler is logged and the rest
    /// still run.
    /// </summary>
    public
        List<IGameListHandler> GameListHandlers =
            new List<IGameListHandler>();

    /// <summary>
    /// Holds an in-flight ship instantiation so AbortLoadingAssets can release it mid-load. It is
    /// reset to default as soon as the load completes, so a finished ship is never released through
    /// it.
    /// </summary>
    private AsyncOperationHandle<GameObject> ShipLoadingAsyncHandle;

    private readonly Logger logger = new Logger(Logger.Category.Gameplay, "AmongUsClient");

    /// <summary>
    /// In HTTP mode, this asks the matchmaker for a host server and a token and connects as
    /// HostAndClient. When no server comes back, it stops the connecting state and returns to the
    /// online menu. Otherwise it connects to the configured UDP address with no token.
    /// </summary>
    public IEnumerator CoCreateOnlineGame()
    {
        this.NetworkMode = NetworkModes.OnlineGame;
        if (ServerManager.Instance.IsHttp)
        {
            HttpMatchmakerManager.HostServer hostServer = null;
            String matchmakerToken = null;
            // The callback only fills the two locals. Yielding on the lookup means they are set,
            // or still null, by the time they are checked below.
            yield return HttpMatchmakerManager.Instance.CoFindHostServer((HttpMatchmakerManager.HostServer host, String mmToken) =>
            {
                hostServer = host;
                matchmakerToken = mmToken;
            });
            if (hostServer != null)
            {
                yield return this.CoConnectToGameServer(MatchMakerModes.HostAndClient, hostServer.Ip, hostServer.Port, matchmakerToken);
            }
            else
            {
                MatchMaker.Instance.NotConnecting();
                this.MenuTarget = MainMenuTarget.OnlineMenu;
                SceneManager.LoadScene("MainMenu");
            }
        }
        else
        {
            yield return this.CoConnectToGameServer(MatchMakerModes.HostAndClient, ServerManager.Instance.UdpNetAddress, ServerManager.Instance.UdpNetPort, null);
        }
    }

    /// <summary>
    /// Joins a publicly-listed game.
    /// </summary>
    public IEnumerator CoJoinOnlinePublicGame(int gameId, string ipAddress, ushort port, MainMenuTarget targetMenu = MainMenuTarget.OnlineMenu)
    {
        // Starts empty rather than null, so the non-HTTP path passes an empty token onward.
        var matchmakerToken = String.Empty;
        if (ServerManager.Instance.IsHttp)
        {
            yield return HttpMatchmakerManager.Instance.CoGetOrRefreshToken((String token) => matchmakerToken = token);
            // A missing or empty token ends the coroutine quietly. It makes no connection attempt
            // and leaves MenuTarget unchanged.
            if (String.IsNullOrEmpty(matchmakerToken))
            {
                yield break;
            }
        }
        MenuTarget = targetMenu;
        yield return CoJoinOnlineGameDirect(gameId, ipAddress, port, matchmakerToken);
    }

    /// <summary>
    /// Waits, one frame at a time, until EOSManager exists and its login flow completes. In HTTP
    /// mode it joins the listing's address with the given token. In UDP mode it connects to the
    /// configured server as Client and does not use the listing.
    /// </summary>
    public IEnumerator CoJoinOnlineGameFromListing(GameListing game, String matchmakerToken)
    {
        this.NetworkMode = NetworkModes.OnlineGame;
        while (!EOSManager.InstanceExists)
        {
            yield return null;
        }
        yield return EOSManager.Instance.WaitForLoginFlow();
        if (ServerManager.Instance.IsHttp)
        {
            yield return this.CoJoinOnlineGameDirect(game.GameId, game.IPString, game.Port, matchmakerToken);
        }
        else
        {
            yield return this.CoConnectToGameServer(MatchMakerModes.Client, ServerManager.Instance.UdpNetAddress, ServerManager.Instance.UdpNetPort, null);
        }
    }

    /// <summary>
    /// Joins a private game given a game code.
    /// </summary>
    public IEnumerator CoJoinOnlineGameFromCode(int gameId, bool fromEnterCode = false)
    {
        this.NetworkMode = NetworkModes.OnlineGame;
        // The UDP branch passes no game id of its own, so this field is the only place the code is
        // recorded for that path.
        this.GameId = gameId;
        while (!EOSManager.InstanceExists)
        {
            yield return null;
        }
        yield return EOSManager.Instance.WaitForLoginFlow();
        if (ServerManager.Instance.IsHttp)
        {
            HttpMatchmakerManager.HostServer hostServer = null;
            String matchmakerToken = null;
            yield return HttpMatchmakerManager.Instance.CoFindGameCode(gameId, (HttpMatchmakerManager.HostServer host, String mmToken) =>
            {
                hostServer = host;
                matchmakerToken = mmToken;
            });
            if (hostServer != null)
            {
                yield return this.CoJoinOnlineGameDirect(this.GameId, hostServer.Ip, hostServer.Port, matchmakerToken);
            }
            else
            {
                MatchMaker.Instance.NotConnecting();
                // Only the enter-code entry point redirects the failure to the enter-code menu.
                // Otherwise MenuTarget keeps whatever value it already had before MainMenu loads.
                if (fromEnterCode) {
                    this.MenuTarget = MainMenuTarget.EnterCodeMenu;
                }
                SceneManager.LoadScene("MainMenu");
            }
        }
        else
        {
            yield return this.CoConnectToGameServer(MatchMakerModes.Client, ServerManager.Instance.UdpNetAddress, ServerManager.Instance.UdpNetPort, null);
        }
    }

    /// <summary>
    /// In HTTP mode, this looks up the game and hands the response and token to callback without
    /// connecting. In UDP mode it connects straight away and never calls callback.
    /// </summary>
    public IEnumerator CoFindGameInfoFromCode(int gameId, Action<HttpMatchmakerManager.FindGameByCodeResponse, String> callback)
    {
        logger.Info("CoJoinOnlineGameFromCode path");
        this.NetworkMode = NetworkModes.OnlineGame;
        this.GameId = gameId;
        while (!EOSManager.InstanceExists)
        {
            yield return null;
        }
        yield return EOSManager.Instance.WaitForLoginFlow();
        if (ServerManager.Instance.IsHttp)
        {
            String matchmakerToken = null;
            yield return HttpMatchmakerManager.Instance.CoFindGameInfo(gameId, (response, mmToken) =>
            {
                matchmakerToken = mmToken;
                callback(response, matchmakerToken);
            });
        }
        else
        {
            yield return this.CoConnectToGameServer(MatchMakerModes.Client, ServerManager.Instance.UdpNetAddress, ServerManager.Instance.UdpNetPort, null);
        }
    }

    /// <summary>
    /// Looks up the game by code, aligns the local chat setting with the lobby's mode, and then
    /// starts the listing join as a separate coroutine.
    /// </summary>
    public IEnumerator CoFindGameInfoFromCodeAndJoin(int gameId)
    {
        logger.Info("CoFindGameInfoFromCodeAndJoin path");
        this.NetworkMode = NetworkModes.OnlineGame;
        this.GameId = gameId;
        while (!EOSManager.InstanceExists)
        {
            yield return null;
        }
        yield return EOSManager.Instance.WaitForLoginFlow();
        if (ServerManager.Instance.IsHttp)
        {
            String matchmakerToken = null;
            yield return HttpMatchmakerManager.Instance.CoFindGameInfo(gameId, (response, mmToken) =>
            {
                matchmakerToken = mmToken;
                // For a FreeChatOrQuickChat lobby, the setting changes only when free chat is
                // allowed and is otherwise left as it was. Any other lobby mode forces
                // QuickChatOnly.
                if (response.Game.QuickChat == QuickChatModes.FreeChatOrQuickChat)
                {
                    if (EOSManager.Instance.IsFreechatAllowed())
                    {
                        DataManager.Settings.Multiplayer.ChatMode = QuickChatModes.FreeChatOrQuickChat;
                    }
                }
                else
                {
                    DataManager.Settings.Multiplayer.ChatMode = QuickChatModes.QuickChatOnly;
                }
                // Started with StartCoroutine rather than yielded, so this lookup coroutine can
                // finish without waiting for the join. The join reuses the token from the lookup.
                StartCoroutine(Instance.CoJoinOnlineGameFromListing(response.Game, matchmakerToken));
            });
        }
        else
        {
            yield return this.CoConnectToGameServer(MatchMakerModes.Client, ServerManager.Instance.UdpNetAddress, ServerManager.Instance.UdpNetPort, null);
        }
    }

    /// <summary>
    /// In HTTP mode, this only checks that a token can be had and then opens the FindAGame scene.
    /// In UDP mode it connects as Client to the configured server and opens FindAGame only when the
    /// connection ended with ExitGame.
    /// </summary>
    public IEnumerator CoFindGame()
    {
        this.NetworkMode = NetworkModes.OnlineGame;

        if (ServerManager.Instance.IsHttp)
        {
            String matchmakerToken = null;
            yield return HttpMatchmakerManager.Instance.CoGetOrRefreshToken((String token) => matchmakerToken = token);
            if (String.IsNullOrEmpty(matchmakerToken))
            {
                MatchMaker.Instance.NotConnecting();
                yield break;
            }
            SceneManager.LoadScene("FindAGame");
        }
        else
        {
            this.SetEndpoint(ServerManager.Instance.UdpNetAddress, ServerManager.Instance.UdpNetPort, ServerManager.Instance.UdpUseDtls);
            this.OnlineScene = "OnlineGame";
            this.mode = MatchMakerModes.Client;
            // LastDisconnectReason is read only after CoConnect returns. Any reason other than
            // ExitGame leaves the current scene in place.
            yield return this.CoConnect(null);
            MatchMaker.Instance.NotConnecting();
            if (this.LastDisconnectReason == DisconnectReasons.ExitGame)
            {
                // Before FindAGame opens, HostId is set to this client's own id.
                this.HostId = this.ClientId;
                SceneManager.LoadScene("FindAGame");
            }
        }
    }

    /// <summary>
    /// Shared connect step for every join and create path. It sets the endpoint with the server's
    /// DTLS flag, fixes both scene names, connects, and waits for success or failure before
    /// clearing the connecting state.
    /// </summary>
    private IEnumerator CoConnectToGameServer(MatchMakerModes mode, string ipAddress, ushort port, string matchmakerToken)
    {
        this.SetEndpoint(ipAddress, port, ServerManager.Instance.UdpUseDtls);
        this.MainMenuScene = "MainMenu";
        this.OnlineScene = "OnlineGame";
        this.Connect(mode, matchmakerToken);
        yield return this.WaitForConnectionOrFail();
        MatchMaker.Instance.NotConnecting();
        // A ClientId below zero after the wait counts as a failed connection. The client returns
        // to FindAGame when that is the menu target, and otherwise to MainMenu showing the online
        // menu.
        if (this.ClientId < 0)
        {
            if (MenuTarget == MainMenuTarget.FindGameMenu)
            {
                SceneManager.LoadScene("FindAGame");
            }
            else
            {
                MenuTarget = MainMenuTarget.OnlineMenu;
                SceneManager.LoadScene("MainMenu");
            }
        }
    }

    /// <summary>
    /// Records the mode and the game id before connecting as Client, so the shared connect step
    /// sees the right game.
    /// </summary>
    private IEnumerator CoJoinOnlineGameDirect(int gameId, string ipAddress, ushort port, string matchmakerToken)
    {
        this.NetworkMode = NetworkModes.OnlineGame;
        this.GameId = gameId;
        yield return this.CoConnectToGameServer(MatchMakerModes.Client, ipAddress, port, matchmakerToken);
    }

    /// <summary>
    /// Keeps a single surviving instance. The first one is kept across scene loads and sets the
    /// frame rate cap to 60; any later copy destroys its own GameObject.
    /// </summary>
    public void Awake()
    {
        if (Instance)
        {
            if (Instance != this)
            {
                Destroy(base.gameObject);
            }
        }
        else
        {
            Instance = this;
            DontDestroyOnLoad(base.gameObject);
            Application.targetFrameRate = 60;
        }
    }

    /// <summary>
    /// Turning discovery off here also ends a running CoBroadcastManager loop, so the game stops
    /// advertising itself once started.
    /// </summary>
    public void StartGame()
    {
        this.SendStartGame();
        this.discoverState = DiscoveryState.Off;
    }

    public override void Update()
    {
        base.Update();
    }

    /// <summary>
    /// Tears everything down and returns to MainMenuScene. It hides popups, stops this object's
    /// coroutines, releases a pending ship load, destroys player info and GameData, disconnects,
    /// saves stats, and loads the scene.
    /// </summary>
    public void ExitGame(DisconnectReasons reason)
    {
        DestroyableSingleton<LoadingBarManager>.Instance.ToggleLoadingBar(false);
        if (DestroyableSingleton<WaitForHostPopup>.InstanceExists)
        {
            DestroyableSingleton<WaitForHostPopup>.Instance.Hide();
        }

        // Coroutines are stopped before the ship handle is released. Otherwise a suspended load
        // coroutine of this client could resume and read the released handle.
        StopAllCoroutines();
        AbortLoadingAssets();

        DestroyableSingleton<FriendsListManager>.Instance.ReparentUI();

        SoundManager.Instance.StopAllSound();
        this.discoverState = DiscoveryState.Off;

        DestroyPlayerInfoObjects();
        GameData.DestroyInstance();
        // Handlers are cleared before DisconnectInternal runs, so none from the exited game
        // remains in the list afterwards.
        DisconnectHandlers.Clear();
        DisconnectInternal(reason, null);
        DestroyableSingleton<AchievementManager>.Instance.OnMatchExited();
        DataManager.Player.Stats.SaveStats();
        GameDebugCommands.RemoveCommands();
        Logger.GlobalInstance.Debug("Loading new scene " + MainMenuScene);

        // Only a return to "MainMenu" from a non-tutorial online scene forces the online menu.
        // Leaving the tutorial keeps the current target.
        if (MainMenuScene.Equals("MainMenu") && !OnlineScene.Equals("Tutorial"))
        {
            MenuTarget = MainMenuTarget.OnlineMenu;
        }

        SceneManager.LoadScene(MainMenuScene);
        Logger.GlobalInstance.Debug("Finished loading scene");
    }

    protected override void OnGetGameList(InnerNetClient.TotalGameData totalGames, HttpMatchmakerManager.FindGamesListFilteredResponse gamesResponse)
    {
        // Handlers are called in list order, and each call is isolated by its own try block.
        for (int i = 0; i < this.GameListHandlers.Count; i++)
        {
            try
            {
                this.GameListHandlers[i].HandleList(totalGames, gamesResponse);
            }
            catch (Exception e)
            {
                this.logger.Error("AmongUsClient::OnGetGameList: Exception:");
                Debug.LogException(e, this);
            }
        }
    }

    protected override void OnReportedPlayer(ReportOutcome outcome, int clientId, string playerName, ReportReasons reason)
    {
    }

    protected override void OnGameCreated(string gameIdString)
    {
    }

    /// <summary>
    /// Shows the waiting popup only while not yet joined and only if the popup exists. Once Joined,
    /// the event is ignored.
    /// </summary>
    protected override void OnWaitForHost(string gameIdString)
    {
        if (this.GameState != GameStates.Joined)
        {
            this.logger.Info($"Waiting for host: {gameIdString}");
            if (DestroyableSingleton<WaitForHostPopup>.InstanceExists)
            {
                DestroyableSingleton<WaitForHostPopup>.Instance.Show();
            }
        }
    }

    /// <summary>
    /// Releases only a valid handle and then resets it, so a second call, or a call after a
    /// completed load, does nothing.
    /// </summary>
    protected void AbortLoadingAssets()
    {
        if (this.ShipLoadingAsyncHandle.IsValid())
        {
            Addressables.Release(this.ShipLoadingAsyncHandle);
            this.ShipLoadingAsyncHandle = default(AsyncOperationHandle<GameObject>);
        }
    }

    // Called on host when game is started and all players are loaded in.
    protected IEnumerator CoStartGameHost()
    {
        // Runs on the host once the game starts. It despawns the lobby, loads and spawns the ship
        // if none exists, waits for the other clients to be ready, and then selects roles, begins
        // the ship, and reports ready.
        if (LobbyBehaviour.Instance)
        {
            LobbyBehaviour.Instance.Despawn();
        }

        if (!ShipStatus.Instance)
        {
            // Clamping keeps the list index in range. For example, with six map names a MapId of 9
            // becomes 5 and a negative one becomes 0.
            int mapIndex = Mathf.Clamp((int) GameOptionsManager.Instance.CurrentGameOptions.MapId, 0, Constants.MapNames.Length - 1);
            try
            {
                // ShouldFlipSkeld swaps Skeld for Dleks when it returns true, and Dleks back to
                // Skeld when it returns false. If it throws, the error is logged and the clamped
                // index is used as it stands.
                if (mapIndex == (int)MapNames.Skeld && AprilFoolsMode.ShouldFlipSkeld())
                {
                    mapIndex = (int)MapNames.Dleks;
                } 
                else if (mapIndex == (int) MapNames.Dleks && !AprilFoolsMode.ShouldFlipSkeld())
                {
                    mapIndex = (int)MapNames.Skeld;
                }
            }
            catch (Exception e)
            {
                this.logger.Error("AmongUsClient::CoStartGame: Exception:");
                Debug.LogException(e, this);
            }
            // The ship is instantiated asynchronously through Addressables. The handle is kept in
            // the field so ExitGame can release a load that is still running.
            this.ShipLoadingAsyncHandle = this.ShipPrefabs[mapIndex].InstantiateAsync();
            yield return this.ShipLoadingAsyncHandle;
            GameObject shipInstance = this.ShipLoadingAsyncHandle.Result;
            // The field is reset after Result is read. The ship instance itself stays alive and is
            // registered as ShipStatus.Instance before it is spawned.
            this.ShipLoadingAsyncHandle = default(AsyncOperationHandle<GameObject>);
            ShipStatus.Instance = shipInstance.GetComponent<ShipStatus>();
            this.Spawn(ShipStatus.Instance);
        }

        var start = DateTime.Now;
        while (true)
        {
            var succ = true;

            // The timeout is recomputed on every pass: 10 seconds by default, or 15 for Fungle or
            // Airship, checked against the time elapsed since the loop started.
            var timeOut = MAX_CLIENT_WAIT_SECONDS;
            var elapsed = (DateTime.Now - start).TotalSeconds;
            if (GameOptionsManager.Instance.CurrentGameOptions.MapId == (byte)MapNames.Fungle || GameOptionsManager.Instance.CurrentGameOptions.MapId == (byte)MapNames.Airship) {
                timeOut = 15;
            }
            lock (this.allClients)
            {
                for (var i = 0; i < this.allClients.Count; i++)
                {
                    var client = this.allClients[i];
                    // The host's own entry and clients already marked ready never hold up the
                    // loop.
                    if (client.Id == this.ClientId || client.IsReady) continue;
                    
                    // Before the timeout, any unready client keeps the loop running for another
                    // frame.
                    if (elapsed < timeOut)
                    {
                        succ = false;
                        continue;
                    }

                    // After the timeout, each unready client is rejected with ClientTimeout,
                    // marked ready so it is not handled again, and passed to OnPlayerLeft. Because
                    // succ stays true, the loop ends on that same pass. For example, on Airship at
                    // 15.2 seconds, one stalled client is dropped and roles are then selected.
                    SendLateRejection(client.Id, DisconnectReasons.ClientTimeout);
                    client.IsReady = true;
                    OnPlayerLeft(client, DisconnectReasons.ClientTimeout);
                }
            }

            // The bar appears only between 1 second and the timeout. Its percent is elapsed
            // divided by timeOut times 100, so 5 seconds of 10 shows 50.
            if (elapsed > 1f && elapsed < timeOut)
            {
                DestroyableSingleton<LoadingBarManager>.Instance.ToggleLoadingBar(true);
                DestroyableSingleton<LoadingBarManager>.Instance.SetLoadingPercent((float)elapsed / timeOut * 100f, StringNames.LoadingBarGameStartWaitingPlayers);
            }

            if (succ)
            {
                break;
            }

            yield return new WaitForEndOfFrame();
        }

        DestroyableSingleton<LoadingBarManager>.Instance.ToggleLoadingBar(false);

        // Roles are selected only after every remaining client is ready or dropped, and
        // SendClientReady comes last.
        DestroyableSingleton<RoleManager>.Instance.SelectRoles();
        ShipStatus.Instance.Begin();
        SendClientReady();
    }

    /// <summary>
    /// Host only. Each client that has no character is sent a late rejection with reason Error.
    /// Nothing is removed locally here.
    /// </summary>
    public void KickNotJoinedPlayers()
    {
        if (!AmHost)
            return;
        
        lock (allClients)
        {
            for (var i = 0; i < allClients.Count; i++)
            {
                var client = allClients[i];
                if (client.Character != null)
                    continue;
                
                SendLateRejection(client.Id, DisconnectReasons.Error);
            }
        }
    }
    
    /// <summary>
    /// Runs on non-host clients and has three waits: for the ship to exist and the lobby to be
    /// gone, for all clients to be ready, and for the local role and tasks to arrive. Becoming host
    /// ends it early, and CoStartGame then runs the host path. Either timed wait, on expiry, starts
    /// CoWaitForDisconnect.
    /// </summary>
    protected IEnumerator CoStartGameClient()
    {
        while (PlayerControl.LocalPlayer.Data == null && !AmHost) yield return null;

        // The timeout is 15 seconds, or 20 on Fungle and Airship. The timer starts at 0 so the
        // first check never fires.
        var timer = 0f;
        var start = DateTime.Now;
        // This start is never reset, so the second wait's bar keeps counting from the very
        // beginning. For example, 6 seconds in the first wait plus 3 seconds in the second, with a
        // 15-second timeout, shows 60 percent.
        var persistentStart = DateTime.Now;
        var timeOut = 15f;
        if (GameOptionsManager.Instance.CurrentGameOptions.MapId == (byte) MapNames.Fungle || GameOptionsManager.Instance.CurrentGameOptions.MapId == (byte) MapNames.Airship) {
            timeOut = 20;
        }
        // Waits while there is no ship or while the lobby still exists.
        while (!ShipStatus.Instance || LobbyBehaviour.Instance)
        {
            if (AmHost) yield break;
            // The timer is checked before it is updated, so an expiry is noticed on the frame
            // after the limit is passed.
            if (timer > timeOut)
            {
                StartCoroutine(CoWaitForDisconnect());
                yield break;
            }
            timer = (float)(DateTime.Now - start).TotalSeconds;
            if (timer > 1f && timer < timeOut)
            {
                DestroyableSingleton<LoadingBarManager>.Instance.ToggleLoadingBar(true);
                DestroyableSingleton<LoadingBarManager>.Instance.SetLoadingPercent(timer / timeOut * 100f, StringNames.LoadingBarGameStart);
            }

            yield return null;
        }

        // Reported only once the ship is present and the lobby is gone.
        SendClientReady();

        start = DateTime.Now;
        timer = 0f;
        while (true)
        {
            // Stays true only when every client in the list, this one included, is ready.
            var stopWaiting = true;
            lock (this.allClients)
            {
                for (var i = 0; i < this.allClients.Count; i++)
                {
                    if (!this.allClients[i].IsReady)
                    {
                        stopWaiting = false;
                    }
                }
            }

            // A frame passes before the result is used, so the loop exits one frame after all
            // clients are ready.
            yield return null;

            if (stopWaiting)
            {
                break;
            }

            // Uses its own timer from the reset start, so the second wait gets the full timeout to
            // itself.
            if (timer > timeOut)
            {
                StartCoroutine(CoWaitForDisconnect());
                yield break;
            }
            timer = (float) (DateTime.Now - start).TotalSeconds;
            if (timer > 1f && timer < timeOut)
            {
                DestroyableSingleton<LoadingBarManager>.Instance.ToggleLoadingBar(true);
                DestroyableSingleton<LoadingBarManager>.Instance.SetLoadingPercent((float) (DateTime.Now - persistentStart).TotalSeconds / timeOut * 100f, StringNames.LoadingBarGameStartWaitingPlayers);
            }
        }

        DestroyableSingleton<LoadingBarManager>.Instance.ToggleLoadingBar(false);

        // This wait has no timeout. It ends when the local player has a role and at least one
        // task, or when this client becomes host.
        while (PlayerControl.LocalPlayer.Data.Role == null || PlayerControl.LocalPlayer.myTasks.Count == 0)
        {
            if (AmHost) yield break;
            yield return null;
        }
    }

    /// <summary>
    /// Waits for the end of the frame, hides the loading bar, forces MainMenu as the return scene,
    /// and exits with reason Error.
    /// </summary>
    private IEnumerator CoWaitForDisconnect()
    {
        Logger.GlobalInstance.Debug("Reached timeout while loading game client");
        yield return new WaitForEndOfFrame();
        DestroyableSingleton<LoadingBarManager>.Instance.ToggleLoadingBar(false);
        this.MainMenuScene = "MainMenu";
        this.ExitGame(DisconnectReasons.Error);
    }

    /// <summary>
    /// Closes lobby menus, fades to black, records the start in the ban data, and then runs the
    /// host or client start-up. After that it enables and spawns every player and records the start
    /// for analytics and telemetry.
    /// </summary>
    protected override IEnumerator CoStartGame()
    {
        if (DestroyableSingleton<HudManager>.Instance.GameMenu.IsOpen)
        {
            DestroyableSingleton<HudManager>.Instance.GameMenu.Close();
        }
        DestroyableSingleton<UnityTelemetry>.Instance.Init();
        this.logger.Info("Received game start: " + AmHost);
        // After one frame, it waits for the HUD and the local player to exist before touching
        // them.
        yield return null;

        while (!DestroyableSingleton<HudManager>.InstanceExists)
        {
            yield return null;
        }

        while (!PlayerControl.LocalPlayer)
        {
            yield return null;
        }

        // The local player stays immobile until the loop after start-up enables every player.
        PlayerControl.LocalPlayer.moveable = false;
        PlayerControl.LocalPlayer.MyPhysics.inputHandler.enabled = true;

        var pcm = UnityEngine.Object.FindObjectOfType<PlayerCustomizationMenu>();
        if (pcm)
        {
            pcm.Close(false);
        }

        GameSettingMenu gameSettingMenu = FindObjectOfType<GameSettingMenu>();
        if (gameSettingMenu != null)
        {
            gameSettingMenu.Close();
        }

        if (DestroyableSingleton<GameStartManager>.InstanceExists)
        {
            // The GameStartManager is taken out of the disconnect handlers before its GameObject
            // is destroyed.
            DisconnectHandlers.Remove(DestroyableSingleton<GameStartManager>.Instance);
            UnityEngine.Object.Destroy(DestroyableSingleton<GameStartManager>.Instance.gameObject);
        }

        if (DestroyableSingleton<LobbyInfoPane>.InstanceExists)
        {
            UnityEngine.Object.Destroy(DestroyableSingleton<LobbyInfoPane>.Instance.gameObject);
        }

        if (DestroyableSingleton<DiscordManager>.InstanceExists)
        {
            DestroyableSingleton<DiscordManager>.Instance.SetPlayingGame();
        }

        // The pod type comes from the active cosmicube's podId when one is set, and otherwise from
        // the cloud prefs. OnGameJoined makes the same choice.
        if (!string.IsNullOrEmpty(DataManager.Player.Store.ActiveCosmicube))
        {
            Instance.SetActivePodType(DestroyableSingleton<CosmicubeManager>.Instance.GetCubeDataByID(DataManager.Player.Store.ActiveCosmicube).podId);
        }
        else
        {
            PlayerStorageManager.CloudPlayerPrefs cloudPlayerPrefs = DestroyableSingleton<PlayerStorageManager>.Instance.PlayerPrefs;
            Instance.SetActivePodType(cloudPlayerPrefs.ActivePodType);
        }

        DestroyableSingleton<FriendsListManager>.Instance.ConfirmationScreen.Cancel();
        DestroyableSingleton<FriendsListManager>.Instance.Ui.Close(true);
        DestroyableSingleton<FriendsListManager>.Instance.ReparentUI();

        CosmeticsCache.ClearUnusedCosmetics();
        // Fade to black
        yield return DestroyableSingleton<HudManager>.Instance.CoFadeFullScreen(Color.clear, Color.black, 0.2f, false);

        // Adds 1 point and stamps the start time before start-up. OnGameEnd takes off 1.5 and
        // clears the date, so a finished game nets minus 0.5: for example, 2 becomes 3 at the
        // start and 1.5 at the end.
        DataManager.Player.Ban.BanPoints += 1f;
        DataManager.Player.Ban.PreviousGameStartDate = DateTime.UtcNow;
        DataManager.Player.Save();
        
        if (AmHost)
        {
            yield return this.CoStartGameHost();
        }
        else
        {
            // A client promoted to host while starting leaves CoStartGameClient early, and the
            // host start-up is then run for it.
            yield return this.CoStartGameClient();
            if (AmHost)
            {
                yield return this.CoStartGameHost();
            }
        }
        // Every player that has an object is re-enabled, its movement state is reset, and
        // ShipStatus spawns it using the player count. Entries without an object are skipped.
        for (int i = 0; i < GameData.Instance.PlayerCount; i++)
        {
            PlayerControl playerControl = GameData.Instance.AllPlayers[i].Object;
            if (playerControl) {
                playerControl.moveable = true;
                playerControl.NetTransform.enabled = true;
                playerControl.MyPhysics.enabled = true;
                playerControl.MyPhysics.Awake();
                playerControl.MyPhysics.ResetMoveState(true);
                playerControl.Collider.enabled = true;
                ShipStatus.Instance.SpawnPlayer(playerControl, GameData.Instance.PlayerCount, true);
            }
        }

        DestroyableSingleton<FriendsListManager>.Instance.SetRecentlyPlayed(GameData.Instance.AllPlayers);

        GameData.TimeGameStarted = Time.realtimeSinceStartup;
        // Clamped the same way as the host's ship index, but without the Skeld/Dleks swap.
        var startingMapIndex = Mathf.Clamp((int)GameOptionsManager.Instance.CurrentGameOptions.MapId, 0, Constants.MapNames.Length - 1);
        var roomCode = InnerNet.GameCode.IntToGameName(Instance.GameId);
        DestroyableSingleton<DebugAnalytics>.Instance.Analytics.StartGame(PlayerControl.LocalPlayer.Data, GameData.Instance.PlayerCount, GameOptionsManager.Instance.CurrentGameOptions.NumImpostors, Instance.NetworkMode, (MapNames)startingMapIndex, GameOptionsManager.Instance.CurrentGameOptions.GameMode, roomCode, DestroyableSingleton<ServerManager>.Instance.CurrentRegion.Name, GameOptionsManager.Instance.CurrentGameOptions, GameData.Instance.AllPlayers);
        // Telemetry errors are caught, so debug commands are still added afterwards.
        try
        {
            DestroyableSingleton<UnityTelemetry>.Instance.StartGame(Instance.AmHost, GameData.Instance.PlayerCount, GameOptionsManager.Instance.CurrentGameOptions.NumImpostors, Instance.NetworkMode, DataManager.Player.Stats.GetStat(StatID.GamesAsImpostor), DataManager.Player.Stats.GetStat(StatID.GamesStarted), DataManager.Player.Stats.GetStat(StatID.CrewmateStreak));

            NetworkedPlayerInfo.PlayerOutfit currentOutfit = PlayerControl.LocalPlayer.Data.DefaultOutfit;
            DestroyableSingleton<UnityTelemetry>.Instance.StartGameCosmetics(
                currentOutfit.ColorId,
                currentOutfit.HatId,
                currentOutfit.SkinId,
                currentOutfit.PetId,
                currentOutfit.VisorId,
                currentOutfit.NamePlateId
            );
        }
        catch
        {
        }

        GameDebugCommands.AddCommands();
    }

    /// <summary>
    /// If the game has started and this client has no character, the new host creates one for
    /// itself. If the game has not started, it runs the join handling instead. Either way it then
    /// removes unowned objects and despawns the lobby when a ship already exists.
    /// </summary>
    protected override void OnBecomeHost()
    {
        var clientData = FindClientById(this.ClientId);
        if (IsGameStarted)
        {
            if (!clientData.Character)
            {
                StartCoroutine(CreatePlayer(clientData));
            }
        }
        else
        {
            if (!clientData.Character)
            {
                OnGameJoined(null);
            }
        }

        logger.Info("Became Host");
        RemoveUnownedObjects();
        
        if (LobbyBehaviour.Instance && ShipStatus.Instance)
        {
            LobbyBehaviour.Instance.Despawn();
        }
    }

    protected override void OnGameEnd(EndGameResult endGameResult)
    {
        // Reverses the start-time ban changes made in CoStartGame.
        DataManager.Player.Ban.BanPoints -= 1.5f;
        DataManager.Player.Ban.PreviousGameStartDate = DateTime.MinValue;
        var gameOverReason = endGameResult.GameOverReason;
        // Only handlers with IsPersistent set survive into the next game.
        this.DisconnectHandlers.RemoveAll((IDisconnectHandler handler) =>
        {
            return !handler.IsPersistent;
        });
        if (Minigame.Instance)
        {
            try
            {
                Minigame.Instance.Close();
                Minigame.Instance.Close();
            }
            catch (Exception e)
            {
                this.logger.Error("AmongUsClient::OnGameEnd Exception: 1");
                Debug.LogException(e, this);
            }
        }

        // Measured from TimeGameStarted, which CoStartGame sets.
        var durationInSeconds = Time.realtimeSinceStartup - GameData.TimeGameStarted;
        DestroyableSingleton<DebugAnalytics>.Instance.Analytics.EndGame(durationInSeconds, gameOverReason, GameData.Instance.AllPlayers);
        try
        {
            DestroyableSingleton<UnityTelemetry>.Instance.EndGame(gameOverReason);
        }
        catch (Exception e)
        {
            this.logger.Error("AmongUsClient::OnGameEnd Exception: 2");
            Debug.LogException(e, this);
        }
        GameData.OnGameEnd();
        EndGameResult.CachedGameOverReason = gameOverReason;
        EndGameResult.CachedShowAd = endGameResult.ShowAd;
        GameManager.Instance.DidHumansWin(gameOverReason);
        // Missing grant results are replaced with Default() values, so the cached results are
        // never null. The stats block below, however, runs only when the server sent an XP result.
        ProgressionManager.XpGrantResult xpGrantResult = endGameResult.XpGrantResult ?? ProgressionManager.XpGrantResult.Default();
        ProgressionManager.CurrencyGrantResult beansGrantResult = endGameResult.BeansGrantResult ?? ProgressionManager.CurrencyGrantResult.Default();
        ProgressionManager.CurrencyGrantResult podsGrantResult = endGameResult.PodsGrantResult ?? ProgressionManager.CurrencyGrantResult.Default();
        EndGameResult.CachedXpGrantResult = xpGrantResult;
        EndGameResult.CachedBeansGrantResult = beansGrantResult;
        EndGameResult.CachedPodsGrantResult = podsGrantResult;
        if (endGameResult.XpGrantResult!= null)
        {
            DataManager.Player.Stats.Xp = endGameResult.XpGrantResult.OldXpAmount + endGameResult.XpGrantResult.GrantedXp;
            if (endGameResult.XpGrantResult.LevelledUp)
            {
                // On a level-up the overflow carries over. For example, 80 old plus 50 granted
                // with 100 required leaves 30 XP at NewLevel, with XpRequiredToLevelUpNextLevel as
                // the next target.
                DataManager.Player.Stats.Xp = endGameResult.XpGrantResult.OldXpAmount + endGameResult.XpGrantResult.GrantedXp - endGameResult.XpGrantResult.XpRequiredToLevelUp;
                DataManager.Player.Stats.Level = endGameResult.XpGrantResult.NewLevel;
                DataManager.Player.Stats.XpForNextLevel = endGameResult.XpGrantResult.XpRequiredToLevelUpNextLevel;
            }
            else
            {
                DataManager.Player.Stats.Xp = endGameResult.XpGrantResult.OldXpAmount + endGameResult.XpGrantResult.GrantedXp;
                DataManager.Player.Stats.Level = endGameResult.XpGrantResult.OldLevel;
                DataManager.Player.Stats.XpForNextLevel = endGameResult.XpGrantResult.XpRequiredToLevelUp;
            }
        }
        DataManager.Player.Save();
        // The multiplied pod and bean grants are cast to int before being added to the inventory.
        // The bean amount is read from the beans result's GrantedPodsWithMultiplierApplied field.
        DestroyableSingleton<InventoryManager>.Instance.ChangePodCount(podsGrantResult.PodId, (int)podsGrantResult.GrantedPodsWithMultiplierApplied);
        DestroyableSingleton<InventoryManager>.Instance.UnusedBeans += (int)beansGrantResult.GrantedPodsWithMultiplierApplied;
        for (int i = 0; i < GameData.Instance.PlayerCount; i++)
        {
            NetworkedPlayerInfo networkedPlayerInfo = GameData.Instance.AllPlayers[i];
            // Winners are players that are not null and whose role reports a win for this
            // game-over reason.
            if (!(networkedPlayerInfo == null) && networkedPlayerInfo.Role.DidWin(gameOverReason))
            {
                EndGameResult.CachedWinners.Add(new CachedPlayerData(networkedPlayerInfo));
            }
        }
        EndGameResult.CachedLocalPlayer = new CachedPlayerData(PlayerControl.LocalPlayer.Data);
        GameDebugCommands.RemoveCommands();
        // The EndGame scene loads only after CoEndGame's half-second fade.
        StartCoroutine(this.CoEndGame());
    }

    public IEnumerator CoEndGame()
    {
        yield return DestroyableSingleton<HudManager>.Instance.CoFadeFullScreen(Color.clear, Color.black, 0.5f, false);
        SceneManager.LoadScene("EndGame");
    }

    /// <summary>
    /// Resets the lobby start state. The host creates a character right away only for clients
    /// already in the scene; other clients get theirs when CoOnPlayerChangedScene runs.
    /// </summary>
    protected override void OnPlayerJoined(ClientData data)
    {
        if (DestroyableSingleton<GameStartManager>.InstanceExists)
        {
            DestroyableSingleton<GameStartManager>.Instance.ResetStartState();
        }
        if (this.AmHost && data.InScene)
        {
            base.StartCoroutine(this.CreatePlayer(data));
        }
    }

    /// <summary>
    /// Hides the waiting popup and loads the online scene if one is set. Outside FreePlay it also
    /// applies the pod type, using the same rule as CoStartGame.
    /// </summary>
    protected override void OnGameJoined(string gameIdString)
    {
        if (DestroyableSingleton<WaitForHostPopup>.InstanceExists)
        {
            DestroyableSingleton<WaitForHostPopup>.Instance.Hide();
        }

        if (!String.IsNullOrWhiteSpace(this.OnlineScene))
        {
            SceneManager.LoadScene(this.OnlineScene);
        }
        
        if (NetworkMode == NetworkModes.FreePlay) return;

        if (!string.IsNullOrEmpty(DataManager.Player.Store.ActiveCosmicube))
        {
            Instance.SetActivePodType(DestroyableSingleton<CosmicubeManager>.Instance.GetCubeDataByID(DataManager.Player.Store.ActiveCosmicube).podId);
        }
        else
        {
            PlayerStorageManager.CloudPlayerPrefs cloudPlayerPrefs = DestroyableSingleton<PlayerStorageManager>.Instance.PlayerPrefs;
            Instance.SetActivePodType(cloudPlayerPrefs.ActivePodType);
        }
    }

    protected override void OnPlayerLeft(ClientData data, DisconnectReasons reason)
    {
        if (DestroyableSingleton<GameStartManager>.InstanceExists)
        {
            DestroyableSingleton<GameStartManager>.Instance.ResetStartState();
        }

        // Handlers are told which character left and are pruned as they go. The character is
        // destroyed only after every handler has seen it.
        var character = data.Character;
        if (character)
        {
            // Cleanup references
            for (var i = DisconnectHandlers.Count - 1; i > -1; i--)
            {
                // The list is walked backwards so that RemoveAt does not skip the next entry.
                var disconnectHandler = DisconnectHandlers[i];
                // A destroyed Unity object compares as false, so handlers whose GameObject is gone
                // are dropped instead of called.
                if (disconnectHandler is MonoBehaviour behaviour && !behaviour)
                {
                    DisconnectHandlers.RemoveAt(i);
                    continue;
                }
                try
                {
                    disconnectHandler.HandleDisconnect(character, reason);
                }
                catch (Exception e)
                {
                    logger.Error("AmongUsClient::OnPlayerLeft: Exception: 1");
                    Debug.LogException(e, this);
                    // A handler that throws is removed and is never called again.
                    DisconnectHandlers.RemoveAt(i);
                    continue;
                }
            }

            Destroy(character.gameObject);
        }
        else
        {
            // With no character to report, handlers get the parameterless HandleDisconnect, and
            // the same pruning rules apply.
            logger.Warning($"A player without a character disconnected: {data.Id}: {data.InScene}");

            // Cleanup references
            for (var i = DisconnectHandlers.Count - 1; i > -1; i--)
            {
                var disconnectHandler = DisconnectHandlers[i];
                if (disconnectHandler is MonoBehaviour behaviour && !behaviour)
                {
                    DisconnectHandlers.RemoveAt(i);
                    continue;
                }
                try
                {
                    disconnectHandler.HandleDisconnect();
                }
                catch (Exception e)
                {
                    logger.Error("AmongUsClient::OnPlayerLeft: Exception: 2");
                    Debug.LogException(e, this);
                    DisconnectHandlers.RemoveAt(i);
                    continue;
                }
            }
        }

        // While default options are in use, the host recomputes the recommended settings for the
        // new player count.
        if (AmHost && GameManager.Instance != null && GameManager.Instance.LogicOptions.IsDefaults)
		{
			GameManager.Instance.LogicOptions.SetRecommendations(GameData.Instance.PlayerCount, Instance.NetworkMode);
		}

        // Remove unowned objects
        RemoveUnownedObjects();
    }
    /// <summary>
    /// Clears player info and GameData before the base client disconnects.
    /// </summary>
    protected override void PreDisconnectInternal()
    {
        DestroyPlayerInfoObjects();
        GameData.DestroyInstance();
    }
    /// <summary>
    /// Returns any friends-list UI to its home, hides the loading bar, and loads MainMenuScene.
    /// </summary>
    protected override void OnDisconnected()
    {
        DestroyableSingleton<FriendsListManager>.Instance.ReparentUI();
        DestroyableSingleton<LoadingBarManager>.Instance.ToggleLoadingBar(false);
        SceneManager.LoadScene(this.MainMenuScene);
    }

    /// <summary>
    /// Walks the object list backwards. It removes entries whose objects are already destroyed, and
    /// destroys and removes every NetworkedPlayerInfo.
    /// </summary>
    private void DestroyPlayerInfoObjects()
    {
        // Destroy other NetworkedPlayerInfo objects
        lock (this.allObjects)
        {
            for (var i = allObjects.Count - 1; i > -1; i--)
            {
                var obj = this.allObjects[i];
                if (!obj)
                {
                    this.allObjects.RemoveAt(i);
                    continue;
                }
               
                if(obj is NetworkedPlayerInfo)
                {
                    Destroy(obj.gameObject);
                    this.allObjects.RemoveAt(i);
                }
            }
        }
    }

    /// <summary>
    /// Runs when a client reaches a scene. Every peer marks the client as in the scene, creates
    /// GameData if it is missing, and prunes disconnected players. Only the host goes further and
    /// spawns shared objects and the character.
    /// </summary>
    protected override IEnumerator CoOnPlayerChangedScene(ClientData client, String currentScene)
    {
        client.InScene = true;
        if (GameData.Instance == null)
        {
            GameData.Instance = UnityEngine.Object.Instantiate<GameData>(GameDataPrefab);
        }
        GameData.Instance.RemoveDisconnectedPlayers();
        if (!this.AmHost)
        {
            yield break;
        }

        // The VoteBanSystem is instantiated and spawned only once, when none exists.
        if (VoteBanSystem.Instance == null)
        {
            VoteBanSystem.Instance = Instantiate(VoteBanPrefab);
            Spawn(VoteBanSystem.Instance);
        }

        // In the tutorial, the host replaces the game manager and loads the ship from
        // TutorialMapId before creating the player. Only Skeld is swapped to Dleks here, never the
        // reverse.
        if (currentScene.Equals("Tutorial"))
        {
            GameManager.DestroyInstance();
            var gameManager = GameManagerCreator.CreateGameManager(GameOptionsManager.Instance.CurrentGameOptions.GameMode);
            Spawn(gameManager);

            var tutorialMapId = this.TutorialMapId == (int)MapNames.Skeld && AprilFoolsMode.ShouldFlipSkeld() ? (int)MapNames.Dleks : this.TutorialMapId;
            this.ShipLoadingAsyncHandle = this.ShipPrefabs[tutorialMapId].InstantiateAsync();
            yield return this.ShipLoadingAsyncHandle;
            GameObject ship = this.ShipLoadingAsyncHandle.Result;
            this.ShipLoadingAsyncHandle = default(AsyncOperationHandle<GameObject>);
            Spawn(ship.GetComponent<ShipStatus>());
            yield return this.CreatePlayer(client);
        }
        else if (currentScene.Equals("OnlineGame"))
        {
            // When another client arrives, it is sent the initial data. When the host itself
            // arrives, it starts LAN broadcast in LocalGame and replaces the game manager. Both
            // cases then create the arriving client's character.
            if (client.Id != this.ClientId)
            {
                SendInitialData(client.Id);
            }
            else
            {
                if (NetworkMode == NetworkModes.LocalGame)
                {
                    StartCoroutine(CoBroadcastManager());
                }
                
                GameManager.DestroyInstance();
                var gameManager = GameManagerCreator.CreateGameManager(GameOptionsManager.Instance.CurrentGameOptions.GameMode);
                Spawn(gameManager);
            }
            yield return this.CreatePlayer(client);
        }
    }

    /// <summary>
    /// Host-only creation of one client's character. It skips clients that already have a character
    /// or are mid-creation, picks or waits for a player id, instantiates and positions the prefab,
    /// registers the player info, and spawns the character owned by that client.
    /// </summary>
    private IEnumerator CreatePlayer(ClientData clientData)
    {
        if (clientData.IsBeingCreated)
        {
            yield break;
        }
        if (clientData.Character)
        {
            yield break;
        }
        if (!this.AmHost)
        {
            this.logger.Debug("Waiting for host to make my player");
            yield break;
        }
        // Guards against running twice for the same client. The flag is cleared on the rejection
        // exit and at the end.
        clientData.IsBeingCreated = true;
        // In LocalGame, FreePlay, or as a modded host, this client assigns player ids and player
        // info itself. Otherwise it waits for that data to arrive.
        bool isOwnerOfPlayerData = this.NetworkMode == NetworkModes.LocalGame || this.AmModdedHost || NetworkMode == NetworkModes.FreePlay;
        sbyte playerId;
        if (isOwnerOfPlayerData)
        {
            if (GameData.Instance.HasPlayer(clientData))
            {
                playerId = GameData.Instance.GetPlayerIdFromClient(clientData);
            }
            else
            {
                playerId = GameData.Instance.GetAvailableId();
            }
            // An id of -1 means no slot is free, so the client is rejected with GameFull.
            if (playerId == -1)
            {
                SendLateRejection(clientData.Id, DisconnectReasons.GameFull);
                logger.Info("Overfilled room.");
                clientData.IsBeingCreated = false;
                yield break;
            }
        }
        else
        {
            yield return new WaitUntil(() => GameData.Instance.HasPlayer(clientData));
            playerId = GameData.Instance.GetPlayerIdFromClient(clientData);
        }

        var position = Vector2.zero;
        if (DestroyableSingleton<TutorialManager>.InstanceExists)
        {
            // In the tutorial, the character starts at a fixed point instead of the origin.
            position = new Vector2(-1.9f, 3.25f);
        }
        var playerControl = Instantiate(PlayerPrefab, position, Quaternion.identity);
        // The byte cast is safe on the owner path because -1 has already been rejected.
        playerControl.PlayerId = (byte) playerId;
        playerControl.FriendCode = clientData.FriendCode;
        playerControl.Puid = clientData.ProductUserId;
        clientData.Character = playerControl;
        this.UpdateCachedClients(clientData, clientData.Character);
        if (ShipStatus.Instance)
        {
            // When a ship already exists, the new character is placed right away, using the
            // palette's color count instead of the player count.
            ShipStatus.Instance.SpawnPlayer(playerControl, Palette.PlayerColors.Length, false);
        }

        if (isOwnerOfPlayerData)
        {
            var networkedPlayerInfo = GameData.Instance.AddPlayer(playerControl, clientData);
            this.Spawn(networkedPlayerInfo);
        }
        else
        {
            // Without ownership, the character is spawned only after the player info for this
            // client has arrived.
            while (GameData.Instance.GetPlayerByClient(clientData) == null)
            {
                yield return null;
                //Wait for this data to arrive asynchronously
            }
        }

        // Spawned after its player info exists, and owned by the client's id.
        this.Spawn(playerControl, clientData.Id, SpawnFlags.IsClientCharacter);
        if (isOwnerOfPlayerData)
        {
            GameData.Instance.DirtyAllData();
        }

		if (GameManager.Instance.LogicOptions.IsDefaults)
		{
			GameManager.Instance.LogicOptions.SetRecommendations(GameData.Instance.PlayerCount, Instance.NetworkMode);
		}
        clientData.IsBeingCreated = false;
    }

    /// <summary>
    /// Waits for GameData and then, while broadcasting, restarts the discovery server each time the
    /// player count changes. The advertised text is the local name, "Open", and the count, joined
    /// by "~". The server stops once discoverState leaves Broadcast.
    /// </summary>
    private IEnumerator CoBroadcastManager()
    {
        while (!GameData.Instance)
        {
            yield return null;
        }

        var lastPlayerCount = 0;
        this.discoverState = DiscoveryState.Broadcast;
        while (this.discoverState == DiscoveryState.Broadcast)
        {
            // lastPlayerCount starts at 0, so the first broadcast begins as soon as at least one
            // player exists. With zero players nothing is advertised.
            if (lastPlayerCount != GameData.Instance.PlayerCount)
            {
                lastPlayerCount = GameData.Instance.PlayerCount;
                var text = $"{DataManager.Player.Customization.Name}~Open~{GameData.Instance.PlayerCount}~";
                DestroyableSingleton<InnerNet.InnerDiscover>.Instance.Interval = 1f;
                DestroyableSingleton<InnerNet.InnerDiscover>.Instance.StartAsServer(text);
            }
            yield return null;
        }
        DestroyableSingleton<InnerNet.InnerDiscover>.Instance.StopServer();
    }

    /// <summary>
    /// If online play is checked and not allowed, it records NotAuthorized and shows the disconnect
    /// popup. If the player is banned, it records IntentionalLeaving and shows the popup. Otherwise
    /// it invokes success when that is not null.
    /// </summary>
    public void CheckOnlinePermissions(Action success, Action failure, Action loadingCallback, bool checkOnline = true)
    {
        if (checkOnline && !DestroyableSingleton<AccountManager>.Instance.CanPlayOnline())
        {
            LastDisconnectReason = DisconnectReasons.NotAuthorized;
            // Try to show the disconnect popup
            DestroyableSingleton<DisconnectPopup>.Instance.Show();
            return;
        }

        if (DataManager.Player.Ban.IsBanned)
        {
            LastDisconnectReason = DisconnectReasons.IntentionalLeaving;
            DestroyableSingleton<DisconnectPopup>.Instance.Show();
            return;
        }

        success?.Invoke();
        return;
    }

    /// <summary>
    /// Registers the scene-change listener before the splash screen, so the listener is in place
    /// for every later scene change.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSplashScreen)]

    static void InitSceneChangeListener()
    {
        Logger.GlobalInstance.Info("[AmongUsClient::InitSceneChangeListener()] Initializing OnActiveSceneChange detection");
        SceneManager.activeSceneChanged += OnActiveSceneChange;
    }

    /// <summary>
    /// On every scene change it closes the friends UI, except when the active scene is SplashIntro
    /// or EarlyInitialization, then unloads unused assets and forces a garbage collection.
    /// </summary>
    static void OnActiveSceneChange(Scene from, Scene to)
    {
        Logger.GlobalInstance.Info("[AmongUsClient::OnActiveSceneChange()] Scene change detected. Unloading unused assets and running garbage collector.");
        if (SceneManager.GetActiveScene().name != "SplashIntro") {
            if (SceneManager.GetActiveScene().name != "EarlyInitialization" && DestroyableSingleton<FriendsListManager>.Instance)
            {
                DestroyableSingleton<FriendsListManager>.Instance.CloseUI();
            }
        }
        Resources.UnloadUnusedAssets(); //Frees Memory
        System.GC.Collect();
    }

    /// <summary>
    /// Menu that the main menu opens on return. None is 0, so the default value shows no particular
    /// menu.
    /// </summary>
    public enum MainMenuTarget
    {
        None = 0,
        OnlineMenu = 1,
        EnterCodeMenu = 2,
        FindGameMenu = 3,
    }
}
