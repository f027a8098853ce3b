// Stand-in for the closed HiNC SDK (Hi.*), written from this project's callers.
using Hi.Common.Messages;
using Hi.NcParsers;

namespace Hi.MachiningProcs;

/// <summary>A diagnostic of a machining step: a message with the step and sentence it is about.</summary>
public class StepDiagnostic : Message
{
    /// <summary>Creates a diagnostic.</summary>
    public StepDiagnostic(Severity severity, string id, int stepIndex, ISentenceCarrier? carrier, string format, params object[] args)
        : base(severity, Category.Step, id, format, args)
    {
        StepIndex = stepIndex;
        SentenceCarrier = carrier;
    }

    /// <summary>The step's index.</summary>
    public int StepIndex { get; }
    /// <summary>The sentence the step came from, or null.</summary>
    public ISentenceCarrier? SentenceCarrier { get; }
}
