using System.Text.Json;
using Microsoft.Extensions.Logging.Abstractions;
using SideLink.Infrastructure;

namespace SideLink.Tests;

public class TelemetryClientTests
{
    [Fact]
    public async Task TrackEventReturnsAtOnceAndPostsTheEventToTheBackend()
    {
        using var backend = new LoopbackBackend();
        using var httpClient = new HttpClient();
        Environment.SetEnvironmentVariable("SIDELINK_WEB_URL", backend.BaseUrl);
        TelemetryClient client;
        try
        {
            client = new TelemetryClient(httpClient, NullLogger<TelemetryClient>.Instance);
        }
        finally
        {
            Environment.SetEnvironmentVariable("SIDELINK_WEB_URL", null);
        }

        var tracking = client.TrackEventAsync("refresh", "success", deviceModel: " ");
        Assert.True(tracking.IsCompletedSuccessfully);
        await tracking;

        Assert.True(backend.Requests.TryTake(out var request, TimeSpan.FromSeconds(10)));
        Assert.Equal(("POST", "/api/app/telemetry"), (request.Method, request.Path));
        using var json = JsonDocument.Parse(request.Body);
        Assert.Equal("refresh", json.RootElement.GetProperty("eventType").GetString());
        Assert.Equal("success", json.RootElement.GetProperty("status").GetString());
        Assert.Equal("Windows Client Device", json.RootElement.GetProperty("deviceModel").GetString());
        Assert.False(backend.Requests.TryTake(out _, TimeSpan.FromMilliseconds(500)));
    }
}
