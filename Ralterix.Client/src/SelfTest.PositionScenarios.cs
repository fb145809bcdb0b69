/*
 * Runs short rule scenarios for loto, memory, golf, Machi Koro, uno, domino and durak against the
 * recording host. Each one starts a bot game through StartScenario and overwrites the position,
 * dice or called numbers with reflection helpers. It then sends a few keys or ticks and reads back
 * private state together with the host's spoken lines, awards and Done flag. The positions are
 * chosen so that a single step decides the rule being checked.
 */
using Ralterix.Shared;

namespace Ralterix.Client;

/// <summary>
/// Сценарии правил на помощниках расстановки: лото, меморина, гольф, Мачи Коро, уно,
/// домино и дурак — позиция ставится по отражению, дальше играет правило самой игры.
/// </summary>
internal static partial class SelfTest
{
    /// <summary>Карточка лото: по пять чисел в ряду, каждое в десятке своего столбца.</summary>
    private static readonly int[,] LotoCardA =
    {
        { 1, -1, 20, -1, 40, -1, 60, -1, 80 },
        { -1, 10, -1, 30, -1, 50, -1, 70, 85 },
        { 5, -1, 25, -1, 45, -1, 65, 75, -1 },
    };

    /// <summary>
    /// Same layout as LotoCardA with no number in common, so a called number belongs to at most one
    /// of the two cards.
    /// </summary>
    private static readonly int[,] LotoCardB =
    {
        { 2, -1, 21, -1, 41, -1, 61, -1, 81 },
        { -1, 12, -1, 32, -1, 52, -1, 72, 86 },
        { 6, -1, 26, -1, 46, -1, 66, 76, -1 },
    };

