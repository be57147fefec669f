/*
 * Provides menus, popups and screens that react to networking events, mostly by keeping a flag or
 * a line of text and writing to the Unity log. Disconnect and game-list events reach them through
 * two interfaces; the client keeps a handler list for each. GameStartManager registers as a
 * disconnect handler when it becomes the singleton. FindAGameManager registers as a list handler
 * and requests the list as soon as it wakes. The small menus and the minigame close by destroying
 * their own GameObject.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using InnerNet;
using UnityEngine;
using UnityEngine.SceneManagement;

public interface IDisconnectHandler
{
    bool IsPersistent { get; }

    /// <summary>
    /// One overload receives the leaving player and the reason; the other is for when neither is
    /// given.
    /// </summary>
    void HandleDisconnect(PlayerControl pc, DisconnectReasons reason);

    void HandleDisconnect();
}

public interface IGameListHandler
{
    void HandleList(InnerNetClient.TotalGameData totalGames, HttpMatchmakerManager.FindGamesListFilteredResponse response);
}

public class LoadingBarManager : DestroyableSingleton<LoadingBarManager>
{
    public bool Visible;
    public int Percent;

    public void ToggleLoadingBar(bool on)
    {
        // Logs only on a change of state, so repeated calls with the same value stay silent.
        if (on != Visible)
            Debug.Log(on ? "Loading..." : "Loading bar hidden");
        Visible = on;
    }

    public void SetLoadingPercent(float percent, StringNames text)
    {
        // Logs only when the tens digit changes, in either direction: 34 after 29 logs, 38 after
        // 34 does not. The fraction is truncated, so 99.9 counts as 99.
        if ((int)percent / 10 != Percent / 10)
        {
            Debug.Log($"{text}: {(int)percent}%");
        }
        Percent = (int)percent;
    }
}

public class WaitForHostPopup : DestroyableSingleton<WaitForHostPopup>
{
    public bool IsShown;

    public void Show()
    {
        IsShown = true;
        Debug.Log("Waiting for the host to come back...");
    }

    public void Hide() => IsShown = false;
}

public class DisconnectPopup : DestroyableSingleton<DisconnectPopup>
{
    public string Text;

    public void Show()
    {
        // The reason is read when Show runs, so it must already be set on the client.
        Text = "Disconnected: " + AmongUsClient.Instance.LastDisconnectReason;
        Debug.Log(Text);
    }
}

public class HudManager : DestroyableSingleton<HudManager>
{
    public class Menu
    {
        public bool IsOpen;

        public void Close() => IsOpen = false;
    }

    public Menu GameMenu = new Menu();

    public IEnumerator CoFadeFullScreen(Color source, Color target, float duration, bool showLoader)
    {
        // Waits duration seconds of real time, independent of Time.timeScale; a duration of 0 or
        // less ends without yielding.
        for (float end = Time.realtimeSinceStartup + duration; Time.realtimeSinceStartup < end;)
            yield return null;
    }
}

public class FriendsListManager : DestroyableSingleton<FriendsListManager>
{
    public class Panel
    {
        public bool IsOpen;

        public void Cancel() => IsOpen = false;

        public void Close(bool animate) => IsOpen = false;
    }

    public Panel ConfirmationScreen = new Panel();
    public Panel Ui = new Panel();
    public string Scene;
    public List<string> RecentlyPlayed = new List<string>();

    /// <summary>
    /// Only stores the active scene's name.
    /// </summary>
    public void ReparentUI() => Scene = SceneManager.GetActiveScene().name;

    public void CloseUI() => Ui.Close(false);

    /// <summary>
    /// Replaces the list with the players' names in the given order; an empty list clears it.
    /// </summary>
    public void SetRecentlyPlayed(List<NetworkedPlayerInfo> players) => RecentlyPlayed = players.Select(p => p.PlayerName).ToList();
}

public class GameStartManager : DestroyableSingleton<GameStartManager>, IDisconnectHandler
{
    public List<string> Left = new List<string>();

    public bool IsPersistent => false;

    public override void Awake()
    {
        base.Awake();
        // Registers only if base.Awake left this object as Instance, so a second copy is not added
        // as another handler.
        if (Instance == this)
            AmongUsClient.Instance.DisconnectHandlers.Add(this);
    }

    public void ResetStartState() => Debug.Log($"Lobby: {AmongUsClient.Instance.allClients.Count} players");

    public void HandleDisconnect(PlayerControl pc, DisconnectReasons reason)
    {
        Left.Add($"Player {pc.PlayerId} left ({reason})");
        // Left keeps every message for the life of this object; Last echoes the one just added.
        Debug.Log(Left.Last());
    }

    public void HandleDisconnect()
    {
        Left.Add("A player left");
        Debug.Log(Left.Last());
    }
}

public class LobbyInfoPane : DestroyableSingleton<LobbyInfoPane>
{
}

public class TutorialManager : DestroyableSingleton<TutorialManager>
{
}

public class PlayerCustomizationMenu : MonoBehaviour
{
    public void Close(bool animate) => Destroy(gameObject);
}

public class GameSettingMenu : MonoBehaviour
{
    public void Close() => Destroy(gameObject);
}

public class Minigame : MonoBehaviour
{
    public static Minigame Instance;

    /// <summary>
    /// The most recently woken minigame becomes Instance. After Close, Unity's null check reports
    /// it as null.
    /// </summary>
    public void Awake() => Instance = this;

    public void Close() => Destroy(gameObject);
}

// The game browser screen: asks for the open games and lists them.
public class FindAGameManager : MonoBehaviour, IGameListHandler
{
    public List<GameListing> Games = new List<GameListing>();

    public void Awake()
    {
        // Drops handlers that are destroyed Unity objects, such as an earlier copy of this screen,
        // so the list does not fill with dead screens.
        AmongUsClient.Instance.GameListHandlers.RemoveAll(h => h is MonoBehaviour b && !b);
        AmongUsClient.Instance.GameListHandlers.Add(this);
        // Registration comes first, so the reply finds this handler in the list whenever it
        // arrives.
        AmongUsClient.Instance.RequestGameList();
    }

    public void HandleList(InnerNetClient.TotalGameData totalGames, HttpMatchmakerManager.FindGamesListFilteredResponse response)
    {
        // Replaces the previous list outright with the games in the response.
        Games = response.Games.ToList();
        Debug.Log($"Open games: {totalGames.TotalGames}");
        foreach (var game in Games)
            Debug.Log($"  {GameCode.IntToGameName(game.GameId)} ({game.GameId}) at {game.IPString}:{game.Port}, {game.QuickChat}");
    }
}
