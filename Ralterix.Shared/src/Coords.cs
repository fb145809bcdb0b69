namespace Ralterix.Shared;

/// <summary>
/// Как проговаривают и подписывают координаты: столбцы — буквами, строки — цифрами.
/// Подписи столбцов латинские, с пропуском «j».
/// </summary>
public static class Coords
{
    /// <summary>
    /// Eighteen spoken column names; higher columns are spoken as one-based numbers.
    /// </summary>
    static readonly string[] Spoken =
    {
        "а", "бэ", "вэ", "гэ", "дэ", "е", "жэ", "зэ", "и",
        "ка", "эль", "эм", "эн", "о", "пэ", "эр", "эс", "тэ",
    };

    /// <summary>
    /// Only twelve shown letters, so columns past "m" show as "?" while still being spoken.
    /// </summary>
    const string Shown = "abcdefghiklm";

    public static string Column(int col) => col >= 0 && col < Spoken.Length ? Spoken[col] : (col + 1).ToString();
    public static string Cell(int row, int col) => $"{Column(col)} {row + 1}";
    public static string Short(int row, int col) => $"{(col >= 0 && col < Shown.Length ? Shown[col] : '?')}{row + 1}";
    public static char ColumnLetter(int col) => col >= 0 && col < Shown.Length ? Shown[col] : '?';
}
