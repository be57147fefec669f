/// <summary>
/// Prefixes each message with its category and name, so a Gameplay logger named Net logs
/// "[Gameplay:Net] hello". Info and Debug both go to Unity's plain log level.
/// </summary>
public class Logger
{
    public enum Category
    {
        Global,
        Gameplay
    }

    public static readonly Logger GlobalInstance = new Logger(Category.Global, "Global");
    private readonly string prefix;

    public Logger(Category category, string name)
    {
        prefix = $"[{category}:{name}] ";
    }

    public void Info(string message) => UnityEngine.Debug.Log(prefix + message);

    public void Debug(string message) => UnityEngine.Debug.Log(prefix + message);

    public void Warning(string message) => UnityEngine.Debug.LogWarning(prefix + message);

    public void Error(string message) => UnityEngine.Debug.LogError(prefix + message);
}
