// Stand-in for the closed HiNC SDK (Hi.*), written from this project's callers.
using System.Globalization;
using Hi.Geom;
using Hi.MachiningSteps;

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

    /// <summary>
    /// Reads a time data CSV: a header row, then a shot a row at <c>Time_s</c> (seconds from the session's start) with
    /// the force <c>Force_N.X</c>, <c>Force_N.Y</c>, <c>Force_N.Z</c> and the moment <c>Moment_Nm.X</c>, <c>Moment_Nm.Y</c>,
    /// <c>Moment_Nm.Z</c> (columns found by their header, any order; a missing one reads NaN, the moment null when all
    /// three are missing). Each row is mapped onto the step of <paramref name="steps"/> (in time order) whose time span
    /// holds it; a row no step holds is skipped.
    /// </summary>
    /// <returns>How many shots were mapped.</returns>
    internal int AddCsv(TextReader reader, IReadOnlyList<MachiningStep> steps)
    {
        var header = (reader.ReadLine() ?? "").Split(',').Select(h => h.Trim()).ToList();
        int[] Columns(params string[] names) => names.Select(n => header.FindIndex(h => string.Equals(h, n, StringComparison.OrdinalIgnoreCase))).ToArray();
        var time = Columns("Time_s")[0];
        var force = Columns("Force_N.X", "Force_N.Y", "Force_N.Z");
        var moment = Columns("Moment_Nm.X", "Moment_Nm.Y", "Moment_Nm.Z");
        var ends = steps.Select(s => s.EndTimecode).ToArray();
        var mapped = 0;
        while (reader.ReadLine() is { } line)
        {
            var cells = line.Split(',');
            double Cell(int i) => i >= 0 && i < cells.Length && double.TryParse(cells[i], NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : double.NaN;
            vec3d_t Vector(int[] columns) => new(Cell(columns[0]), Cell(columns[1]), Cell(columns[2]));
            if (!double.IsFinite(Cell(time)))
                continue;
            var timecode = TimeSpan.FromSeconds(Cell(time));
            var k = Array.BinarySearch(ends, timecode);
            k = k < 0 ? ~k : k;
            while (k < ends.Length && ends[k] <= timecode)
                k++;
            if (k == ends.Length || steps[k].BeginTimecode > timecode)
                continue;
            AddShot(steps[k].StepIndex, new CsvShot(timecode, Vector(force), moment.All(c => c < 0) ? null : Vector(moment)));
            mapped++;
        }
        return mapped;
    }

    /// <summary>A row of a time data file: a force and a moment shot at once.</summary>
    private sealed record CsvShot(TimeSpan Timecode, vec3d_t Force_N, vec3d_t? Moment_Nm) : IForceShot, IMomentShot;

    /// <summary>Removes every shot.</summary>
    public void Clear()
    {
        lock (_shots)
            _shots.Clear();
    }
}
