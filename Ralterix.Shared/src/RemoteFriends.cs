namespace Ralterix.Shared;

/// <summary>Друг в списке: имя, уровень и во что он сейчас играет.</summary>
public sealed class FriendInfo
{
    public string Id { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public int Level { get; set; } = 1;
    public bool Online { get; set; }

    /// <summary>Игра, в которую друг сейчас играет, или пусто.</summary>
    public string PlayingNow { get; set; } = "";
}

/// <summary>Настройки речи, звука и списка игр.</summary>
public sealed class AccessibilitySettings
{
    public string Speaker { get; set; } = "auto";
    public int SpeechSpeed { get; set; }
    public int SpeechVolume { get; set; } = 100;
    public int Verbosity { get; set; } = 2;
    public int SapiVoiceIndex { get; set; }
    /// <summary>
    /// Values here are defaults only; ranges are not enforced by this class.
    /// </summary>
    public bool AccessibilityMode { get; set; } = true;
    public bool Sounds { get; set; } = true;
    public bool Music { get; set; } = true;
    public int MusicVolume { get; set; } = 50;
    public bool Gamepad { get; set; } = true;

    public int GamesFilter { get; set; }
    public int GamesSort { get; set; }
    public bool FavoritesFirst { get; set; } = true;
    public bool RecordGameNotifications { get; set; }
    /// <summary>Сервер учётных записей и партий; по умолчанию — заглушка на этой машине.</summary>
    public string ServerAddress { get; set; } = "http://127.0.0.1:5080/";
}
