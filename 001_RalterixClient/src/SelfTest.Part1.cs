namespace Ralterix.Client;

internal static partial class SelfTest
{
    private static void CheckScenariosPart1(Action<string, bool, string> check, Ralterix.Shared.PluginLoader.Loaded loaded)
    {
    }
}
