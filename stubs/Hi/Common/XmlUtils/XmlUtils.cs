// Stand-in for the closed HiNC SDK (Hi.*), written from this project's callers.
using System.Collections.Concurrent;
using System.Xml.Linq;
using Hi.Common.Messages;

namespace Hi.Common.XmlUtils;

/// <summary>An object that writes itself as XML, read back by <see cref="XFactory"/>.</summary>
public interface IMakeXmlSource
{
    /// <summary>The object as XML; <paramref name="baseDirectory"/> and <paramref name="relFile"/> place side files.</summary>
    XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly);
}

/// <summary>Creates an object from its XML element.</summary>
public delegate object? XGenerator(XElement xml, string baseDirectory, string relFile, IProgress<IMessage>? progress, object?[]? res);

/// <summary>Reads objects from XML by the element name: each type registers its generator.</summary>
public class XFactory
{
    /// <summary>The process's factory.</summary>
    public static XFactory Default { get; } = new();

    /// <summary>The generators by element name.</summary>
    public ConcurrentDictionary<string, XGenerator> Generators { get; } = new();

    /// <summary>The object of an element, through the default factory; null when the element is null.</summary>
    public static T? Gen<T>(XElement? xml, string? baseDirectory, IProgress<object>? progress, bool throwOnUnknown, params object?[]? res)
        => Default.Generate<T>(xml, baseDirectory, null, progress, throwOnUnknown, res);

    /// <summary>The object of an XML file under <paramref name="baseDirectory"/>.</summary>
    public static T? GenByFile<T>(string baseDirectory, string relFile, IProgress<object>? progress, bool throwOnUnknown = false, params object?[]? res)
    {
        var path = Path.Combine(baseDirectory ?? "", relFile);
        var xml = XElement.Load(path);
        return Default.Generate<T>(xml, Path.GetDirectoryName(Path.GetFullPath(path)), Path.GetFileName(path), progress, throwOnUnknown, res);
    }

    /// <summary>The object of an XML file under <paramref name="baseDirectory"/>, reporting messages.</summary>
    public static T? GenByFile<T>(string baseDirectory, string relFile, IProgress<IMessage>? progress, bool throwOnUnknown, params object?[]? res)
        => GenByFile<T>(baseDirectory, relFile, progress == null ? null : new ActionProgress<object>(o => { if (o is IMessage m) progress.Report(m); }), throwOnUnknown, res);

    /// <summary>The object of an element by its registered generator.</summary>
    public T? Generate<T>(XElement? xml, string? baseDirectory, string? relFile, IProgress<object>? progress, bool throwOnUnknown, object?[]? res)
    {
        if (xml == null)
            return default;
        if (!Generators.TryGetValue(xml.Name.LocalName, out var generator))
        {
            if (throwOnUnknown)
                throw new InvalidDataException($"No XML generator is registered for <{xml.Name.LocalName}>.");
            progress?.Report(new Message(Severity.WARNING, Category.Configuration, "XFactory--Unknown", "No XML generator is registered for <{0}>.", xml.Name.LocalName));
            return default;
        }
        var messages = progress == null ? null : new ActionProgress<IMessage>(progress.Report);
        var made = generator(xml, baseDirectory ?? "", relFile ?? "", messages, res);
        if (made is T typed)
            return typed;
        if (made != null && throwOnUnknown)
            throw new InvalidCastException($"<{xml.Name.LocalName}> makes {made.GetType().Name}, not {typeof(T).Name}.");
        return default;
    }
}

/// <summary>XML file helpers.</summary>
public static class XmlUtil
{
    /// <summary>Writes an object's XML to a file.</summary>
    public static void MakeXmlSourceToFile(IMakeXmlSource source, string path, bool exhibitionOnly = false)
    {
        var directory = Path.GetDirectoryName(Path.GetFullPath(path))!;
        Directory.CreateDirectory(directory);
        source.MakeXmlSource(directory, Path.GetFileName(path), exhibitionOnly).Save(path);
    }

    /// <summary>Writes an object's XML to <paramref name="relFile"/> under <paramref name="baseDirectory"/>
    /// and returns the reference element that names the file.</summary>
    public static XElement MakeXmlSourceToFileRef(IMakeXmlSource source, string baseDirectory, string relFile, bool fileExists)
    {
        var path = Path.Combine(baseDirectory, relFile);
        if (!fileExists || !File.Exists(path))
            MakeXmlSourceToFile(source, path);
        return new XElement("FileRef", new XAttribute("File", relFile));
    }
}
