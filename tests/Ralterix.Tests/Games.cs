using Ralterix.Client;
using Ralterix.Shared;

namespace Ralterix.Tests;

/// <summary>The game modules as the client loads them, once per test run, and a host to play them on.</summary>
internal static class Games
{
    private static readonly Lazy<PluginLoader.Loaded> Loaded = new(() => PluginLoader.Load(Path.Combine(AppContext.BaseDirectory, "Games")));

    public static PluginLoader.Loaded All => Loaded.Value;

    public static IGameModule Module(string id) => All.Modules.Single(m => m.Id == id);

    public static ClientStore Store() => new(Directory.CreateTempSubdirectory("ralterix").FullName);
}
