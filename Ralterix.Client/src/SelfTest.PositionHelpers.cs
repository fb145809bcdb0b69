/*
 * Puts card, tile and board game sessions into chosen positions and reads their state back through
 * reflection on non-public fields, properties and methods, so self-test scenarios can stage a deal
 * and check the outcome without playing up to it. Everything rests on FieldValue, MemberValue and
 * SetField, or on the per-game lookups built the same way. Setup helpers mostly clear the
 * session's own lists and arrays and refill them in place, then overwrite scalar fields. The
 * play-out helpers drive a session with key presses and ticks, under iteration guards. A wrong
 * member name makes the lookup return null, and the following `!` access then throws
 * NullReferenceException instead of failing quietly.
 */
using Ralterix.Shared;
using System.Linq;
using System.Reflection;

namespace Ralterix.Client;

internal static partial class SelfTest
{
    /// <summary>
    /// Polls the condition about every 20 ms until it holds or the time runs out; with the default
    /// 3000 ms that is roughly 150 checks.
    /// </summary>
    private static bool Wait(System.Func<bool> ok, int ms = 3000)
    {
        // TickCount64 is a 64-bit millisecond counter, so adding the timeout cannot realistically
        // overflow.
        long limit = System.Environment.TickCount64 + ms;
        while (System.Environment.TickCount64 < limit)
        {
            if (ok()) return true;
            System.Threading.Thread.Sleep(20);
        }
        // One last check after the deadline counts a condition that became true during the final
        // sleep.
        return ok();
    }

    // --- лото: расклад под проверку -------------------------------------

    private static void LotoDeal(object session, int[,] card, int barrel, int[]? next = null, bool strict = true, bool hotseat = false, int turn = 0, int n = 2)
    {
        // Gives each of four seats three fresh default Card instances, one card in hand and slot
        // 0, so no card state from an earlier scenario survives. Only seat 0 then gets a real
        // layout. This needs _cards to hold at least four seats and Card to have a parameterless
        // constructor; otherwise CreateInstance or SetValue throws.
        var cards = (System.Array)FieldValue(session, "_cards");
        System.Type type = session.GetType().GetNestedType("Card", BindingFlags.NonPublic)!;
        var held = (int[])FieldValue(session, "_hand");
        var mark = (int[])FieldValue(session, "_slot");
        for (int p = 0; p < 4; p++)
        {
            var three = System.Array.CreateInstance(type, 3);
            for (int i = 0; i < 3; i++) three.SetValue(System.Activator.CreateInstance(type), i);
            cards.SetValue(three, p);
            held[p] = 1;
            mark[p] = 0;
        }
        // The layout goes into seat 0, slot 0, after the reset. Done before the reset, the reset
        // would overwrite it.
        LotoSetCard(session, 0, card);
        // With no list given, three default barrels follow the current one.
        int[] upcoming = next ?? new[] { 30, 31, 32 };
        var queue = (System.Collections.IList)FieldValue(session, "_barrels");
        // The queue is rebuilt as the current barrel followed by the upcoming ones, e.g. barrel 7
        // with defaults gives [7, 30, 31, 32]. Below, _current is set to that same first entry and
        // _pos to 1.
        queue.Clear();
        queue.Add(barrel);
        foreach (int number in upcoming) queue.Add(number);
        // Every flag and counter is written explicitly, so the staged position does not depend on
        // what the session held before.
        SetField(session, "_n", n);
        SetField(session, "_strict", strict);
        SetField(session, "_hotseat", hotseat);
        SetField(session, "_over", false);
        SetField(session, "_turn", turn);
        SetField(session, "_pos", 1);
        SetField(session, "_current", barrel);
        // The selection cursor starts at the top-left cell.
        SetField(session, "_row", 0);
        SetField(session, "_col", 0);
    }

    /// <summary>Подложить расстановку карте места <paramref name="seat"/> в слоте <paramref name="slot"/>.</summary>
    private static void LotoSetCard(object session, int seat, int[,] card, int slot = 0)
    {
        // Copies the 3 by 9 layout cell by cell into the array read from Numbers. A source array
        // smaller than 3 by 9 throws IndexOutOfRangeException.
        var numbers = (int[,])MemberValue(LotoCardAt(session, seat, slot), "Numbers");
        for (int row = 0; row < 3; row++)
            for (int col = 0; col < 9; col++)
                numbers[row, col] = card[row, col];
    }

    /// <summary>Отметить фишкой число на карте.</summary>
    private static void LotoMark(object session, int seat, int row, int col, int slot = 0)
    {
        // Sets the mark and raises Closed by one without checking the cell first, so marking the
        // same cell twice adds 2 to Closed.
        var one = LotoCardAt(session, seat, slot);
        ((bool[,])MemberValue(one, "Marks"))[row, col] = true;
        SetField(one, "Closed", (int)MemberValue(one, "Closed") + 1);
    }

