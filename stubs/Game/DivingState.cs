// Stand-in for the game: DivingState, where a golfer is in a dive.
public enum DivingState { None, Active, Sliding }
