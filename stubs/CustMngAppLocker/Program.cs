// Stand-in for the customer management AppLocker API (/api/CustMngAppLocker), which can't be had here.
// AppInfoRelay logs in to it with a GET and sends its apps with a POST. It checks the Basic credentials
// and the ApiKey header against its settings (--ApiKey, --Username, --Password) and keeps what is sent in memory.
using System.Text;
using System.Text.Json;

var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();
string apiKey = app.Configuration["ApiKey"];
string username = app.Configuration["Username"];
string password = app.Configuration["Password"];
if (apiKey == null || username == null || password == null)
{
    Console.Error.WriteLine("Start it with --ApiKey, --Username and --Password.");
    return 1;
}

string basicAuth = "Basic " + Convert.ToBase64String(Encoding.ASCII.GetBytes(username + ":" + password));
var submissions = new List<Submission>();

bool IsAuthorized(HttpRequest request)
{
    return request.Headers.Authorization == basicAuth && request.Headers["ApiKey"] == apiKey;
}

app.MapGet("/api/CustMngAppLocker", (HttpRequest request) =>
{
    if (!IsAuthorized(request))
    {
        return Results.Unauthorized();
    }

    lock (submissions)
    {
        return Results.Ok(submissions.ToArray());
    }
});

app.MapPost("/api/CustMngAppLocker", async (HttpRequest request) =>
{
    if (!IsAuthorized(request))
    {
        return Results.Unauthorized();
    }

    Submission submission;
    try
    {
        submission = await JsonSerializer.DeserializeAsync<Submission>(request.Body, JsonSerializerOptions.Web);
    }
    catch (JsonException)
    {
        return Results.BadRequest("The body is not an AppSubmissionRequest.");
    }

    if (submission?.Applications == null || submission.Applications.Count == 0)
    {
        return Results.BadRequest("The request holds no Applications.");
    }

    lock (submissions)
    {
        submissions.Add(submission);
    }

    foreach (var application in submission.Applications)
    {
        Console.WriteLine($"{(submission.IsJitApps ? "JIT Apps" : "AppLocker")}: {application.AppName} {application.FileName} {application.HashType} {application.HashDataString}");
    }

    return Results.Ok();
});

app.Run();
return 0;

record Submission(bool IsJitApps, List<Application> Applications);

record Application(string AppName, string FileName, string HashType, string HashDataString);
