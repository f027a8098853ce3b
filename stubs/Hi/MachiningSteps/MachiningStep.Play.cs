// Stand-in for the closed HiNC SDK (Hi.*), written from this project's callers.
using Hi.Cbtr;
using Hi.Geom;
using Hi.Milling.MillingTools;
using Hi.Numerical;

namespace Hi.MachiningSteps;

/// <summary>The machine's motion of a step: the tool that moved, the spindle's turning and where the workpiece stands to the running tool.</summary>
public class MachineMotionStep
{
    /// <summary>The tool's id.</summary>
    public int ToolId { get; set; }

    /// <summary>The spindle's turning during the step, or null when unknown.</summary>
    public SpindleDirection? SpindleDirection { get; set; }

    /// <summary>The transform from the workpiece's geometry to the running tool's frame, or null when the engine computed none (this engine computes no cutting geometry).</summary>
    public mat4d_t? CdnTransformWorkpieceGeomToToolRunning { get; set; }

    /// <summary>The step this motion belongs to.</summary>
    internal MachiningStep? Owner { get; set; }

    /// <summary>When the motion begins.</summary>
    public TimeSpan BeginTimecode => Owner?.BeginTimecode ?? TimeSpan.Zero;

    /// <summary>How long the motion lasts.</summary>
    public TimeSpan StepDuration => Owner?.StepDuration ?? TimeSpan.Zero;
}

public partial class MachiningStep
{
    /// <summary>The machine's motion of the step; a step the play gave none reads its own times and tool.</summary>
    public MachineMotionStep? MachineMotionStep
    {
        get => _machineMotionStep ??= new MachineMotionStep { Owner = this, ToolId = ToolId };
        set
        {
            _machineMotionStep = value;
            if (value != null) value.Owner = this;
        }
    }
    private MachineMotionStep? _machineMotionStep;

    /// <summary>The milling tool of the step, or null when the tool house holds none of the step's tool id.</summary>
    public MillingTool? MachiningTool { get; set; }

    /// <summary>The material the step removed, or null when it posted none (cutting geometry is not computed by this engine).</summary>
    internal Substraction? Substraction { get; set; }

    /// <summary>The material the step removed: true once the step is built (it is then known), with null when the step posted none.</summary>
    public bool TryGetSubstraction(out Substraction? substraction)
    {
        substraction = Substraction;
        return true;
    }
}
