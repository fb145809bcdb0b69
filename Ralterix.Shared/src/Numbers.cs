/*
 * Spells integers as Russian words and attaches a noun form. Word builds the masculine nominative
 * recursively by thousands, hundreds, tens and ones from lookup tables; Fem and Neut patch its
 * final word, and Items pairs that with a form from Cards.Plural. Genitive mirrors Word with its
 * own tables, and Points and Time are fixed Items wrappers.
 */
namespace Ralterix.Shared;

public static class Numbers
{
    private static readonly string[] Ones =
    [
 "ноль", "один", "два", "три", "четыре", "пять", "шесть", "семь", "восемь", "девять",
 "десять", "одиннадцать", "двенадцать", "тринадцать", "четырнадцать", "пятнадцать",
 "шестнадцать", "семнадцать", "восемнадцать", "девятнадцать",
    ];
    /// <summary>
    /// Indexed by the tens digit; slots 0 and 1 are empty because Word handles numbers below 20
    /// through Ones.
    /// </summary>
    private static readonly string[] Tens =
        ["", "", "двадцать", "тридцать", "сорок", "пятьдесят", "шестьдесят", "семьдесят", "восемьдесят", "девяносто"];
    private static readonly string[] Hundreds =
        ["", "сто", "двести", "триста", "четыреста", "пятьсот", "шестьсот", "семьсот", "восемьсот", "девятьсот"];

    // число словами, от нуля до нескольких тысяч
    public static string Word(int n)
    {
        // Negative input yields the word for zero instead of throwing.
        if (n < 0) return "ноль";
        if (n >= 1000)
        {
            int th = n / 1000, rest = n % 1000;
            // One thousand takes the bare noun; other counts use the feminine form, e.g. 2005
            // gives th = 2, Fem(2) = "две", then the form from Cards.Plural and Word(5) = "пять".
            string head = th == 1 ? "тысяча" : Fem(th) + " " + Cards.Plural(th, "тысяча", "тысячи", "тысяч");
            return rest == 0 ? head : head + " " + Word(rest);
        }
        if (n < 20) return Ones[n];
        if (n < 100)
        {
            int t = n / 10, o = n % 10;
            // 47 gives t = 4, o = 7 and "сорок семь"; round tens like 40 return the tens word
            // alone.
            return o == 0 ? Tens[t] : Tens[t] + " " + Ones[o];
        }
        int h = n / 100, r = n % 100;
        string head2 = Hundreds[Math.Min(h, 9)];
        return r == 0 ? head2 : head2 + " " + Word(r);
    }

    /// <summary>Женский род: одна, две, двадцать одна, тысяча две…</summary>
    public static string Fem(int n)
    {
        string s = Word(n);
        // Only the last word changes, so 1002 becomes "тысяча две"; teen words such as
        // "одиннадцать" do not end in "один" and stay untouched.
        if (s.EndsWith("один", StringComparison.Ordinal)) return s[..^4] + "одна";
        if (s.EndsWith("два", StringComparison.Ordinal)) return s[..^3] + "две";
        return s;
    }

    /// <summary>Средний род: одно, двадцать одно…</summary>
    public static string Neut(int n)
    {
        string s = Word(n);
        return s.EndsWith("один", StringComparison.Ordinal) ? s[..^4] + "одно" : s;
    }

    /// <summary>«одна секунда», «две минуты» — число словами и существительное разом.</summary>
    public static string Items(int n, string one, string few, string many,
        bool feminine = false, bool neuter = false) =>
        (neuter ? Neut(n) : feminine ? Fem(n) : Word(n)) + " " + Cards.Plural(n, one, few, many);

    // родительный падеж для «из N»
    private static readonly string[] GenOnes =
        ["", "одного", "двух", "трёх", "четырёх", "пяти", "шести", "семи", "восьми", "девяти"];
    /// <summary>
    /// GenLow subtracts 10 to index this table, so it covers 10–19 only.
    /// </summary>
    private static readonly string[] GenTeens =
    [
        "десяти", "одиннадцати", "двенадцати", "тринадцати", "четырнадцати",
        "пятнадцати", "шестнадцати", "семнадцати", "восемнадцати", "девятнадцати",
    ];
    private static readonly string[] GenTens =
        ["", "", "двадцати", "тридцати", "сорока", "пятидесяти", "шестидесяти", "семидесяти", "восьмидесяти", "девяноста"];
    private static readonly string[] GenHundreds =
        ["", "ста", "двухсот", "трёхсот", "четырёхсот", "пятисот", "шестисот", "семисот", "восьмисот", "девятисот"];

    /// <summary>Родительный падеж с учётом рода: «одного» или «одной».</summary>
    public static string Genitive(int n, bool feminine = false)
    {
        // Same recursive split as Word, but the feminine flag reaches only the final ones digit,
        // e.g. Genitive(21, true) gives "двадцати одной".
        if (n < 0) return "нуля";
        if (n < 20) return GenLow(n, feminine);
        if (n < 100) { int t = n / 10, o = n % 10; return o == 0 ? GenTens[t] : GenTens[t] + " " + GenLow(o, feminine); }
        if (n < 1000) { int h = n / 100, r = n % 100; return r == 0 ? GenHundreds[h] : GenHundreds[h] + " " + Genitive(r, feminine); }
        int th = n / 1000, rest = n % 1000;
        // 2003 gives Genitive(2) = "двух" plus " тысяч", then Genitive(3) = "трёх".
        string head = th == 1 ? "тысячи" : Genitive(th) + " тысяч";
        return rest == 0 ? head : head + " " + Genitive(rest, feminine);
    }

    private static string GenLow(int n, bool feminine)
    {
        if (n == 1) return feminine ? "одной" : "одного";
        if (n < 10) return GenOnes[n];
        return GenTeens[n - 10];
    }

    /// <summary>«одно очко», «четырнадцать очков».</summary>
    public static string Points(int n) => Items(n, "очко", "очка", "очков", neuter: true);

    /// <summary>«три секунды», «две минуты пятьдесят девять секунд».</summary>
    public static string Time(int seconds)
    {
        // 179 seconds gives m = 2, s = 59, i.e. "две минуты пятьдесят девять секунд"; under a
        // minute only the seconds part is spoken.
        int m = seconds / 60, s = seconds % 60;
        if (m == 0) return Items(s, "секунда", "секунды", "секунд", feminine: true) ?? "";
        return Items(m, "минута", "минуты", "минут", feminine: true) + " "
            + Items(s, "секунда", "секунды", "секунд", feminine: true);
    }
}
