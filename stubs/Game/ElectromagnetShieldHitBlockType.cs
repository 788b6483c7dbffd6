// Stand-in for the game: ElectromagnetShieldHitBlockType, how an electromagnet shield blocked a hit.
public enum ElectromagnetShieldHitBlockType { None, Blocked, Reflected }
