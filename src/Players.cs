/*
 * Tracks the players of a match. GameData finds player records by filtering the client's
 * allObjects for NetworkedPlayerInfo entries whose ClientId still maps to a connected client, and
 * it rebuilds that list on every lookup, so disconnections show at once. GetAvailableId hands out
 * the lowest unused id below the palette's color count, and a new record takes its color from its
 * id. NetworkedPlayerInfo writes and reads its fields in one fixed order. PlayerControl finds its
 * record by PlayerId, while a record finds its character through its ClientId.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using InnerNet;
using UnityEngine;

public class GameData : InnerNetObject
{
    public static GameData Instance;
    public static float TimeGameStarted;

    // The entries are the spawned player infos of the clients still in the game.
    public List<NetworkedPlayerInfo> AllPlayers
    {
        get
        {
            var client = AmongUsClient.Instance;
            // The bare p check uses Unity's bool conversion, so records whose GameObject was
            // destroyed but still sit in allObjects are skipped.
            return client.allObjects.OfType<NetworkedPlayerInfo>().Where(p => p && client.FindClientById(p.ClientId) != null).ToList();
        }
    }

    public int PlayerCount => AllPlayers.Count;

    public static void DestroyInstance()
    {
        // Unity's check also treats an already destroyed instance as absent; the field is cleared
        // either way.
        if (Instance)
            Destroy(Instance.gameObject);
        Instance = null;
    }

    public static void OnGameEnd()
    {
        TimeGameStarted = 0f;
        EndGameResult.CachedWinners.Clear();
    }

    public void RemoveDisconnectedPlayers()
    {
        var client = AmongUsClient.Instance;
        // The ToList snapshot lets the loop remove from allObjects while iterating. Destroy takes
        // effect at the end of the frame.
        foreach (var player in client.allObjects.OfType<NetworkedPlayerInfo>().Where(p => client.FindClientById(p.ClientId) == null).ToList())
        {
            client.allObjects.Remove(player);
            Destroy(player.gameObject);
        }
    }

    public NetworkedPlayerInfo GetPlayerByClient(ClientData client) => AllPlayers.Find(p => p.ClientId == client.Id);

    public bool HasPlayer(ClientData client) => GetPlayerByClient(client) != null;

    /// <summary>
    /// No record gives -1. The sbyte cast keeps ids 0 to 127 as they are and turns higher ones
    /// negative, for example 200 into -56.
    /// </summary>
    public sbyte GetPlayerIdFromClient(ClientData client) => (sbyte)(GetPlayerByClient(client)?.PlayerId ?? -1);

    public sbyte GetAvailableId()
    {
        var players = AllPlayers;
        // Returns the first free id counting from 0, so freed ids are reused. With 4 colors and
        // ids 0, 1 and 3 taken it returns 2; -1 means every id below the color count is taken.
        for (sbyte id = 0; id < Palette.PlayerColors.Length; id++)
        {
            if (!players.Any(p => p.PlayerId == id))
                return id;
        }
        return -1;
    }

    public NetworkedPlayerInfo AddPlayer(PlayerControl control, ClientData client) => AddPlayer(control.PlayerId, client);

    public NetworkedPlayerInfo AddPlayer(byte playerId, ClientData client)
    {
        // AllPlayers reads only allObjects, which this method does not add the new record to.
        var info = new GameObject("PlayerInfo").AddComponent<NetworkedPlayerInfo>();
        info.PlayerId = playerId;
        info.ClientId = client.Id;
        info.PlayerName = client.PlayerName;
        // Color follows the player id, so player 3 starts with color 3.
        info.DefaultOutfit.ColorId = playerId;
        return info;
    }

    public void DirtyAllData() => AllPlayers.ForEach(p => p.SetDirty());
}

public class NetworkedPlayerInfo : InnerNetObject
{
    public class PlayerOutfit
    {
        public int ColorId;
        public string HatId, SkinId, PetId, VisorId, NamePlateId;
    }

    public byte PlayerId;
    public int ClientId;
    public string PlayerName = "";
    public RoleBehaviour Role;
    public List<byte> Tasks = new List<byte>();
    public PlayerOutfit DefaultOutfit = new PlayerOutfit();

    public PlayerControl Object => AmongUsClient.Instance.FindClientById(ClientId)?.Character;

    public override void Serialize(BinaryWriter writer)
    {
        writer.Write(PlayerId);
        writer.Write(ClientId);
        writer.Write(PlayerName);
        writer.Write(DefaultOutfit.ColorId);
        // The role packs into one byte: 0 for none, 1 for a role that is not impostor, 2 for
        // impostor. Deserialize rebuilds a bare RoleBehaviour from it, so only IsImpostor survives
        // the trip.
        writer.Write((byte)(Role == null ? 0 : Role.IsImpostor ? 2 : 1));
        // The count is cast to a byte, so at most 255 tasks fit. One byte per task follows it.
        writer.Write((byte)Tasks.Count);
        Tasks.ForEach(writer.Write);
    }

    public override void Deserialize(BinaryReader reader)
    {
        PlayerId = reader.ReadByte();
        ClientId = reader.ReadInt32();
        PlayerName = reader.ReadString();
        DefaultOutfit.ColorId = reader.ReadInt32();
        byte role = reader.ReadByte();
        Role = role == 0 ? null : new RoleBehaviour { IsImpostor = role == 2 };
        // Reads the count byte, then that many task bytes. Select is lazy, but ToList drains it at
        // once while the reader is still at the right position.
        Tasks = Enumerable.Range(0, reader.ReadByte()).Select(i => reader.ReadByte()).ToList();
    }
}

public class RoleBehaviour
{
    public bool IsImpostor;

    /// <summary>
    /// A role wins when its side matches the result: an impostor when DidHumansWin is false,
    /// anything else when it is true.
    /// </summary>
    public bool DidWin(GameOverReason reason) => IsImpostor != GameManager.Instance.DidHumansWin(reason);
}

public class PlayerControl : InnerNetObject
{
    public static PlayerControl LocalPlayer;
    public byte PlayerId;
    public bool moveable = true;
    public string FriendCode;
    public string Puid;
    public PlayerPhysics MyPhysics;
    public Behaviour NetTransform;
    public Collider2D Collider;

    /// <summary>
    /// Rebuilds AllPlayers on every access. Gives null when there is no GameData or no record has
    /// this id.
    /// </summary>
    public NetworkedPlayerInfo Data => GameData.Instance ? GameData.Instance.AllPlayers.Find(p => p.PlayerId == PlayerId) : null;

    /// <summary>
    /// Without a record a new empty list is returned each time, so adding to it stores nothing.
    /// </summary>
    public List<byte> myTasks => Data != null ? Data.Tasks : new List<byte>();

    public void Awake()
    {
        MyPhysics = gameObject.AddComponent<PlayerPhysics>();
        NetTransform = gameObject.AddComponent<Behaviour>();
        Collider = gameObject.AddComponent<Collider2D>();
    }

    public override void Serialize(BinaryWriter writer) => writer.Write(PlayerId);

    public override void Deserialize(BinaryReader reader) => PlayerId = reader.ReadByte();
}

public class PlayerPhysics : MonoBehaviour
{
    public Behaviour inputHandler;
    public Vector2 velocity;

    /// <summary>
    /// Keeps an input handler assigned before Awake and adds a component only when none is set.
    /// </summary>
    public void Awake() => inputHandler = inputHandler ?? gameObject.AddComponent<Behaviour>();

    public void ResetMoveState(bool stopAnimations) => velocity = Vector2.zero;
}
