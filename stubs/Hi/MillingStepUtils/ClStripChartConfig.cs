// Stand-in for the closed HiNC SDK (Hi.*), written from this project's callers.
namespace Hi.MillingStepUtils;

/// <summary>How a line chart's vertical range is set.</summary>
public enum LineChartVRangeMode
{
    /// <summary>Fitted to the values shown.</summary>
    Auto,
    /// <summary>The range set in <see cref="TimeChartYConfig.VRange"/>.</summary>
    Fixed,
}

/// <summary>A value range.</summary>
public class ValueRange
{
    /// <summary>The low end.</summary>
    public double Min { get; set; }

    /// <summary>The high end.</summary>
    public double Max { get; set; } = 1;
}

/// <summary>The vertical axis of a time chart.</summary>
public class TimeChartYConfig
{
    /// <summary>How the range is set.</summary>
    public LineChartVRangeMode VRangeMode { get; set; }

    /// <summary>The range used when fixed; exists from construction.</summary>
    public ValueRange VRange { get; } = new();
}

/// <summary>The chart settings of one strip chart item.</summary>
public class ClStripChartItemConfig
{
    /// <summary>The vertical axis; exists from construction.</summary>
    public TimeChartYConfig TimeChartYConfig { get; } = new();
}

/// <summary>The strip chart settings of a project: one item config per key.</summary>
public class ClStripChartConfig
{
    private Dictionary<string, ClStripChartItemConfig> _items = new(StringComparer.Ordinal);

    /// <summary>The item configs by key.</summary>
    public Dictionary<string, ClStripChartItemConfig> ItemConfigDictionary
    {
        get => _items;
        set => _items = value ?? new(StringComparer.Ordinal);
    }
}
