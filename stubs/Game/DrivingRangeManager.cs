// Stand-in for the game: DrivingRangeManager, present while the lobby's driving range is loaded.
public class DrivingRangeManager : SingletonBehaviour<DrivingRangeManager>
{
}
