/*
 * Builds Russian display words and species names for elements, schools, bends, forms and stats,
 * and computes how strongly one element hits another. Of reads a fixed name table by the element's
 * and form's integer values. The Word overloads and OfWord map each value through a switch. VsLine
 * joins the Vs multiplier with Word and OfWord into a sentence.
 */
namespace Ralterix.Games.Zverinec;

/// <summary>Породы по стихии и форме и слова для стихий, школ, характеров,
/// форм и сторон.
/// </summary>
public static class Species
{
    /// <summary>
    /// Of picks the row by the element's integer value and the column by the form's, so a value
    /// outside six rows or four columns throws IndexOutOfRangeException.
    /// </summary>
    static readonly string[][] Names =
    [
        ["Капля", "Ручей", "Волна", "Омут"],
        ["Уголёк", "Головня", "Пламень", "Пожар"],
        ["Листок", "Побег", "Корень", "Валежник"],
        ["Голыш", "Камень", "Валун", "Скала"],
        ["Искра", "Разряд", "Молния", "Гроза"],
        ["Ветерок", "Сквозняк", "Вихрь", "Ураган"],
    ];

    public static string Of(Element e, Form f) => Names[(int)e][(int)f];
    /// <summary>
    /// Any element not matched above, including an undefined value, gets the last word.
    /// </summary>
    public static string Word(Element e) => e switch
    {
        Element.Water => "вода",
        Element.Fire => "огонь",
        Element.Grass => "трава",
        Element.Stone => "камень",
        Element.Spark => "искра",
        _ => "воздух",
    };
    /// <summary>Родительный — в подсказках и сообщениях, имени не меняя.</summary>
    public static string OfWord(Element e) => e switch
    {
        Element.Water => "воды",
        Element.Fire => "огня",
        Element.Grass => "травы",
        Element.Stone => "камня",
        Element.Spark => "искры",
        _ => "воздуха",
    };
    public static string Word(School s) => s switch
    {
        School.Fizik => "силовик",
        School.Mental => "ментальщик",
        _ => "смешанный",
    };
    public static string Word(Bend b) => b switch
    {
        Bend.Fighter => "боец",
        Bend.Tank => "танк",
        Bend.Swift => "быстрый",
        _ => "ровный",
    };
    public static string Word(Form f) => f switch
    {
        Form.Cub => "детёныш",
        Form.Young => "молодой",
        Form.Adult => "взрослый",
        _ => "древний",
    };
    public static string Word(Stat s) => s switch
    {
        Stat.Health => "здоровье",
        Stat.Power => "сила",
        Stat.Armor => "броня",
        Stat.Will => "воля",
        _ => "скорость",
    };

    /// <summary>Во сколько раз стихия a бьёт стихию b: две следующие по кругу
    /// — в полтора раза сильнее, две предыдущие — слабее.</summary>
    public static double Vs(Element a, Element b)
    {
        // This is the forward distance from a to b on a circle of six. The +6 keeps the remainder
        // non-negative when b is less than a, because C# % keeps the dividend's sign. For example,
        // a=4 and b=1 give (1-4+6)%6=3, which is neutral (1.0).
        var d = ((int)b - (int)a + 6) % 6;
        return d is 1 or 2 ? 1.50 : d is 4 or 5 ? 0.66 : 1.0;
    }

    public static string VsLine(Element a, Element b)
    {
        var v = Vs(a, b);
        var rel = v > 1 ? "в полтора раза" : v < 1 ? "в полтора раза слабее" : "ровно";
        return $"{Word(a)} против {OfWord(b)} — {rel}";
    }
}
