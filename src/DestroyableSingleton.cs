/*
 * Gives each MonoBehaviour subclass one shared instance: Instance finds or creates it on demand,
 * and Awake keeps the first one and destroys the GameObject of any later duplicate.
 */
using UnityEngine;

public class DestroyableSingleton<T> : MonoBehaviour where T : DestroyableSingleton<T>
{
    private static T instance;

    public static bool InstanceExists => instance;

    public static T Instance
    {
        get
        {
            if (!instance)
                instance = FindObjectOfType<T>() ?? new GameObject(typeof(T).Name).AddComponent<T>();
            return instance;
        }
    }

    public virtual void Awake()
    {
        if (!instance)
            instance = (T)this;
        else if (instance != this)
            Destroy(this.gameObject);
    }
}
