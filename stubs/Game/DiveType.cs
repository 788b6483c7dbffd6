// Stand-in for the game: DiveType, the kind of dive a golfer performs.
public enum DiveType { Regular, Sliding, ElephantGun }
