/*
 * Scripted rule checks for chess, backgammon and solitaire. Each Check method finds its module
 * through Checks and verifies the module's options. It then starts scenarios with StartScenario,
 * sets positions by writing the session's fields by name, drives play with keys and passes named
 * results to check. ChessMove and BackgammonMove set the cursor field directly and press Enter on
 * the start cell and then the target cell, and BackgammonPosition replaces the whole board state
 * before a move. Results are judged from what the fake host recorded in Said, SaidTo, Awards, Cues
 * and Done, and SaidSince supplies the spoken lines as failure detail.
 */
using Ralterix.Shared;

namespace Ralterix.Client;

/// <summary>Сценарии правил: шахматы, нарды, косынка.</summary>
internal static partial class SelfTest
{
    /// <summary>Ход в шахматах клетками «e2», «e4»: курсор на фигуру, Энтер, курсор на цель, Энтер.</summary>
    private static void ChessMove(IGameSession session, FakeHost host, int seat, string from, string to)
    {
        foreach (var cell in new[] { from, to })
        {
            // Turns a cell into an index with rank 8 at row 0: «e2» gives (8 − 2) × 8 + 4 = 52 and
            // «e4» gives 36. Only the cursor of the given seat is moved.
            FieldValue<int[]>(session, "_cur")[seat] = (8 - (cell[1] - '0')) * 8 + (cell[0] - 'a');
            PressAs(session, host, seat, GameKey.Of(KeyCode.Enter));
        }
    }

    private static void CheckChess(Action<string, bool, string> check, PluginLoader.Loaded loaded)
    {
        var c = Checks.Instance;
        var module = loaded.Modules.FirstOrDefault(c.IsChess);
        // When the module is missing, the failure lists the loaded ids and the remaining chess
        // checks are skipped.
        if (module is null) { check("шахматы загружаются", false, string.Join(", ", loaded.Modules.Select(m => m.Id))); return; }
        check("шахматы: у каждой настройки есть название и выбор", module.Options.All(c.ChessOptionIsValid),
            string.Join(", ", module.Options.Select(o => $"{o.Key}: {o.Values.Length}")));

        // Против компьютера: пешка e2–e3, и компьютер сразу отвечает своим ходом.
        var (bot, botHost) = StartScenario(loaded, "chess");
        ChessMove(bot, botHost, 0, "e2", "e3");
        check("шахматы: ход пешкой e2–e3 называется клетками", botHost.Said.Any(c.AnnouncesPawnE2E3), SaidSince(botHost, 0));
        // The index passed to SaidSince only trims the failure detail; the pass condition looks at
        // every line said.
        check("шахматы: компьютер отвечает ходом, названным от его имени", botHost.Said.Any(c.IsComputerMove), SaidSince(botHost, 1));

        // Вдвоём: белая пешка e5 бьёт на проходе пешку, прошедшую d7–d5.
        var (two, twoHost) = StartScenario(loaded, "chess", "hotseat");
        // A7–a6 is a waiting move, so black's d7–d5 comes just when the e5 pawn can take it by
        // moving to d6.
        foreach (var (from, to) in new[] { ("e2", "e4"), ("a7", "a6"), ("e4", "e5"), ("d7", "d5"), ("e5", "d6") })
            ChessMove(two, twoHost, 0, from, to);
        // The same cell formula as ChessMove gives (8 − 5) × 8 + 3 = 27 for d5, and 0 there means
        // the captured pawn is gone.
        check("шахматы: взятие на проходе называется и снимает пешку d5",
            twoHost.Said.Any(c.AnnouncesEnPassant) && ((sbyte[])FieldValue(two, "_b"))[3 * 8 + 3] == 0,
            SaidSince(twoHost, twoHost.Said.Count - 1));

        // По сети: детский мат — белые (хозяин стола) побеждают, гость проигрывает.
        var (net, host) = StartScenario(loaded, "chess", "online", null, "Evredex", "Гость");
        // Seats alternate between 0 and 1, so white's moves come from the table and black's from
        // the guest; h5 to f7 is the mate.
        foreach (var (seat, from, to) in new[] { (0, "e2", "e4"), (1, "e7", "e5"), (0, "f1", "c4"), (1, "b8", "c6"),
                                                 (0, "d1", "h5"), (1, "g8", "f6"), (0, "h5", "f7") })
            ChessMove(net, host, seat, from, to);
        // Done must also be set, so the game has to end on the mate and not only announce it.
        check("шахматы по сети: мат объявлен, белые победили", host.Said.Any(c.AnnouncesWhiteCheckmate) && host.Done,
            SaidSince(host, host.Said.Count - 1));
        check("шахматы по сети: хозяину стола засчитана победа", host.Awards.Any(c.HostChessAwardIsWin),
            string.Join("; ", host.Awards.Select(c.DescribeChessAward)));
        check("шахматы по сети: гостю засчитано поражение", host.Awards.Any(c.GuestChessAwardIsLoss),
            string.Join("; ", host.Awards.Select(c.DescribeChessAward)));
        check("шахматы по сети: хозяин слышит «Вы выиграли», гость — «Вы проиграли»",
            host.SaidTo.Any(c.HostHearsChessWin) && host.SaidTo.Any(c.GuestHearsChessLoss),
            string.Join("; ", host.SaidTo.Select(c.DescribeChessResultLine)));
        // Cues with a negative seat are left out of the failure detail only; the pass condition
        // sees all of them.
        check("шахматы по сети: хозяину звук победы",
            host.Cues.Any(c.HostGetsChessVictoryCue),
            string.Join("; ", host.Cues.Where(x => x.Seat >= 0).Select(c.DescribeChessCue)));
        check("шахматы по сети: гостю звук поражения",
            host.Cues.Any(c.GuestGetsChessDefeatCue),
            string.Join("; ", host.Cues.Where(x => x.Seat >= 0).Select(c.DescribeChessCue)));
    }

