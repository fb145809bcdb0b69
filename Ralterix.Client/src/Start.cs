using Avalonia;

namespace Ralterix.Client;

/// <summary>Точка входа: окно клиента.</summary>
internal static class Start
{
    [STAThread]
    public static int Main(string[] args)
    {
#if DEBUG
        if (args.Contains("--selftest")) return SelfTest.Run(GamesFolder);
#endif
        return AppBuilder.Configure<App>().UsePlatformDetect().LogToTrace()
            .StartWithClassicDesktopLifetime(args);
    }

    /// <summary>Папка игр рядом с программой.</summary>
    public static string GamesFolder => Path.Combine(AppContext.BaseDirectory, "Games");
}
