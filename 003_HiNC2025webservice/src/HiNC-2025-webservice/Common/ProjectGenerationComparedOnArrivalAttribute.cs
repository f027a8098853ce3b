/*
 * Marks endpoints whose generation admission is released before the action runs.
 */
namespace SyleMex_webservice.Common;

[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, AllowMultiple = false, Inherited = true)]
public sealed class ProjectGenerationComparedOnArrivalAttribute : Attribute
{
}
