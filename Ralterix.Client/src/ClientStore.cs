/*
 * Loads the player's profile and accessibility settings from two JSON files in one folder when it
 * is built, and writes both files back on each Save. A missing or unreadable file is replaced by a
 * new default object rather than an error.
 */
using System.Text.Json;
using Ralterix.Shared;

namespace Ralterix.Client;

/// <summary>
/// Профиль и настройки игрока — JSON в папке пользователя, отдельно от программы.
/// </summary>
public sealed class ClientStore
{
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    public ClientStore(string? folder = null)
    {
        // DoNotVerify: пока папки нет, без него путь пустой и профиль лёг бы в текущую папку.
        Folder = folder ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.DoNotVerify), "Ralterix");
        // Read returns null on any exception, whether the file is absent, locked or holds bad
        // JSON, so a damaged file gives a fresh default object instead of stopping the client.
        Profile = Read<PlayerProfile>("profile.json") ?? new PlayerProfile();
        Settings = Read<AccessibilitySettings>("settings.json") ?? new AccessibilitySettings();
    }

    public string Folder { get; }
    public PlayerProfile Profile { get; private set; }
    public AccessibilitySettings Settings { get; private set; }

    public void Save()
    {
        // The folder is created here rather than in the constructor, so nothing is written to disk
        // until the first save.
        Directory.CreateDirectory(Folder);
        Write("profile.json", Profile);
        Write("settings.json", Settings);
    }

    private T? Read<T>(string name) where T : class
    {
        try { return JsonSerializer.Deserialize<T>(File.ReadAllText(Path.Combine(Folder, name))); }
        catch (Exception) { return null; }
    }

    private void Write<T>(string name, T value)
    {
        var file = Path.Combine(Folder, name);
        // The JSON goes to a side file first and is then moved over the real one. If this write
        // throws, the earlier file stays as it was.
        File.WriteAllText(file + ".tmp", JsonSerializer.Serialize(value, Json));
        File.Move(file + ".tmp", file, true);
    }
}
