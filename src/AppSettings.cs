/*
 * Holds the user's settings, persisted as indented JSON under the local application data folder.
 * Load never throws and falls back to defaults, and Save also updates the start-with-Windows
 * registration.
 */
using System;
using System.IO;
using System.Text.Json;

namespace StoreStatus.Windows;

public sealed class AppSettings
{
    public string ServerUrl { get; set; } = "https://store-status.ralnerio.example";
    public string ClientId { get; set; } = "";
    public int RefreshSeconds { get; set; } = 15;
    public bool StartWithWindows { get; set; } = true;
    /// <summary>
    /// Evaluated live on each access: it needs an absolute URL, a non-blank client id and a stored
    /// device token, so deleting the token makes the app unconfigured.
    /// </summary>
    public bool IsConfigured => Uri.TryCreate(ServerUrl, UriKind.Absolute, out _) && !string.IsNullOrWhiteSpace(ClientId) && CredentialStore.Instance.Read() != null;

    private static string DirectoryPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Ralnerio", "Store Status");
    private static string FilePath => Path.Combine(DirectoryPath, "settings.json");

    public static AppSettings Load()
    {
        try { return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath)) ?? new AppSettings(); }
        catch { return new AppSettings(); }
    }

    public void Save()
    {
        Directory.CreateDirectory(DirectoryPath);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
        StartupManager.SetEnabled(StartWithWindows);
    }
}
