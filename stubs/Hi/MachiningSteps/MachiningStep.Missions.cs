// Stand-in for the closed HiNC SDK (Hi.*), written from this project's callers.
using Hi.NcOpt;

namespace Hi.MachiningSteps;

public partial class MachiningStep
{
    /// <summary>The step's own NC optimisation options, or null while it follows the session's.</summary>
    public NcOptOption? NcOptOption { get; set; }

    /// <summary>Changes the step's own optimisation options, made on first use.</summary>
    public void UpdateNcOptOption(Action<NcOptOption> update) => update(NcOptOption ??= new NcOptOption());
}
