/*
 * Describes an axis-aligned rectangle on the world's ground plane, by X and Z, with tests for
 * whether it holds a point or overlaps another rectangle, and a way to grow it evenly on every
 * side.
 */
namespace AskaScout.Core;

/// <summary>A world-space rectangle by (X, Z).</summary>
public readonly record struct WorldRect(float MinX, float MinZ, float MaxX, float MaxZ)
{
    public float Width => MaxX - MinX;
    public float Height => MaxZ - MinZ;

    /// <summary>
    /// Edges are inclusive, so a point lying exactly on the boundary counts as inside.
    /// </summary>
    public bool Contains(float x, float z) => x >= MinX && x <= MaxX && z >= MinZ && z <= MaxZ;

    /// <summary>Whether this rectangle and <paramref name="other"/> share any area. Rectangles that only touch at an
    /// edge do not count, and <see cref="Contains"/> handles the point-inside case.</summary>
    public bool Overlaps(WorldRect other) =>
        MinX < other.MaxX && other.MinX < MaxX && MinZ < other.MaxZ && other.MinZ < MaxZ;

    /// <summary>This rectangle padded by <paramref name="fraction"/> of its longer side on every edge.</summary>
    public WorldRect Padded(float fraction)
    {
        // Padding uses the longer side, so the margin is the same on both axes; for example, a 100
        // by 40 rectangle padded by 0.1 gains 10 on each edge and becomes 120 by 60.
        var pad = Math.Max(Width, Height) * fraction;
        return new WorldRect(MinX - pad, MinZ - pad, MaxX + pad, MaxZ + pad);
    }
}