    /// <summary>
    /// Sets the boolean field named by the caller to true on the chosen card; the field must be a
    /// bool, or SetValue throws.
    /// </summary>
    private static void LotoPaid(object session, int seat, string field, int slot = 0)
        => SetField(LotoCardAt(session, seat, slot), field, true);

    /// <summary>Как <see cref="LotoDeal"/>, но с банком, ставкой и взносом, на этапе игры.</summary>
    private static void LotoBankDeal(object session, int[][,] hand, int barrel, int pot,
                                     int stake = 10, int n = 2, int[]? next = null)
    {
        // Same per-seat reset as LotoDeal. Each seat is left with exactly three card slots, which
        // limits the staged hand below to three layouts.
        var cards = (System.Array)FieldValue(session, "_cards");
        System.Type type = session.GetType().GetNestedType("Card", BindingFlags.NonPublic)!;
        var held = (int[])FieldValue(session, "_hand");
        var mark = (int[])FieldValue(session, "_slot");
        for (int p = 0; p < 4; p++)
        {
            var three = System.Array.CreateInstance(type, 3);
            for (int i = 0; i < 3; i++) three.SetValue(System.Activator.CreateInstance(type), i);
            cards.SetValue(three, p);
            held[p] = 1;
            mark[p] = 0;
        }
        // На руках у сидящего — столько карт, сколько передано расстановок.
        held[0] = hand.Length;
        for (int i = 0; i < hand.Length; i++) LotoSetCard(session, 0, hand[i], i);
        var queue = (System.Collections.IList)FieldValue(session, "_barrels");
        queue.Clear();
        queue.Add(barrel);
        // Defaults to 30, 31, 32 after the current barrel, as in LotoDeal.
        foreach (int number in next ?? new[] { 30, 31, 32 }) queue.Add(number);
        // Bank mode with stake and pot; strict is forced on, hotseat off and the turn goes to seat
        // 0.
        SetField(session, "_bank", true);
        SetField(session, "_stake", stake);
        SetField(session, "_pot", pot);
        SetField(session, "_n", n);
        SetField(session, "_strict", true);
        SetField(session, "_hotseat", false);
        SetField(session, "_over", false);
        SetField(session, "_turn", 0);
        SetField(session, "_pos", 1);
        SetField(session, "_current", barrel);
        SetField(session, "_row", 0);
        SetField(session, "_col", 0);
        // The stage is set last, after all the fields it may rely on are in place.
        LotoStage(session, "Play");
    }

    private static void LotoStage(object session, string name)
    {
        // Enum.Parse turns the stage name into a value of the field's own enum type; an unknown or
        // wrongly cased name throws ArgumentException.
        var field = session.GetType().GetField("_stage", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance)!;
        field.SetValue(session, System.Enum.Parse(field.FieldType, name));
    }

    /// <summary>
    /// Gives the enum member name of _stage, e.g. "Play" after LotoBankDeal.
    /// </summary>
    private static string LotoStageName(object session)
        => FieldValue(session, "_stage").ToString()!;

    private static int LotoPot(object session)
        => (int)FieldValue(session, "_pot");

    /// <summary>
    /// Reads element seat of the session's _took array.
    /// </summary>
    private static int LotoTook(object session, int seat)
        => ((int[])FieldValue(session, "_took"))[seat];

    /// <summary>Сколько всего карт у человека.</summary>
    private static int LotoHandSize(object session, int seat)
        => ((int[])FieldValue(session, "_hand"))[seat];

    /// <summary>
    /// Index of the seat's current card in its set of three.
    /// </summary>
    private static int LotoSlot(object session, int seat)
        => ((int[])FieldValue(session, "_slot"))[seat];

    /// <summary>
    /// Writes straight into the session's _slot array, switching which card the seat is using
    /// without going through game input.
    /// </summary>
    private static void LotoSlotTo(object session, int seat, int slot)
        => ((int[])FieldValue(session, "_slot"))[seat] = slot;

    /// <summary>Закрыть на первой карте места все числа, кроме одного, который
    /// человек и ставит в сценарии.</summary>
    private static void LotoPreMark(object session, int seat, int keepRow, int keepCol)
    {
        // Works on slot 0 only. Cells with a number of 0 or more count as numbers; negative values
        // are empty cells and stay unmarked.
        var card = LotoCardAt(session, seat, 0);
        var numbers = (int[,])MemberValue(card, "Numbers");
        var marks = (bool[,])MemberValue(card, "Marks");
        int preMarked = 0;
        for (int row = 0; row < 3; row++)
            for (int col = 0; col < 9; col++)
                if (numbers[row, col] >= 0 && (row != keepRow || col != keepCol))
                {
                    marks[row, col] = true;
                    preMarked++;
                }
        // Closed is overwritten with the count, not added to: 15 numbers with the kept cell among
        // them gives 14; if the kept cell is empty, all 15 are closed.
        SetField(card, "Closed", preMarked);
    }

