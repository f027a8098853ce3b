/*
 * Adds the optional If-Project-Generation header and the 412 and 503 responses to the OpenAPI
 * description of each operation where HeldToProjectGenerationAttribute.Applies is true. The two
 * marker attributes choose the wording of the header and of the 503 response.
 */
using Microsoft.OpenApi;
using Swashbuckle.AspNetCore.SwaggerGen;

namespace SyleMex_webservice.Common;

public sealed class ProjectGenerationOperationFilter : IOperationFilter
{
    public void Apply(OpenApiOperation operation, OperationFilterContext context)
    {
        var endpointMetadata = context.ApiDescription.ActionDescriptor.EndpointMetadata;
        // A missing HTTP method is treated as GET, so this filter leaves the operation
        // undocumented.
        if (!HeldToProjectGenerationAttribute.Applies(endpointMetadata, context.ApiDescription.HttpMethod ?? "GET"))
            return;

        operation.Parameters ??= new List<IOpenApiParameter>();
        // The name repeats HeldToProjectGenerationAttribute.HeaderName and must stay equal to it,
        // so the documentation matches the header the filter reads.
        operation.Parameters.Add(new OpenApiParameter
        {
            Name = "If-Project-Generation",
            In = ParameterLocation.Header,
            Required = false,
            Description = "Optional. The projectGeneration the caller last read (GET api/Project/status, or the answer of a project New, Load, Save As, Reload or Close). "
                + (endpointMetadata.OfType<ProjectGenerationComparedOnArrivalAttribute>().Any()
                    ? "With it the request is compared as it arrives -- refused when the service has left that generation -- and then runs without holding a project change off (an action that writes or launches after a long step of its own, a file read or the compiling of the scripts, compares once more then); "
                    : "With it the request is served only while the service is still at that generation; ")
                + "without it the request is served on whichever project is open.",
            Schema = new OpenApiSchema { Type = JsonSchemaType.Integer, Format = "int64" }
        });

        operation.Responses ??= new OpenApiResponses();
        // TryAdd leaves a 412 or 503 response already declared on the operation untouched.
        operation.Responses.TryAdd("412", new OpenApiResponse
        {
            Description = "ProjectGenerationMoved: the service has left the generation stated in If-Project-Generation (a project was made, loaded, reloaded or closed since, or the service was restarted); nothing was done. args.current is the generation now."
        });
        // The ProjectChangeNotWaitedFor marker picks the text matching its zero wait; other
        // endpoints are described as refused only after the wait.
        operation.Responses.TryAdd("503", new OpenApiResponse
        {
            Description = endpointMetadata.OfType<ProjectChangeNotWaitedForAttribute>().Any()
                ? "ProjectChangeInFlight: a project change (a New, Load, Reload or Close) was in flight when the request arrived; nothing was done. Retry-After says when to ask again."
                : "ProjectChangeInFlight: a project change (a New, Load, Reload or Close) was still in flight after the wait; nothing was done. Retry-After says when to ask again."
        });
    }
}
