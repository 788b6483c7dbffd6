// Stand-in for the game: FrozenState, how far a hittable is frozen by a freeze bomb.
public enum FrozenState { NOT_FROZEN = 0, Frozen = 1, Solid = 2 }
