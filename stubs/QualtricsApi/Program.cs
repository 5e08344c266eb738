// Stand-in for the survey platform's response API: GET /API/v3/surveys/{surveyId}/responses/{responseId}
// answers the response stored as ResponseFolder/{surveyId}/{responseId}.json, 401 when the
// x-api-token header is not the ApiToken it was started with, and 404 for a response it does not hold.
var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();
string folder = app.Configuration["ResponseFolder"] ?? "responses";
string token = app.Configuration["ApiToken"] is { Length: > 0 } given ? given : throw new InvalidOperationException("Start with --ApiToken <token>.");

app.MapGet("/API/v3/surveys/{surveyId}/responses/{responseId}", (string surveyId, string responseId, HttpRequest request) =>
{
    if (request.Headers["x-api-token"] != token)
    {
        return Results.Unauthorized();
    }
    string file = Path.Combine(folder, surveyId, responseId + ".json");
    return File.Exists(file) ? Results.Text(File.ReadAllText(file), "application/json") : Results.NotFound();
});

app.Run();
