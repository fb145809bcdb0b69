/*
 * Pure static rules for five-dice poker: Evaluate turns five dice into a combination class 0..7
 * and a six-number key, and Compare orders two such keys. Describe, ComboName, Pips and RoundLine
 * turn results into Russian phrases through Numbers. BestRun finds the longest chain of
 * consecutive faces, which the session's bot and hint code use to aim for a straight. None of
 * these methods keeps state, and Describe rebuilds Evaluate's grouping so its wording matches the
 * class Evaluate picked.
 */
using Ralterix.Shared;

namespace Ralterix.Games.DicePoker;

public sealed partial class DicePokerGame {
    // Названия комбинаций по номеру класса из Evaluate: чем больше номер, тем старше комбинация.
    internal static string ComboName(int type) => type switch {
        7 => "покер",
        6 => "каре",
        5 => "фулл-хаус",
        4 => "стрит",
        3 => "тройка",
        2 => "две пары",
        1 => "пара",
        _ => "ничего"
    };

    // Самая длинная дорожка подряд идущих значений среди кубиков: начало и длина.
    internal static (int Start, int Len) BestRun(int[] dice) {
        // have[v] marks which faces occur, ignoring duplicates and values outside 1..6; index 0
        // stays unused.
        bool[] have = new bool[7];
        foreach (var v in dice) if (v is >= 1 and <= 6) have[v] = true;
        int start = 1, len = 0, curLen = 0, curStart = 1;
        // A chain replaces the best only when strictly longer, so ties keep the lower start:
        // 1,2,4,5,6 gives chains 1–2 and 4–6 and returns (4, 3), while 1,2,3,4,6 returns (1, 4).
        // With no valid dice the result is (1, 0).
        for (int v = 1; v <= 7; v++) {
            if (v <= 6 && have[v]) {
                if (curLen == 0) curStart = v;
                curLen++;
                if (curLen > len) { len = curLen; start = curStart; }
            }
            else curLen = 0;
        }
        return (start, len);
    }

    // «Раунд два из пяти.»
    internal static string RoundLine(int round, int rounds) =>
        $"Раунд {Numbers.Word(round)} из {Numbers.Genitive(rounds)}.";

    // Падежные формы «единица/двойка/…/шестёрка» — чтобы пары говорились естественно:
    // «две пятёрки», «пара троек», «три шестёрки».
    internal static (string One, string Few, string Many) PipForms(int v) => v switch {
        1 => ("единица", "единицы", "единиц"),
        2 => ("двойка", "двойки", "двоек"),
        3 => ("тройка", "тройки", "троек"),
        4 => ("четвёрка", "четвёрки", "четвёрок"),
        5 => ("пятёрка", "пятёрки", "пятёрок"),
        _ => ("шестёрка", "шестёрки", "шестёрок")
    };

    internal static string Pips(int n, int v) {
        var (one, few, many) = PipForms(v);
        // One die takes the singular form directly; larger counts go to Numbers.Items with all
        // three forms and feminine: true.
        return n == 1 ? one : Numbers.Items(n, one, few, many, feminine: true);
    }

