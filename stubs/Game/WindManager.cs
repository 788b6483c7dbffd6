// Stand-in for the game: WindManager (networked wind angle and speed), WindSettings, WindRule, WindInfoUi.
using Mirror;
using UnityEngine;

public enum WindRule
{
    None = 0,
    Light = 1,
    Strong = 2,
}

public class WindSettings : ScriptableObject
{
    public int minWindAngle = 0;
    public int maxWindAngle = 359;
    public int minWindSpeed = 0;
    public int maxWindSpeed = 30;
    public float windSpeedToAcceleration = 1f / 3.6f;
}

public class WindManager : SingletonNetworkBehaviour<WindManager>
{
    private WindSettings windSettings;
    private bool initialized;
    [SyncVar] private int currentWindSpeed;
    [SyncVar] private int currentWindAngle;

    /// <summary>
    /// These setters only assign the fields, while Mirror's weaved SyncVar setters also mark them
    /// dirty so that the values reach clients.
    /// </summary>
    public int NetworkcurrentWindSpeed { get => currentWindSpeed; set => currentWindSpeed = value; }
    public int NetworkcurrentWindAngle { get => currentWindAngle; set => currentWindAngle = value; }

    // Wind as a world vector: blowing toward the angle (degrees around +Y), length in m/s.
    public static Vector3 Wind => HasInstance ? Instance.GetWind() : Vector3.zero;

    private Vector3 GetWind()
    {
        float scale = windSettings != null ? windSettings.windSpeedToAcceleration : 1f / 3.6f;
        return Quaternion.Euler(0f, currentWindAngle, 0f) * Vector3.forward * (currentWindSpeed * scale);
    }

    public override void OnStartServer()
    {
        base.OnStartServer();
        if (windSettings == null) windSettings = ScriptableObject.CreateInstance<WindSettings>();
        initialized = true;
        RandomizeWind();
    }

    public void RandomizeWind()
    {
        if (!initialized) return;
        WindRule rule = (WindRule)MatchSetupRules.GetValue(MatchSetupRules.Rule.Wind);
        if (rule == WindRule.None) { NetworkcurrentWindSpeed = 0; return; }
        NetworkcurrentWindAngle = Random.Range(windSettings.minWindAngle, windSettings.maxWindAngle + 1);
        int max = rule == WindRule.Light ? windSettings.maxWindSpeed / 2 : windSettings.maxWindSpeed;
        NetworkcurrentWindSpeed = Random.Range(windSettings.minWindSpeed, max + 1);
    }
}

public class WindInfoUi : MonoBehaviour
{
}
