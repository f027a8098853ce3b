// Stand-in for the closed HiNC SDK (Hi.*), written from this project's callers.
using Hi.Geom;

namespace Hi.Cbtr;

/// <summary>The material one machining step removed: whether it touched the workpiece and the contours of the contact.</summary>
public class Substraction
{
    /// <summary>The step touched the workpiece.</summary>
    public bool IsTouched { get; set; }

    /// <summary>The closed loops of the contact surface, or null when none were computed.</summary>
    public List<List<vec3d_t>>? ContactContours { get; set; }

    /// <summary>Grows <paramref name="dst"/> to hold the contact contours.</summary>
    public void ExpandToBox3d(ref box3d_t dst)
    {
        if (ContactContours == null)
            return;
        foreach (var loop in ContactContours)
            foreach (var p in loop)
                dst.Expand(p);
    }
}
