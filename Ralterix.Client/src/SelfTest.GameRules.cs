using Ralterix.Shared;

namespace Ralterix.Client;

internal static partial class SelfTest
{
    private static void CheckGameRules(Action<string, bool, string> check, Ralterix.Shared.PluginLoader.Loaded loaded)
    {
        // Каждая группа — своя партия; сбой одной не обрывает остальные.
        foreach (var (name, group) in new (string, Action<Action<string, bool, string>, PluginLoader.Loaded>)[]
        {
            ("шахматы", CheckChess), ("нарды", CheckBackgammon), ("косынка", CheckSolitaire),
            ("очко", CheckBlackjack), ("покер", CheckPoker), ("дро-покер по сети", CheckDrawPoker),
            ("лото", CheckLoto), ("меморина", CheckMemory), ("гольф", CheckGolf), ("Мачи Коро", CheckMachiKoro),
            ("уно", CheckUno), ("домино", CheckDomino), ("дурак", CheckDurak),
#if DEBUG
            ("сказки", CheckTales),
#endif
        })
        {
            try { group(check, loaded); }
            catch (Exception e) { check($"«{name}» проверяется до конца", false, e.ToString()); }
        }
    }

    /// <summary>Партия модуля на записывающем хосте; места по сети — по именам.</summary>
    private static (IGameSession Session, FakeHost Host) StartScenario(PluginLoader.Loaded loaded, string id,
        string mode = "bot", Dictionary<string, int>? options = null, params string[] seats)
    {
        var host = new FakeHost { Player = seats.Length > 0 ? seats[0] : "Игрок" };
        host.Seats.AddRange(seats);
        host.Setup.Mode = mode;
        host.Setup.BotLevel = 1;
        foreach (var (key, value) in options ?? []) host.Setup.Set(key, value);
        var session = loaded.Modules.First(m => m.Id == id).CreateSession(host);
        session.Start();
        return (session, host);
    }

    /// <summary>Сказанное после отметки — только новые строки.</summary>
    private static string SaidSince(FakeHost host, int from) => string.Join(" | ", host.Said.Skip(from));
}