    private static void CheckLoto(Action<string, bool, string> check, PluginLoader.Loaded loaded)
    {
        // Свежая карточка самой игры: пять чисел в каждом ряду, числа в десятках своих столбцов.
        var (s, host) = StartScenario(loaded, "loto");
        // The card checked here is the one the game dealt itself, before any position is forced.
        var dealt = LotoCardAt(s, 0);
        check("лото: карточка игры — по пять чисел в ряду, каждое в своём столбце",
            LotoRowCounts(dealt).All(n => n == 5) && LotoColumnsOk(dealt), string.Join("/", LotoRowCounts(dealt)));

        // Закрыто всё, кроме единицы в первом ряду; выпала единица — Энтер закрывает карточку целиком.
        LotoDeal(s, LotoCardA, 1);
        // Seat 0's card is closed everywhere except row 0, column 0. That cell holds 1, which is
        // also the called number, so 14 cells start closed.
        LotoPreMark(s, 0, 0, 0);
        int before = LotoClosed(s, 0);
        s.Key(GameKey.Of(KeyCode.Enter));
        // Done is polled through Wait with a limit of 500, so a win reported slightly after the
        // key still passes.
        check("лото: последнее число закрывает все пятнадцать — партия выиграна",
            before == 14 && LotoClosed(s, 0) == 15 && Wait(() => host.Done, 500) && host.Awards.Count == 1 && host.Awards[0].Wins == 1,
            $"было {before}, стало {LotoClosed(s, 0)}; {host.Said[^1]}");

        // Строгие правила: «нет такого» про своё число сжигает клетку, карточку уже не закрыть.
        var (strict, strictHost) = StartScenario(loaded, "loto");
        // The called number 20 sits in row 0, column 2 of card A. Column 0 is marked, so exactly
        // one cell is closed.
        LotoDeal(strict, LotoCardA, 20, [31, 32, 33]);
        LotoMark(strict, 0, 0, 0);
        // p claims the number is not on the card. Because 20 is there, that cell burns and the
        // card can no longer be completed, while the turn stays with seat 0.
        strict.Key(GameKey.Letter('p'));
        check("лото: строгие правила — пропущенное своё число сгорает",
            LotoBurned(strict, 0, 0, 2) && !LotoCanFinish(strict, 0) && LotoClosed(strict, 0) == 1 && LotoTurn(strict) == 0,
            $"сгорело {LotoBurned(strict, 0, 0, 2)}, закрыто {LotoClosed(strict, 0)}, ход {LotoTurn(strict)}; {string.Join(" | ", strictHost.Said.TakeLast(3))}");

        // Лото на банк: две карточки, ставка 10, в банке 40.
        var (bank, bankHost) = StartScenario(loaded, "loto", "bot", new() { ["mode"] = 1 });
        // Bank mode is option mode 1: two cards, called number 1 and a pot of 40. The numbers 30,
        // 52 and 65 passed as next each fill the one open cell of a later step.
        LotoBankDeal(bank, [LotoCardA, LotoCardB], 1, 40, next: [30, 52, 65]);
        // У второй карточки верхняя строка уже закрыта и уже принесла взнос.
        for (int col = 0; col < 9; col += 2) LotoMark(bank, 0, 0, col, 1);
        // Card B's top row is fully marked and flagged TopPaid, so closing it must not charge the
        // stake again.
        LotoPaid(bank, 0, "TopPaid", 1);
        // Card A's top row gets every number except column 0, which holds the called 1.
        foreach (int col in new[] { 2, 4, 6, 8 }) LotoMark(bank, 0, 0, col);
        // k switches the shown card, and LotoSlotTo sets it back to card A before Enter.
        bank.Key(GameKey.Letter('k'));
        check("лото на банк: две карточки, Кэ переводит на вторую", LotoHandSize(bank, 0) == 2 && LotoSlot(bank, 0) == 1,
            $"карточек {LotoHandSize(bank, 0)}, показана {LotoSlot(bank, 0)}");
        LotoSlotTo(bank, 0, 0);
        bank.Key(GameKey.Of(KeyCode.Enter));
        // Closing card A's top row makes the opponent pay the stake of 10, so the pot grows from
        // 40 to 50.
        check("лото на банк: закрытая верхняя строка — соперник вносит ставку, оплаченная строка второй раз не платит",
            LotoPot(bank) == 50 && LotoClosedAt(bank, 0, 0) == 5 && LotoClosedAt(bank, 0, 1) == 5,
            $"в банке {LotoPot(bank)}; {string.Join(" | ", bankHost.Said.TakeLast(3))}");
        // Marking 10, 50, 70 and 85 leaves only 30 open in the middle row, and 30 is the next
        // called number.
        foreach (int col in new[] { 1, 5, 7, 8 }) LotoMark(bank, 0, 1, col);
        bank.Key(GameKey.Of(KeyCode.Enter));
        // Half of 50 is taken: 25 to the player and 25 left in the pot.
        check("лото на банк: закрытая средняя строка отдаёт половину банка",
            LotoTook(bank, 0) == 25 && LotoPot(bank) == 25, $"взято {LotoTook(bank, 0)}, в банке {LotoPot(bank)}");
        // The next number, 52, is on card B's middle row at column 5. Claiming it absent burns it
        // on that card only.
        bank.Key(GameKey.Letter('p'));
        check("лото на банк: «нет такого» про число второй карточки сжигает его там",
            LotoBurnedAt(bank, 0, 1, 5, 1), string.Join(" | ", bankHost.Said.TakeLast(2)));
        // Row 2 is marked except 65, the last number passed as next.
        foreach (int col in new[] { 0, 2, 4, 7 }) LotoMark(bank, 0, 2, col);
        bank.Key(GameKey.Of(KeyCode.Enter));
        // The stage name is read before the choice key, because that key moves the stage on.
        string stage = LotoStageName(bank);
        bank.Key(GameKey.Letter('2'));
        // Choice 2 takes the whole remaining pot. The earlier 25 plus these 25 gives 50 taken and
        // an empty pot, and the game goes back to Deal with one award.
        check("лото на банк: нижняя строка даёт выбор, «два» забирает весь банк",
            stage == "Choice" && LotoTook(bank, 0) == 50 && LotoPot(bank) == 0 && LotoStageName(bank) == "Deal" && bankHost.Awards.Count == 1,
            $"стадия {stage} → {LotoStageName(bank)}, взято {LotoTook(bank, 0)}, в банке {LotoPot(bank)}");
    }

