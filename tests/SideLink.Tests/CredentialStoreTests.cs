using System.Text;
using Microsoft.Extensions.Logging.Abstractions;
using SideLink.Infrastructure;

namespace SideLink.Tests;

public class CredentialStoreTests : IDisposable
{
    private readonly TempFolder _folder = new();
    private readonly DpapiCredentialStore _store;

    public CredentialStoreTests()
    {
        _store = new DpapiCredentialStore(_folder.File("credentials"), NullLogger<DpapiCredentialStore>.Instance);
    }

    public void Dispose() => _folder.Dispose();

    [Fact]
    public async Task PasswordsAreSavedEncryptedListedReadBackAndDeleted()
    {
        await _store.SaveApplePasswordAsync("first@example.com", "first-secret");
        await _store.SaveApplePasswordAsync(" second@example.com ", "second-secret");
        await _store.SaveApplePasswordAsync("", "ignored");
        await _store.SaveApplePasswordAsync("third@example.com", " ");

        Assert.Equal(new[] { "first@example.com", "second@example.com" }, await _store.GetAllSavedAppleIdsAsync());
        Assert.Equal("second@example.com", await _store.GetLastAppleIdAsync());
        Assert.Equal("first-secret", await _store.GetApplePasswordAsync("first@example.com"));
        Assert.Equal("second-secret", await _store.GetApplePasswordAsync("second@example.com"));
        Assert.Null(await _store.GetApplePasswordAsync("third@example.com"));
        var datFiles = Directory.GetFiles(_folder.File("credentials"), "*.dat");
        Assert.Equal(2, datFiles.Length);
        Assert.All(datFiles, f => Assert.DoesNotContain("secret", Encoding.UTF8.GetString(File.ReadAllBytes(f))));

        await _store.DeleteApplePasswordAsync("second@example.com");
        Assert.Null(await _store.GetApplePasswordAsync("second@example.com"));
        Assert.Equal(new[] { "first@example.com" }, await _store.GetAllSavedAppleIdsAsync());
        Assert.Null(await _store.GetLastAppleIdAsync());
    }

    [Fact]
    public async Task DamagedPasswordFileReadsBackAsNull()
    {
        await _store.SaveApplePasswordAsync("user@example.com", "secret");
        var datFile = Assert.Single(Directory.GetFiles(_folder.File("credentials"), "*.dat"));
        var bytes = File.ReadAllBytes(datFile);
        bytes[^1] ^= 0xFF;
        File.WriteAllBytes(datFile, bytes);

        Assert.Null(await _store.GetApplePasswordAsync("user@example.com"));
    }
}
