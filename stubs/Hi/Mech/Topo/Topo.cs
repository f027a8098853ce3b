// Stand-in for the closed HiNC SDK (Hi.*), written from this project's callers.
namespace Hi.Mech.Topo;

/// <summary>Stand-in.</summary>
public class Anchor
{
}

/// <summary>Stand-in.</summary>
public interface ITransformer
{
}

/// <summary>Stand-in.</summary>
public interface IGetAnchor
{
}

/// <summary>Stand-in.</summary>
public interface IAnchoredDisplayee
{
}

/// <summary>Stand-in.</summary>
public class GeneralTransform
{
}
