/*
 * Holds the player's saved profile and the multiplayer settings. DataManager.Player loads
 * PlayerData lazily from a JSON file under the persistent data path, and loads it again whenever
 * that path changes, so unsaved changes in memory are dropped on a switch. Save writes the whole
 * profile back and creates the directory first. The data lives in public fields rather than
 * properties, which is why the serializer options include fields.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using AmongUs.Data.Player;
using UnityEngine;

namespace AmongUs.Data
{
    public static class DataManager
    {
        public static readonly SettingsData Settings = new SettingsData();
        private static PlayerData player;
        private static string loadedFrom;

        public static PlayerData Player
        {
            get
            {
                // Example: if the data path moves from "data" to "data2", the next read loads
                // data2/playerData.json, or starts a fresh PlayerData when that file does not
                // exist.
                if (player == null || loadedFrom != PlayerData.FilePath)
                {
                    loadedFrom = PlayerData.FilePath;
                    player = File.Exists(loadedFrom) ? JsonSerializer.Deserialize<PlayerData>(File.ReadAllText(loadedFrom), PlayerData.Json) : new PlayerData();
                }
                return player;
            }
        }
    }

    public class SettingsData
    {
        public class MultiplayerSettings
        {
            public QuickChatModes ChatMode = QuickChatModes.FreeChatOrQuickChat;
        }

        public MultiplayerSettings Multiplayer = new MultiplayerSettings();
    }
}

namespace AmongUs.Data.Player
{
    public class PlayerData
    {
        /// <summary>
        /// IncludeFields is needed because every saved member here is a field; WriteIndented only
        /// affects how the file looks.
        /// </summary>
        internal static readonly JsonSerializerOptions Json = new JsonSerializerOptions { IncludeFields = true, WriteIndented = true };
        public static string FilePath => Path.Combine(Application.persistentDataPath, "playerData.json");

        public StatsData Stats = new StatsData();
        public BanData Ban = new BanData();
        public StoreData Store = new StoreData();
        public CustomizationData Customization = new CustomizationData();

        public void Save()
        {
            Directory.CreateDirectory(Application.persistentDataPath);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(this, Json));
        }
    }

    public class StatsData
    {
        public int Xp;
        public int Level;
        public int XpForNextLevel;
        public Dictionary<StatID, int> Stats = new Dictionary<StatID, int>();

        /// <summary>
        /// A stat that was never recorded reads as 0.
        /// </summary>
        public int GetStat(StatID stat) => Stats.TryGetValue(stat, out int value) ? value : 0;

        /// <summary>
        /// Saves the whole player profile, not only the stats.
        /// </summary>
        public void SaveStats() => DataManager.Player.Save();
    }

    public class BanData
    {
        // From this many points on, a player who left a match early is banned for
        // BanMinutesPerPoint minutes a point, counted from that match's start.
        public const float BanThreshold = 2f;
        public const float BanMinutesPerPoint = 5f;

        public float BanPoints;
        public DateTime PreviousGameStartDate = DateTime.MinValue;

        /// <summary>
        /// Worked numbers: 3 points give a ban of 15 minutes from PreviousGameStartDate, while 1.5
        /// points never ban. With the default MinValue start date, any ban has already run out.
        /// </summary>
        public bool IsBanned => BanPoints >= BanThreshold && DateTime.UtcNow < PreviousGameStartDate.AddMinutes(BanPoints * BanMinutesPerPoint);
    }

    public class StoreData
    {
        public string ActiveCosmicube = "";
    }

    public class CustomizationData
    {
        public string Name = "Player";
    }
}
