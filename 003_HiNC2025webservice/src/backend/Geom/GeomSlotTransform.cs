using Hi.Common;
using Hi.Geom;
using Hi.Mech.Topo;
using SyleMex_webservice.Common;

namespace SyleMex_webservice.Geom;

/// <summary>
/// Wraps a geometry slot's value under a transform, replaces the transform, and
/// strips it back off, and keeps the slot's index entries in step with it.
/// </summary>
public static class GeomSlotTransform
{
    /// <summary>The empty choice: an unset slot and the frontend's <c>None</c>
    /// send no transform at all.</summary>
    private static bool IsEmpty(string? transformerType) =>
        transformerType is null or "" or "None" or "NoTransform";

    /// <summary>
    /// The transformer for the chosen ui type, or <c>null</c> for the empty
    /// choice. An unknown type is a refusal: a name that is not one of the
    /// known transformer types is an error, not a no-op.
    /// </summary>
    public static ITransformer? CreateTransformer(string? transformerType)
    {
        if (IsEmpty(transformerType)) return null;

        return transformerType switch
        {
            nameof(StaticTranslation) => new StaticTranslation(),
            nameof(StaticRotation) => new StaticRotation(),
            nameof(StaticFreeform) => new StaticFreeform(),
            nameof(DynamicTranslation) => new DynamicTranslation(),
            nameof(DynamicRotation) => new DynamicRotation(),
            nameof(GeneralTransform) => new GeneralTransform(),
            _ => throw new ArgumentException(
                $"Unknown transformer type: {transformerType}"),
        };
    }

    /// <summary>
    /// <paramref name="current"/> with the transformer applied, as the value
    /// the slot should then hold. Empty: a held <see cref="TransformationGeom"/>
    /// gives its geometry back, and anything else passes through.
    /// </summary>
    public static object? Apply(object? current, string? transformerType)
    {
        // The transformer is built before the null check, so an unknown type name throws
        // ArgumentException even when the slot is empty.
        var transformer = CreateTransformer(transformerType);

        if (current is null)
            throw new InvalidOperationException(
                "The slot holds no geometry to transform.");

        if (current is TransformationGeom tg)
        {
            // The empty choice unwraps: the slot gets back the geometry the wrapper held, and the
            // wrapper is dropped.
            if (transformer is null) return tg.Geom;
            // The existing wrapper is reused, and only its transformer is replaced. Anyone holding
            // the same TransformationGeom sees the new transformer.
            tg.Transformer = transformer;
            return tg;
        }

        // The empty choice on an unwrapped value leaves it exactly as it was.
        if (transformer is null) return current;

        if (current is ExtendedCylinder)
            throw new InvalidOperationException(
                "An ExtendedCylinder cannot sit under a transform: its start "
                + "section is wired by its host.");

        // Only a value that can yield an STL mesh can be wrapped. Any other kind is refused and
        // named in the message.
        if (current is not IGetStl mesher)
            throw new InvalidOperationException(
                $"A {KindNameUtil.KindName(current)} cannot sit under a transform.");

        return new TransformationGeom(mesher) { Transformer = transformer };
    }

    /// <summary>
    /// Stores <paramref name="value"/> under <paramref name="slotKey"/> (or
    /// removes the key for <c>null</c>), and keeps the derived
    /// <c>-Geom</c> and <c>-Transformer</c> entries of a
    /// <see cref="TransformationGeom"/> in step, removing them otherwise.
    /// </summary>
    public static void Reindex(IndexService index, string slotKey, object? value)
    {
        // For slot "A", the derived keys are "A-Geom" and "A-Transformer".
        var geomKey = slotKey + "-Geom";
        var transformerKey = slotKey + "-Transformer";

        // A null value removes the key instead of storing null.
        if (value is null)
            index.TryRemove(slotKey, out _);
        else
            index[slotKey] = value;

        if (value is TransformationGeom tg)
        {
            if (tg.Geom is not null)
                index[geomKey] = tg.Geom;
            else
                index.TryRemove(geomKey, out _);

            if (tg.Transformer is not null)
                index[transformerKey] = tg.Transformer;
            else
                index.TryRemove(transformerKey, out _);
            // Returning here skips the cleanup below, which would otherwise remove the derived
            // keys just written.
            return;
        }

        // A plain value or null clears both derived keys. This keeps a previous wrap's geometry
        // and transformer from outliving it in the index.
        index.TryRemove(geomKey, out _);
        index.TryRemove(transformerKey, out _);
    }
}
