// Stand-in for the closed HiNC SDK (Hi.*), written from this project's callers.
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Xml.Linq;
using Hi.Mapping;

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
}
