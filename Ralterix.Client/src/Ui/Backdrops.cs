using Avalonia.Media.Imaging;

namespace Ralterix.Client.Ui;

/// <summary>
/// Картинки для <see cref="VisualSurface"/>: файл name.png (или .jpg) из папки Pictures рядом с
/// программой. Картинок в поставке нет, так что игра рисует поле без них.
/// </summary>
public static class Backdrops
{
    private static readonly Dictionary<string, Bitmap?> Cache = new();

    public static string Folder => Path.Combine(AppContext.BaseDirectory, "Pictures");

    public static Bitmap? Get(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) return null;
        if (Cache.TryGetValue(name, out var bmp)) return bmp;
        bmp = null;
        foreach (var ext in new[] { "", ".png", ".jpg" })
        {
            var file = Path.Combine(Folder, name + ext);
            if (!File.Exists(file)) continue;
            try { bmp = new Bitmap(file); break; } catch (Exception) { }
        }
        Cache[name] = bmp;
        return bmp;
    }
}
