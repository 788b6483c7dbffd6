// Stand-in for the game: EliminationReason, why a player or cart was eliminated (ShootOrDie is the value src assigns as a game reason).
public enum EliminationReason { None, LevelBounds, LevelBoundsDuringDistanceChaos, GolfCartOutOfBounds, ShootOrDie }
