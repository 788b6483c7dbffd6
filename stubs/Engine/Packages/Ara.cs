// Stand-in for Ara Trails: AraTrail with its point list and space (nothing drawn).
using System.Collections.Generic;
using UnityEngine;

namespace Ara
{
    public class AraTrail : MonoBehaviour
    {
        public enum TrailSpace { World = 0, Self = 1, Custom = 2 }

        public struct Point
        {
            public Vector3 position;
        }

        public TrailSpace space = TrailSpace.World;
        public List<Point> points = new List<Point>();
    }
}
