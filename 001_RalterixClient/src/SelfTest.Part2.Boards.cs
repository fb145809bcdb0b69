using Ralterix.Shared;

namespace Ralterix.Client;

/// <summary>Сценарии второй части: шахматы, нарды, косынка.</summary>
internal static partial class SelfTest
{
    /// <summary>Ход в шахматах клетками «e2», «e4»: курсор на фигуру, Энтер, курсор на цель, Энтер.</summary>
    private static void Part2ChessGo(IGameSession session, FakeHost host, int seat, string from, string to)
    {
        foreach (var cell in new[] { from, to })
        {
            LotoField(session, "_cur", (8 - (cell[1] - '0')) * 8 + (cell[0] - 'a'));
            PressAs(session, host, seat, GameKey.Of(KeyCode.Enter));
        }
    }

    private static void Part2Chess(Action<string, bool, string> check, PluginLoader.Loaded loaded)
    {
        var c = Checks.Instance;
        var module = loaded.Modules.FirstOrDefault(c.IsChess);
        if (module is null) { check("шахматы загружаются", false, string.Join(", ", loaded.Modules.Select(m => m.Id))); return; }
        check("шахматы: у каждой настройки есть название и выбор", module.Options.All(c.ChessOptionIsValid),
            string.Join(", ", module.Options.Select(o => $"{o.Key}: {o.Values.Length}")));

        // Против компьютера: пешка e2–e3, и компьютер сразу отвечает своим ходом.
        var (bot, botHost) = Part2Start(loaded, "chess");
        Part2ChessGo(bot, botHost, 0, "e2", "e3");
        check("шахматы: ход пешкой e2–e3 называется клетками", botHost.Said.Any(c.AnnouncesPawnE2E3), Part2Since(botHost, 0));
        check("шахматы: компьютер отвечает ходом, названным от его имени", botHost.Said.Any(c.IsComputerMove), Part2Since(botHost, 1));

        // Вдвоём: белая пешка e5 бьёт на проходе пешку, прошедшую d7–d5.
        var (two, twoHost) = Part2Start(loaded, "chess", "hotseat");
        foreach (var (from, to) in new[] { ("e2", "e4"), ("a7", "a6"), ("e4", "e5"), ("d7", "d5"), ("e5", "d6") })
            Part2ChessGo(two, twoHost, 0, from, to);
        check("шахматы: взятие на проходе называется и снимает пешку d5",
            twoHost.Said.Any(c.AnnouncesEnPassant) && ((sbyte[])LotoRaw(two, "_b"))[3 * 8 + 3] == 0,
            Part2Since(twoHost, twoHost.Said.Count - 1));

        // По сети: детский мат — белые (хозяин стола) побеждают, гость проигрывает.
        var (net, host) = Part2Start(loaded, "chess", "online", null, "Evredex", "Гость");
        foreach (var (seat, from, to) in new[] { (0, "e2", "e4"), (1, "e7", "e5"), (0, "f1", "c4"), (1, "b8", "c6"),
                                                 (0, "d1", "h5"), (1, "g8", "f6"), (0, "h5", "f7") })
            Part2ChessGo(net, host, seat, from, to);
        check("шахматы по сети: мат объявлен, белые победили", host.Said.Any(c.AnnouncesWhiteCheckmate) && host.Done,
            Part2Since(host, host.Said.Count - 1));
        check("шахматы по сети: хозяину стола засчитана победа", host.Awards.Any(c.HostChessAwardIsWin),
            string.Join("; ", host.Awards.Select(c.DescribeChessAward)));
        check("шахматы по сети: гостю засчитано поражение", host.Awards.Any(c.GuestChessAwardIsLoss),
            string.Join("; ", host.Awards.Select(c.DescribeChessAward)));
        check("шахматы по сети: хозяин слышит «Вы выиграли», гость — «Вы проиграли»",
            host.SaidTo.Any(c.HostHearsChessWin) && host.SaidTo.Any(c.GuestHearsChessLoss),
            string.Join("; ", host.SaidTo.Select(c.DescribeChessResultLine)));
        check("шахматы по сети: хозяину звук победы",
            host.Cues.Any(c.HostGetsChessVictoryCue),
            string.Join("; ", host.Cues.Where(x => x.Seat >= 0).Select(c.DescribeChessCue)));
        check("шахматы по сети: гостю звук поражения",
            host.Cues.Any(c.GuestGetsChessDefeatCue),
            string.Join("; ", host.Cues.Where(x => x.Seat >= 0).Select(c.DescribeChessCue)));
    }

