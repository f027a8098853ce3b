// Stand-in for the closed HiNC SDK (Hi.*), written from this project's callers.
using Hi.MillingForces.Training;
using Hi.NcParsers;

namespace Hi.MachiningProcs;

public partial class LocalProjectService
{
    /// <summary>The runner of CSV NC files, or null.</summary>
    public SoftNcRunner? CsvRunner { get; internal set; }

    /// <summary>The runner of CL (CLSF) files, or null.</summary>
    public SoftNcRunner? ClRunner { get; internal set; }

    /// <summary>The last milling parameter training of this service's life, or null (training is cutting physics, behind the licence).</summary>
    public MillingParaTrainResult? LastMillingParaTrainResult { get; internal set; }

    /// <summary>The last online setup angle estimation of this service's life, or null.</summary>
    public SetupAngleOnlineResult? LastSetupAngleOnlineResult { get; internal set; }

    /// <summary>The reports of the last setup angle estimation, or null.</summary>
    public List<SetupAngleReport>? LastSetupAngleReports { get; internal set; }

    /// <summary>The estimates of the last setup angle estimation, in the order of <see cref="LastSetupAngleReports"/>, or null.</summary>
    public List<SetupAngleEstimate>? LastSetupAngleEstimates { get; internal set; }
}
