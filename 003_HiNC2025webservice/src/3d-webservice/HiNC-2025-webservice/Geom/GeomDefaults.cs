namespace SyleMex_webservice.Geom;

/// <summary>
/// Default geometry instances.
/// A 100×100×50 plate.
/// </summary>
public static class GeomDefaults
{
    /// <summary>
    /// Each call builds a new box, so a caller can edit it without affecting other callers.
    /// </summary>
    public static Hi.Geom.Box3d NewBox3d() => new(0, 0, 0, 100, 100, 50);
}
