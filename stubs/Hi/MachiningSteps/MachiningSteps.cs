// Stand-in for the closed HiNC SDK (Hi.*), written from this project's callers.
using System.Globalization;
using System.Reflection;
using Hi.Geom;
using Hi.Geom.UnitUtils;

namespace Hi.MachiningSteps;

/// <summary>
/// Marks a property of <see cref="MachiningStep"/> as a step present: a value the pages show per step, with
/// its name, unit and print format.
/// </summary>
[AttributeUsage(AttributeTargets.Property, AllowMultiple = false, Inherited = true)]
public sealed partial class PresentAttribute : Attribute
{
    /// <summary>Creates a present without a name (the property's name serves).</summary>
    public PresentAttribute()
    {
    }

    /// <summary>Creates a present with its display name and short name.</summary>
    public PresentAttribute(string name, string shortName)
    {
        Name = name;
        ShortName = shortName;
    }

    /// <summary>The display name.</summary>
    public string? Name { get; set; }

    /// <summary>The short name (column headers).</summary>
    public string? ShortName { get; set; }

    /// <summary>The unit's member name in <see cref="PhysicsUnit"/>; the one storage of <see cref="Unit"/>.</summary>
    public string? UnitName { get; set; }

    /// <summary>The unit; the default unit when <see cref="UnitName"/> names no member of <see cref="PhysicsUnit"/>.</summary>
    public PhysicsUnit Unit
    {
        get => UnitName != null && Enum.TryParse<PhysicsUnit>(UnitName, false, out var unit) ? unit : default;
        set => UnitName = value.ToString();
    }

    /// <summary>The unit as printed after a value (may hold <c>&lt;sup&gt;</c> markup); empty when unitless.</summary>
    public string TailUnitString { get; set; } = "";

    /// <summary>The .NET format string of the value.</summary>
    public string DataFormatString { get; set; } = "G6";

    /// <summary>The value names a category (an enum, an id) rather than a quantity.</summary>
    public bool IsCategorical { get; set; }
}

/// <summary>A property of <typeparamref name="T"/> as the registry hands it out: its present and how to read it.</summary>
public class PropertyAccess<T>
{
    /// <summary>Creates the access of a present read as a value and as a quantity.</summary>
    public PropertyAccess(PresentAttribute present, Func<T, object?>? getValueFunc, Func<T, double?>? getQuantityFunc)
    {
        Present = present;
        GetValueFunc = getValueFunc;
        GetQuantityFunc = getQuantityFunc;
    }

    /// <summary>The present's descriptor.</summary>
    public PresentAttribute Present { get; }

    /// <summary>The present's descriptor (a second name of <see cref="Present"/>).</summary>
    public PresentAttribute PresentAttribute => Present;

    /// <summary>Reads the present's value, or null.</summary>
    public Func<T, object?>? GetValueFunc { get; }

    /// <summary>Reads the present's value as a number (NaN when it has none), or null for a present that is no quantity.</summary>
    public Func<T, double?>? GetQuantityFunc { get; }
}

/// <summary>A present of a machining step and how to read it from a step.</summary>
public class PresentAccess : PropertyAccess<MachiningStep>
{
    /// <summary>Creates the access of a present read by <paramref name="getValueFunc"/>.</summary>
    public PresentAccess(PresentAttribute present, Func<MachiningStep, object?>? getValueFunc)
        : base(present, getValueFunc, getValueFunc == null ? null : step => ToQuantity(getValueFunc(step)))
    {
    }

    /// <summary>Creates the access of a present read as a value and as a quantity.</summary>
    public PresentAccess(PresentAttribute present, Func<MachiningStep, object?>? getValueFunc, Func<MachiningStep, double?>? getQuantityFunc)
        : base(present, getValueFunc, getQuantityFunc)
    {
    }

    /// <summary>The number a present's value stands for: numbers and enums as they are, booleans as 0 or 1, anything else NaN.</summary>
    public static double ToQuantity(object? value) => value switch
    {
        null => double.NaN,
        double d => d,
        float f => f,
        bool b => b ? 1 : 0,
        TimeSpan t => t.TotalSeconds,
        Enum e => Convert.ToDouble(e, CultureInfo.InvariantCulture),
        IConvertible c when value is byte or sbyte or short or ushort or int or uint or long or ulong or decimal
            => c.ToDouble(CultureInfo.InvariantCulture),
        _ => double.NaN,
    };

    /// <summary>The accesses of the <see cref="PresentAttribute"/>-marked properties of <see cref="MachiningStep"/>, by property name.</summary>
    public static Dictionary<string, PresentAccess> OfMachiningStep()
        => typeof(MachiningStep).GetProperties(BindingFlags.Public | BindingFlags.Instance)
            .Where(p => p.GetCustomAttribute<PresentAttribute>() != null)
            .ToDictionary(p => p.Name, p => new PresentAccess(p.GetCustomAttribute<PresentAttribute>()!, step => p.GetValue(step)));
}

