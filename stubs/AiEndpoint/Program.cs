// Stand-in for the AI provider: an OpenAI-compatible chat completions endpoint that answers from the request.
using AiEndpoint;

var builder = WebApplication.CreateBuilder(args);
// On this computer only, where no --urls names another address.
if (string.IsNullOrEmpty(builder.Configuration["urls"])) builder.WebHost.UseUrls("http://127.0.0.1:5199");
var app = builder.Build();

// The OpenAI SDK posts to {Endpoint}/chat/completions: an endpoint with or without /v1 is served.
app.MapPost("/chat/completions", ChatCompletions.AnswerAsync);
app.MapPost("/v1/chat/completions", ChatCompletions.AnswerAsync);
app.Run();