    private static void CheckMemory(Action<string, bool, string> check, PluginLoader.Loaded loaded)
    {
        var (s, host) = StartScenario(loaded, "memory");
        // Sixteen cards make eight pairs. Positions 0 and 1 are a matching pair, and 2 and 3 hold
        // different animals.
        MemDeal(s, "кот", "кот", "пёс", "ёж", "пёс", "ёж", "сова", "сова", "лис", "лис", "бык", "бык", "конь", "конь", "утка", "утка");
        MemPressAt(s, 0);
        // Read between the two presses, because a matched pair empties the open list.
        bool oneOpen = MemOpenList(s).Count == 1 && MemOpenAt(s, 0) && MemName(s, 0) == "кот";
        MemPressAt(s, 1);
        string score = MemScore(s, host);
        check("меморина: два кота — пара за игроком, ход остаётся, счёт это называет",
            oneOpen && MemOwner(s, 0) == 0 && MemOwner(s, 1) == 0 && MemPairs(s)[0] == 1 && MemAttempts(s) == 1
            && MemTurn(s) == 0 && MemOpenList(s).Count == 0 && MemCardSpeech(s, 0).Contains("собрана: кот")
            && score.Contains("у Игрок: один, у Компьютер: ноль") && score.Contains("Попыток: одна"),
            $"{MemCardSpeech(s, 0)}; {score}");
        MemPressAt(s, 2);
        MemPressAt(s, 3);
        string shown = MemPhase(s);
        // Five ticks end the Show phase: the unmatched cards turn face down and the turn passes to
        // the bot. 14 cards stay closed, which is 16 minus the captured pair.
        s.Tick(5);
        check("меморина: пёс и ёж — не пара, карточки закрываются, ход у компьютера",
            shown == "Show" && !MemOpenAt(s, 2) && MemTurn(s) == 1 && MemPhase(s) == "Bot" && MemClosed(s).Count == 14,
            $"{shown} → {MemPhase(s)}, ход {MemTurn(s)}");
        // MemPlayOut finishes the game from seat 0; the check needs all 8 pairs owned and exactly
        // one award.
        MemPlayOut(s, 0, host);
        check("меморина: доигранная партия — все пары разобраны, итог начислен",
            MemOver(s) && MemClosed(s).Count == 0 && MemPairs(s).Sum() == 8 && host.Awards.Count == 1,
            $"пар {string.Join(":", MemPairs(s))}, закрыто {MemClosed(s).Count}; {host.Said[^1]}");
    }