    /// <summary>Позиция нард: шашки по пунктам (белые плюсом, чёрные минусом), выброшенные,
    /// кости уже брошены.</summary>
    private static void Part2BackgammonPosition(IGameSession session, int turn, int[] dice, params (int Point, int Count)[] checkers)
    {
        var board = (sbyte[])LotoRaw(session, "_p");
        Array.Clear(board);
        foreach (var (point, count) in checkers) board[point] = (sbyte)count;
        LotoField(session, "_turn", turn);
        LotoField(session, "_dice", dice.ToList());
        LotoField(session, "_rolled", true);
        LotoField(session, "_headUsed", false);
        LotoField(session, "_sel", 0);
    }

    /// <summary>Шашку с пункта на пункт (25 — выброс): выбрать Энтером, встать на цель, Энтер.</summary>
    private static void Part2BackgammonGo(IGameSession session, int from, int to)
    {
        LotoField(session, "_cur", from);
        session.Key(GameKey.Of(KeyCode.Enter));
        LotoField(session, "_cur", to);
        session.Key(GameKey.Of(KeyCode.Enter));
    }

    private static void Part2Backgammon(Action<string, bool, string> check, PluginLoader.Loaded loaded)
    {
        var c = Checks.Instance;
        var module = loaded.Modules.FirstOrDefault(c.IsBackgammon);
        if (module is null) { check("нарды загружаются", false, string.Join(", ", loaded.Modules.Select(m => m.Id))); return; }
        check("нарды: у каждой настройки есть название и выбор", module.Options.All(c.BackgammonOptionIsValid),
            string.Join(", ", module.Options.Select(o => $"{o.Key}: {o.Values.Length}")));

        // Вдвоём: белые играют 1 и 2, кости сыграны, ход переходит к чёрным; чёрные ходят с головы.
        var (two, twoHost) = Part2Start(loaded, "backgammon", "hotseat");
        Part2BackgammonPosition(two, 1, [1, 2], (1, 13), (5, 1), (10, 1), (24, -15));
        int mark = twoHost.Said.Count;
        Part2BackgammonGo(two, 5, 6);
        Part2BackgammonGo(two, 10, 12);
        check("нарды: обе кости сыграны — так и сказано", twoHost.Said.Any(c.AnnouncesDicePlayed), Part2Since(twoHost, mark));
        check("нарды вдвоём: после белых объявлен ход чёрных", twoHost.Said.Any(c.AnnouncesBlackTurn), Part2Since(twoHost, mark));
        LotoField(two, "_dice", new List<int> { 3, 4 });
        LotoField(two, "_rolled", true);
        mark = twoHost.Said.Count;
        Part2BackgammonGo(two, 24, 21);
        check("нарды вдвоём: ход чёрных назван от чёрных", twoHost.Said.Skip(mark).Any(c.IsBlackMove), Part2Since(twoHost, mark));

        // Против компьютера: белые доигрывают кости, компьютер бросает сам.
        var (bot, botHost) = Part2Start(loaded, "backgammon");
        Part2BackgammonPosition(bot, 1, [1, 2], (1, 13), (5, 1), (10, 1), (24, -15));
        Part2BackgammonGo(bot, 5, 6);
        Part2BackgammonGo(bot, 10, 12);
        check("нарды: после хода белых компьютер бросает кости", botHost.Said.Any(c.AnnouncesComputerRoll), Part2Since(botHost, 0));

        // Вдвоём: последняя белая шашка уходит с пункта 24, у чёрных не выброшено ни одной — марс.
        var (mars, marsHost) = Part2Start(loaded, "backgammon", "hotseat");
        Part2BackgammonPosition(mars, 1, [1, 2], (0, 14), (24, 1), (13, -15));
        Part2BackgammonGo(mars, 24, 25);
        check("нарды: белые вывели всё, у чёрных ни одной — марс белых", marsHost.Said.Any(c.AnnouncesWhiteMars),
            Part2Since(marsHost, marsHost.Said.Count - 1));

        // По сети тот же марс: хозяину стола победа, гостю поражение, каждому своя строка.
        var (net, host) = Part2Start(loaded, "backgammon", "online", null, "Evredex", "Гость");
        Part2BackgammonPosition(net, 1, [1, 2], (0, 14), (24, 1), (13, -15));
        Part2BackgammonGo(net, 24, 25);
        check("нарды по сети: хозяину стола засчитана победа, гостю — поражение",
            host.Awards.Any(c.HostBackgammonAwardIsWin) && host.Awards.Any(c.GuestBackgammonAwardIsLoss),
            string.Join("; ", host.Awards.Select(c.DescribeBackgammonAward)));
        check("нарды по сети: хозяин слышит «Вы выиграли», гость — «Вы проиграли»",
            host.SaidTo.Any(c.HostHearsBackgammonWin) && host.SaidTo.Any(c.GuestHearsBackgammonLoss),
            string.Join("; ", host.SaidTo.Select(c.DescribeBackgammonResultLine)));
        check("нарды по сети: хозяину звук победы",
            host.Cues.Any(c.HostGetsBackgammonVictoryCue),
            string.Join("; ", host.Cues.Where(x => x.Seat >= 0).Select(c.DescribeBackgammonCue)));
        check("нарды по сети: гостю звук поражения",
            host.Cues.Any(c.GuestGetsBackgammonDefeatCue),
            string.Join("; ", host.Cues.Where(x => x.Seat >= 0).Select(c.DescribeBackgammonCue)));
    }

