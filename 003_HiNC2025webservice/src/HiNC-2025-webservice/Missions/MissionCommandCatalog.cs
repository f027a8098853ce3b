using System.ComponentModel;
using System.Reflection;
using Hi.SessionCommands;

namespace SyleMex_webservice.Missions;

/// <summary>
/// UI-facing metadata for mission commands, flattened for the web UI.
/// </summary>
public static class MissionCommandCatalog
{
    /// <summary>
    /// One UI-facing command entry.
    /// </summary>
    public sealed record Entry(
            Type Type,
            string Kind,
            CommandCategory Category,
            int Order,
            string DisplayName,
            IReadOnlyList<string> Aliases);

    /// <summary>
    /// All commands in display order (Category, then Order).
    /// </summary>
    public static IReadOnlyList<Entry> Entries { get; }

    /// <summary>
    /// Kind -> command type.
    /// </summary>
    public static IReadOnlyDictionary<string, Entry> ByKind { get; }

    /// <summary>
    /// Command type -> kind (useful when serializing a "current" command).
    /// </summary>
    public static IReadOnlyDictionary<Type, string> KindByType { get; }

    /// <summary>
    /// Runs once on first use. A duplicate kind makes ToDictionary throw here, and every later
    /// access to this class then throws TypeInitializationException.
    /// </summary>
    static MissionCommandCatalog()
    {
        // Build entries from the command types themselves.
        Entries = typeof(ListCommand).Assembly.GetTypes()
            .Where(t => t.IsClass && !t.IsAbstract && typeof(ISessionCommand).IsAssignableFrom(t))
            .Select(t => new { Type = t, Attr = t.GetCustomAttribute<CommandCatalogAttribute>() })
            .Where(x => x.Attr != null)
            .Select(x => new Entry(
                Type: x.Type,
                Kind: CommandCatalogAttribute.GetKind(x.Type),
                Category: x.Attr!.Category,
                Order: x.Attr.Order,
                DisplayName: x.Type.GetCustomAttribute<DisplayNameAttribute>()?.DisplayName ?? x.Type.Name,
                Aliases: x.Attr.Aliases ?? Array.Empty<string>()))
            .OrderBy(e => e.Category)
            .ThenBy(e => e.Order)
            .ThenBy(e => e.DisplayName, StringComparer.Ordinal)
            .ToList();

        // Lookup uses the default case-sensitive comparer, so Create, which lowercases its input,
        // only reaches kinds stored in lowercase.
        ByKind = Entries.ToDictionary(e => e.Kind);

        var kindByType = Entries.ToDictionary(e => e.Type, e => e.Kind);

        // Let the UI serialize PreSettingCommand as kind "presetting".
        kindByType[typeof(PreSettingCommand)] = "presetting";
        // Set after the map is built so it replaces any catalog kind for PreSettingCommand; ByKind
        // is not changed.
        KindByType = kindByType;
    }

    /// <summary>
    /// Create a new command instance by kind (case-insensitive).
    /// </summary>
    public static ISessionCommand? Create(string? kind)
    {
        if (kind == null) return null;
        if (!ByKind.TryGetValue(kind.ToLowerInvariant(), out var entry)) return null;

        // Needs a public parameterless constructor; otherwise this throws rather than returning
        // null.
        return (ISessionCommand?)Activator.CreateInstance(entry.Type);
    }
}