    private static void CheckGolf(Action<string, bool, string> check, PluginLoader.Loaded loaded)
    {
        var module = loaded.Modules.First(m => m.Id == "golf");
        // Ranks 14, 13 and 15 are the ace, king and joker named in the label.
        check("гольф: туз — одно очко, король — ноль, джокер — минус три, семёрка — семь",
            GfValue(module, 14) == 1 && GfValue(module, 13) == 0 && GfValue(module, 15) == -3 && GfValue(module, 7) == 7,
            $"{GfValue(module, 14)}/{GfValue(module, 13)}/{GfValue(module, 15)}/{GfValue(module, 7)}");

        // Взятая карта ложится в выбранную клетку, прежняя карта уходит в сброс.
        var (s, host) = StartScenario(loaded, "golf");
        // With stage Place and a king in hand, Enter puts the king into cell 0 of seat 0.
        GfSet(s, 0, "Place");
        GfHand(s, 13);
        var old = GfField(s, 0)[0];
        // The discard length before the move is the index where the replaced card must appear.
        int pile = GfDiscard(s).Count;
        s.Key(GameKey.Of(KeyCode.Enter));
        check("гольф: взятый король лёг на поле открытым, прежняя карта — в сброс, ход вернулся после компьютера",
            GfField(s, 0)[0].Rank == 13 && GfOpen(s, 0)[0] && GfDiscard(s)[pile] == old && GfHand(s) is null && GfTurn(s) == 0,
            GfDbg(s, host));

        // Раунд до конца: у игрока закрыта одна тройка, первый ряд — три семёрки (в ноль).
        GfLay(s, 0, 7, 7, 7, 13, 2, 13, 14, 13);
        // Seat 0's field scores 6. The row of three sevens counts zero, the kings zero, the two 2
        // and the ace 1, which makes 3, and the hidden three in cell 8 adds 3.
        GfHide(s, 0, 8, 3);
        GfLay(s, 1, 10, 10, 9, 9, 8, 8, 12, 12);
        // The bot's field holds mostly high ranks plus a hidden card, so its total is expected to
        // be above 6.
        GfHide(s, 1, 8, 11);
        GfSet(s, 0, "Draw");
        int raw = GfRaw(s, 0), stock = GfStock(s).Count;
        // Revealing the last hidden card ends the round. GfEnder at -1 and a total equal to the
        // raw 6 show that no penalty was charged.
        GfPlayTurn(s);
        check("гольф: последняя скрытая карта открыта — раунд посчитан, ряд семёрок дал ноль, без штрафа",
            raw == 6 && GfTotals(s)[0] == 6 && GfTotals(s)[1] > 6 && GfEnder(s) == -1 && GfLeft(s) == 0 && GfHidden(s, 0) == 9
            && GfStage(s) == "Draw" && stock > 0,
            $"очки поля {raw}, счёт {string.Join(":", GfTotals(s))}; {GfDbg(s, host)}");

        // Дальше партия доигрывается до предела.
        for (int round = 0; round < 30 && !host.Done; round++) GfPlayOut(s, host);
        check("гольф: партия доиграна до предела — итог начислен одному игроку", host.Done && host.Awards.Count == 1 && GfTotals(s).Max() >= 100,
            $"счёт {string.Join(":", GfTotals(s))}; {GfDbg(s, host)}");
    }

    private static void CheckMachiKoro(Action<string, bool, string> check, PluginLoader.Loaded loaded)
    {
        var needed = new List<string>();
        // Each of the eight sets starts a fresh session and compares the landmarks it needs for a
        // win with its LandCount.
        for (int set = 0; set < 8; set++)
        {
            var (one, _) = StartScenario(loaded, "machikoro", "bot", new() { ["set"] = set });
            if (MkNeeded(one) != (int)MemberValue(one, "LandCount")) needed.Add($"набор {set}: {MkNeeded(one)} против {MemberValue(one, "LandCount")}");
        }
        check("Мачи Коро: достопримечательностей для победы — 4, 6, 8 или 10 по числу дополнений", needed.Count == 0, string.Join("; ", needed));

        // Заданный бросок 1: пшеничное поле (синее) платит всем, у кого оно есть.
        var (s, host) = StartScenario(loaded, "machikoro");
        // Forcing a roll of 1 and pressing Enter pays the wheat field to both seats, leaving each
        // with 4 coins.
        MkForce(s, 1);
        s.Key(GameKey.Of(KeyCode.Enter));
        check("Мачи Коро: выпала единица — пшеничное поле приносит монету каждому",
            MkTotal(s) == 1 && MkCoins(s, 0) == 4 && MkCoins(s, 1) == 4 && MkTurn(s) == 0, string.Join(" | ", host.Said.TakeLast(2)));

        // С вокзалом два кубика: 1 и 1 — двойка, пекарня (зелёная) платит только бросившему.
        MkOwn(s, 0).Add("station");
        // The coins are noted after forcing 1 and 1 but before t, so only the bakery payout shows:
        // the roller gains one coin and the bot's total is unchanged.
        s.Key(GameKey.Letter('p'));
        MkForce(s, 1, 1);
        int mine = MkCoins(s, 0), bot = MkCoins(s, 1);
        s.Key(GameKey.Letter('t'));
        check("Мачи Коро: с вокзалом два кубика — двойка, пекарня платит только бросившему",
            MkTurn(s) == 0 && MkTotal(s) == 2 && MkCoins(s, 0) == mine + 1 && MkCoins(s, 1) == bot,
            $"сумма {MkTotal(s)}, монеты {mine}→{MkCoins(s, 0)}, у соперника {bot}→{MkCoins(s, 1)}; {host.Said[^1]}");
    }

