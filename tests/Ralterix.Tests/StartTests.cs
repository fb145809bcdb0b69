/*
 * Checks plugin loading: the client's games folder must load all 35 modules with titles and no
 * problems. A missing folder and a broken library must each show up as a problem message.
 */
using Ralterix.Client.Ui;
using Ralterix.Shared;

namespace Ralterix.Tests;

public class StartTests
{
    [Fact]
    public void ClientGamesFolderLoadsEveryModuleWithoutProblems()
    {
        var loaded = Games.All;
        Assert.Empty(loaded.Problems);
        Assert.Equal(35, loaded.Modules.Count);
        Assert.All(loaded.Modules, m => Assert.False(string.IsNullOrWhiteSpace(m.Info.Title)));
    }

    [Fact]
    public void PluginLoaderReportsMissingFolderAndBrokenLibrary()
    {
        Assert.Equal(["Папка игр не найдена: /no/such/dir"], PluginLoader.Load("/no/such/dir").Problems);
        var dir = Directory.CreateTempSubdirectory("games").FullName;
        File.WriteAllText(Path.Combine(dir, "Broken.dll"), "not a library");
        // A file named like the shared library is skipped, so only the broken library yields a
        // problem.
        File.WriteAllText(Path.Combine(dir, "Ralterix.Shared.Copy.dll"), "skipped");
        var loaded = PluginLoader.Load(dir);
        Assert.Empty(loaded.Modules);
        Assert.Single(loaded.Problems);
        Assert.StartsWith("Broken: не загрузилась (BadImageFormatException", loaded.Problems[0]);
    }
}
