// Stand-in for the closed HiNC SDK (Hi.*), written from this project's callers.
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Xml.Linq;
using Hi.Coloring;
using Hi.Mapping;
using Hi.MillingStepUtils;

namespace Hi.MachiningProcs;

public partial class MachiningProject
{
    /// <summary>The project's step colour trees, in their order.</summary>
    public List<StepColorTree>? StepColorTreeList { get; set; } = [];

    /// <summary>The step property the per-step column, the charts and the 3D view show, or null.</summary>
    public string? InspectingKey { get; set; }

    /// <summary>The sensor shots mapped onto the steps; exists from construction.</summary>
    public TimeMapping TimeMapping { get; } = new();

    private static readonly JsonSerializerOptions StepColorTreeJson = new()
    {
        NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals,
        Converters = { new JsonStringEnumConverter() },
    };

    /// <summary>The colour trees as the project file keeps them: each tree's text (its JSON) under its key.</summary>
    private XElement WriteStepColorTrees()
        => new("StepColorTrees", (StepColorTreeList ?? []).Select(tree => new XElement("StepColorTree",
            new XAttribute("Key", tree.Key ?? ""),
            tree.UnreadableSource ?? JsonSerializer.Serialize(tree, StepColorTreeJson))));

    /// <summary>Reads the colour trees back; a tree whose text cannot be read is kept with that text as its unreadable source.</summary>
    private void ReadStepColorTrees(XElement? trees)
    {
        if (trees == null)
            return;
        StepColorTreeList = trees.Elements("StepColorTree").Select(element =>
        {
            try
            {
                return JsonSerializer.Deserialize<StepColorTree>(element.Value, StepColorTreeJson) ?? throw new JsonException("empty");
            }
            catch (JsonException)
            {
                return new StepColorTree { Key = (string?)element.Attribute("Key"), UnreadableSource = element.Value };
            }
        }).ToList();
    }

    /// <summary>
    /// The charts' settings as the project file keeps them: the inspected key, the colour guide's selected key and
    /// range rules, and the strip chart's item configs.
    /// </summary>
    private XElement WriteChartSettings()
    {
        var guide = MillingGuide?.DictionaryColorGuide;
        return new("ChartSettings", InspectingKey == null ? null : new XAttribute(nameof(InspectingKey), InspectingKey),
            new XElement(nameof(DictionaryColorGuide), guide?.SelectedKey == null ? null : new XAttribute(nameof(guide.SelectedKey), guide.SelectedKey),
                guide?.KeyToColorGuide.Select(p => (p.Key, Rule: (p.Value as IGetRangeColorRule)?.GetRangeColorRule())).Where(p => p.Rule != null)
                    .Select(p => new XElement(nameof(RangeColorRule), new XAttribute("Key", p.Key), new XAttribute(nameof(RangeColorRule.Floor), p.Rule!.Floor),
                        new XAttribute(nameof(RangeColorRule.Ceiling), p.Rule.Ceiling), new XAttribute(nameof(RangeColorRule.RatioRgbFuncEnum), p.Rule.RatioRgbFuncEnum)))),
            new XElement(nameof(ClStripChartConfig), MillingGuide?.ClStripChartConfig.ItemConfigDictionary.Select(p => new XElement("Item", new XAttribute("Key", p.Key),
                new XAttribute(nameof(TimeChartYConfig.VRangeMode), p.Value.TimeChartYConfig.VRangeMode),
                new XAttribute(nameof(ValueRange.Min), p.Value.TimeChartYConfig.VRange.Min), new XAttribute(nameof(ValueRange.Max), p.Value.TimeChartYConfig.VRange.Max)))));
    }

    /// <summary>Reads the charts' settings back: a range rule is held by a guide of the step property under its key.</summary>
    private void ReadChartSettings(XElement? settings)
    {
        if (settings == null)
            return;
        InspectingKey = (string?)settings.Attribute(nameof(InspectingKey));
        var guide = MillingGuide.DictionaryColorGuide;
        var guideXml = settings.Element(nameof(DictionaryColorGuide));
        foreach (var rule in guideXml?.Elements(nameof(RangeColorRule)) ?? [])
            guide.KeyToColorGuide[(string)rule.Attribute("Key")!] = new FuncRangeColorGuide(null,
                new RangeColorRule((double)rule.Attribute(nameof(RangeColorRule.Floor))!, (double)rule.Attribute(nameof(RangeColorRule.Ceiling))!)
                {
                    RatioRgbFuncEnum = Enum.TryParse<RatioRgbFuncEnum>((string?)rule.Attribute(nameof(RangeColorRule.RatioRgbFuncEnum)), out var func) ? func : default,
                });
        guide.SelectedKey = (string?)guideXml?.Attribute(nameof(guide.SelectedKey));
        foreach (var item in settings.Element(nameof(ClStripChartConfig))?.Elements("Item") ?? [])
        {
            var config = new ClStripChartItemConfig();
            config.TimeChartYConfig.VRangeMode = Enum.TryParse<LineChartVRangeMode>((string?)item.Attribute(nameof(TimeChartYConfig.VRangeMode)), out var mode) ? mode : default;
            config.TimeChartYConfig.VRange.Min = (double)item.Attribute(nameof(ValueRange.Min))!;
            config.TimeChartYConfig.VRange.Max = (double)item.Attribute(nameof(ValueRange.Max))!;
            MillingGuide.ClStripChartConfig.ItemConfigDictionary[(string)item.Attribute("Key")!] = config;
        }
    }
}
