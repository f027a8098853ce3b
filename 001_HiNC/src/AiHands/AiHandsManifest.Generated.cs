namespace SyleMex.AiHands
{
    using global::System.Text.Json.Serialization;

    /// <summary>
    /// Provides a <see cref="JsonSerializerContext"/> instance that has been statically generated to support the supplied types.
    /// </summary>
    [JsonSourceGenerationOptions(WriteIndented = true, PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase, DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull)]
    [JsonSerializable(typeof(global::SyleMex.AiHands.AiHandsManifest))]
    public sealed partial class AiHandsManifestJson : JsonSerializerContext
    {
    }
}
