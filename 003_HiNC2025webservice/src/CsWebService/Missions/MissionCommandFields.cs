using System.Collections.Concurrent;
using System.Globalization;
using System.Reflection;
using System.Text.Json;
using Hi.Common;
using Hi.Geom.UnitUtils;
using Hi.MachiningProcs;
using Hi.SessionCommands;
using SyleMex_webservice.Common;

namespace SyleMex_webservice.Missions;

/// <summary>
/// What the page needs to draw one command: its properties, read by reflection in declaration order.
/// The kind of a field and the target type of one that is written depend only on what reflection
/// reports — the member's type and whether that type is an enum. A string field marked as a path also
/// carries its path details for the page.
/// </summary>
public static class MissionCommandFields
{
    /// <summary>A command carries a fixed set of properties, so read once per type.</summary>
    static readonly ConcurrentDictionary<Type, IReadOnlyList<Field>> Cache = new();

    /// <summary>
    /// The declared default of each command string property, computed once per property by way of a
    /// fresh instance.
    /// </summary>
    static readonly ConcurrentDictionary<(Type Type, string Property), string?> DefaultValues = new();

    /// <summary>
    /// Key and Kind are computed once when the type is first read, so the lookups by key and kind
    /// never use reflection again.
    /// </summary>
    sealed record Field(PropertyInfo Property, CommandFieldAttribute Attribute, string Key, string Kind,
        MissionPathFieldRules.Rule? Rule);

    /// <summary>Every marked property a command declares that the page can draw, in declaration order.</summary>
    static IReadOnlyList<Field> FieldsOf(Type type) => Cache.GetOrAdd(type, static t => t
        .GetProperties(BindingFlags.Public | BindingFlags.Instance)
        .Select(p => (Property: p, Attribute: p.GetCustomAttribute<CommandFieldAttribute>()))
        .Where(x => x.Attribute is not null && KindOf(x.Property.PropertyType, x.Attribute) is not null)
        .OrderBy(x => x.Property.MetadataToken)
        .Select(x => new Field(x.Property, x.Attribute!, Camel(x.Property.Name), KindOf(x.Property.PropertyType, x.Attribute!)!,
            MissionPathFieldRules.Of(t, x.Property.Name)))
        .ToList());

    /// <summary>What the page does with a marked field; null for one it neither draws nor writes.</summary>
    static string? KindOf(Type propertyType, CommandFieldAttribute attribute)
    {
        // Marked properties of any type not listed here get no kind. They are left out of the
        // fields entirely, so TrySet reports them as unknown keys.
        if (propertyType == typeof(bool)) { return "bool"; }
        if (propertyType == typeof(double) || propertyType == typeof(int)) { return "number"; }
        if (propertyType == typeof(string)) { return attribute.Path == CommandPathKind.None ? "string" : "path"; }
        if (propertyType.IsEnum) { return "enum"; }
        return null;
    }

    /// <summary>A property's declared default, or null when it has none.</summary>
    static string? DefaultValueOf(Type type, PropertyInfo property)
        => DefaultValues.GetOrAdd((type, property.Name), _ =>
        {
            try
            {
                // This needs a public parameterless constructor. Without one, the default is
                // cached as null, so the constructor is never retried.
                var fresh = Activator.CreateInstance(type);
                var value = property.GetValue(fresh) as string;
                // An empty default counts as no default.
                return string.IsNullOrEmpty(value) ? null : value;
            }
            catch (Exception e) when (e is MissingMethodException or TargetInvocationException or MemberAccessException)
            { return null; }
        });

    /// <summary>Every field of a command, as the page draws it.</summary>
    public static List<Dictionary<string, object?>> Describe(ISessionCommand command, ICommandTextSource text,
        MissionFieldContext? context) =>
        FieldsOf(command.GetType()).Select(f => DescribeField(command, f, text, context)).ToList();

