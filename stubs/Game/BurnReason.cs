// Stand-in for the game: BurnReason, why a hittable was set on fire.
public enum BurnReason { None, Burn, Fireball, Lava }
