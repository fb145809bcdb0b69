#if DEBUG
using Ralterix.Shared;

namespace Ralterix.Client;

/// <summary>Сценарий правил походов («Сказки»): виды клеток дороги — константы Tk*.</summary>
internal static partial class SelfTest
{
    private static void CheckTales(Action<string, bool, string> check, PluginLoader.Loaded loaded)
    {
        var kinds = new (string Name, int Value)[]
        {
            ("Start", TkStartCell), ("Plain", TkPlain), ("Bonus", TkBonus), ("Trap", TkTrap), ("Fight", TkFightCell),
            ("Rest", TkRestCell), ("Shop", TkShop), ("Gate", TkGate), ("Finish", TkFinish),
        };
        foreach (var id in new[] { "herosquad", "ringroad", "wizardschool" })
        {
            var (s, host) = StartScenario(loaded, id);
            var board = (Array)s.GetType().GetField("_board", InstanceMember)!.GetValue(s)!;
            int Kind(int i) => (int)MemberValue(board.GetValue(i)!, "Kind");
            var kindType = MemberValue(board.GetValue(0)!, "Kind").GetType();
            check($"«{id}»: виды клеток дороги — те, что знает самопроверка; дорога от начала до конца",
                kinds.All(k => (int)Enum.Parse(kindType, k.Name) == k.Value) && Kind(0) == TkStartCell && Kind(board.Length - 1) == TkFinish,
                string.Join(", ", Enum.GetNames(kindType)));

            // Неприятность: встать на первую клетку-ловушку броском 1 и 2 — минус её сила.
            int trap = Enumerable.Range(3, board.Length - 3).First(i => Kind(i) == TkTrap);
            int amount = (int)MemberValue(board.GetValue(trap)!, "Amount");
            FieldValue<int[]>(s, "_pos")[0] = trap - 3;
            int hp = FieldValue<int[]>(s, "_hp")[0];
            FieldValue<List<int[]>>(s, "Forced").Add([1, 2]);
            s.Key(GameKey.Of(KeyCode.Enter));
            check($"«{id}»: клетка-ловушка отнимает свою силу",
                FieldValue<int[]>(s, "_pos")[0] == trap && FieldValue<int[]>(s, "_hp")[0] == hp - amount,
                $"клетка {FieldValue<int[]>(s, "_pos")[0]} из {trap}, силы {hp} → {FieldValue<int[]>(s, "_hp")[0]}; {host.Said.LastOrDefault()}");
        }
    }
}
#endif
