// Stand-in for the game: GolfCartSeat (a cart and seat index, driver at 0) and GolfCartExitType.
public enum GolfCartExitType { Default, Disqualification, Eject, Explosion, PunchedOut, RunOver, TeleportOutOfCart }

public struct GolfCartSeat
{
    public GolfCartInfo golfCart;
    public int seatIndex;

    public GolfCartSeat(GolfCartInfo cart, int index) { golfCart = cart; seatIndex = index; }
    public bool IsValid() => golfCart != null && seatIndex >= 0;
    public bool IsDriver() => IsValid() && seatIndex == 0;
}
