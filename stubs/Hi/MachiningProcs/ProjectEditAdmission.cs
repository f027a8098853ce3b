// Stand-in for the closed HiNC SDK (Hi.*), written from this project's callers.
namespace Hi.MachiningProcs;

/// <summary>
/// An edit of the open project admitted at a stated project generation. While it is held, the project is not
/// replaced under it; disposing it (once or more) ends the edit.
/// </summary>
public sealed class ProjectEditAdmission : IDisposable
{
    private Action? _end;

    internal ProjectEditAdmission(long projectGeneration, bool isAdmitted, bool projectChangeInFlight, Action? end)
    {
        ProjectGeneration = projectGeneration;
        IsAdmitted = isAdmitted;
        ProjectChangeInFlight = projectChangeInFlight;
        _end = end;
    }

    /// <summary>Whether the edit was admitted.</summary>
    public bool IsAdmitted { get; }

    /// <summary>The project generation when the admission was decided.</summary>
    public long ProjectGeneration { get; }

    /// <summary>Whether a project change was still running when the wait ended.</summary>
    public bool ProjectChangeInFlight { get; }

    /// <inheritdoc/>
    public void Dispose() => Interlocked.Exchange(ref _end, null)?.Invoke();
}

public partial class LocalProjectService
{
    private readonly object _editGate = new();
    private int _projectEdits;
    private int _projectChanges;

    /// <summary>Admits an edit of the open project when its generation is <paramref name="expectedGeneration"/>,
    /// waiting up to <paramref name="changeWait"/> for a project change in flight to end.</summary>
    public async Task<ProjectEditAdmission> BeginProjectEditAsync(long expectedGeneration, TimeSpan changeWait, CancellationToken cancellationToken)
    {
        var deadline = DateTime.UtcNow + changeWait;
        while (true)
        {
            lock (_editGate)
            {
                var generation = ProjectGeneration;
                if (_projectChanges == 0)
                {
                    if (generation != expectedGeneration)
                        return new ProjectEditAdmission(generation, false, false, null);
                    _projectEdits++;
                    return new ProjectEditAdmission(generation, true, false, EndProjectEdit);
                }
                if (DateTime.UtcNow >= deadline)
                    return new ProjectEditAdmission(generation, false, true, null);
            }
            await Task.Delay(20, cancellationToken);
        }
    }

    /// <summary>The number of admitted project edits now held.</summary>
    public int ProjectEditsHeld
    {
        get { lock (_editGate) return _projectEdits; }
    }

    private void EndProjectEdit()
    {
        lock (_editGate) _projectEdits--;
    }

    /// <summary>Marks a project change (new, load, close) in flight until the returned handle is disposed.</summary>
    protected IDisposable BeginProjectChange()
    {
        lock (_editGate) _projectChanges++;
        return new ProjectEditAdmission(0, true, false, () => { lock (_editGate) _projectChanges--; });
    }
}
