// Stand-in for the SideLink web backend, which cannot be had here. It answers the health check
// with 200 and writes each telemetry event it receives to standard output.
// Start: dotnet run --project stubs/Backend --urls http://127.0.0.1:5080
var app = WebApplication.CreateBuilder(args).Build();

app.MapGet("/api/health", () => Results.Ok());

app.MapPost("/api/app/telemetry", async (HttpRequest request) =>
{
    using var reader = new StreamReader(request.Body);
    Console.WriteLine($"Telemetry event: {await reader.ReadToEndAsync()}");
    return Results.Ok();
});

app.Run();
