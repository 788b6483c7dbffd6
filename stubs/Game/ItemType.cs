// Stand-in for the game: ItemType and the small item enums (use type, knockout type, mine arming).
public enum ItemType
{
    None = 0,
    Coffee,
    Pistol,
    ElephantGun,
    Airhorn,
    Boots,
    RocketLauncher,
    Landmine,
    ElectroMagnet,
    OrbitalLaser,
    DuckDevil,
    FreezeBomb,
    SmokeBomb,
    Camera,
    Thunderstorm,
    Railgun,
    JumboBurger,
    Igniter,
    Switcheroo,
    DomeBomb,
    GolfBall,
    Rocket,
    GiantMallet,
    Clubs,
    Piper,
    Disguise,
    RandomItem,
    JumboBurgerLaserGun,
    HitmanShield,
    Plunger,
    Well,
    ElectromagneticBeltShield,
}

public enum ItemUseType { None, EatJumboBurger }

public enum KnockoutType { None, Squish, ShieldManHit, BallToCollider, BallToCart, GroundedBallToCart, Gatekeeper, Bullet, PistolCriticalHit }

public enum LandmineArmType { BecomeArmedOnContact, ThrowOnly }

public enum LandmineArmState { Unarmed, Armed }

public enum ItemSpawnerVisualType { Normal, Box }

public enum MatchState { None, HoleInProgress, ShowLeaderboard, HolePostSummary, FinalCountdown, InProgress = HoleInProgress }

public enum LightningStrikeState { None, ImpactVfx }

public enum OrbitalLaserState { None, Anticipation, Exploding, Ending, Strike }

public enum OutOfBoundsHazard { None, Water }
