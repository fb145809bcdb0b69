namespace Ralterix.Client;

internal static partial class SelfTest
{
    private static void CheckScenariosPart2(Action<string, bool, string> check, Ralterix.Shared.PluginLoader.Loaded loaded)
    {
    }
}