    /// <summary>
    /// _cards is an array per seat, each holding an array of card objects per slot; seat or slot
    /// out of range throws.
    /// </summary>
    private static object LotoCardAt(object session, int seat, int slot = 0)
        => ((System.Array)((System.Array)FieldValue(session, "_cards")).GetValue(seat)!).GetValue(slot)!;

    /// <summary>
    /// Shortcut for slot 0, the card set up by LotoDeal and LotoSetCard.
    /// </summary>
    private static int LotoClosed(object session, int seat)
        => LotoClosedAt(session, seat, 0);

    private static int LotoClosedAt(object session, int seat, int slot)
        => (int)MemberValue(LotoCardAt(session, seat, slot), "Closed");

    /// <summary>
    /// Reads the Burned flag of one cell on the given card.
    /// </summary>
    private static bool LotoBurnedAt(object session, int seat, int row, int col, int slot)
        => ((bool[,])MemberValue(LotoCardAt(session, seat, slot), "Burned"))[row, col];

    private static int LotoTurn(object session)
        => (int)FieldValue(session, "_turn");

    private static bool LotoBurned(object session, int seat, int row, int col)
        => ((bool[,])MemberValue(LotoCardAt(session, seat, 0), "Burned"))[row, col];

    /// <summary>
    /// Reads the CanFinish member of the seat's first card.
    /// </summary>
    private static bool LotoCanFinish(object session, int seat)
        => (bool)MemberValue(LotoCardAt(session, seat, 0), "CanFinish");

    /// <summary>
    /// Counts non-negative cells per row; a row with five numbers and four -1 cells counts 5.
    /// </summary>
    private static int[] LotoRowCounts(object card)
    {
        var numbers = (int[,])MemberValue(card, "Numbers");
        var counts = new int[3];
        for (int row = 0; row < 3; row++)
            for (int col = 0; col < 9; col++)
                if (numbers[row, col] >= 0) counts[row]++;
        return counts;
    }

    /// <summary>
    /// Checks each number against its column band: column 0 takes 1 to 9, column c from 1 to 7
    /// takes c*10 to c*10+9, and column 8 takes 80 to 90.
    /// </summary>
    private static bool LotoColumnsOk(object card)
    {
        var numbers = (int[,])MemberValue(card, "Numbers");
        for (int row = 0; row < 3; row++)
            for (int col = 0; col < 9; col++)
            {
                int number = numbers[row, col];
                if (number < 0) continue;
                // Empty cells are skipped above, so only 0 or values above 90 fail here.
                if (number < 1 || number > 90) return false;
                if (col == 0 && number > 9) return false;
                if (col == 8 && number < 80) return false;
                // For column 3 the band is 30 to 39, so 40 in that column fails.
                if (col > 0 && col < 8 && (number < col * 10 || number > col * 10 + 9)) return false;
            }
        return true;
    }

