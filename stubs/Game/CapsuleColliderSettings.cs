// Stand-in for the game: CapsuleColliderSettings, a capsule collider's shape as plain values.
using UnityEngine;

public struct CapsuleColliderSettings
{
    public Vector3 center;
    public float radius;
    public float height;
    public int direction;

    public CapsuleColliderSettings Scale(float scale) => new CapsuleColliderSettings { center = center * scale, radius = radius * scale, height = height * scale, direction = direction };

    public Bounds ToLocalBounds() => new Bounds(center, new Vector3(radius * 2f, Mathf.Max(height, radius * 2f), radius * 2f));

}