    public static Dictionary<string, object?>? DescribeOne(ISessionCommand command, string key,
        ICommandTextSource text, MissionFieldContext? context)
    {
        // An unknown key gives null rather than a field.
        var field = FieldsOf(command.GetType()).FirstOrDefault(f => f.Key == key);
        return field is null ? null : DescribeField(command, field, text, context);
    }

    static Dictionary<string, object?> DescribeField(ISessionCommand command, Field field,
        ICommandTextSource text, MissionFieldContext? context)
    {
        var value = field.Property.GetValue(command);
        // Non-finite doubles go out as their invariant text ("NaN", "Infinity") because
        // System.Text.Json refuses to write them as JSON numbers by default.
        if (value is double number && !double.IsFinite(number)) { value = number.ToString(CultureInfo.InvariantCulture); }
        if (field.Kind == "enum") { value = value?.ToString(); }

        var wire = new Dictionary<string, object?>
        {
            ["key"] = field.Key,
            ["kind"] = field.Kind,
            ["label"] = text[CommandFieldAttribute.GetLabel(field.Property)],
            ["value"] = value ?? "",
        };
        if (field.Attribute.Ratio)
        {
            // A ratio field always shows the quantity unit and scale, so any Unit set on the
            // attribute is ignored.
            wire["unit"] = UnitConvertUtil.ToUnitString(PhysicsUnit.Quantity);
            wire["scale"] = UnitConvertUtil.DisplayScale(PhysicsUnit.Quantity);
        }
        else if (!string.IsNullOrEmpty(field.Attribute.Unit))
        {
            wire["unit"] = field.Attribute.Unit;
        }
        if (field.Attribute.PhysicsLicenseGated) { wire["physicsLicenseGated"] = true; }
        if (field.Kind == "enum")
        {
            wire["options"] = Enum.GetNames(field.Property.PropertyType)
                .Select(name => new Dictionary<string, object?> { ["value"] = name, ["label"] = text[NameUtil.SpacePascalWords(name)] })
                .ToList();
        }
        if (field.Kind == "path")
        {
            wire["path"] = DescribePath(command, field, value as string ?? "", text, context);
        }
        return wire;
    }

    static Dictionary<string, object?> DescribePath(ISessionCommand command, Field field, string value, ICommandTextSource text,
        MissionFieldContext? context)
    {
        var attribute = field.Attribute;
        var rule = field.Rule;

        // Everything the server knows about this field — its kind, tokens, default and where a pick
        // opens — in one place, so a fresh page state can be built from the wire alone.
        var path = new Dictionary<string, object?>();
        // For example, a path kind named SomeKind goes out as "someKind".
        path["kind"] = Camel(attribute.Path.ToString());
        path["extensions"] = attribute.Extensions ?? [];
        path["tokens"] = attribute.Tokens ?? [];
        path["emptyText"] = string.IsNullOrEmpty(attribute.EmptyLabel) ? null : text[attribute.EmptyLabel];
        path["defaultValue"] = DefaultValueOf(command.GetType(), field.Property);
        var templateTokens = TemplateTokens(attribute.Tokens);
        // The folder comes from the current value, or from the declared default while the value is
        // blank. It is null when the field declares no tokens.
        path["templateFolder"] = templateTokens.Count == 0 ? null
            : TemplateFolderOf(string.IsNullOrWhiteSpace(value) ? DefaultValueOf(command.GetType(), field.Property) : value, templateTokens);
        path["startFolder"] = rule?.StartFolder ?? ".";
        path["resourceFolder"] = rule?.ResourceFolder;
        path["choices"] = rule?.Choices;
        path["inactive"] = rule?.Inactive?.Invoke(command);
        // A rule's own status takes precedence over the default status for the attribute.
        path["status"] = (rule?.Status is not null
            ? rule.Status(command, value, context)
            : MissionPathFieldRules.DefaultStatus(attribute, value, context))?.ToWire();
        return path;
    }

