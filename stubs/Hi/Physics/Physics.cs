// Stand-in for the closed HiNC SDK (Hi.*), written from this project's callers.
namespace Hi.Physics;

/// <summary>
/// The sequential physics state of a step (spindle and tool temperatures and the like), as mission scripts name it.
/// Physics are behind the licence: the stand-in carries none of its quantities.
/// </summary>
public class SeqPhysicsState
{
}
