/*
 * Carries match outcomes and the local player's progression stores. EndGameResult bundles a
 * match's reason, ad flag and XP, bean and pod grants, and its static Cached fields give one
 * shared place for such values and for the winners and local player. CachedPlayerData takes a
 * snapshot of a player that does not depend on the live player object. Three singletons hold bean
 * and pod counts, the cube-to-pod naming and the active pod type.
 */
using System.Collections.Generic;
using UnityEngine;

public class EndGameResult
{
    public static GameOverReason CachedGameOverReason;
    public static bool CachedShowAd;
    public static ProgressionManager.XpGrantResult CachedXpGrantResult;
    public static ProgressionManager.CurrencyGrantResult CachedBeansGrantResult;
    public static ProgressionManager.CurrencyGrantResult CachedPodsGrantResult;
    public static List<CachedPlayerData> CachedWinners = new List<CachedPlayerData>();
    public static CachedPlayerData CachedLocalPlayer;

    public GameOverReason GameOverReason;
    public bool ShowAd;
    public ProgressionManager.XpGrantResult XpGrantResult;
    public ProgressionManager.CurrencyGrantResult BeansGrantResult;
    public ProgressionManager.CurrencyGrantResult PodsGrantResult;

    public EndGameResult(GameOverReason reason, bool showAd, ProgressionManager.XpGrantResult xp, ProgressionManager.CurrencyGrantResult beans, ProgressionManager.CurrencyGrantResult pods)
    {
        GameOverReason = reason;
        ShowAd = showAd;
        XpGrantResult = xp;
        BeansGrantResult = beans;
        PodsGrantResult = pods;
    }
}

public class CachedPlayerData
{
    public string PlayerName;
    public NetworkedPlayerInfo.PlayerOutfit Outfit;
    public bool IsImpostor;

    /// <summary>
    /// Copies the name and default outfit when constructed, so later changes to the player do not
    /// show here.
    /// </summary>
    public CachedPlayerData(NetworkedPlayerInfo player)
    {
        PlayerName = player.PlayerName;
        Outfit = player.DefaultOutfit;
        // A player with no role yet counts as a crewmate.
        IsImpostor = player.Role != null && player.Role.IsImpostor;
    }
}

public class ProgressionManager
{
    public class XpGrantResult
    {
        public int OldXpAmount;
        public int GrantedXp;
        public bool LevelledUp;
        public int XpRequiredToLevelUp;
        public int OldLevel;
        public int NewLevel;
        public int XpRequiredToLevelUpNextLevel;

        /// <summary>
        /// A zeroed result: nothing granted and no level-up.
        /// </summary>
        public static XpGrantResult Default() => new XpGrantResult();
    }

    public class CurrencyGrantResult
    {
        public string PodId = "";
        public float GrantedPodsWithMultiplierApplied;

        /// <summary>
        /// An empty pod id and no granted amount.
        /// </summary>
        public static CurrencyGrantResult Default() => new CurrencyGrantResult();
    }
}

public class InventoryManager : DestroyableSingleton<InventoryManager>
{
    public int UnusedBeans;
    public Dictionary<string, int> Pods = new Dictionary<string, int>();

    /// <summary>
    /// An unknown pod starts from 0, so ChangePodCount("x", 3) stores 3. A zero delta is skipped,
    /// so it never adds an entry.
    /// </summary>
    public void ChangePodCount(string podId, int delta)
    {
        if (delta != 0)
            Pods[podId] = Pods.GetValueOrDefault(podId) + delta;
    }
}

public class CosmicubeManager : DestroyableSingleton<CosmicubeManager>
{
    public class CubeData
    {
        public string podId;
    }

    // Each cube fills the pod named after it.
    public CubeData GetCubeDataByID(string cubeId) => new CubeData { podId = cubeId + "_pod" };
}

public class PlayerStorageManager : DestroyableSingleton<PlayerStorageManager>
{
    public class CloudPlayerPrefs
    {
        public string ActivePodType = "standard_pod";
    }

    public CloudPlayerPrefs PlayerPrefs = new CloudPlayerPrefs();
}

public static class CosmeticsCache
{
    /// <summary>
    /// Unloads assets that nothing references through Resources.UnloadUnusedAssets.
    /// </summary>
    public static void ClearUnusedCosmetics() => Resources.UnloadUnusedAssets();
}