    /// <summary>Позиция нард: шашки по пунктам (белые плюсом, чёрные минусом), выброшенные,
    /// кости уже брошены.</summary>
    private static void BackgammonPosition(IGameSession session, int turn, int[] dice, params (int Point, int Count)[] checkers)
    {
        // The array read from _p is changed in place, so every point not listed ends at 0.
        var board = (sbyte[])FieldValue(session, "_p");
        Array.Clear(board);
        foreach (var (point, count) in checkers) board[point] = (sbyte)count;
        SetField(session, "_turn", turn);
        SetField(session, "_dice", dice.ToList());
        SetField(session, "_rolled", true);
        // _headUsed and _sel are reset so nothing from earlier moves in the same session carries
        // over.
        SetField(session, "_headUsed", false);
        SetField(session, "_sel", 0);
    }

    /// <summary>Шашку с пункта на пункт (25 — выброс): выбрать Энтером, встать на цель, Энтер.</summary>
    private static void BackgammonMove(IGameSession session, int from, int to)
    {
        // Only seat 0's cursor is written, and the keys go straight to the session, not through
        // PressAs.
        FieldValue<int[]>(session, "_cur")[0] = from;
        session.Key(GameKey.Of(KeyCode.Enter));
        FieldValue<int[]>(session, "_cur")[0] = to;
        session.Key(GameKey.Of(KeyCode.Enter));
    }