/// <summary>The catalog of built-in step presents: their current keys and the built-in step colour trees.</summary>
public static class StepPresentCatalog
{
    private static readonly Lazy<HashSet<string>> BuiltInKeys = new(() =>
        new HashSet<string>(PresentAccess.OfMachiningStep().Keys, StringComparer.Ordinal));

    /// <summary>Keys the catalog renamed: old key to current key.</summary>
    private static readonly Dictionary<string, string> Renamed = new(StringComparer.Ordinal)
    {
        ["Feedrate"] = nameof(MachiningStep.Feedrate_mmdmin),
        ["SpindleSpeed"] = nameof(MachiningStep.SpindleSpeed_rpm),
        ["MovingLength"] = nameof(MachiningStep.MovingLength_mm),
    };

    /// <summary>The keys of the step colour trees the engine brings itself.</summary>
    public static IReadOnlySet<string> BuiltInStepColorTreeKeys { get; } =
        new HashSet<string>(StringComparer.Ordinal) { "MachiningStateGeometry" };

    /// <summary>The current key of a present key saved by an earlier version (the key itself when it was not renamed).</summary>
    public static string CurrentKey(string key) => key != null && Renamed.TryGetValue(key, out var current) ? current : key!;

    /// <summary>True for the keys of the built-in presents and step colour trees (a project's own step property may not take them).</summary>
    public static bool IsBuiltInKey(string? key)
        => key != null && (BuiltInKeys.Value.Contains(key) || BuiltInStepColorTreeKeys.Contains(key));
}

/// <summary>
/// One machining step of a play: a piece of tool motion of an NC line, with where it goes, how fast, and when
/// it ends. Steps are built by the play in order and never change afterwards, except their optimisation options.
/// </summary>
public partial class MachiningStep
{
    /// <summary>The step's index on the strip.</summary>
    [Present("Step Index", "Step", IsCategorical = true, DataFormatString = "D")]
    public int StepIndex { get; set; }

    /// <summary>The index of the NC sentence the step came from, or -1.</summary>
    public int SentenceIndex { get; set; } = -1;

    /// <summary>The command the step came from (the NC line's syntax piece), or null.</summary>
    public Hi.NcParsers.ISentenceCarrier? SourceCommand { get; set; }

    /// <summary>The index of the NC file among the files the play read, or -1.</summary>
    [Present("File No.", "File", IsCategorical = true, DataFormatString = "D")]
    public int FileNo { get; set; } = -1;

    /// <summary>The 1-based line number in the NC file, or 0.</summary>
    [Present("Line No.", "Line", IsCategorical = true, DataFormatString = "D")]
    public int LineNo { get; set; }

    /// <summary>The NC file's path.</summary>
    [Present("File Path", "Path", IsCategorical = true, DataFormatString = "")]
    public string? FilePath { get; set; }

    /// <summary>The NC line's text.</summary>
    [Present("Line Text", "Text", IsCategorical = true, DataFormatString = "")]
    public string? LineText { get; set; }

    /// <summary>The step's flags as text (rapid, arc, …).</summary>
    [Present("Flags", "Flags", IsCategorical = true, DataFormatString = "")]
    public string? FlagsText { get; set; }

    /// <summary>When the step begins, from the start of the play.</summary>
    public TimeSpan BeginTimecode { get; set; }

    /// <summary>When the step ends, from the start of the play.</summary>
    [Present("End Timecode", "End", Unit = PhysicsUnit.Time_s, TailUnitString = "", DataFormatString = "c")]
    public TimeSpan EndTimecode { get; set; }

    /// <summary>How long the step takes.</summary>
    [Present("Step Duration", "Duration", Unit = PhysicsUnit.Time_s, TailUnitString = "", DataFormatString = "c")]
    public TimeSpan StepDuration { get; set; }

    /// <summary>The tool's id (the T number in use), or 0.</summary>
    [Present("Tool Id", "T", IsCategorical = true, DataFormatString = "D")]
    public int ToolId { get; set; }

    /// <summary>The spindle speed.</summary>
    [Present("Spindle Speed", "S", Unit = PhysicsUnit.SpindleSpeed_rpm, TailUnitString = "rpm", DataFormatString = "F0")]
    public double SpindleSpeed_rpm { get; set; }

    /// <summary>The programmed feed rate (the rapid rate on a rapid step).</summary>
    [Present("Feed Rate", "F", Unit = PhysicsUnit.Feedrate_mmdmin, TailUnitString = "mm/min", DataFormatString = "F1")]
    public double Feedrate_mmdmin { get; set; }

    /// <summary>The feed rate the tool tip moves at.</summary>
    [Present("Actual Tip Feed Rate", "Tip F", Unit = PhysicsUnit.Feedrate_mmdmin, TailUnitString = "mm/min", DataFormatString = "F1")]
    public double ActualTipFeedrate_mmdmin { get; set; }

    /// <summary>The step is a rapid move.</summary>
    [Present("Rapid", "Rapid", IsCategorical = true, DataFormatString = "")]
    public bool IsRapid { get; set; }

    /// <summary>The step is a rapid move that cuts (known only with cutting physics: false here).</summary>
    [Present("Rapid Cut", "Rapid Cut", IsCategorical = true, DataFormatString = "")]
    public bool IsRapidCut { get; set; }

