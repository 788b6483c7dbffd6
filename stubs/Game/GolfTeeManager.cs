// Stand-in for the game: GolfTeeManager (the active teeing platforms), GolfTeeingPlatform and GolfTee (where a ball sits on the tee).
using System.Collections.Generic;
using UnityEngine;

public class GolfTeeingPlatform : MonoBehaviour
{
    void OnEnable() => GolfTeeManager.ActiveTeeingPlaforms.Add(this);
    void OnDisable() => GolfTeeManager.ActiveTeeingPlaforms.Remove(this);
}

public static class GolfTeeManager
{
    public static List<GolfTeeingPlatform> ActiveTeeingPlaforms { get; } = new List<GolfTeeingPlatform>();
}

public class GolfTee : MonoBehaviour
{
    public Vector3 GetBallWorldSpawnPosition() => transform.position + transform.up * GameManager.GolfSettings.TeeBallLocalSpawnHeight;
}
