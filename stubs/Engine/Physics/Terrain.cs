// Stand-in for UnityEngine: Terrain and TerrainData (a flat surface at the terrain's height, with a holes map).
using System;

namespace UnityEngine
{
    public class TerrainData : Object
    {
        bool[,] cut;
        public Vector3 size { get; set; } = new Vector3(1000f, 600f, 1000f);
        public int heightmapResolution { get; set; } = 513;
        public int holesResolution => heightmapResolution - 1;

        bool[,] Cut
        {
            get
            {
                int n = holesResolution;
                if (cut == null || cut.GetLength(0) != n) cut = new bool[n, n];
                return cut;
            }
        }

        public Vector3 GetInterpolatedNormal(float x, float y) => Vector3.up;

        public bool IsHole(int x, int y) => Cut[y, x];

        // true is surface, false is a hole; indexed [z, x] like Unity.
        public bool[,] GetHoles(int xBase, int yBase, int width, int height)
        {
            var holes = new bool[height, width];
            for (int z = 0; z < height; z++) for (int x = 0; x < width; x++) holes[z, x] = !Cut[yBase + z, xBase + x];
            return holes;
        }

        public void SetHoles(int xBase, int yBase, bool[,] holes)
        {
            for (int z = 0; z < holes.GetLength(0); z++) for (int x = 0; x < holes.GetLength(1); x++) Cut[yBase + z, xBase + x] = !holes[z, x];
        }
    }

    public class Terrain : Behaviour
    {
        public TerrainData terrainData { get; set; }

        // Height of the surface above the terrain's position: the stand-in terrain is flat.
        public float SampleHeight(Vector3 worldPosition) => 0f;
    }
}
