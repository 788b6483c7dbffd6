// Stand-in for the game: SingletonBehaviour<T> and SingletonNetworkBehaviour<T> (one live instance per type).
using Mirror;
using UnityEngine;

public abstract class SingletonBehaviour<T> : MonoBehaviour where T : MonoBehaviour
{
    private static T instance;
    public static bool HasInstance => Instance != null;
    public static T Instance
    {
        get
        {
            if (instance == null) instance = Object.FindFirstObjectByType<T>();
            return instance;
        }
    }
    protected virtual void Awake() { if (instance == null) instance = this as T; }
    protected virtual void OnDestroy() { if (instance == this) instance = null; }
}

public abstract class SingletonNetworkBehaviour<T> : NetworkBehaviour where T : NetworkBehaviour
{
    private static T instance;
    public static bool HasInstance => Instance != null;
    public static T Instance
    {
        get
        {
            if (instance == null) instance = Object.FindFirstObjectByType<T>();
            return instance;
        }
    }
    protected virtual void Awake() { if (instance == null) instance = this as T; }
    protected virtual void OnDestroy() { if (instance == this) instance = null; }
}