    /// <summary>Личное поле — в обход свойств.</summary>
    private static object FieldValue(object target, string name)
        => target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)!.GetValue(target)!;

    // --- мемори: расклад под проверку ------------------------------------

    private static object[] MemCells(object session) => (object[])FieldValue(session, "_b");
    private static string MemName(object session, int i) => (string)FieldValue(MemCells(session)[i], "Name");
    private static bool MemOpenAt(object session, int i) => (bool)FieldValue(MemCells(session)[i], "Open");
    private static int MemOwner(object session, int i) => (int)FieldValue(MemCells(session)[i], "Owner");
    /// <summary>
    /// Gives the session's own list, so changes made through it alter the game.
    /// </summary>
    private static System.Collections.Generic.List<int> MemOpenList(object session)
        => (System.Collections.Generic.List<int>)FieldValue(session, "_open");
    private static int[] MemPairs(object session) => (int[])FieldValue(session, "_pairs");
    private static int MemTurn(object session) => (int)FieldValue(session, "_turn");
    private static int MemAttempts(object session) => (int)FieldValue(session, "_attempts");
    private static bool MemOver(object session) => (bool)FieldValue(session, "_over");
    /// <summary>
    /// Enum member name of the current phase, compared as a string, e.g. "Play" in MemPlayOut.
    /// </summary>
    private static string MemPhase(object session) => FieldValue(session, "_phase").ToString()!;

    /// <summary>Чтение клетки по её индексу, как её описала бы сама игра.</summary>
    private static string MemCardSpeech(object session, int i)
        => (string)session.GetType()
            .GetMethod("CardSpeech", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance)!
            .Invoke(session, new object[] { i })!;

    /// <summary>
    /// Presses F4 and returns the last line spoken to the host; if nothing has been said, indexing
    /// the last element throws.
    /// </summary>
    private static string MemScore(object session, FakeHost host)
    {
        ((IGameSession)session).Key(GameKey.Of(KeyCode.F4));
        return host.Said[^1];
    }

    /// <summary>Подложить колоду — по порядку клеток.</summary>
    private static void MemDeal(object session, params string[] names)
    {
        // Names go to cells in index order. Extra names are ignored, and cells past the list keep
        // their names.
        var cells = MemCells(session);
        for (int i = 0; i < names.Length && i < cells.Length; i++)
            SetField(cells[i], "Name", names[i]);
        // The cursor is moved to cell 0 through element 0 of _cur.
        FieldValue<int[]>(session, "_cur")[0] = 0;
    }

    /// <summary>
    /// A cell counts as closed when it is face down and has no owner (Owner below 0), i.e. still in
    /// play.
    /// </summary>
    private static System.Collections.Generic.List<int> MemClosed(object session)
    {
        var list = new System.Collections.Generic.List<int>();
        for (int i = 0; i < MemCells(session).Length; i++)
            if (!MemOpenAt(session, i) && MemOwner(session, i) < 0) list.Add(i);
        return list;
    }

    /// <summary>
    /// Points the cursor at cell i before Enter, so the press acts on that cell.
    /// </summary>
    private static void MemPressAt(object session, int i)
    {
        FieldValue<int[]>(session, "_cur")[0] = i;
        ((IGameSession)session).Key(GameKey.Of(KeyCode.Enter));
    }

    /// <summary>Доиграть партию за <paramref name="seat"/>: в его ход открывать
    /// две первые закрытые клетки, пока игра не кончится.</summary>
    private static void MemPlayOut(object session, int seat, FakeHost host)
    {
        // Capped at 6000 passes; every pass ticks 0.25, so at most 1500 units of game time run
        // even if the game never ends.
        for (int guard = 0; guard < 6000 && !host.Done; guard++)
        {
            // Moves only on the given seat's turn in the Play phase; other seats advance through
            // the ticks.
            if (MemPhase(session) == "Play" && MemTurn(session) == seat)
            {
                var closed = MemClosed(session);
                if (closed.Count > 0) MemPressAt(session, closed[0]);
                // Closed cells are read again because the first press has changed the list.
                closed = MemClosed(session);
                if (closed.Count > 0) MemPressAt(session, closed[0]);
            }
            ((IGameSession)session).Tick(0.25);
        }
    }

    // --- Гольф: расклад под проверку и партия за одно место ----------------

    private static PlayingCard[] GfField(object session, int seat)
        => FieldValue<PlayingCard[][]>(session, "_field")[seat];

    /// <summary>
    /// Per-seat array of face-up flags, matching the seat's row in _field by index.
    /// </summary>
    private static bool[] GfOpen(object session, int seat)
        => FieldValue<bool[][]>(session, "_open")[seat];

    private static System.Collections.Generic.List<PlayingCard> GfDiscard(object session)
        => FieldValue<System.Collections.Generic.List<PlayingCard>>(session, "_discard");

    private static System.Collections.Generic.List<PlayingCard> GfStock(object session)
        => FieldValue<System.Collections.Generic.List<PlayingCard>>(session, "_stock");

    /// <summary>
    /// Reads fields of the golf session; _ender uses -1 as set by GfSet's default.
    /// </summary>
    private static int GfTurn(object session) => FieldValue<int>(session, "_turn");
    private static int GfLeft(object session) => FieldValue<int>(session, "_left");
    private static int GfEnder(object session) => FieldValue<int>(session, "_ender");
    private static int[] GfTotals(object session) => FieldValue<int[]>(session, "_totals");
    private static string GfStage(object session) => FieldValue(session, "_stage").ToString()!;

    /// <summary>Взятая карта, если она есть.</summary>
    private static PlayingCard? GfHand(object session)
        => FieldValue<bool>(session, "_hasDrawn") ? FieldValue<PlayingCard>(session, "_drawn") : null;

    /// <summary>
    /// Counts the seat's face-down cards.
    /// </summary>
    private static int GfHidden(object session, int seat)
        => System.Linq.Enumerable.Count(GfOpen(session, seat), o => !o);

    /// <summary>
    /// Replaces the seat's row. The given ranks go face up in order, and the remaining slots get
    /// rank 2 face down; six slots with ranks {5, 7} give 5 and 7 open plus four hidden 2s.
    /// </summary>
    private static void GfLay(object session, int seat, params int[] ranks)
    {
        var slots = GfField(session, seat);
        var faces = GfOpen(session, seat);
        for (int i = 0; i < faces.Length; i++)
        {
            // Every card is built with 0 as its second constructor argument.
            slots[i] = new PlayingCard(i < ranks.Length ? ranks[i] : 2, 0);
            faces[i] = i < ranks.Length;
        }
    }

    /// <summary>
    /// Puts a face-down card of the given rank into one slot without touching the rest of the row.
    /// </summary>
    private static void GfHide(object session, int seat, int i, int rank)
    {
        GfField(session, seat)[i] = new PlayingCard(rank, 0);
        GfOpen(session, seat)[i] = false;
    }

    /// <summary>
    /// Puts a drawn card in hand: _drawn gets the card and _hasDrawn is raised so the reader GfHand
    /// returns it.
    /// </summary>
    private static void GfHand(object session, int rank)
    {
        SetField(session, "_drawn", new PlayingCard(rank, 0));
        SetField(session, "_hasDrawn", true);
    }

    /// <summary>
    /// The stage name is parsed against the enum type of the current _stage value, so no type name
    /// is needed.
    /// </summary>
    private static void GfSet(object session, int turn, string stage, int left = 0, int ender = -1)
    {
        SetField(session, "_turn", turn);
        SetField(session, "_stage", System.Enum.Parse(FieldValue(session, "_stage").GetType(), stage));
        SetField(session, "_left", left);
        SetField(session, "_ender", ender);
        // Clears any drawn card and its source, so the staged turn starts before a draw.
        SetField(session, "_hasDrawn", false);
        SetField(session, "_fromDiscard", false);
    }

    /// <summary>Значение, которое закрытый метод Raw сессии даёт месту.</summary>
    private static int GfRaw(object session, int seat)
        => (int)session.GetType().GetMethod("Raw", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance)!.Invoke(session, new object[] { seat })!;

    /// <summary>
    /// Value is found among static and instance methods but invoked with a null target, so it only
    /// works when Value is static. The module object is used only for its type.
    /// </summary>
    private static int GfValue(object module, int rank) => (int)module.GetType().GetMethod("Value", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static)!.Invoke(null, new object[] { new PlayingCard(rank, 0) })!;

    /// <summary>
    /// Sends a fixed sequence: Enter, then the letter x, then Enter again.
    /// </summary>
    private static void GfPlayTurn(object session)
    {
        ((IGameSession)session).Key(GameKey.Of(KeyCode.Enter));
        ((IGameSession)session).Key(GameKey.Letter('x'));
        ((IGameSession)session).Key(GameKey.Of(KeyCode.Enter));
    }

    /// <summary>Отпечаток состояния партии — по нему сторож ниже замечает,
    /// что игра стоит на месте.</summary>
    private static string GfMark(object session)
        => GfStage(session) + "|" + GfTurn(session) + "|" + GfHidden(session, 0) + "|" + GfHidden(session, 1)
            + "|" + string.Join(",", GfTotals(session));

    /// <summary>Состояние игры словами — для сообщения о сбое.</summary>
    private static string GfDbg(object session, FakeHost host)
    {
        // Null field values print as "?", because FieldValue passes a null through unchanged.
        string F(string n) => FieldValue(session, n)?.ToString() ?? "?";
        // The last three spoken lines, each cut to 70 characters, joined with " / ".
        var last = string.Join(" / ", host.Said.TakeLast(3).Select(s => s.Length > 70 ? s[..70] : s));
        return $"стадия {GfStage(session)}, ход {GfTurn(session)}, n {F("_n")}, " +
            $"взято {F("_hasDrawn")}, из сброса {F("_fromDiscard")}, рука {F("_drawn")}, " +
            $"кончающий {F("_ender")}, осталось {F("_left")}; последнее: «{last}»";
    }

    /// <summary>Ходить за место 0, пока его ход и партия движется.</summary>
    private static void GfPlayOut(object session, FakeHost host)
    {
        // Stops when the turn leaves seat 0, the host reports done or exit, 6000 passes elapse, or
        // the fingerprint stays the same for more than 40 passes in a row.
        string prev = "";
        int stuck = 0;
        for (int guard = 0; guard < 6000 && !host.Done && !host.Exited; guard++)
        {
            if (GfTurn(session) != 0) break;
            string mark = GfMark(session);
            // Any change in the fingerprint resets the counter, so only 41 unchanged passes in a
            // row end the loop.
            if (mark == prev) stuck++; else { stuck = 0; prev = mark; }
            // Leaving here keeps a game that ignores the keys from spinning through all 6000
            // passes.
            if (stuck > 40) break;
            // In Place with hidden cards left, 'x' is sent; in Draw, or Place with nothing hidden,
            // Enter is sent.
            var key = GfStage(session) switch
            {
                "Draw" => GameKey.Of(KeyCode.Enter),
                "Place" when GfHidden(session, 0) > 0 => GameKey.Letter('x'),
                _ => GameKey.Of(KeyCode.Enter),
            };
            ((IGameSession)session).Key(key);
        }
    }

    // --- Кубики и монеты: чтение состояния и заданные броски ---------------

    /// <summary>Личное поле нужного типа — в обход свойств.</summary>
    private static T FieldValue<T>(object session, string name)
        => (T)FieldValue(session, name);

    /// <summary>
    /// Coins held by the seat, from the _coins array.
    /// </summary>
    private static int MkCoins(object session, int seat) => FieldValue<int[]>(session, "_coins")[seat];
    private static int MkTurn(object session) => FieldValue<int>(session, "_turn");
    private static int MkTotal(object session) => FieldValue<int>(session, "_total");

    /// <summary>
    /// Maps _set to a count: 0 gives 4; 1, 2 and 4 give 6; 7 gives 10; any other value, e.g. 3,
    /// gives 8.
    /// </summary>
    private static int MkNeeded(object session)
        => FieldValue<int>(session, "_set") switch { 0 => 4, 1 or 2 or 4 => 6, 7 => 10, _ => 8 };

    /// <summary>
    /// Per-seat set of string keys from _built; the returned set is the session's own.
    /// </summary>
    private static System.Collections.Generic.HashSet<string> MkOwn(object session, int seat)
        => FieldValue<System.Collections.Generic.HashSet<string>[]>(session, "_built")[seat];

    /// <summary>
    /// Stores the rolls array itself and resets the used count to 0, so forced rolls start again
    /// from the first element.
    /// </summary>
    private static void MkForce(object session, params int[] rolls)
    {
        SetField(session, "_forced", rolls);
        SetField(session, "_rollsUsed", 0);
    }

    /// <summary>Чтение свойства, а если его нет — поля.</summary>
    private static object MemberValue(object target, string name)
    {
        // A property with the name wins over a field with the same name; without a property the
        // lookup falls back to FieldValue.
        var prop = target.GetType().GetProperty(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
        if (prop != null) return prop.GetValue(target)!;
        return FieldValue(target, name);
    }

    /// <summary>
    /// The value must fit the field's type; a boxed int fits an int field, but a mismatched type
    /// makes SetValue throw ArgumentException.
    /// </summary>
    private static void SetField(object target, string name, object? value)
        => target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)!.SetValue(target, value);

    /// <summary>Подложить руки, колоду и верх сброса; карта задаётся числом из трёх
    /// цифр — по одной на каждое поле карты.</summary>
    private static void UnoPosition(object session, int[] hand0, int[] hand1, int top, int color, int turn,
                                    int[]? deck = null, int[]? hand2 = null, int n = 2)
    {
        // Hands 0 to 2 are refilled, and hand 2 is emptied when none is given; hand 3 is always
        // emptied. The _hands array must have at least four entries.
        UnoFill(session, "_hands", 0, hand0);
        UnoFill(session, "_hands", 1, hand1);
        UnoFill(session, "_hands", 2, hand2 ?? System.Array.Empty<int>());
        UnoFill(session, "_hands", 3, System.Array.Empty<int>());
        // The default deck has ten entries, each read as a three-digit code with a leading 0.
        UnoFill(session, "_deck", -1, deck ?? new[] { 11, 12, 13, 14, 15, 16, 21, 22, 23, 24 });
        UnoField(session, "_n", n);
        UnoField(session, "_turn", turn);
        UnoField(session, "_sel", 0);
        UnoField(session, "_dir", 1);
        // -1 in _askWild, direction 1, selection 0 and turn, color and player count taken from the
        // arguments.
        UnoField(session, "_askWild", -1);
        UnoField(session, "_over", false);
        UnoField(session, "_color", color);
        // The top card is built once, and the same instance goes onto the discard pile and into
        // _top.
        object made = UnoMake(session, top);
        var discard = (System.Collections.IList)UnoRaw(session, "_discard");
        discard.Clear(); discard.Add(made);
        UnoField(session, "_top", made);
    }

    /// <summary>
    /// Splits the code into hundreds, tens and ones as the three constructor arguments: 123 gives
    /// (1, 2, 3), 15 gives (0, 1, 5).
    /// </summary>
    private static object UnoMake(object session, int spec)
        => System.Activator.CreateInstance(session.GetType().GetNestedType("Card", BindingFlags.NonPublic)!,
            spec / 100, spec / 10 % 10, spec % 10)!;

    private static System.Collections.IList UnoHand(object session, int seat)
        => (System.Collections.IList)((System.Array)UnoRaw(session, "_hands")).GetValue(seat)!;

    /// <summary>
    /// Only non-public instance fields are searched here, unlike FieldValue, so a public field is
    /// not found.
    /// </summary>
    private static object UnoRaw(object session, string field)
        => session.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(session)!;

    private static void UnoField(object session, string field, object value)
        => session.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(session, value);

    /// <summary>
    /// A negative index means the field itself is the list; otherwise it is an array of lists and
    /// the element at index is used.
    /// </summary>
    private static void UnoFill(object session, string field, int index, int[] spec)
    {
        System.Collections.IList hand = index < 0
            ? (System.Collections.IList)UnoRaw(session, field)
            : (System.Collections.IList)((System.Array)UnoRaw(session, field)).GetValue(index)!;
        hand.Clear();
        foreach (int one in spec) hand.Add(UnoMake(session, one));
    }

    // --- Домино: позиция, чтения и ёлочка --------------------------------

    private static void DominoPosition(object session, int[] hand0, int[] hand1, int[] table,
                                       int[] bazaar, int turn)
    {
        // Both hands and the table are cleared and refilled; hands beyond seat 1 are left
        // untouched.
        DominoList(session, "_hands", 0, hand0);
        DominoList(session, "_hands", 1, hand1);
        DominoList(session, "_table", -1, table);
        DominoList(session, "_bazaar", -1, bazaar);
        DominoField(session, "_turn", turn);
        DominoField(session, "_sel", 0);
        DominoField(session, "_passes", 0);
        DominoField(session, "_askEnd", false);
        DominoField(session, "_over", false);
        // Open ends come from the first and last table tiles: table {13, 36} gives left 1 and
        // right 6. An empty table gives -1 for both.
        DominoField(session, "_leftEnd", table.Length == 0 ? -1 : table[0] / 10);
        DominoField(session, "_rightEnd", table.Length == 0 ? -1 : table[^1] % 10);
    }

    private static System.Collections.IList DominoHand(object session, int seat)
        => (System.Collections.IList)((System.Array)DominoRaw(session, "_hands")).GetValue(seat)!;

    /// <summary>
    /// Only non-public instance fields are searched; an unknown name throws on the following
    /// access.
    /// </summary>
    private static FieldInfo DominoInfo(object session, string field)
        => session.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance)!;

    private static object DominoRaw(object session, string field)
        => DominoInfo(session, field).GetValue(session)!;

    private static void DominoField(object session, string field, object value)
        => DominoInfo(session, field).SetValue(session, value);

    /// <summary>
    /// Each number is split into tens and ones for the Tile constructor: 36 gives (3, 6), and 100
    /// would give (10, 0).
    /// </summary>
    private static void DominoList(object session, string field, int index, int[] tiles)
    {
        var type = session.GetType().GetNestedType("Tile", BindingFlags.NonPublic)!;
        // A negative index means the field is a single list (table, bazaar); otherwise it picks
        // one seat's list from the array.
        System.Collections.IList list = index < 0
            ? (System.Collections.IList)DominoRaw(session, field)
            : (System.Collections.IList)((System.Array)DominoRaw(session, field)).GetValue(index)!;
        list.Clear();
        foreach (int number in tiles)
            list.Add(System.Activator.CreateInstance(type, number / 10, number % 10)!);
    }

    // --- Покер: настройка позиции по спецификации "мастьзначение" --------

    private static void PokerPosition(object session, int[] mine, int[] his, int[] table,
                                      int pot, int level, int toAct,
                                      int[]? stack = null, int[]? bet = null,
                                      bool exchanging = false, int exchangeSeat = 0, bool exchanged = true)
    {
        // Hands, table and deck are refilled in place; the deck always gets the same twelve cards
        // in the same order.
        PokerFill(session, "_mine", mine);
        PokerFill(session, "_his", his);
        PokerFill(session, "_table", table);
        PokerFill(session, "_deck", new[] { 21, 22, 23, 24, 31, 32, 33, 34, 41, 42, 43, 44 });
        CardField(session, "_pot", pot);
        CardField(session, "_level", level);
        CardField(session, "_toAct", toAct);
        CardField(session, "_handAt", 0);
        CardField(session, "_tableAt", 0);
        CardField(session, "_editing", false);
        // Focus goes to "hand" with both cursors at 0, and marked cards and the action log are
        // cleared.
        CardField(session, "_focus", "hand");
        ((System.Collections.Generic.List<int>)CardRaw(session, "_marked")).Clear();
        ((System.Collections.IList)CardRaw(session, "_actions")).Clear();
        // Stacks default to 300 each and bets to 0. Only the first two entries are copied, so a
        // shorter array throws.
        int[] money = stack ?? new[] { 300, 300 };
        int[] wage = (int[])CardRaw(session, "_stack");
        wage[0] = money[0]; wage[1] = money[1];
        int[] put = bet ?? new[] { 0, 0 };
        int[] stake = (int[])CardRaw(session, "_bet");
        stake[0] = put[0]; stake[1] = put[1];
        bool[] spoke = (bool[])CardRaw(session, "_acted");
        // Neither player counts as having acted yet in this betting round.
        spoke[0] = spoke[1] = false;
        CardField(session, "_over", false);
        CardField(session, "_showdown", false);
        // The exchange fields come straight from the arguments; with the defaults, no exchange is
        // running and exchanged is true.
        CardField(session, "_exchanging", exchanging);
        CardField(session, "_exchangeSeat", exchangeSeat);
        CardField(session, "_exchanged", exchanged);
    }

    /// <summary>Вызвать подсказку сессии по текущему положению.</summary>
    private static void PokerPrompt(object session)
        => session.GetType().GetMethod("Prompt", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(session, null);

    /// <summary>Карта из двух цифр: десятки — первое поле карты, единицы — второе.</summary>
    private static PlayingCard CardSpec(int spec) => new(spec / 10, spec % 10);

    /// <summary>
    /// Non-public instance fields only; shared by the poker, blackjack and durak helpers.
    /// </summary>
    private static object CardRaw(object session, string field)
        => session.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(session)!;

    private static void CardField(object session, string field, object value)
        => session.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(session, value);

    /// <summary>
    /// The list is cleared and refilled from two-digit codes, so 21 becomes PlayingCard(2, 1).
    /// </summary>
    private static void PokerFill(object session, string field, int[] spec)
    {
        var list = (System.Collections.Generic.List<PlayingCard>)CardRaw(session, field);
        list.Clear();
        foreach (int one in spec) list.Add(CardSpec(one));
    }

    // --- Очко: позиция и спецификации карт --------------------------------

    private static void BlackjackPosition(object session, int[][] hands, int[] dealer,
                                          int toAct = 0, int[]? deck = null, bool stood = false)
    {
        // The outer list of hands keeps its identity; each hand is replaced with a newly built
        // list.
        var live = (System.Collections.Generic.List<System.Collections.Generic.List<PlayingCard>>)
            CardRaw(session, "_hands");
        live.Clear();
        foreach (int[] spec in hands) live.Add(CardList(spec));
        var dealt = (System.Collections.Generic.List<PlayingCard>)CardRaw(session, "_dealer");
        dealt.Clear();
        // The dealer's list is refilled in place rather than replaced.
        dealt.AddRange(CardList(dealer));
        // _deck is assigned a new list, unlike the hands, so any earlier reference to the old deck
        // no longer affects the game.
        CardField(session, "_deck", CardList(deck ?? new[] { 21, 22, 23, 24, 31, 32, 33, 34, 41, 42, 43, 44 }));
        CardField(session, "_toAct", toAct);
        CardField(session, "_stood", stood);
        CardField(session, "_over", false);
        // Исходы прошлой партии не должны тянуться в постановку для нового сценария.
        var done = (bool[])CardRaw(session, "_done");
        var bust = (bool[])CardRaw(session, "_bust");
        var five = (bool[])CardRaw(session, "_fiveWin");
        // The loop runs over _done's length, so _bust and _fiveWin must be at least as long.
        for (int i = 0; i < done.Length; i++) { done[i] = false; bust[i] = false; five[i] = false; }
    }

    private static System.Collections.Generic.List<PlayingCard> CardList(int[] spec)
    {
        var list = new System.Collections.Generic.List<PlayingCard>();
        foreach (int one in spec) list.Add(CardSpec(one));
        return list;
    }

    // --- Дурак: позиция через личные поля --------------------------------

    private static void DurakPosition(object session, int[][] hands, int[] deck, int trump,
                                      int attacker, int defender, (int Rank, bool Covered)[]? table = null)
    {
        // Руки сверх переданных остаются пустыми.
        var live = (System.Collections.Generic.List<PlayingCard>[])CardRaw(session, "_hands");
        // Each seat's list is cleared; seats up to hands.Length are refilled from two-digit codes
        // and the rest stay empty.
        for (int i = 0; i < live.Length; i++) { live[i].Clear(); if (i < hands.Length) foreach (int spec in hands[i]) live[i].Add(CardSpec(spec)); }
        // The deck field gets a new list built from the codes.
        CardField(session, "_deck", CardList(deck));
        var scene = (System.Collections.Generic.List<(PlayingCard Card, bool Covered)>)CardRaw(session, "_table");
        scene.Clear();
        if (table != null)
            foreach (var (rank, covered) in table) scene.Add((CardSpec(rank), covered));
        var off = (bool[])CardRaw(session, "_out");
        for (int i = 0; i < off.Length; i++) off[i] = false;
        // The player count follows the number of hands passed, not the length of the session's
        // arrays.
        CardField(session, "_players", hands.Length);
        CardField(session, "_trump", trump);
        CardField(session, "_attacker", attacker);
        CardField(session, "_defender", defender);
        // The defender must have a hand in the list; the size of that hand at setup is stored in
        // _handStart.
        CardField(session, "_handStart", hands[defender].Length);
        CardField(session, "_over", false);
        // Сбросить зоны, позиции в руках и заданные вопросы.
        var zones = (System.Array)CardRaw(session, "_zone");
        var at = (int[])CardRaw(session, "_handAt");
        // Zone 0 is made as a value of the array's own enum type so SetValue accepts it; the loop
        // also resets each hand cursor, so _zone must be at least as long as _handAt.
        var zero = System.Enum.ToObject(zones.GetType().GetElementType()!, 0);
        for (int i = 0; i < at.Length; i++) { zones.SetValue(zero, i); at[i] = 0; }
        var asked = (System.Array)CardRaw(session, "_asked");
        // Clears every pending question by setting each entry to null.
        for (int i = 0; i < asked.Length; i++) asked.SetValue(null, i);
    }
}
