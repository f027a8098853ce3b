// Stand-in for the closed HiNC SDK (Hi.*), written from this project's callers.
using Hi.Geom;

namespace Hi.Mapping;

/// <summary>A sensor shot: a sample at a time of the play.</summary>
public interface ITimeShot
{
    /// <summary>When the shot was taken, from the start of the play.</summary>
    TimeSpan Timecode { get; }
}

/// <summary>A shot of a spindle moment sensor.</summary>
public interface IMomentShot : ITimeShot
{
    /// <summary>The moment, or null when the shot has none.</summary>
    vec3d_t? Moment_Nm { get; }
}

/// <summary>A shot of a dynamometer.</summary>
public interface IForceShot : ITimeShot
{
    /// <summary>The force.</summary>
    vec3d_t Force_N { get; }
}

/// <summary>The sensor shots mapped onto the steps of a play, by step index.</summary>
public class TimeMapping
{
    private readonly Dictionary<int, List<ITimeShot>> _shots = [];

    /// <summary>Maps <paramref name="shot"/> onto the step at <paramref name="stepIndex"/>.</summary>
    public void AddShot(int stepIndex, ITimeShot shot)
    {
        lock (_shots)
        {
            if (!_shots.TryGetValue(stepIndex, out var list))
                _shots[stepIndex] = list = [];
            list.Add(shot);
        }
    }

    /// <summary>The shots mapped onto the step at <paramref name="stepIndex"/>, in order (a copy; empty when none).</summary>
    public IReadOnlyList<ITimeShot> GetShots(int stepIndex)
    {
        lock (_shots)
            return _shots.TryGetValue(stepIndex, out var list) ? list.ToArray() : [];
    }

    /// <summary>Removes every shot.</summary>
    public void Clear()
    {
        lock (_shots)
            _shots.Clear();
    }
}