    private static void CheckBackgammon(Action<string, bool, string> check, PluginLoader.Loaded loaded)
    {
        var c = Checks.Instance;
        var module = loaded.Modules.FirstOrDefault(c.IsBackgammon);
        if (module is null) { check("нарды загружаются", false, string.Join(", ", loaded.Modules.Select(m => m.Id))); return; }
        check("нарды: у каждой настройки есть название и выбор", module.Options.All(c.BackgammonOptionIsValid),
            string.Join(", ", module.Options.Select(o => $"{o.Key}: {o.Values.Length}")));

        // Вдвоём: белые играют 1 и 2, кости сыграны, ход переходит к чёрным; чёрные ходят с головы.
        var (two, twoHost) = StartScenario(loaded, "backgammon", "hotseat");
        // Thirteen white checkers on 1, plus one on 5 and one on 10, make fifteen, and black has
        // all fifteen on 24. Dice 1 and 2 fit 5 → 6 and 10 → 12 exactly.
        BackgammonPosition(two, 1, [1, 2], (1, 13), (5, 1), (10, 1), (24, -15));
        // For the next two checks the mark only trims the failure detail, since they search
        // everything said.
        int mark = twoHost.Said.Count;
        BackgammonMove(two, 5, 6);
        BackgammonMove(two, 10, 12);
        check("нарды: обе кости сыграны — так и сказано", twoHost.Said.Any(c.AnnouncesDicePlayed), SaidSince(twoHost, mark));
        check("нарды вдвоём: после белых объявлен ход чёрных", twoHost.Said.Any(c.AnnouncesBlackTurn), SaidSince(twoHost, mark));
        // Black gets fresh dice without a roll, and 24 → 21 uses the 3.
        SetField(two, "_dice", new List<int> { 3, 4 });
        SetField(two, "_rolled", true);
        mark = twoHost.Said.Count;
        // Only this check searches from the mark, so white's earlier lines can't satisfy it.
        BackgammonMove(two, 24, 21);
        check("нарды вдвоём: ход чёрных назван от чёрных", twoHost.Said.Skip(mark).Any(c.IsBlackMove), SaidSince(twoHost, mark));

        // Против компьютера: белые доигрывают кости, компьютер бросает сам.
        var (bot, botHost) = StartScenario(loaded, "backgammon");
        // Same position as the two-player case, but here the bot is expected to roll on its own
        // once white's last die is played.
        BackgammonPosition(bot, 1, [1, 2], (1, 13), (5, 1), (10, 1), (24, -15));
        BackgammonMove(bot, 5, 6);
        BackgammonMove(bot, 10, 12);
        check("нарды: после хода белых компьютер бросает кости", botHost.Said.Any(c.AnnouncesComputerRoll), SaidSince(botHost, 0));

        // Вдвоём: последняя белая шашка уходит с пункта 24, у чёрных не выброшено ни одной — марс.
        var (mars, marsHost) = StartScenario(loaded, "backgammon", "hotseat");
        // Fourteen white checkers on index 0 and one on 24 make fifteen, while black keeps all
        // fifteen on 13 with none borne off. A die of 1 takes 24 to 25.
        BackgammonPosition(mars, 1, [1, 2], (0, 14), (24, 1), (13, -15));
        BackgammonMove(mars, 24, 25);
        check("нарды: белые вывели всё, у чёрных ни одной — марс белых", marsHost.Said.Any(c.AnnouncesWhiteMars),
            SaidSince(marsHost, marsHost.Said.Count - 1));

        // По сети тот же марс: хозяину стола победа, гостю поражение, каждому своя строка.
        var (net, host) = StartScenario(loaded, "backgammon", "online", null, "Evredex", "Гость");
        // The online scenario repeats the mars position so that the awards go to seat 0 and to the
        // guest.
        BackgammonPosition(net, 1, [1, 2], (0, 14), (24, 1), (13, -15));
        BackgammonMove(net, 24, 25);
        check("нарды по сети: хозяину стола марс засчитан за две победы, гостю — поражение",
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

    private static void CheckSolitaire(Action<string, bool, string> check, PluginLoader.Loaded loaded)
    {
        var c = Checks.Instance;
        var module = loaded.Modules.FirstOrDefault(c.IsSolitaire);
        if (module is null) { check("косынка загружается", false, string.Join(", ", loaded.Modules.Select(m => m.Id))); return; }
        check("косынка: у каждой настройки есть название и выбор", module.Options.All(c.SolitaireOptionIsValid),
            string.Join(", ", module.Options.Select(o => $"{o.Key}: {o.Values.Length}")));

        // Пересдачи «три раза»: в колоде один туз; сдать, перевернуть сброс — трижды; четвёртой нет.
        var (session, host) = StartScenario(loaded, "solitaire", "solo", new() { ["redeal"] = 1 });
        // The list is cleared and refilled in place, leaving a stock of one ace and an empty
        // waste.
        var stock = FieldValue<List<PlayingCard>>(session, "_stock");
        stock.Clear();
        stock.Add(new PlayingCard(Cards.Ace, Cards.Hearts));
        FieldValue<List<PlayingCard>>(session, "_waste").Clear();
        session.Key(GameKey.Letter('k'));
        int mark = host.Said.Count;
        // Counted the way the scenario comment has it, with dealing and turning the waste
        // alternating: seven Enters give four deals and three redeals, and the eighth asks for a
        // fourth.
        for (int i = 0; i < 7; i++) session.Key(GameKey.Of(KeyCode.Enter));
        check("косынка: третья пересдача ещё разрешена", host.Said.Any(c.MentionsThirdRedeal), SaidSince(host, mark));
        session.Key(GameKey.Of(KeyCode.Enter));
        // Done must stay false: refusing the fourth redeal must not end the game.
        check("косынка: после трёх пересдач четвёртой нет", c.MentionsNoMoreAllowed(host.Said[^1]) && !host.Done, host.Said[^1]);
    }
}
