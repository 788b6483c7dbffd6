// Stand-in for the game: DuelingPistolVfx, a pistol shot's muzzle flash and tracer line.
using UnityEngine;

public class DuelingPistolVfx : MonoBehaviour
{
    public bool MuzzleEffectsEnabled { get; private set; } = true;
    public Vector3 Start { get; private set; }
    public Vector3 End { get; private set; }

    public void SetMuzzleEffectsEnabled(bool enabled) => MuzzleEffectsEnabled = enabled;

    public void SetPoints(Vector3 start, Vector3 end)
    {
        Start = start;
        End = end;
        LineRenderer line = GetComponentInChildren<LineRenderer>();
        if (line != null) { line.positionCount = 2; line.SetPosition(0, start); line.SetPosition(1, end); }
    }
}
