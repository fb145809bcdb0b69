namespace Ralterix.Client;

/// <summary>Вход и публичные партии.</summary>
public sealed partial class MainWindow
{
    private void ShowSignIn() => Speak("Вход.");
}