    // Пять кубиков в класс комбинации и ключ для сравнения: сначала класс, потом номиналы
    // по убыванию значимости.
    internal static (int Type, int[] Key) Evaluate(int[] d) {
        int[] cnt = new int[7];
        foreach (var v in d) if (v is >= 1 and <= 6) cnt[v]++;
        var groups = new List<(int Value, int Count)>();
        // Groups are collected from six down and then sorted by count, and on equal counts by
        // face, both descending. groups[0] is therefore the largest group and the higher pair
        // leads: 3,3,5,5,2 gives (5,2), (3,2), (2,1).
        for (int v = 6; v >= 1; v--) if (cnt[v] > 0) groups.Add((v, cnt[v]));
        groups.Sort((a, b) => a.Count != b.Count ? b.Count.CompareTo(a.Count) : b.Value.CompareTo(a.Value));
        int[] pips = d.OrderByDescending(v => v).ToArray();
        // rest is the key for "nothing": a leading 0 for the class, then the dice from high to
        // low, e.g. 1,2,3,4,6 gives [0,6,4,3,2,1].
        int[] rest = new int[6];
        rest[0] = 0;
        for (int i = 0; i < Math.Min(5, pips.Length); i++) rest[i + 1] = pips[i];

        // Every key starts with its class, so Compare decides on class first and only then on the
        // faces that follow; unused tail slots are 0.
        if (groups.Count == 1 && groups[0].Count == 5) return (7, new[] { 7, groups[0].Value, 0, 0, 0, 0 });
        if (groups.Count > 0 && groups[0].Count == 4)
            return (6, new[] { 6, groups[0].Value, groups.First(g => g.Count == 1).Value, 0, 0, 0 });
        if (groups.Count > 1 && groups[0].Count == 3 && groups[1].Count == 2)
            return (5, new[] { 5, groups[0].Value, groups[1].Value, 0, 0, 0 });
        // Five distinct faces spanning four can only be 1–5 or 2–6; groups[0] then holds the top
        // face, so 2–6 outranks 1–5.
        bool straight = groups.Count == 5 && groups[0].Value - groups[4].Value == 4;
        if (straight) return (4, new[] { 4, groups[0].Value, 0, 0, 0, 0 });
        if (groups.Count > 0 && groups[0].Count == 3) {
            // A three that is not a full house leaves two different singles, so rem has two
            // entries; a lone pair likewise leaves three singles for its key.
            var rem = groups.Where(g => g.Count == 1).Select(g => g.Value).OrderByDescending(v => v).ToArray();
            return (3, new[] { 3, groups[0].Value, rem[0], rem[1], 0, 0 });
        }
        // Two pairs are keyed as higher pair, lower pair, then the single kicker, e.g. 3,3,5,5,2
        // gives [2,5,3,2,0,0].
        if (groups.Count > 1 && groups[0].Count == 2 && groups[1].Count == 2)
            return (2, new[] { 2, groups[0].Value, groups[1].Value, groups.First(g => g.Count == 1).Value, 0, 0 });
        if (groups.Count > 0 && groups[0].Count == 2) {
            var rem = groups.Where(g => g.Count == 1).Select(g => g.Value).OrderByDescending(v => v).ToArray();
            return (1, new[] { 1, groups[0].Value, rem[0], rem[1], rem[2], 0 });
        }
        return (0, rest);
    }

    /// <summary>
    /// Walks both keys in step and returns at the first difference: -1 when a holds the larger
    /// number there, 1 when b does, 0 if every compared slot matches. [2,5,3,2,…] against
    /// [2,5,3,1,…] gives -1 at the fourth slot.
    /// </summary>
    internal static int Compare(int[] a, int[] b) {
        for (int i = 0; i < Math.Min(a.Length, b.Length); i++) {
            if (a[i] != b[i]) return a[i] > b[i] ? -1 : 1;     // меньше — лучше
        }
        return 0;
    }

    // Короткая фраза о комбинации для озвучки.
    internal static string Describe(int[] d) {
        // Only the class is taken from Evaluate; the groups are rebuilt with the same ordering so
        // groups[0] and groups[1] name the same faces the key was built from.
        var (type, _) = Evaluate(d);
        int[] cnt = new int[7];
        foreach (var v in d) if (v is >= 1 and <= 6) cnt[v]++;
        var groups = new List<(int Value, int Count)>();
        for (int v = 6; v >= 1; v--) if (cnt[v] > 0) groups.Add((v, cnt[v]));
        groups.Sort((a, b) => a.Count != b.Count ? b.Count.CompareTo(a.Count) : b.Value.CompareTo(a.Value));
        // A straight is named by its top face in the Few form, so 2–6 reads as a straight up to
        // the six; "nothing" lists all five dice from high to low.
        return type switch {
            7 => $"покер: {Pips(5, groups[0].Value)}",
            6 => $"каре: {Pips(4, groups[0].Value)} и {Pips(1, groups.First(g => g.Count == 1).Value)}",
            5 => $"фулл-хаус: {Pips(3, groups[0].Value)} и {Pips(2, groups[1].Value)}",
            4 => $"стрит до {PipForms(groups[0].Value).Few}",
            3 => $"тройка: {Pips(3, groups[0].Value)}",
            2 => $"две пары: {Pips(2, groups[0].Value)} и {Pips(2, groups[1].Value)}",
            1 => $"пара: {Pips(2, groups[0].Value)}",
            _ => "ничего: " + string.Join(", ", d.OrderByDescending(v => v).Select(Numbers.Word))
        };
    }
}