    /// <summary>The feed per tooth (needs the tool's flute count: NaN when unknown).</summary>
    [Present("Feed per Tooth", "fz", Unit = PhysicsUnit.Length_mm, TailUnitString = "mm", DataFormatString = "F4")]
    public double FeedPerTooth_mm { get; set; } = double.NaN;

    /// <summary>The feed per spindle revolution: feed rate over spindle speed (NaN without spindle speed).</summary>
    [Present("Feed per Cycle", "f", Unit = PhysicsUnit.Length_mm, TailUnitString = "mm", DataFormatString = "F4")]
    public double FeedPerCycle_mm { get; set; } = double.NaN;

    /// <summary>The time a tooth takes over its arc (needs the tool's flute count: NaN when unknown).</summary>
    [Present("Tooth Arc Duration", "Tooth t", Unit = PhysicsUnit.Time_s, TailUnitString = "s", DataFormatString = "G4")]
    public double ToothArcDuration_s { get; set; } = double.NaN;

    /// <summary>The time of one spindle revolution (NaN without spindle speed).</summary>
    [Present("Spindle Cycle Period", "Cycle t", Unit = PhysicsUnit.Time_s, TailUnitString = "s", DataFormatString = "G4")]
    public double SpindleCyclePeriod_s { get; set; } = double.NaN;

    /// <summary>The cutting speed (needs the tool's diameter: NaN when unknown).</summary>
    [Present("Cutting Speed", "Vc", Unit = PhysicsUnit.Speed_mmds, TailUnitString = "mm/s", DataFormatString = "F1")]
    public double CuttingSpeed_mmds { get; set; } = double.NaN;

    /// <summary>The spindle angle when the step begins, from the spindle's turning since the play started.</summary>
    [Present("Begin Spindle Angle", "Angle", Unit = PhysicsUnit.Angle_deg, TailUnitString = "<sup>o</sup>", DataFormatString = "F1")]
    public double BeginSpindleAngle_deg { get; set; } = double.NaN;

    /// <summary>The cutter location at the step's end, on the program coordinate.</summary>
    [Present("Cutter Location", "CL", Unit = PhysicsUnit.Length_mm, TailUnitString = "mm", DataFormatString = "")]
    public vec3d_t Cl { get; set; }

    /// <summary>The cutter location at the step's begin, on the program coordinate.</summary>
    public vec3d_t BeginCl { get; set; }

    /// <summary>The rotary axis positions (A, B, C) at the step's end, in degrees.</summary>
    public vec3d_t Abc_deg { get; set; }

    /// <summary>The step's move on the program coordinate (end minus begin).</summary>
    [Present("Move on Program Coordinate", "Move", Unit = PhysicsUnit.Length_mm, TailUnitString = "mm", DataFormatString = "")]
    public vec3d_t MoveOnProgramCoordinate { get; set; }

    /// <summary>The length of the tool tip's path over the step.</summary>
    [Present("Moving Length", "Length", Unit = PhysicsUnit.Length_mm, TailUnitString = "mm", DataFormatString = "F3")]
    public double MovingLength_mm { get; set; }

    /// <summary>The material removal rate (cutting physics: NaN without it).</summary>
    [Present("Material Removal Rate", "MRR", Unit = PhysicsUnit.VolumeRate_mm3ds, TailUnitString = "mm<sup>3</sup>/s", DataFormatString = "F2")]
    public double Mrr_mm3ds { get; set; } = double.NaN;

    /// <summary>The mean absolute spindle torque (cutting physics: NaN without it).</summary>
    [Present("Average Absolute Torque", "Torque", Unit = PhysicsUnit.Torque_Nm, TailUnitString = "Nm", DataFormatString = "F3")]
    public double AvgAbsTorque_Nm { get; set; } = double.NaN;

    /// <summary>The cusp height left on the program side (cutting geometry: NaN without it).</summary>
    [Present("Program-side Cusp", "Cusp", Unit = PhysicsUnit.Length_um, TailUnitString = "µm", DataFormatString = "F2")]
    public double ProgramSideCusp_um { get; set; } = double.NaN;

    /// <summary>The height at which the section's stress becomes critical (cutting physics: NaN without it).</summary>
    [Present("Stress Critical Height", "Crit. H", Unit = PhysicsUnit.Length_mm, TailUnitString = "mm", DataFormatString = "F3")]
    public double StressCriticalHeight_mm { get; set; } = double.NaN;

    /// <summary>The height at which the section's stress sets on (cutting physics: NaN without it).</summary>
    [Present("Stress Onset Height", "Onset H", Unit = PhysicsUnit.Length_mm, TailUnitString = "mm", DataFormatString = "F3")]
    public double StressOnsetHeight_mm { get; set; } = double.NaN;

    /// <inheritdoc/>
    public override string ToString()
        => FormattableString.Invariant($"Step {StepIndex} (Sn {SentenceIndex}, line {LineNo}): {BeginCl} -> {Cl}, F {Feedrate_mmdmin}, {StepDuration}");
}
