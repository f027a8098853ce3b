// Stand-in for the closed HiNC SDK (Hi.*), written from this project's callers.
using System.Xml.Linq;
using Hi.Common.XmlUtils;
using Hi.Geom;

namespace Hi.Mech.Topo;

/// <summary>Every transformer writes itself as XML (a machine tool file holds its branches' transformers).</summary>
public partial interface ITransformer : IMakeXmlSource
{
}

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

    /// <summary>The stack as XML: its transformers in order.</summary>
    public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
        => new(nameof(StackTransformer), _stack.Select(t => t.MakeXmlSource(baseDirectory, relFile, exhibitionOnly)));
}
