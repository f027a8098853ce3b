// Stand-in for the closed HiNC SDK (Hi.*), written from this project's callers.
namespace Hi.Geom;

public partial struct box3d_t
{
    /// <summary>Whether the box is still the inside-out empty box (nothing was added).</summary>
    public readonly bool IsReversedPoleBox => !IsValid;

    /// <summary>The axis-aligned box that holds this box's eight corners carried by <paramref name="mat"/>.</summary>
    public readonly box3d_t GetTransformedBoundingBox(mat4d_t mat)
    {
        var box = ReversedPoleBox;
        if (!IsValid)
            return box;
        for (int i = 0; i < 8; i++)
            box.Expand(mat.Transform(new vec3d_t(
                (i & 1) == 0 ? Min.x : Max.x,
                (i & 2) == 0 ? Min.y : Max.y,
                (i & 4) == 0 ? Min.z : Max.z)));
        return box;
    }

    /// <summary>Grows <paramref name="dst"/> to hold this box.</summary>
    public readonly void ExpandToBox3d(ref box3d_t dst) => dst.Expand(this);
}
