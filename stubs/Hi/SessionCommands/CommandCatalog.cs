// Stand-in for the closed HiNC SDK (Hi.*), written from this project's callers.
using System.Reflection;
using Hi.Common;

namespace Hi.SessionCommands;

/// <summary>The group a command stands in on the create palette.</summary>
public enum CommandCategory
{
    /// <summary>Lists and scripts: how the mission runs.</summary>
    Flow,
    /// <summary>NC programs played.</summary>
    Nc,
    /// <summary>Settings of the session: resolutions, optimisation options.</summary>
    Setting,
    /// <summary>The meshed geometry of the workpiece.</summary>
    Geometry,
    /// <summary>Files written from the steps of the play.</summary>
    Output,
    /// <summary>Recorded NC results.</summary>
    Result,
    /// <summary>Measured data mapped onto the steps.</summary>
    Mapping,
}

/// <summary>Puts a command type on the create palette: its category, its order there and the words it is also found by.</summary>
[AttributeUsage(AttributeTargets.Class, Inherited = false)]
public sealed class CommandCatalogAttribute(CommandCategory category, int order) : Attribute
{
    /// <summary>The palette group.</summary>
    public CommandCategory Category { get; } = category;

    /// <summary>The order within the group.</summary>
    public int Order { get; } = order;

    /// <summary>Other words the command is found by, or null.</summary>
    public string[]? Aliases { get; set; }

    /// <summary>The kind the command is created by, or null for the type's name without "Command", in lower case.</summary>
    public string? Kind { get; set; }

    /// <summary>The lower-case kind of a command type: the one its attribute names, else its name without "Command".</summary>
    public static string GetKind(Type type)
    {
        var kind = type.GetCustomAttribute<CommandCatalogAttribute>()?.Kind;
        if (string.IsNullOrEmpty(kind))
            kind = type.Name.EndsWith("Command", StringComparison.Ordinal) ? type.Name[..^"Command".Length] : type.Name;
        return kind.ToLowerInvariant();
    }
}

/// <summary>What a path field names.</summary>
public enum CommandPathKind
{
    /// <summary>Not a path.</summary>
    None,
    /// <summary>A file the command reads.</summary>
    Read,
    /// <summary>A file (or a file name template) the command writes.</summary>
    Write,
    /// <summary>A folder (or a folder name template).</summary>
    Folder,
}

/// <summary>Marks a command property the field editor shows and writes.</summary>
[AttributeUsage(AttributeTargets.Property, Inherited = true)]
public sealed class CommandFieldAttribute : Attribute
{
    /// <summary>The field's label, or null for the property's name in words.</summary>
    public string? Label { get; set; }

    /// <summary>What the field names when it is a path; <see cref="CommandPathKind.None"/> for a plain value.</summary>
    public CommandPathKind Path { get; set; }

    /// <summary>The file extensions a path field takes (".csv"), or null for any.</summary>
    public string[]? Extensions { get; set; }

    /// <summary>The name parts a path template may hold, replaced at the run ("[NcName]"), or null.</summary>
    public string[]? Tokens { get; set; }

    /// <summary>The text shown while the field is empty, or null.</summary>
    public string? EmptyLabel { get; set; }

    /// <summary>The value is a ratio.</summary>
    public bool Ratio { get; set; }

    /// <summary>The value's unit text, or null.</summary>
    public string? Unit { get; set; }

    /// <summary>The value takes effect only with the physics licence.</summary>
    public bool PhysicsLicenseGated { get; set; }

    /// <summary>The label of a property: its attribute's label, else its name in words.</summary>
    public static string GetLabel(PropertyInfo property)
        => property.GetCustomAttribute<CommandFieldAttribute>()?.Label ?? NameUtil.SpacePascalWords(property.Name);
}

/// <summary>Localized texts by key; a key with no text answers itself.</summary>
public interface ICommandTextSource
{
    /// <summary>The text of <paramref name="key"/>.</summary>
    string this[string key] { get; }
}

/// <summary>A command that names itself in the mission tree.</summary>
public interface ITitleCommand
{
    /// <summary>The command's title: its own when it has one, else its localized short name.</summary>
    string GetCommandTitle(ICommandTextSource text);
}
