using Ralterix.Shared;

namespace Ralterix.Client;

/// <summary>Игра по сети: открыть стол или подключиться к нему.</summary>
public sealed partial class MainWindow
{
    private void ShowOnline(IGameModule module, GameSetup setup) => Speak("Игра по сети.");
}
