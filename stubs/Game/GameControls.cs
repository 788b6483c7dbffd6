// Stand-in for the game: GameControls, the generated input-actions wrapper (here only the golf cart driver map).
using UnityEngine.InputSystem;

public class GameControls
{
    readonly InputAction golfCartDriverAccelerate = new InputAction("Accelerate");
    readonly InputAction golfCartDriverBrake = new InputAction("Brake");

    public struct GolfCartDriverActions
    {
        readonly GameControls wrapper;
        public GolfCartDriverActions(GameControls controls) { wrapper = controls; }
        public InputAction Accelerate => wrapper.golfCartDriverAccelerate;
        public InputAction Brake => wrapper.golfCartDriverBrake;
    }

    public GolfCartDriverActions GolfCartDriver => new GolfCartDriverActions(this);
}
