// Stand-in for the closed HiNC SDK (Hi.*), written from this project's callers.
namespace Hi.Common;

/// <summary>Localized texts of the SDK and of the types added to it.</summary>
public static class StringLocalizer
{
    /// <summary>Types whose resources the localizer also reads.</summary>
    public static List<Type> ExtendedTypeList { get; } = [];
}

/// <summary>The native core's log hook.</summary>
public static class CppLogUtil
{
    private static Action<string>? _logFunc;

    /// <summary>Where the native core's lines go.</summary>
    public static void SetLogFunc(Action<string> logFunc) => _logFunc = logFunc;

    /// <summary>Writes a line of the core to the hook.</summary>
    public static void Log(string message) => _logFunc?.Invoke(message);
}

/// <summary>Small functional helpers.</summary>
public static class FuncUtil
{
    /// <summary>Calls <paramref name="action"/> with the value (for null-conditional chains).</summary>
    public static void SelfInvoke<T>(this T value, Action<T> action) => action(value);
}

/// <summary>An object that shows itself to clients as a plain DTO.</summary>
public interface IToPresentDto
{
    /// <summary>The object as a DTO for clients.</summary>
    object ToPresentDto();
}

/// <summary>Names of object kinds as clients see them.</summary>
public static class KindNameUtil
{
    /// <summary>The kind name of an object: its type's name, without generic arity.</summary>
    public static string KindName(this object value)
    {
        var name = value.GetType().Name;
        var tick = name.IndexOf('`');
        return tick < 0 ? name : name[..tick];
    }
}
