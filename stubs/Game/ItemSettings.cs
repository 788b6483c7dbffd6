// Stand-in for the game: ItemSettings, the tuning values of every item (read through property getters).
using UnityEngine;

public class ItemSettings : ScriptableObject
{
    public Rocket RocketPrefab { get; set; }
    public Fireball FireballProjectilePrefab { get; set; }
    public FreezeBomb FreezeBombBombPrefab { get; set; }

    public float AirhornRange { get; set; } = 8f;
    public float CoffeeEffectDuration { get; set; } = 6f;
    public float ElectromagnetShieldDuration { get; set; } = 8f;
    public float SpringBootsJumpUpwardsSpeed { get; set; } = 14f;
    public float SpringBootsJumpHorizontalSpeed { get; set; } = 6f;
    public float SpringBootsJumpMovementSpeed { get; set; } = 6f;
    public float SpringBootsJumpPeakLingerStartSpeed { get; set; } = 2f;
    public float SpringBootsJumpPeakLingerEndSpeed { get; set; } = -2f;

    public float DuelingPistolMaxShotDistance { get; set; } = 60f;
    public float ElephantGunMaxInaccuracyAngle { get; set; } = 6f;
    public float ElephantGunShotDiveSpeed { get; set; } = 10f;
    public float ElephantGunShotDiveMinUpwardsSpeed { get; set; } = 3f;

    public float RocketExplosionRange { get; set; } = 3f;
    public float RocketDriverBaseNormalizedSwingPower { get; set; } = 0.6f;
    public float RocketDriverBaseSwingMissDiveSpeed { get; set; } = 10f;
    public float RocketDriverFullSwingMissDiveSpeed { get; set; } = 18f;
    public float RocketDriverSwingMissMinUpwardsSpeed { get; set; } = 3f;

    public Vector3 LandmineLocalCenter { get; set; } = new Vector3(0f, 0.1f, 0f);
    public float LandmineCollisionRange { get; set; } = 0.5f;
    public float LandmineDetectionRange { get; set; } = 1.2f;
    public float LandmineDetectionRangeSquared => LandmineDetectionRange * LandmineDetectionRange;
    public float LandmineWarningRange { get; set; } = 4f;
    public float LandmineExplosionRange { get; set; } = 4f;

    public float FreezeBombExplosionRange { get; set; } = 4f;
    public float FreezeBombFreezeDuration { get; set; } = 4f;

    public float FlashCameraMaxRange { get; set; } = 20f;
    public float FlashCameraHalfMaxYaw { get; set; } = 30f;
    public float FlashCameraFullBlindnessDuration { get; set; } = 2f;
    public float FlashCameraBlindnessFadeOutDuration { get; set; } = 2f;

    public float ThunderstormDuration { get; set; } = 10f;
    public float ThunderstormRadius { get; set; } = 8f;
    public float ThunderstormRadiusSquared => ThunderstormRadius * ThunderstormRadius;
    public float ThunderstormLightningStrikeHitRadius { get; set; } = 2f;

    public float RailgunChargeDuration { get; set; } = 1.5f;
    public float RailgunShotRadius { get; set; } = 0.3f;
    public float RailgunShotBlockableRadius { get; set; } = 0.15f;
    public float RailgunMaxShotDistance { get; set; } = 100f;

    public float SwitcherooMaxAimingDistance { get; set; } = 30f;
    public float SwitcherooLockOnMaxDistanceSquared => SwitcherooMaxAimingDistance * SwitcherooMaxAimingDistance;
    public float SwitcherooMaxTravelDistance { get; set; } = 40f;

    public float WallUseTime { get; set; } = 0.5f;

    public float JumboBurgerEatDuration { get; set; } = 2f;
    public float JumboBurgerEffectStartTime { get; set; } = 1.5f;
    public float JumboBurgerItemDisappearanceTime { get; set; } = 1f;
    public float JumboBurgerGiantFormScale { get; set; } = 2f;
    public float JumboBurgerGiantFormSpeedBoostFactor { get; set; } = 1.2f;
    public float JumboBurgerGiantFormDuration { get; set; } = 12f;
    public float JumboBurgerGiantFormFailedKnockoutTimeReduction { get; set; } = 1f;
    public float JumboBurgerGiantFormSuccessfulKnockoutTimeReduction { get; set; } = 2f;
    public Vector3 JumboBurgerSwingHitBoxLocalCenter { get; set; } = new Vector3(0f, 1.5f, 1.5f);
    public Vector3 JumboBurgerSwingHitBoxSize { get; set; } = new Vector3(3f, 3f, 3f);

    public float OrbitalLaserAnticipationDuration { get; set; } = 3f;
    public float OrbitalLaserActivationStopFollowTime { get; set; } = 2.5f;
    public float OrbitalLaserExplosionEndTime { get; set; } = 5f;
    public float OrbitalLaserEndingEndTime { get; set; } = 6f;
    public float OrbitalLaserExplosionRange { get; set; } = 4f;
}
