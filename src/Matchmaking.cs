/*
 * Holds the connection settings and an HTTP client for a matchmaker. Every request goes through
 * CoGet, which joins ServerManager.Instance.MatchmakerUrl with a path, polls the async request
 * once per frame from a coroutine and deserializes the JSON body, passing null on failure.
 * Requests other than the token one first make sure a token exists, through CoGetOrRefreshToken.
 * That token is handed back to the caller beside the result.
 */
using System;
using System.Collections;
using System.Net.Http;
using System.Text.Json;
using UnityEngine;

public class ServerManager : DestroyableSingleton<ServerManager>
{
    public class Region
    {
        public string Name = "Local";
    }

    public bool IsHttp = true;
    public string UdpNetAddress = "127.0.0.1";
    public ushort UdpNetPort = 22023;
    public bool UdpUseDtls;
    /// <summary>
    /// The trailing slash matters because CoGet appends paths such as "games/42" directly.
    /// </summary>
    public string MatchmakerUrl = "http://127.0.0.1:22024/";
    public Region CurrentRegion = new Region();
}

public class GameListing
{
    public int GameId;
    public string IPString;
    public ushort Port;
    public QuickChatModes QuickChat;
}

public class MatchMaker : DestroyableSingleton<MatchMaker>
{
    public bool Connecting;

    public void NotConnecting() => Connecting = false;
}

public class HttpMatchmakerManager : DestroyableSingleton<HttpMatchmakerManager>
{
    public class HostServer
    {
        public string Ip;
        public ushort Port;
    }

    public class FindGameByCodeResponse
    {
        public GameListing Game;
    }

    public class FindGamesListFilteredResponse
    {
        public GameListing[] Games;
    }

    /// <summary>
    /// IncludeFields is needed because these response types expose public fields; without it they
    /// would deserialize with every field left at its default.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new JsonSerializerOptions { IncludeFields = true };
    private static readonly HttpClient Http = new HttpClient();
    private string token;

    public IEnumerator CoGetOrRefreshToken(Action<string> callback)
    {
        // A cached token is reused as is. Only a null or empty one triggers a request, and a
        // failed request leaves it null.
        if (string.IsNullOrEmpty(token))
            yield return CoGet<string>("token?puid=" + EOSManager.Instance.ProductUserId, t => token = t);
        callback(token);
    }

    public IEnumerator CoFindHostServer(Action<HostServer, string> callback)
    {
        yield return CoGetWithToken("host", callback);
    }

    public IEnumerator CoFindGameCode(int gameId, Action<HostServer, string> callback)
    {
        // A null response gives a null HostServer; a found game becomes its IP and port.
        yield return CoFindGameInfo(gameId, (response, mmToken) => callback(response == null ? null : new HostServer { Ip = response.Game.IPString, Port = response.Game.Port }, mmToken));
    }

    public IEnumerator CoFindGameInfo(int gameId, Action<FindGameByCodeResponse, string> callback)
    {
        yield return CoGetWithToken("games/" + gameId, callback);
    }

    public IEnumerator CoFindGames(Action<FindGamesListFilteredResponse> callback)
    {
        yield return CoGetWithToken<FindGamesListFilteredResponse>("games", (response, mmToken) => callback(response));
    }

    private IEnumerator CoGetWithToken<T>(string path, Action<T, string> callback) where T : class
    {
        // The empty callback is enough because the token lands in the field. If the token is still
        // empty afterwards, the request is skipped and the callback gets null.
        yield return CoGetOrRefreshToken(t => { });
        T result = null;
        if (!string.IsNullOrEmpty(token))
            yield return CoGet<T>(path, r => result = r);
        callback(result, token);
    }

    private IEnumerator CoGet<T>(string path, Action<T> callback) where T : class
    {
        var task = Http.GetStringAsync(ServerManager.Instance.MatchmakerUrl + path);
        // Polls once per frame instead of awaiting, so the coroutine and its callback both run on
        // Unity's main thread.
        while (!task.IsCompleted)
            yield return null;
        if (!task.IsCompletedSuccessfully)
        {
            Debug.LogWarning($"Matchmaker {path}: {task.Exception?.InnerException?.Message}");
        }
        // GetStringAsync fails on network errors and on non-success status codes, so a 404 also
        // reaches the callback as null.
        callback(task.IsCompletedSuccessfully ? JsonSerializer.Deserialize<T>(task.Result, Json) : null);
    }
}
