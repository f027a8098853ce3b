// Stand-in for the closed HiNC SDK (Hi.*), written from this project's callers.
namespace Hi.Common;

/// <summary>Stand-in.</summary>
public class LooseRunner
{
}

/// <summary>Stand-in.</summary>

/// <summary>Stand-in.</summary>
public class StringLocalizer
{
}

/// <summary>Stand-in.</summary>
public class CppLogUtil
{
}

/// <summary>Small functional helpers.</summary>
public static class FuncUtil
{
    /// <summary>Calls <paramref name="action"/> with the value (for null-conditional chains).</summary>
    public static void SelfInvoke<T>(this T value, Action<T> action) => action(value);
}
