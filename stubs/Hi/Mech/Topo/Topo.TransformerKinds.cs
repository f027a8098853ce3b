// Stand-in for the closed HiNC SDK (Hi.*), written from this project's callers.
using Hi.Geom;

namespace Hi.Mech.Topo;

/// <summary>A transformer whose matrix is fixed: it carries no axis value.</summary>
public interface IStaticTransformer : ITransformer
{
}

public partial class StaticTranslation : IStaticTransformer { }

public partial class StaticRotation : IStaticTransformer { }

public partial class GeneralTransform : IStaticTransformer { }

/// <summary>The identity: no transformation.</summary>
public class NoTransform : IStaticTransformer
{
    /// <inheritdoc/>
    public mat4d_t GetMat() => mat4d_t.Idt;
}

/// <summary>A translation along an axis by a moving value (a linear machine axis).</summary>
public class DynamicTranslation : ITransformer
{
    /// <summary>Along Z, at zero.</summary>
    public DynamicTranslation() : this(new vec3d_t(0, 0, 1), 0) { }

    /// <summary>Along <paramref name="axis"/>, at <paramref name="step"/>.</summary>
    public DynamicTranslation(vec3d_t axis, double step)
    {
        Axis = axis;
        Step = step;
    }

    /// <summary>The direction of travel.</summary>
    public vec3d_t Axis { get; set; }

    /// <summary>The axis value: the distance travelled along <see cref="Axis"/>.</summary>
    public double Step { get; set; }

    /// <inheritdoc/>
    public mat4d_t GetMat() => new(Axis * Step);
}

/// <summary>A rotation about an axis through a pivot by a moving angle (a rotary machine axis or a spindle).</summary>
public class DynamicRotation : ITransformer
{
    /// <summary>About Z through the origin, at zero.</summary>
    public DynamicRotation() { Axis = new vec3d_t(0, 0, 1); }

    /// <summary>The rotation axis.</summary>
    public vec3d_t Axis { get; set; }

    /// <summary>The point the axis passes through.</summary>
    public vec3d_t Pivot { get; set; }

    /// <summary>The axis value in degrees.</summary>
    public double Angle_deg { get; set; }

    /// <inheritdoc/>
    public mat4d_t GetMat() => new StaticRotation(Axis, Angle_deg, Pivot).GetMat();
}

/// <summary>Transformers applied one after another: the first in the stack applies last.</summary>
public class StackTransformer : ITransformer
{
    private readonly List<ITransformer> _stack = [];

    /// <summary>The live stack.</summary>
    public List<ITransformer> GetStack() => _stack;

    /// <inheritdoc/>
    public mat4d_t GetMat() => _stack.Aggregate(mat4d_t.Idt, (mat, transformer) => mat * transformer.GetMat());
}
