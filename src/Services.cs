// Plain stand-ins for outside services (sign-in, telemetry, analytics, Discord, achievements, the
// sound device, the debug console): each logs what it is told and keeps what a caller reads back.
using System;
using System.Collections;
using System.Collections.Generic;
using AmongUs.Data;
using InnerNet;
using UnityEngine;

public class EOSManager : DestroyableSingleton<EOSManager>
{
    public string ProductUserId;
    public string FriendCode;
    public bool HasOnlineAccount = true;

    // Signs in at once as a new account of this player.
    public override void Awake()
    {
        base.Awake();
        // A new GUID in the "N" format, 32 hex digits without dashes, so each run signs in as a
        // different account.
        ProductUserId = Guid.NewGuid().ToString("N");
        // The friend code is the lowercased player name, a '#' and the first four hex digits of
        // that id, so the name "Red" gives "red#" and four digits.
        FriendCode = DataManager.Player.Customization.Name.ToLowerInvariant() + "#" + ProductUserId.Substring(0, 4);
    }

    public IEnumerator WaitForLoginFlow()
    {
        // Awake sets the id, so once Awake has run this ends without waiting; before that it polls
        // once per frame.
        while (ProductUserId == null)
            yield return null;
    }

    /// <summary>
    /// Free chat and CanPlayOnline both read this one flag, which starts true.
    /// </summary>
    public bool IsFreechatAllowed() => HasOnlineAccount;
}

public class AccountManager : DestroyableSingleton<AccountManager>
{
    public bool CanPlayOnline() => EOSManager.Instance.HasOnlineAccount;
}

public class DiscordManager : DestroyableSingleton<DiscordManager>
{
    /// <summary>
    /// Like the achievement and sound managers below, this only writes a tagged line to the log.
    /// </summary>
    public void SetPlayingGame() => Debug.Log("[Discord] Playing a match");
}

public class AchievementManager : DestroyableSingleton<AchievementManager>
{
    public void OnMatchExited() => Debug.Log("[Achievements] Match exited");
}

public class SoundManager : DestroyableSingleton<SoundManager>
{
    public void StopAllSound() => Debug.Log("[Sound] Stopped");
}

public static class GameDebugCommands
{
    public static bool Added;

    /// <summary>
    /// Added only records whether the commands are on; nothing else is registered or removed.
    /// </summary>
    public static void AddCommands() => Added = true;

    public static void RemoveCommands() => Added = false;
}

namespace Assets.CoreScripts
{
    public class UnityTelemetry : DestroyableSingleton<UnityTelemetry>
    {
        public void Init() => Debug.Log("[Telemetry] Init");

        public void StartGame(bool amHost, int playerCount, int impostors, NetworkModes mode, int gamesAsImpostor, int gamesStarted, int crewmateStreak) => Debug.Log($"[Telemetry] StartGame host={amHost} players={playerCount} impostors={impostors} mode={mode}");

        public void StartGameCosmetics(int colorId, string hatId, string skinId, string petId, string visorId, string namePlateId) => Debug.Log($"[Telemetry] Cosmetics color={colorId}");

        public void EndGame(GameOverReason reason) => Debug.Log("[Telemetry] EndGame " + reason);
    }

    public class DebugAnalytics : DestroyableSingleton<DebugAnalytics>
    {
        public class AnalyticsService
        {
            public void StartGame(NetworkedPlayerInfo localPlayer, int playerCount, int impostors, NetworkModes mode, MapNames map, GameModes gameMode, string roomCode, string region, GameOptions options, List<NetworkedPlayerInfo> players) => Debug.Log($"[Analytics] StartGame {roomCode} {map} players={playerCount} region={region}");

            /// <summary>
            /// The duration is shown to one decimal place, so 93.47 s is logged as 93.5 s.
            /// </summary>
            public void EndGame(float durationInSeconds, GameOverReason reason, List<NetworkedPlayerInfo> players) => Debug.Log($"[Analytics] EndGame {reason} after {durationInSeconds:0.0} s");
        }

        public AnalyticsService Analytics = new AnalyticsService();
    }
}
