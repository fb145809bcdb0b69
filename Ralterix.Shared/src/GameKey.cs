/*
 * Describes a key a game asks for, either a special KeyCode or a letter, with a Shift flag. Letter
 * lowercases the character and sets KeyCode.Char; Of leaves Ch as '\0'.
 */
namespace Ralterix.Shared;

/// <summary>
/// Клавиша, которую игра просит нажать: служебная (курсор, Пробел) либо буква.
/// </summary>
public readonly struct GameKey
{
    public GameKey(KeyCode code, char ch = '\0', bool shift = false)
    {
        Code = code;
        Ch = ch;
        Shift = shift;
    }

    public KeyCode Code { get; }
    public char Ch { get; }
    public bool Shift { get; }

    public static GameKey Of(KeyCode c, bool shift = false) => new(c, '\0', shift);
    public static GameKey Letter(char c, bool shift = false) => new(KeyCode.Char, char.ToLowerInvariant(c), shift);

    /// <summary>
    /// Letters print as the character itself; other keys print as the enum name.
    /// </summary>
    public override string ToString() => Code == KeyCode.Char ? Ch.ToString() : Code.ToString();
}
