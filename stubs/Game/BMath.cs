// Stand-in for the game: BMath, the game's small math helpers.
using UnityEngine;

public static class BMath
{
    public static float Max(float a, float b) => a > b ? a : b;
    public static float Remap(float fromMin, float fromMax, float toMin, float toMax, float value) =>
        Mathf.Approximately(fromMin, fromMax) ? toMin : toMin + (value - fromMin) / (fromMax - fromMin) * (toMax - toMin);
    public static float RemapClamped(float fromMin, float fromMax, float toMin, float toMax, float value) =>
        Remap(fromMin, fromMax, toMin, toMax, Mathf.Clamp(value, Mathf.Min(fromMin, fromMax), Mathf.Max(fromMin, fromMax)));
}
