// Stand-in for the closed HiNC SDK (Hi.*), written from this project's callers.
using System.Collections;
using System.Reflection;
using System.Xml;
using System.Xml.Linq;
using Hi.Common.Messages;
using Hi.Common.XmlUtils;
using Hi.NcOpt;
using Hi.Numerical.MachiningMotionResolutionUtils;

namespace Hi.SessionCommands;

/// <summary>
/// The XML of the session commands and the objects they hold: an element named after the type, one child element per
/// property that can be written back (numbers in XML form, an object as its own element inside, a list of entries as
/// their elements). The generators are registered in <see cref="XFactory.Default"/> by type name.
/// </summary>
internal static class SessionCommandXml
{
    static SessionCommandXml()
    {
        var types = typeof(ISessionCommand).Assembly.GetTypes().Where(t => t is { IsClass: true, IsAbstract: false }
            && t.GetConstructor(Type.EmptyTypes) != null
            && (typeof(ISessionCommand).IsAssignableFrom(t) || typeof(IMachiningMotionResolution).IsAssignableFrom(t) || t == typeof(NcOptOption)));
        foreach (var type in types)
            XFactory.Default.Generators.TryAdd(type.Name, (xml, baseDirectory, _, progress, _) => ReadInto(Activator.CreateInstance(type)!, xml, baseDirectory, progress));
    }

    /// <summary>The command (or held object) read from its element through <see cref="XFactory.Default"/>; null for no element or an unknown one (reported).</summary>
    public static T? Gen<T>(XElement? xml, string? baseDirectory, IProgress<IMessage>? progress) where T : class
        => XFactory.Default.Generate<T>(xml, baseDirectory, null, progress == null ? null : new ActionProgress<object>(o => { if (o is IMessage m) progress.Report(m); }), false, null);

    private static IEnumerable<PropertyInfo> Properties(Type type) => type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
        .Where(p => p.GetIndexParameters().Length == 0 && p.CanRead && (p.CanWrite || typeof(IList).IsAssignableFrom(p.PropertyType)));

    /// <summary>The element of <paramref name="source"/>.</summary>
    public static XElement Make(object source)
    {
        var xml = new XElement(source.GetType().Name);
        foreach (var property in Properties(source.GetType()))
        {
            var value = property.GetValue(source);
            if (value != null)
                xml.Add(new XElement(property.Name, Content(value)));
        }
        return xml;
    }

    private static object Content(object value) => value switch
    {
        string text => text,
        bool b => XmlConvert.ToString(b),
        int i => XmlConvert.ToString(i),
        double d => XmlConvert.ToString(d),
        Enum e => e.ToString(),
        IEnumerable<EnablingWrapper> entries => entries.Where(e => e != null).Select(Make).ToList(),
        _ => Make(value),
    };

    /// <summary>Sets the properties of <paramref name="target"/> from its element; returns the target.</summary>
    public static object ReadInto(object target, XElement xml, string? baseDirectory, IProgress<IMessage>? progress)
    {
        foreach (var property in Properties(target.GetType()))
        {
            if (xml.Element(property.Name) is not { } element)
                continue;
            var type = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
            try
            {
                if (type == typeof(List<EnablingWrapper>))
                {
                    var list = (List<EnablingWrapper>)property.GetValue(target)!;
                    list.Clear();
                    list.AddRange(element.Elements(nameof(EnablingWrapper)).Select(e => new EnablingWrapper(e, baseDirectory, null, progress)));
                }
                else if (type == typeof(string))
                    property.SetValue(target, element.Value);
                else if (type == typeof(bool))
                    property.SetValue(target, XmlConvert.ToBoolean(element.Value));
                else if (type == typeof(int))
                    property.SetValue(target, XmlConvert.ToInt32(element.Value));
                else if (type == typeof(double))
                    property.SetValue(target, XmlConvert.ToDouble(element.Value));
                else if (type.IsEnum)
                    property.SetValue(target, Enum.Parse(type, element.Value));
                else if (Gen<object>(element.Elements().FirstOrDefault(), baseDirectory, progress) is { } held && type.IsInstanceOfType(held))
                    property.SetValue(target, held);
            }
            catch (Exception ex) when (ex is FormatException or OverflowException or ArgumentException)
            {
                progress?.Report(new Message(Severity.WARNING, Category.Configuration, "Command--UnreadableValue",
                    "<{0}> of <{1}> cannot be read ({2}); it keeps its default.", property.Name, xml.Name.LocalName, ex.Message));
            }
        }
        return target;
    }
}
