// Stand-in for the closed HiNC SDK (Hi.*), written from this project's callers.
namespace Hi.Common;

/// <summary>Enum helpers.</summary>
public static class EnumUtil
{
    /// <summary>The length a bit array needs to be indexed by every value of <typeparamref name="T"/>: the largest value plus one (0 for an empty enum).</summary>
    public static int GetEnumBitArrayCap<T>() where T : struct, Enum
    {
        int cap = 0;
        foreach (var value in Enum.GetValues<T>())
            cap = Math.Max(cap, Convert.ToInt32(value, System.Globalization.CultureInfo.InvariantCulture) + 1);
        return cap;
    }
}