    /// <summary>
    /// The server's side of one path field — its template tokens, its declared default, its current
    /// value, its resource folder and extensions — or null for a key that is not a path.
    /// </summary>
    public static PathField? PathFieldOf(ISessionCommand command, string key)
    {
        // A key that names a non-path field gives null here, just like an unknown key.
        var field = FieldsOf(command.GetType()).FirstOrDefault(f => f.Key == key && f.Kind == "path");
        return field is null ? null : new PathField(
            TemplateTokens(field.Attribute.Tokens),
            DefaultValueOf(command.GetType(), field.Property),
            field.Property.GetValue(command) as string ?? "",
            field.Rule?.ResourceFolder,
            field.Attribute.Extensions ?? []);
    }

    public sealed record PathField(IReadOnlyList<string> CutTokens, string? DefaultValue, string Value, string? ResourceFolder, IReadOnlyList<string> Extensions);

    /// <summary>
    /// The tokens a template path may hold: the declared ones plus "[NcFile]", or none when none are declared.
    /// </summary>
    public static IReadOnlyList<string> TemplateTokens(IReadOnlyList<string>? declared) =>
        declared is { Count: > 0 } ? declared.Append("[NcFile]").Distinct(StringComparer.Ordinal).ToList() : [];

    /// <summary>
    /// The match is an ordinal substring test, so a token may sit anywhere inside the text.
    /// </summary>
    public static bool HoldsToken(string? text, IReadOnlyList<string> tokens) =>
        !string.IsNullOrEmpty(text) && tokens.Any(token => text.Contains(token, StringComparison.Ordinal));

    /// <summary>The segment where the template tokens begin, or the last segment when none holds one.</summary>
    static int TemplateCut(string[] segments, IReadOnlyList<string> tokens)
    {
        var last = segments.Length - 1;
        // The first segment that holds any token marks the cut. With no token, the cut is the last
        // segment, so only the file name counts as the template. For example,
        // "out/[Tool]/[NcFile].nc" cuts at 1, and "a/b/x.nc" cuts at 2.
        var cut = Array.FindIndex(segments, segment => HoldsToken(segment, tokens));
        return cut < 0 ? last : Math.Min(cut, last);
    }

    /// <summary>
    /// A null or blank template gives one empty segment. Its folder is then "." and its bare part
    /// is "".
    /// </summary>
    static string[] TemplateSegments(string? template) =>
        (template ?? "").Trim().Replace('\\', '/').TrimEnd('/').Split('/');

    /// <summary>
    /// A template path moved into another folder: the segments from the template tokens on, placed under
    /// the given folder, or left alone when the folder is empty or ".".
    /// </summary>
    public static string TemplateWithFolder(string folder, string? template, IReadOnlyList<string> tokens)
    {
        var segments = TemplateSegments(template);
        // For example, folder "x" and template "out/[Tool]/[NcFile].nc" give
        // "x/[Tool]/[NcFile].nc".
        var bare = string.Join('/', segments[TemplateCut(segments, tokens)..]);
        var at = (folder ?? "").Replace('\\', '/').TrimEnd('/');
        return at is "" or "." ? bare : at + "/" + bare;
    }

    /// <summary>
    /// The folder of a template path, before its template tokens — "." when there is none.
    /// </summary>
    public static string TemplateFolderOf(string? template, IReadOnlyList<string> tokens)
    {
        var segments = TemplateSegments(template);
        var folder = string.Join('/', segments[..TemplateCut(segments, tokens)]);
        return folder.Length > 0 ? folder : ".";
    }

    /// <summary>Field keys travel as the camel cased property names.</summary>
    static string Camel(string name) => char.ToLowerInvariant(name[0]) + name[1..];

