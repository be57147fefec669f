/*
 * Declares the networking vocabulary that client and server share: disconnect reasons, game
 * lifecycle states, network and matchmaker modes, spawn flags and message tags. The numbers behind
 * these values are what travels over the wire.
 */
namespace InnerNet
{
    public enum DisconnectReasons
    {
        /// <summary>
        /// ExitGame is 0, the reason that CoConnect resets to; the values after it count up in
        /// order.
        /// </summary>
        ExitGame = 0,
        GameFull,
        GameNotFound,
        ClientTimeout,
        Error,
        NotAuthorized,
        IntentionalLeaving
    }

    /// <summary>
    /// Runs NotJoined to Joined on a JoinedGame reply, then Started on StartGame and Ended at match
    /// end. DisconnectInternal returns it to NotJoined.
    /// </summary>
    public enum GameStates
    {
        NotJoined,
        Joined,
        Started,
        Ended
    }

    public enum NetworkModes
    {
        LocalGame,
        OnlineGame,
        FreePlay
    }

    public enum MatchMakerModes
    {
        None,
        Client,
        HostAndClient
    }

    public enum SpawnFlags : byte
    {
        None = 0,
        /// <summary>
        /// Marks an object as a player's character. AddObject then links it to its owning client.
        /// </summary>
        IsClientCharacter = 1
    }

    public enum DiscoveryState
    {
        Off,
        Broadcast
    }

    public enum ReportOutcome
    {
    }

    public enum ReportReasons
    {
    }

    // Message tags: the first byte of every datagram between the client and the game server.
    public enum Tags : byte
    {
        /// <summary>
        /// Values count up from 0 in declaration order, so inserting a tag renumbers every later
        /// tag, and both ends must agree.
        /// </summary>
        Hello,
        Disconnect,
        HostGame,
        GameCreated,
        JoinGame,
        JoinedGame,
        PlayerJoined,
        WaitForHost,
        SceneChange,
        AddPlayer,
        StartGame,
        Ready,
        LateRejection,
        EndGame,
        PlayerLeft,
        SetActivePodType,
        GetGameList,
        GameList,
        Spawn,
        Data,
        Despawn
    }
}
