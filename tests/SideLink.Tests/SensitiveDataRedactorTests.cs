using SideLink.Infrastructure;

namespace SideLink.Tests;

public class SensitiveDataRedactorTests
{
    [Fact]
    public void MasksTokensAndPasswordsAndKeepsTheRest()
    {
        var input = "Auth with eyJhbGciOiJIUzI1NiJ9.eyJzdWIiOiIxMjM0NTY3ODkwIn0.c2lnbmF0dXJlLXZhbHVl failed; password: \"hunter2\", user=alice";

        var redacted = SensitiveDataRedactor.Redact(input);

        Assert.Equal("Auth with ey***[REDACTED_TOKEN]*** failed; password=***[REDACTED]***, user=alice", redacted);
    }
}
