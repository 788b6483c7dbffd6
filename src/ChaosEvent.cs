// The timed chaos events. The value is the index in EventCatalog.All and fixes each event's rule block, so
// entries are never inserted, removed or reordered.
internal enum ChaosEvent
{
    Speed = 0, Size = 1, Swing = 2, CrazyCarts = 3, ZombieCarts = 4, FreeCarts = 5, Mines = 6, Ammo = 7, Wind = 8,
    OtherBalls = 9, Slow = 10, Feast = 11, Rain = 12, Protection = 13, Fart = 14, Carpet = 15, Explosive = 16,
    Teleport = 17, Backwards = 18, Jumps = 19, Moon = 20, Knockback = 21, Faster = 22, Recall = 23, Double = 24,
    MoreTime = 25, LuckyDraw = 26, Potato = 27, Rubber = 28, Swap = 29, Bags = 30, Reroll = 31, Ride = 32,
    FasterPickups = 33, Follow = 34, Lost = 35, Bank = 36, Catch = 37, WrongWay = 38, Drunk = 39, ComingHome = 40,
    CartRain = 41, Bumper = 42, Slippery = 43, Dive = 44, Blind = 45, Reverse = 46, Calm = 47, Slip = 48,
    Fever = 49, LostGolfers = 50, Blur = 51, Shape = 52, Seek = 53, Drone = 54, Scammer = 55, Sticky = 56,
    Communist = 57, Warp = 58, Ice = 59, MagnetCup = 60, Field = 61, Night = 62, Leader = 63, Doge = 64, Mystery = 65,
    MoveCup = 66, Only = 67, Comeback = 68, Rotate = 69, RandomHole = 70, RandomPlayerSize = 71, RandomItemSize = 72,
    RandomCartSize = 73, ShootOrDie = 74, LuckyBoxes = 75, DriveThrough = 76, GhostGolfers = 77, IceAge = 78,
    GettingHot = 79, SelfProtection = 80, BackToSpawn = 81, JustFinish = 82,
}
