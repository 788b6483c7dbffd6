// Stand-in for the game: Brimstone.Geometry.Box, an oriented box (centre, size, rotation).
using UnityEngine;

namespace Brimstone.Geometry
{
    public struct Box
    {
        public Vector3 center;
        public Vector3 Size;
        public Quaternion orientation;

        public Box(Vector3 center, Vector3 size, Quaternion orientation)
        {
            this.center = center;
            Size = size;
            this.orientation = orientation;
        }

        public Vector3 HalfSize => Size * 0.5f;
    }
}
