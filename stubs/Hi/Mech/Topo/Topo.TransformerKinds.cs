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

public partial class NoTransform : IStaticTransformer { }

/// <summary>Transformers applied one after another: the product of their matrices.</summary>
public class StackTransformer : ITransformer
{
    private readonly List<ITransformer> _stack = [];

    /// <summary>The stacked transformers, first applied last.</summary>
    public List<ITransformer> GetStack() => _stack;

    /// <summary>The product of the stacked matrices.</summary>
    public mat4d_t GetMat() => _stack.Aggregate(mat4d_t.Idt, (mat, transformer) => mat * transformer.GetMat());
}
