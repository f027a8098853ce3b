// Stand-in for the closed HiNC SDK (Hi.*), written from this project's callers.
using Hi.Common.Messages;
using Hi.Licenses;

namespace Hi.MachiningProcs;

public partial class SessionShell
{
    /// <summary>Writes the NC files optimised by the steps' optimisation options, named by <paramref name="relFileTemplate"/>
    /// ("[NcName]" is the NC file's name). The optimisation computes from the cutting physics, which need the physics
    /// licence: without it this is reported to the shell messages and nothing is written.</summary>
    public void OptimizeToFiles(string relFileTemplate)
    {
        if (!License.IsLoggedIn(AuthFeature.Physics))
        {
            _service.ShellProgress.Report(new Message(Severity.WARNING, Category.General, "Opt--NotLicensed",
                "The optimised NC files [{0}] are not written: NC optimisation needs the physics licence.", relFileTemplate ?? ""));
        }
    }
}
