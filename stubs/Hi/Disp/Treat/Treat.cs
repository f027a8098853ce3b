// Stand-in for the closed HiNC SDK (Hi.*), written from this project's callers.
using Hi.Geom;

namespace Hi.Disp.Treat;

/// <summary>Shows its displayees under a transformation matrix.</summary>
public class TransformationWrapper : IDisplayee
{
    /// <summary>Wraps <paramref name="displayees"/> under <paramref name="transformingMat"/>.</summary>
    public TransformationWrapper(mat4d_t transformingMat, IEnumerable<IDisplayee> displayees)
    {
        TransformingMat = transformingMat;
        Displayees = new DispList(displayees ?? []);
    }

    /// <summary>The matrix from the displayees' coordinates to the wrapper's.</summary>
    public mat4d_t TransformingMat { get; set; }

    /// <summary>The wrapped displayees.</summary>
    public DispList Displayees { get; }

    /// <inheritdoc/>
    public void Display(Bind bind)
    {
        bind.ModelMatStack.PushMul(TransformingMat);
        try
        {
            Displayees.Display(bind);
        }
        finally
        {
            bind.ModelMatStack.Pop();
        }
    }

    /// <summary>Grows <paramref name="dst"/> to hold the transformed box of the displayees.</summary>
    public void ExpandToBox3d(ref box3d_t dst)
    {
        var local = box3d_t.ReversedPoleBox;
        Displayees.ExpandToBox3d(ref local);
        if (!local.IsValid)
            return;
        var mat = TransformingMat;
        for (int i = 0; i < 8; i++)
        {
            var corner = new vec3d_t(
                (i & 1) == 0 ? local.Min.x : local.Max.x,
                (i & 2) == 0 ? local.Min.y : local.Max.y,
                (i & 4) == 0 ? local.Min.z : local.Max.z);
            dst.Expand(mat.Transform(corner));
        }
    }
}
