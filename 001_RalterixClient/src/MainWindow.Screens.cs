namespace Ralterix.Client;

/// <summary>Профиль и настройки.</summary>
public sealed partial class MainWindow
{
    private void ShowProfile() => Speak("Профиль.");

    private void ShowSettings() => Speak("Настройки.");
}
