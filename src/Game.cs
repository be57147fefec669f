/*
 * Defines match enums and the host-side rules of a match. RoleManager shuffles players and gives
 * out impostor roles, ShipStatus gives each player random tasks and a place on a circle, and
 * GameManager checks roles every frame to end the match. Shared settings live in
 * GameOptionsManager.Instance.CurrentGameOptions, which LogicOptionsData can rewrite from a player
 * count. After changing a player's role or tasks, the code calls SetDirty on that player so the
 * network client sends the change.
 */
using System;
using System.Linq;
using InnerNet;
using UnityEngine;

public enum GameOverReason : byte
{
    CrewmatesWin,
    ImpostorsWin
}

public enum StatID
{
    GamesAsImpostor,
    GamesStarted,
    CrewmateStreak
}

public enum StringNames
{
    LoadingBarGameStart,
    LoadingBarGameStartWaitingPlayers
}

public enum QuickChatModes : byte
{
    FreeChatOrQuickChat,
    QuickChatOnly
}

public enum GameModes : byte
{
    Normal
}

public enum CrossplayPrivilegeErrorType
{
}

public enum MapNames
{
    Skeld,
    Dleks,
    Airship,
    Fungle
}

public static class Constants
{
    /// <summary>
    /// The names come in declaration order, so index i matches the MapNames value i; the ship
    /// prefab list is built in this order.
    /// </summary>
    public static readonly string[] MapNames = Enum.GetNames(typeof(MapNames));
}

public static class AprilFoolsMode
{
    public static bool FlipSkeld;

    public static bool ShouldFlipSkeld() => FlipSkeld;
}

public static class Palette
{
    /// <summary>
    /// Twelve colours spread along the red and green channels. For example, index 3 gives (0.25,
    /// 0.75, 0.5).
    /// </summary>
    public static readonly Color[] PlayerColors = Enumerable.Range(0, 12).Select(i => new Color(i / 12f, 1f - i / 12f, 0.5f)).ToArray();
}

public class GameOptions
{
    public byte MapId;
    public int NumImpostors = 1;
    public GameModes GameMode;
}

public class GameOptionsManager
{
    public static readonly GameOptionsManager Instance = new GameOptionsManager();
    public GameOptions CurrentGameOptions = new GameOptions();
}

public class ShipStatus : InnerNetObject
{
    public static ShipStatus Instance;

    public void Awake() => Instance = this;

    public void Begin()
    {
        var random = new System.Random();
        foreach (var player in GameData.Instance.AllPlayers)
        {
            // Shuffles the ids 0 to 9 and keeps the first three, so each player gets 3 different
            // task ids in random order.
            player.Tasks = Enumerable.Range(0, 10).OrderBy(i => random.Next()).Take(3).Select(i => (byte)i).ToList();
            player.SetDirty();
        }
    }

    public void SpawnPlayer(PlayerControl player, int numPlayers, bool initialSpawn)
    {
        // The tutorial keeps the player at its fixed start.
        if (DestroyableSingleton<TutorialManager>.InstanceExists)
            return;
        // Places players evenly on a circle by PlayerId. With 4 players, id 1 sits at 90 degrees,
        // at roughly (0, radius).
        double angle = 2 * Math.PI * player.PlayerId / numPlayers;
        float radius = AmongUsClient.Instance.SpawnRadius;
        player.transform.position = new Vector2((float)(Math.Cos(angle) * radius), (float)(Math.Sin(angle) * radius));
    }
}

public class LobbyBehaviour : InnerNetObject
{
    public static LobbyBehaviour Instance;

    public void Despawn() => AmongUsClient.Instance.Despawn(this);
}

public class VoteBanSystem : InnerNetObject
{
    public static VoteBanSystem Instance;

    public void Awake() => Instance = this;
}

public class GameManager : InnerNetObject
{
    public class LogicOptionsData
    {
        public bool IsDefaults = true;

        /// <summary>
        /// One impostor below 7 players, two for 7 to 9 players, and three from 10 players up.
        /// Example: 8 players give 2.
        /// </summary>
        public void SetRecommendations(int playerCount, NetworkModes mode) => GameOptionsManager.Instance.CurrentGameOptions.NumImpostors = playerCount < 7 ? 1 : playerCount < 10 ? 2 : 3;
    }

    public static GameManager Instance;
    public LogicOptionsData LogicOptions = new LogicOptionsData();

    public void Awake() => Instance = this;

    /// <summary>
    /// Destroys the GameObject if there is one, and always clears the static reference.
    /// </summary>
    public static void DestroyInstance()
    {
        if (Instance)
            Destroy(Instance.gameObject);
        Instance = null;
    }

    public bool DidHumansWin(GameOverReason reason) => reason == GameOverReason.CrewmatesWin;

    // The host ends the match once every client is ready and every player has a role: with no
    // impostor left the crewmates win, with as many impostors as crewmates the impostors win.
    public void Update()
    {
        var client = AmongUsClient.Instance;
        // Only the host acts, and only while a match is started and GameData exists.
        if (!client || !client.AmHost || !client.IsGameStarted || !GameData.Instance)
            return;
        // Waits until every client has reported Ready.
        if (client.allClients.Any(c => !c.IsReady))
            return;
        var players = GameData.Instance.AllPlayers;
        if (players.Count == 0 || players.Any(p => p.Role == null))
            return;
        // Example: 2 impostors among 5 players gives 2 < 3, so play goes on. If a crewmate leaves,
        // 2 >= 2 and the impostors win. SendEndGame sets GameState to Ended, so this check stops
        // on the next frame.
        int impostors = players.Count(p => p.Role.IsImpostor);
        if (impostors == 0)
            client.SendEndGame(GameOverReason.CrewmatesWin);
        else if (impostors >= players.Count - impostors)
            client.SendEndGame(GameOverReason.ImpostorsWin);
    }
}

public static class GameManagerCreator
{
    public static GameManager CreateGameManager(GameModes mode) => new GameObject("GameManager").AddComponent<GameManager>();
}

public class RoleManager : DestroyableSingleton<RoleManager>
{
    // The host gives NumImpostors random players (never all of them) the impostor role.
    public void SelectRoles()
    {
        var random = new System.Random();
        // Sorting by a fresh random key shuffles the players, so the first entries get the
        // impostor role.
        var players = GameData.Instance.AllPlayers.OrderBy(p => random.Next()).ToList();
        // With 3 players and NumImpostors 3, there are two impostors. A single player gets none,
        // and an empty list assigns nothing.
        int impostors = Math.Min(GameOptionsManager.Instance.CurrentGameOptions.NumImpostors, players.Count - 1);
        for (int i = 0; i < players.Count; i++)
        {
            players[i].Role = new RoleBehaviour { IsImpostor = i < impostors };
            players[i].SetDirty();
        }
    }
}
