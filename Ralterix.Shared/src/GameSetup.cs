using System.Collections.Generic;

namespace Ralterix.Shared;

/// <summary>
/// Выбор игрока перед партией: против компьютера, вдвоём за одним компьютером,
/// по сети или в одиночку.
/// </summary>
public sealed class GameSetup
{
    /// <summary>Режим: bot, hotseat, online или solo.</summary>
    public string Mode { get; set; } = "bot";

    /// <summary>Уровень бота, 1–3.</summary>
    public int BotLevel { get; set; } = 2;

    /// <summary>
    /// Private is kept only as a flag here; this class gives it no meaning.
    /// </summary>
    public bool Private { get; set; }

    public bool ResumeSavedGame { get; set; }

    /// <summary>Пароль для своего запуска по сети; пусто — запуск открыт.</summary>
    public string Password { get; set; } = "";

    /// <summary>Числовые настройки (ставка, режим времени и т.п.); игра берёт нужную по ключу.</summary>
    public Dictionary<string, int> Options { get; set; } = new();

    /// <summary>Текстовые настройки — всё, что не положить в число.</summary>
    public Dictionary<string, string> Text { get; set; } = new();

    public int Get(string key, int fallback = 0) => Options.TryGetValue(key, out var value) ? value : fallback;
    public void Set(string key, int value) => Options[key] = value;

    /// <summary>
    /// A stored empty string counts as missing and returns the fallback.
    /// </summary>
    public string TextGet(string key, string fallback = "") =>
        Text.TryGetValue(key, out var value) && value.Length > 0 ? value : fallback;
    public void TextSet(string key, string value) => Text[key] = value;

    /// <summary>Играет ли компьютер: всё, кроме игры вдвоём и по сети.</summary>
    public bool WithBot => Mode != "hotseat" && Mode != "online";

    public bool HotSeat => Mode == "hotseat";

    public bool IsOnline => Mode == "online";
    public bool IsSolo => Mode == "solo";

    /// <summary>
    /// Unknown mode strings are named as a game against the computer, the same as WithBot treats
    /// them.
    /// </summary>
    public string ModeName => Mode switch
    {
        "solo" => "одиночная игра",
        "hotseat" => "вдвоём за одним компьютером",
        "online" => "по сети с другими игроками",
        _ => "против компьютера",
    };

    /// <summary>
    /// Any level other than 1 or 3 reads as normal.
    /// </summary>
    public static string BotLevelName(int level) => level switch
    {
        1 => "легко",
        3 => "трудно",
        _ => "обычно",
    };

    /// <summary>
    /// Both dictionaries are copied, so edits to the copy's options don't reach this setup.
    /// </summary>
    public GameSetup Copy() => new()
    {
        Mode = Mode, BotLevel = BotLevel, Private = Private, ResumeSavedGame = ResumeSavedGame,
        Password = Password,
        Options = new Dictionary<string, int>(Options), Text = new Dictionary<string, string>(Text),
    };
}