    /// <summary>
    /// Sets one field on a command from its JSON value as the page sent it, or reports why it cannot.
    /// A path is normalised on the way in. <c>false</c> reports an unknown key, a value of the wrong
    /// form, an unlisted enum name, or a path the field's rule refuses.
    /// </summary>
    public static bool TrySet(ISessionCommand command, string key, JsonElement value,
        MissionFieldContext? context, out MissionFieldRefusal? refusal)
    {
        var field = FieldsOf(command.GetType()).FirstOrDefault(f => f.Key == key);
        if (field is null)
        {
            refusal = new MissionFieldRefusal($"Unknown field '{key}' on {command.GetType().Name}", null, null);
            return false;
        }

        object? parsed;
        try
        {
            // Only "number" on a double accepts a JSON string. An int takes only a JSON number,
            // and GetInt32 throws FormatException for fractions or out-of-range values. An enum
            // name must match a declared member exactly, so numeric text such as "1" is refused. A
            // JSON null is read as an empty string for path and string fields only.
            parsed = field.Kind switch
            {
                "bool" => value.GetBoolean(),
                "number" when field.Property.PropertyType == typeof(int) => value.GetInt32(),
                "number" => value.ValueKind == JsonValueKind.String
                    ? ApiNumberText.ParseDouble(value.GetString())
                    : value.GetDouble(),
                "enum" => ParseEnumMember(field.Property.PropertyType, value.GetString()),
                "path" => NormalizePath(value.ValueKind is JsonValueKind.Null ? "" : value.GetString() ?? "", context?.BaseDirectory),
                _ => value.ValueKind is JsonValueKind.Null ? "" : value.GetString() ?? "",
            };
        }
        catch (Exception e) when (e is InvalidOperationException or FormatException)
        {
            refusal = new MissionFieldRefusal($"Invalid value for field '{key}': {e.Message}", null, null);
            return false;
        }
        // Any string result, whether a plain string or a path, is checked against the field's
        // rule, if it has one.
        if (parsed is string path)
        {
            var outside = field.Rule?.Refusal?.Invoke(path);
            if (outside is not null)
            {
                refusal = outside;
                return false;
            }
        }

        // The property is written only after parsing and the rule both pass. A refused value
        // leaves the command unchanged.
        field.Property.SetValue(command, parsed);
        refusal = null;
        return true;
    }

    /// <summary>
    /// A path as it belongs on a command: forward slashes, no trailing slash, and an absolute path
    /// reduced to one relative to the project when a base directory is known.
    /// </summary>
    public static string NormalizePath(string raw, string? baseDirectory)
    {
        var path = (raw ?? "").Trim().Replace('\\', '/');
        // Trailing slashes are stripped one at a time, but a root stays whole. For example,
        // "out/nc//" becomes "out/nc", while "/" and "C:/" are kept. Length > 1 keeps a lone "/"
        // as it is.
        while (path.Length > 1 && path.EndsWith('/') && !IsRootPath(path)) { path = path[..^1]; }
        // Only a fully qualified path is made project relative. A relative path is taken as
        // already relative to the project.
        if (path.Length > 0 && !string.IsNullOrEmpty(baseDirectory) && Path.IsPathFullyQualified(path))
        {
            // GetFullPath resolves "." and ".." before the path is made relative. If it fails, the
            // picked path is stored unchanged.
            try { path = NcResultFolders.ToProjectRelative(Path.GetFullPath(path), baseDirectory); }
            catch (Exception e) when (e is ArgumentException or NotSupportedException or PathTooLongException) { /* keep as picked */ }
        }
        return path;
    }

    /// <summary>A root keeps its own path — "/" and "C:/" are roots, not folders ending in a separator.</summary>
    static bool IsRootPath(string path) =>
        string.Equals(Path.GetPathRoot(path)?.Replace('\\', '/'), path, StringComparison.Ordinal);

    /// <summary>
    /// A field may only hold a member its type declares; any other name is turned away.
    /// </summary>
    static object? ParseEnumMember(Type enumType, string? name) =>
        name is not null && Enum.IsDefined(enumType, name)
            ? Enum.Parse(enumType, name)
            : throw new FormatException($"'{name}' is not a member of {enumType.Name}");
}
