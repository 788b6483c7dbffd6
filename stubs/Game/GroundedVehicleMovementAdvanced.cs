// Stand-in for the game: GroundedVehicleMovementAdvanced, the vehicle-physics base whose nested GroundTerrainType names the surface a body stands on.
using UnityEngine;

public class GroundedVehicleMovementAdvanced : MonoBehaviour
{
    public enum GroundTerrainType { Default, Grass, Sand, Water, ICE }
}