    private static void Part2Solitaire(Action<string, bool, string> check, PluginLoader.Loaded loaded)
    {
        var c = Checks.Instance;
        var module = loaded.Modules.FirstOrDefault(c.IsSolitaire);
        if (module is null) { check("косынка загружается", false, string.Join(", ", loaded.Modules.Select(m => m.Id))); return; }
        check("косынка: у каждой настройки есть название и выбор", module.Options.All(c.SolitaireOptionIsValid),
            string.Join(", ", module.Options.Select(o => $"{o.Key}: {o.Values.Length}")));

        // Пересдачи «три раза»: в колоде один туз; сдать, перевернуть сброс — трижды; четвёртой нет.
        var (session, host) = Part2Start(loaded, "solitaire", "solo", new() { ["redeal"] = 1 });
        var stock = LotoRaw<List<PlayingCard>>(session, "_stock");
        stock.Clear();
        stock.Add(new PlayingCard(Cards.Ace, Cards.Hearts));
        LotoRaw<List<PlayingCard>>(session, "_waste").Clear();
        session.Key(GameKey.Letter('k'));
        int mark = host.Said.Count;
        for (int i = 0; i < 7; i++) session.Key(GameKey.Of(KeyCode.Enter));
        check("косынка: третья пересдача ещё разрешена", host.Said.Any(c.MentionsThirdRedeal), Part2Since(host, mark));
        session.Key(GameKey.Of(KeyCode.Enter));
        check("косынка: после трёх пересдач четвёртой нет", c.MentionsNoMoreAllowed(host.Said[^1]) && !host.Done, host.Said[^1]);
    }
}