    private static void CheckUno(Action<string, bool, string> check, PluginLoader.Loaded loaded)
    {
        // Карта цвет·100 + вид·10 + число: 30 — красная «возьми две», 7 — красная семёрка.
        var (s, host) = StartScenario(loaded, "uno");
        // The player holds 30, 5 and 209, the bot holds 105 and 207, and 7 is on top; Enter plays
        // the selected red draw-two.
        UnoPosition(s, [30, 5, 209], [105, 207], 7, 0, 0);
        s.Key(GameKey.Of(KeyCode.Enter));
        // The bot goes from 2 to 4 cards and loses its turn, so the turn is back at 0 and the
        // colour stays red, code 0.
        check("уно: «возьми две» — соперник берёт две карты и пропускает ход",
            UnoHand(s, 1).Count == 4 && UnoHand(s, 0).Count == 2 && (int)UnoRaw(s, "_turn") == 0 && (int)UnoRaw(s, "_color") == 0,
            string.Join(" | ", host.Said.TakeLast(3)));
    }

    private static void CheckDomino(Action<string, bool, string> check, PluginLoader.Loaded loaded)
    {
        // На столе 1-2 и 2-5: концы 1 и 5. У игрока 3-1 и 5-3, у компьютера 6-6, базар пуст.
        var (s, host) = StartScenario(loaded, "domino");
        // The player holds 31 and 53, the bot 66, the table holds 12 and 25, the stock is empty
        // and seat 0 moves.
        DominoPosition(s, [31, 53], [66], [12, 25], [], 0);
        s.Key(GameKey.Letter('л'));
        // The left end is read after л and before Enter and п change the table. The 12 points then
        // checked for seat 0 match the pips of the bot's remaining 6-6.
        int left = (int)DominoRaw(s, "_leftEnd");
        s.Key(GameKey.Of(KeyCode.Enter));
        s.Key(GameKey.Letter('п'));
        check("домино: 3-1 встаёт к левому концу единицей, 5-3 — к правому, последняя костяшка — домино",
            left == 3 && (int)DominoRaw(s, "_rightEnd") == 3 && DominoHand(s, 0).Count == 0
            && ((int[])DominoRaw(s, "_points"))[0] == 12 && ((System.Collections.IList)DominoRaw(s, "_table")).Count == 4,
            $"левый конец {left}, правый {DominoRaw(s, "_rightEnd")}; {string.Join(" | ", host.Said.TakeLast(2))}");
    }

    private static void CheckDurak(Action<string, bool, string> check, PluginLoader.Loaded loaded)
    {
        // Компьютер пошёл девяткой пик, козырь бубны; игрок кроет десяткой пик, подкинуть нечего — бито.
        var (s, host) = StartScenario(loaded, "durak");
        // Seat 1 attacks, with the nine of spades lying unbeaten on the table and diamonds as
        // trump. Seat 0 defends holding 100, the ten of spades, and 71.
        DurakPosition(s, [[100, 71], [130, 121]], [60, 61, 62, 63, 70, 72, 73, 80, 81, 82], Cards.Diamonds, 1, 0, [(90, false)]);
        s.Key(GameKey.Of(KeyCode.Enter));
        // After the trick, the defender's hand must no longer contain the ten of spades and the
        // attacker index must have moved to 0.
        var hand = ((List<PlayingCard>[])CardRaw(s, "_hands"))[0];
        check("дурак: десятка пик кроет девятку пик, бито — отбившийся ходит следующим",
            !hand.Contains(CardSpec(100)) && (int)CardRaw(s, "_attacker") == 0 && host.Said.Any(t => t.Contains("отбил") && t.Contains("Бито")),
            $"атакует {CardRaw(s, "_attacker")}; {string.Join(" | ", host.Said.TakeLast(2))}");
    }
}
