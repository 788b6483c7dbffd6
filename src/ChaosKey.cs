// Keys of the enhanced-item rules. The value is also the MatchSetupRules.Rule id the setting is stored under, so
// numbers never change. Groups take blocks of 16 from Mine on: the toggle at +0, its settings from +1.
// Left free: 18434 (client version), 18581 (barrage format), 18647 (the old clone rule); event option ids
// (20736-21407, 24576-25231) are cast to this type as well.
internal enum ChaosKey
{
    /// <summary>
    /// These keys before Mine have no group owner, so Available keeps them in host-only mode except
    /// PlayerSize and ItemSize, and Configured must not be called with them.
    /// </summary>
    Enable = 18432, HostOnly = 18433, PlayerSize = 18435, ItemSize = 18436, CustomWind = 18437,
    WindSpeed = 18438, HoleSize = 18439, SizeSwing = 18440, ScalingSpeed = 18441, Cart = 18442,
    /// <summary>
    /// StrongChance is 18705, outside the 18432 block, yet it is registered as a global setting and
    /// not as a member of any group.
    /// </summary>
    DespawnLobbyWaterCarts = 18443, SpawnHotkeys = 18444, StrongChance = 18705,
    /// <summary>
    /// Mine is 18432 + 16, the first group block, so its settings take 18449 to 18452.
    /// </summary>
    Mine = 18448, MineTrigger = 18449, MineRadius = 18450, MineForce = 18451, MineSize = 18452,
    Horn = 18464, HornRange = 18465, HornPower = 18466, HornCartBoost = 18467,
    Magnet = 18480, MagnetDuration = 18481, MagnetPush = 18482, MagnetRange = 18483,
    MagnetPushCarts = 18484, MagnetPushItems = 18485, MagnetBolts = 18486,
    Pistol = 18496, Pellets = 18497, PelletSpread = 18498, PelletForce = 18499, ReturnPistol = 18500,
    Boots = 18512, BootHeight = 18513, BootForward = 18514,
    Coffee = 18528, CoffeeSpeed = 18529, MessSpeed = 18530, CoffeeSize = 18531, CoffeeMess = 18532,
    MessDelay = 18533, MessSlowTime = 18534, CoffeeDuration = 18535,
    Elephant = 18544, AmmoMin = 18545, AmmoMax = 18546, Inaccuracy = 18547, ElephantForce = 18548,
    ElephantRecoil = 18549,
    Rockets = 18560, RocketCount = 18561, RandomFollowerPercent = 18562, RocketSize = 18563,
    /// <summary>
    /// ClimbMillis is stored in milliseconds and ChaosFollowerRocket.ClimbTime scales it by 0.001.
    /// </summary>
    RocketRadius = 18564, ClimbMillis = 18565, WeaveAngle = 18566, TurnRate = 18567,
    Laser = 18576, LaserDelay = 18577, StrikeCount = 18578, StrikeRadius = 18579, StrikeHeight = 18580,
    Driver = 18592, DriverPower = 18593, DriverPlayer = 18594, DriverHunt = 18595,
    DriverHuntSeconds = 18596, DriverHuntSpeed = 18597, DriverHuntAccel = 18598, DriverHuntTurn = 18599,
    Freeze = 18608, FreezeRadius = 18609, FreezeDuration = 18610, SpreadIce = 18611,
    Smoke = 18624, SmokeDropSeconds = 18625,
    /// <summary>
    /// Camera's settings spill past +6: after skipping 18647 they run to CartContactBlast at 18652,
    /// which is +12 and still inside the 16-key block.
    /// </summary>
    Camera = 18640, FlashRange = 18641, FlashDuration = 18642, FlashCarts = 18643,
    CartBlindTime = 18644, BlindCartAcceleration = 18645, BlindCartSpeedCap = 18646,
    /// <summary>
    /// CloneCooldown is the only key that Value rounds to tenths instead of to whole numbers.
    /// </summary>
    CloneCooldown = 18648, SpreadCart = 18649, CloneOnPlayer = 18650, CloneOnCart = 18651,
    CartContactBlast = 18652,
    Storm = 18656, StormSize = 18657, Strikes = 18658, StormDuration = 18659,
    Rail = 18672, ChargeTime = 18673, BeamWidth = 18674, BeamFade = 18675, RailBallForce = 18676,
    /// <summary>
    /// SecondSplitCount jumps to +8, but group membership comes from the ChaosGroup lists, not from
    /// the number, so it still belongs to Fireball.
    /// </summary>
    Fireball = 18720, FirstSplitCount = 18721, FragmentSpread = 18722, SecondSplitCount = 18728,
    SecondFragmentSpread = 18729,
    Switcheroo = 18736, SwitcherooSize = 18737, SwitcherooRange = 18738, SwitcherooBlindSeconds = 18739,
    Wall = 18752, WallWidth = 18753, WallHeight = 18754, WallHealth = 18755,
    Burger = 18768, GiantDuration = 18769, GiantDamage = 18770, GiantSize = 18771, GiantSpeed = 18772,
    RegularBurgerSpeed = 18773, GiantItems = 18774,
}
