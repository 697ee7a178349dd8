/*
 * Tests that AppSettings.Load gives the defaults when the settings file is missing or is not valid
 * JSON. They also check that it reads the saved values from a valid file but reports IsConfigured
 * false even when the file says true. Each test points XDG_DATA_HOME at its own temporary
 * directory, so the settings path resolves inside that directory.
 */
using Xunit;

namespace StoreStatus.Windows.Tests;

public class AppSettingsTests : IDisposable
{
    // LocalApplicationData is XDG_DATA_HOME on Linux.
    private readonly string _home = Directory.CreateTempSubdirectory().FullName;
    /// <summary>
    /// The earlier value is kept so Dispose can put it back; a null value leaves the variable unset
    /// again.
    /// </summary>
    private readonly string? _previous = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
    /// <summary>
    /// This is the path that Load is expected to read, under the redirected data directory.
    /// </summary>
    private string FilePath => Path.Combine(_home, "Ralnerio", "Store Status", "settings.json");

    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets a fresh empty directory here
    /// and loses it in Dispose.
    /// </summary>
    public AppSettingsTests() => Environment.SetEnvironmentVariable("XDG_DATA_HOME", _home);
    public void Dispose() { Environment.SetEnvironmentVariable("XDG_DATA_HOME", _previous); Directory.Delete(_home, true); }

    [Fact]
    public void Load_WithoutAUsableFile_GivesDefaults()
    {
        var missing = AppSettings.Load();
        // The second case has the file present but malformed, so it cannot be parsed.
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!); File.WriteAllText(FilePath, "{ not json");
        // The missing-file result and the malformed-file result must both equal the same defaults.
        foreach (var settings in new[] { missing, AppSettings.Load() })
            Assert.Equal(("https://store-status.ralnerio.example", "", 15, true), (settings.ServerUrl, settings.ClientId, settings.RefreshSeconds, settings.StartWithWindows));
    }

    [Fact]
    public void Load_ReadsTheFileSaveWrites_AndIsNotConfiguredWithoutAToken()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        File.WriteAllText(FilePath, """
            {
              "ServerUrl": "http://127.0.0.1:5080",
              "ClientId": "client-7",
              "RefreshSeconds": 30,
              "StartWithWindows": false,
              "IsConfigured": true
            }
            """);
        var settings = AppSettings.Load();
        Assert.Equal(("http://127.0.0.1:5080", "client-7", 30, false), (settings.ServerUrl, settings.ClientId, settings.RefreshSeconds, settings.StartWithWindows));
        Assert.False(settings.IsConfigured);
    }
}
