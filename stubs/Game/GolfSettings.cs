// Stand-in for the game: GolfSettings (ball prefab, tee and swing hit box), GolfBallSettings (ball drag and stop thresholds) and GolfCartSettings (cart prefab).
using UnityEngine;

public class GolfSettings : ScriptableObject
{
    public GameObject BallPrefab;
    public Vector3 SwingHitBoxLocalCenter = new Vector3(0f, 0.5f, 0.6f);
    public Vector3 SwingHitBoxSize = new Vector3(1f, 1f, 1f);
    public float TeeBallLocalSpawnHeight = 0.05f;

    public Vector3 GetLocalPlayerEffectiveSwingHitBoxLocalCenter()
    {
        PlayerMovement movement = GameManager.LocalPlayerMovement;
        return movement != null ? SwingHitBoxLocalCenter * movement.GetEffectiveCharacterScale() : SwingHitBoxLocalCenter;
    }
}

public class GolfBallSettings : ScriptableObject
{
    public float LinearAirDragFactor { get; private set; } = 0.0002f;
    public float RocketDriverSwingLinearAirDragFactor { get; private set; } = 0.0001f;
    public float JumboBurgerGiantSwingLinearAirDragFactor { get; private set; } = 0.00016f;
    public float FullStopMaxDampingSpeed { get; private set; } = 0.4f;
    public float FullStopMinDampingSpeed { get; private set; } = 0.1f;
    public float StationaryStateSpeedThresholdSquared { get; private set; } = 0.01f;
}

public class GolfCartSettings : ScriptableObject
{
    public GolfCartInfo Prefab;
}
