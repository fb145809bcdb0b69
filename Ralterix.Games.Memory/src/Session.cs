/*
 * Runs one game of pairs memory on a grid of face-down cards. It supports a single player, two
 * players at one machine or online, and a player against the computer. Key turns arrows into
 * cursor moves and Enter into Press, which calls Flip; the second flip of an attempt goes either
 * to FoundPair, which keeps the turn, or to Missed, which starts a timed reveal. Tick advances the
 * clock _now and, when a deadline passes, either closes the revealed cards through CloseShown or
 * runs BotStep, which picks cards and calls the same Flip. When every pair is owned, Finish or
 * FinishSolo reports the result, awards points through the host and asks whether to deal again;
 * Start must run first, since it copies the setup, reads the size and deals through NewGame.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ralterix.Shared;

namespace Ralterix.Games.Memory;

/// Меморина: поле карточек — пары, спрятанные обратной стороной. За один ход открывают
/// две карточки: имена совпали — пара собрана, и ход продолжается; не совпали — обе
/// закрываются, и ход переходит.
internal sealed class Session : IGameSession, ITurnGame
{
    // Сколько открытые непарные карточки остаются на виду, прежде чем закрыться.
    const double RevealSeconds = 4.5;

    // Сколько проходит, прежде чем компьютер сделает свой ход.
    const double BotPause = 1.4;

    // Сколько попыток сверх числа пар ещё даёт удвоение очков в одиночной игре.
    const int SoloSlack = 2;

    readonly IGameHost _host;
    /// <summary>
    /// One generator serves the deal, the computer's forgetting and all of its random card choices.
    /// </summary>
    readonly Random _rng = new();

    // Что компьютер «запомнил» и ещё не забыл: позиция карточки — её имя. На низком уровне
    // забывает чаще, на сложном не забывает ничего.
    readonly Dictionary<int, string> _botKnows = new();
    /// <summary>
    /// Positions turned face up in the current attempt, at most two; FoundPair and CloseShown both
    /// empty it.
    /// </summary>
    readonly List<int> _open = new();
    /// <summary>
    /// Pairs per seat: 0 is the first player, 1 the second player or the computer; solo play only
    /// uses 0.
    /// </summary>
    readonly int[] _pairs = new int[2];

    GameSetup _setup = new();
    /// <summary>
    /// The board is indexed by row * _cols + col, and NewGame rebuilds it with Cells cards.
    /// </summary>
    Card[] _b = Array.Empty<Card>();
    int _rows = 4, _cols = 4;          // поле целиком
    int _pairsTotal = 8;               // сколько всего пар спрятано
    // One cursor per seat online, so the waiting seat's arrows never move the mover's.
    readonly int[] _cur = new int[2];
    /// <summary>
    /// _attempts counts every completed two-card attempt by either seat; _turn is the seat to flip
    /// next, 0 or 1.
    /// </summary>
    int _attempts, _turn;
    int _wins, _draws, _losses;        // за смену
    int _best;                          // лучшая одиночная партия — в попытках (0: ещё не играли)
    string _last = "";
    Phase _phase = Phase.Play;
    /// <summary>
    /// _now grows only by Tick's dt and is never reset; _until and _botAt are absolute moments on
    /// that clock, set by Missed, HandToBot and BotStep.
    /// </summary>
    double _now, _until, _botAt;
    bool _over;
    string _p1 = "Первый игрок", _p2 = "Компьютер";

    // Ум соперника: доля хороших ходов и доля забывчивости.
    static (double smart, double forget) BotMind(int level) => level switch
    {
        1 => (0.35, 0.35),
        3 => (1.00, 0.00),
        _ => (0.75, 0.12),
    };

    /// На двоих: за одним компьютером или по сети.
    bool TwoPlayers => _setup.HotSeat || _setup.IsOnline;
    bool Online => _setup.IsOnline;
    bool Solo => _setup.IsSolo;
    /// <summary>
    /// A game is against the computer only when it is neither solo nor a two-player mode.
    /// </summary>
    bool AgainstBot => !Solo && !TwoPlayers;

    int Cells => _rows * _cols;
    /// <summary>
    /// Online, each seat has its own cursor chosen by _host.Seat; every other mode shares slot 0,
    /// and the computer never moves it because BotStep passes its pick straight to Flip.
    /// </summary>
    int Cur { get => _cur[Online ? _host.Seat : 0]; set => _cur[Online ? _host.Seat : 0] = value; }
    /// <summary>
    /// True only against the computer while seat 1 holds the turn; CloseShown checks it to start
    /// the computer's pause.
    /// </summary>
    bool IsBotTurn => AgainstBot && _turn == 1;

    string SizeText => Numbers.Word(_rows) + " на " + Numbers.Word(_cols);

    // Чей ход: -1, пока партия закончена или карточки показываются.
    public int TurnSeat => !_over && _phase != Phase.Show ? _turn : -1;

    public Session(IGameHost host)
    {
        _host = host;
    }

    // --- сдача и сброс ---

    public void Start()
    {
        // The setup and board size are read only here, so a new game from the letter key or the
        // continue dialog keeps the same size and mode.
        _setup = _host.Setup;
        ReadOptions();
        _p1 = _host.PlayerName;
        // In a two-player game the second name is the host's second player, or a generic name if
        // the host lists only one; otherwise seat 1 is the computer.
        _p2 = TwoPlayers ? (_host.Players.Count > 1 ? _host.Players[1] : "Второй игрок") : "Компьютер";
        NewGame();
    }

    void ReadOptions()
    {
        // Option size 0 gives 3 by 4 (six pairs), 2 gives 4 by 6 (twelve), 3 gives 6 by 6
        // (eighteen), and 1 or any other value gives 4 by 4 (eight).
        var size = _setup.Get("size", 1) switch
        {
            0 => (3, 4),
            2 => (4, 6),
            3 => (6, 6),
            _ => (4, 4),
        };
        (_rows, _cols) = size;
        // Every listed size has an even cell count, so halving leaves no card without a partner.
        _pairsTotal = Cells / 2;
    }

    /// <summary>
    /// The per-shift tallies _wins, _draws, _losses and _best are not touched here, so they carry
    /// over from game to game, and _now keeps running.
    /// </summary>
    void NewGame()
    {
        // The loop reads names[0] through names[Cells - 1], so the dealt list must hold at least
        // Cells names; the card at position i gets names[i].
        var names = Deck.Deal(_pairsTotal, _rng);
        _b = new Card[Cells];
        for (var i = 0; i < Cells; i++) _b[i] = new Card { Name = names[i] };
        _open.Clear();
        _botKnows.Clear();
        _attempts = 0;
        _pairs[0] = _pairs[1] = 0;
        // The cursors of both seats return to the top-left card.
        Array.Clear(_cur);
        _turn = 0;
        _over = false;
        _phase = Phase.Play;
        // Zeroed deadlines are harmless, because Tick only checks them in the Show and Bot phases
        // and the phase is now Play.
        _until = _botAt = 0;

        _host.Cue(GameCue.Start);
        _host.Say(IntroSpeech);
        _host.Status(Status);
        Note("Новая партия.");
    }

    string IntroSpeech
    {
        get
        {
            // All three intros share this line. For 4 by 4 it announces eight pairs, and the solo
            // text adds the doubling bound of eight plus SoloSlack, ten attempts.
            var size = $"Поле {SizeText}: {Numbers.Items(_pairsTotal, "пара", "пары", "пар")}. ";
            if (Solo)
                return $"{_p1}, меморина. Вы открываете карточки один и играете до последней пары. " +
                       size +
                       $"Очко за каждую пару, и вдвое больше, если уложитесь в " +
                       $"{Numbers.Word(_pairsTotal + SoloSlack)} попыток. " +
                       "Стрелки — выбор карточки, Энтер — открыть. Эф1 — справка.";
            if (AgainstBot)
                return $"{_p1}, меморина. Вы играете против компьютера, сложность " +
                       $"«{GameSetup.BotLevelName(_setup.BotLevel)}». " + size +
                       "Кто соберёт больше пар, тот и победил. Открываете вы: " +
                       "стрелки — выбор карточки, Энтер — открыть. Эф1 — справка.";
            return (Online ? "Меморина по сети. " : $"{_p1}, меморина вдвоём за одним компьютером. ") +
                   $"Играют {_p1} и {_p2}. " + size +
                   "Кто соберёт больше пар, тот и победил; нашёл пару — открываешь ещё раз. " +
                   $"Первым открывает {_p1}. Стрелки — выбор карточки, Энтер — открыть. " +
                   "Эф1 — справка.";
        }
    }

    // --- язык ---

    string CardSpeech(int i)
    {
        // Owner is checked first because a collected pair has Open cleared; in any other order a
        // matched card would read as closed.
        if (Matched(i)) return $"{Cell(i)} — собрана: {_b[i].Name}";
        if (_b[i].Open) return $"{Cell(i)} — открыта: {_b[i].Name}";
        return $"{Cell(i)} — закрыта";
    }

    bool Matched(int i) => _b[i].Owner >= 0;
    string Cell(int i) => Coords.Cell(Row(i), Col(i));
    /// <summary>
    /// Positions run row by row: on a 4-column board, index 9 is row 2, column 1, counting from
    /// zero.
    /// </summary>
    int Row(int i) => i / _cols;
    int Col(int i) => i % _cols;
    string NameOf(int seat) => seat == 0 ? _p1 : _p2;

    void Note(string text)
    {
        // The text kept here is what F7 repeats; every event also goes to the host log.
        _last = text;
        _host.Log(text);
    }

    // --- ввод ---

    public void Key(GameKey k)
    {
        switch (k.Code)
        {
            case KeyCode.Escape:
                _host.Say("Выходим из меморины.");
                _host.Exit();
                break;
            case KeyCode.Home:
                SetCursor(0);
                break;
            case KeyCode.End:
                SetCursor(Cells - 1);
                break;
            case KeyCode.Left:
                Move(0, -1, k.Shift);
                break;
            case KeyCode.Right:
                Move(0, 1, k.Shift);
                break;
            case KeyCode.Up:
                Move(-1, 0, k.Shift);
                break;
            case KeyCode.Down:
                Move(1, 0, k.Shift);
                break;
            case KeyCode.Enter:
            case KeyCode.Space:
                Press();
                break;
            case KeyCode.F2:
                SayBoard();
                break;
            case KeyCode.F3:
                SayPairs();
                break;
            case KeyCode.F4:
                SayScore();
                break;
            case KeyCode.F5:
                Hint();
                break;
            case KeyCode.F7:
                _host.Say(_last.Length > 0 ? _last : "Пока ничего не произошло.");
                break;
            case KeyCode.F1:
            case KeyCode.Help:
                _host.Say(Help);
                break;
            case KeyCode.Char:
                // Only the Latin n and the Cyrillic н start a new game, which also happens
                // mid-game and discards the current board; any other character is ignored.
                if (k.Ch != 'n' && k.Ch != 'н') return;
                NewGame();
                break;
        }
    }

    void Press()
    {
        // Checks run in order: a finished game, then a reveal or computer turn, then online turn
        // ownership. Only after all of them pass is the cursor cell flipped, and in hot-seat play
        // any press acts for whoever holds the turn.
        if (_over)
        {
            _host.Say("Партия закончена. Сыграть ещё — в окне продолжения: Энтер, отказ — Эскейп.");
            return;
        }
        switch (_phase)
        {
            case Phase.Show:
                _host.Cue(GameCue.Invalid);
                return;
            case Phase.Bot:
                _host.Cue(GameCue.Invalid);
                _host.Say("Ход компьютера.");
                return;
        }
        // Online, the refusal goes only to the seat that pressed.
        if (Online && _host.Seat != _turn)
        {
            _host.CueTo(_host.Seat, GameCue.Invalid);
            _host.SayTo(_host.Seat, $"Сейчас ходит {NameOf(_turn)}.");
            return;
        }
        Flip(Cur);
    }

    void Flip(int i)
    {
        // Matched and already-open cards are refused without counting an attempt, so pressing the
        // first card twice keeps the attempt open.
        if (Matched(i))
        {
            _host.Cue(GameCue.Invalid);
            _host.Say($"{Cell(i)} — эта пара уже собрана: {_b[i].Name}.");
            return;
        }
        if (_b[i].Open)
        {
            _host.Cue(GameCue.Invalid);
            _host.Say($"{Cell(i)} уже открыта: {_b[i].Name}. Откройте другую карточку.");
            return;
        }

        _b[i].Open = true;
        _open.Add(i);
        // Against the computer, every card turned by either side is remembered, so the computer
        // learns from the player's flips too; FoundPair and Forget are the only removals.
        if (AgainstBot) _botKnows[i] = _b[i].Name;   // компьютер запоминает каждую открытую карточку

        Note($"{NameOf(_turn)} открыл {Cell(i)} — {_b[i].Name}");

        // Первая карточка: имя называем и ждём вторую.
        if (_open.Count == 1)
        {
            _host.Cue(GameCue.Edge);
            _host.Say($"{Cell(i)} — {_b[i].Name}. Ищите пару: откройте вторую карточку.");
            _host.Status(Status);
            return;
        }

        // Вторая: сравниваем имена.
        _attempts++;
        // _open holds exactly two positions here, in the order they were flipped.
        var first = _open[0];
        var second = _open[1];
        // Names are compared as plain strings, and the result alone decides between a pair and a
        // miss.
        var match = _b[first].Name == _b[second].Name;

        if (match) FoundPair(first, second); else Missed(first, second);
    }

    void FoundPair(int a, int b)
    {
        // Ownership goes to the seat that made the pair. Both cards become not Open but count as
        // matched, which speech, drawing and the computer's choices all check first.
        _b[a].Owner = _b[b].Owner = _turn;
        _b[a].Open = _b[b].Open = false;
        _open.Clear();
        // These positions leave the computer's memory, so it never chooses a collected card.
        _botKnows.Remove(a);
        _botKnows.Remove(b);
        // _turn is unchanged, so the same seat keeps flipping; if that seat is the computer, the
        // phase is still Bot and BotStep schedules another card.
        _pairs[_turn]++;

        _host.Cue(GameCue.Start);
        _host.Status(Status);

        // Забрали последнюю пару — ход закончен, дальше итоги подводит Finish();
        // сказать про продолжение здесь — и соврать.
        if (_pairs[0] + _pairs[1] >= _pairsTotal)
        {
            // With 8 pairs, reaching a 5–3 score makes this the last pair, and control goes to
            // Finish instead of inviting another flip.
            _host.Say($"Пара: {_b[a].Name} — {Cell(a)} и {Cell(b)}. Последняя пара на поле!");
            Note($"{NameOf(_turn)}: пара — {_b[a].Name}");
            Finish();
            return;
        }

        // The count spoken is the current seat's own pairs, not the board total.
        var got = Numbers.Items(_pairs[_turn], "пара", "пары", "пар");
        _host.Say($"Пара: {_b[a].Name} — {Cell(a)} и {Cell(b)}. " +
              (Solo
                  ? $"Собрано пар: {got}. Открывайте дальше."
                  : $"У {NameOf(_turn)} теперь {got}. Ход остаётся за ним: открывайте ещё."));
        Note($"{NameOf(_turn)}: пара — {_b[a].Name}");
    }

    void Missed(int a, int b)
    {
        // Карточки показываем достаточно долго, чтобы их запомнили, и ход переходит.
        _phase = Phase.Show;
        // The two cards stay in _open during the reveal. Tick closes them 4.5 seconds of game time
        // later, and Press is refused meanwhile.
        _until = _now + RevealSeconds;

        _host.Cue(GameCue.Invalid);
        _host.Status(Status);
        _host.Say($"Не пара: {Cell(a)} — {_b[a].Name}, {Cell(b)} — {_b[b].Name}. " +
              (Solo ? "Запоминайте: обе сейчас закроются." : "Запоминайте: обе закроются, и ход перейдёт."));
        Note($"{NameOf(_turn)}: не пара — {_b[a].Name} и {_b[b].Name}");
    }

    void CloseShown()
    {
        // Only the two mismatched cards can be here, because a matched pair is cleared from _open
        // at once.
        foreach (var i in _open) _b[i].Open = false;
        _open.Clear();
        _phase = Phase.Play;

        if (Solo)
        {
            _host.Say("Карточки закрылись. Открывайте дальше.");
            _host.Status(Status);
            return;
        }

        // Seats alternate between 0 and 1; in solo play the turn stays at 0 because the method has
        // already returned.
        _turn = 1 - _turn;
        _host.Cue(GameCue.Success);
        _host.Say($"Карточки закрылись. Ход {NameOf(_turn)}.");
        _host.Status(Status);
        // If the computer now holds the turn, the Bot phase starts and Press is refused until its
        // turn ends.
        if (IsBotTurn) HandToBot();
    }

    void HandToBot()
    {
        // The first computer card comes BotPause seconds later on the _now clock.
        _phase = Phase.Bot;
        _botAt = _now + BotPause;
    }

    void Move(int dRow, int dCol, bool throughEdge)
    {
        var row = Row(Cur) + dRow;
        var col = Col(Cur) + dCol;
        // An off-board move either stops with a cue or, with Shift, wraps only the moved axis:
        // Left from column 0 on four columns gives (−1 + 4) % 4 = 3 in the same row.
        if (row < 0 || row >= _rows || col < 0 || col >= _cols)
        {
            if (!throughEdge)
            {
                _host.Cue(GameCue.Invalid);
                return;
            }
            // Шифт: курсор переходит через край на противоположную сторону.
            row = (row + _rows) % _rows;
            col = (col + _cols) % _cols;
        }
        SetCursor(row * _cols + col);
    }

    void SetCursor(int i)
    {
        // The double modulo keeps any index on the board, negatives included: −1 on 16 cells
        // becomes 15. Speech about the card goes only to the seat that moved.
        Cur = ((i % Cells) + Cells) % Cells;
        _host.Cue(GameCue.Move);
        _host.SayTo(_host.Seat, CardSpeech(Cur));
        _host.Status(Status);
    }

    /// <summary>
    /// Phase takes priority over the turn. In solo and computer games the idle line shows seat 0's
    /// pairs only.
    /// </summary>
    public string Status => _over
        ? "Партия закончена — ждём окно продолжения"
        : _phase == Phase.Show
            ? "Карточки открыты — сейчас закроются"
            : _phase == Phase.Bot
                ? "Ход компьютера"
                : TwoPlayers
                    ? $"Ход: {NameOf(_turn)}. Курсор: {Coords.Short(Row(Cur), Col(Cur))}"
                    : $"Курсор: {Coords.Short(Row(Cur), Col(Cur))}. Пар собрано {_pairs[0]} из {_pairsTotal}";

    public string Help =>
        HotSeatLine +
        $"Поле {SizeText}: {Numbers.Items(_pairsTotal, "пара", "пары", "пар")}, " +
        $"{Numbers.Items(Cells, "карточка", "карточки", "карточек")}. " +
        "За попытку открывают две карточки: имена совпали — пара нашлась и ход продолжается, " +
        "не совпали — обе закрываются и ход переходит. " +
        "Стрелки — выбор карточки; у края курсор останавливается, шифт со стрелкой переходит через край. " +
        "Энтер или пробел — открыть выбранную карточку. " +
        "Эф2 — прочитать поле: что открыто и что ещё закрыто. " +
        "Эф3 — перечислить собранные пары. Эф4 — счёт, Эф5 — подсказка, Эф7 — последнее событие. " +
        "Буква Н — новая партия. Эф1 — эта справка. Эскейп — выйти в список игр.";

    /// <summary>
    /// Names the mode with the same three-way split as AgainstBot: solo, two players, otherwise the
    /// computer.
    /// </summary>
    string HotSeatLine => Solo
        ? $"{_p1} играет один. "
        : TwoPlayers
            ? $"Играют {_p1} и {_p2}. "
            : $"{_p1} играет против компьютера. ";

    // --- чтение поля ---

    void SayBoard()
    {
        // Reads face-up cards first, then the pair count, then closed cards grouped by row,
        // skipping rows with none; matched cards appear in neither list.
        var parts = new List<string>();

        // Сначала открытые карточки.
        var open = _open.Where(i => !Matched(i)).ToList();
        parts.Add(open.Count == 0
            ? "Открытых карточек нет."
            : "Открыто: " + string.Join(", ", open.Select(
                  i => $"{Cell(i)} — {_b[i].Name}")) + ".");

        parts.Add($"Собрано пар: {Numbers.Word(_pairs[0] + _pairs[1])} из {Numbers.Word(_pairsTotal)}.");

        // Закрытые карточки перечисляем по рядам.
        var parts2 = new List<string>();
        for (var row = 0; row < _rows; row++)
        {
            var closed = new List<string>();
            for (var col = 0; col < _cols; col++)
            {
                var i = row * _cols + col;
                if (!Matched(i) && !_b[i].Open) closed.Add(Coords.Cell(row, col));
            }
            if (closed.Count > 0) parts2.Add("Ряд " + Numbers.Word(row + 1) + ": " + string.Join(", ", closed));
        }
        parts.Add(parts2.Count == 0
            ? "Закрытых карточек не осталось."
            : $"Закрыто {Numbers.Items(ClosedCount(), "карточка", "карточки", "карточек")}. " +
              string.Join(". ", parts2) + ".");

        _host.Say(string.Join(" ", parts));
    }

    /// <summary>
    /// Counts the same cells that the row listing names, so the spoken total matches the rows read
    /// out.
    /// </summary>
    int ClosedCount()
    {
        var n = 0;
        for (var i = 0; i < Cells; i++) if (!Matched(i) && !_b[i].Open) n++;
        return n;
    }

    void SayPairs()
    {
        var found = new List<string>();
        for (var i = 0; i < Cells; i++)
        {
            if (!Matched(i)) continue;
            // Каждую пару перечисляем один раз — у неё два слота на поле.
            if (found.Any(t => t.StartsWith(_b[i].Name + " ", StringComparison.Ordinal))) continue;
            // Each matched name is listed once, at its lowest position, joining every matched cell
            // with that name; two-player modes add the owner of that first cell.
            var cells = string.Join(" и ", Enumerable.Range(0, Cells)
                .Where(j => Matched(j) && _b[j].Name == _b[i].Name)
                .Select(Cell));
            var who = TwoPlayers ? $" — за {NameOf(_b[i].Owner)}" : "";
            found.Add($"{_b[i].Name} {cells}{who}");
        }
        _host.Say(found.Count == 0
            ? "Пока не собрано ни одной пары."
            : $"Собрано {Numbers.Items(found.Count, "пара", "пары", "пар")}: " +
              string.Join("; ", found) + ".");
    }

    void SayScore()
    {
        var parts = new List<string>();
        // Two-player and computer games name both seats' pairs; solo compares seat 0 against the
        // total.
        parts.Add(!Solo
            ? $"Пар у {_p1}: {Numbers.Word(_pairs[0])}, у {_p2}: {Numbers.Word(_pairs[1])}."
            : $"Собрано пар: {Numbers.Word(_pairs[0])} из {Numbers.Word(_pairsTotal)}.");
        parts.Add($"Попыток: {Numbers.Fem(_attempts)}.");
        parts.Add(_over ? "Партия закончена." :
            _phase == Phase.Show ? "Карточки открыты — сейчас закроются." :
            _phase == Phase.Bot ? "Ход компьютера." :
            $"Ход {NameOf(_turn)}.");
        // _best stays 0 until a solo game finishes, which selects the first-game wording.
        if (Solo) parts.Add(_best > 0
            ? $"Лучшая партия за смену: {Numbers.Items(_best, "попытка", "попытки", "попыток")}."
            : "Это первая партия за смену.");
        parts.Add($"За смену: побед {Numbers.Word(_wins)}, ничьих {Numbers.Word(_draws)}, " +
                  $"поражений {Numbers.Word(_losses)}.");
        _host.Say(string.Join(" ", parts));
    }

    void Hint()
    {
        // Advice follows the same priority as Press: finished, reveal, computer turn, then one
        // open card, then general guidance for the mode.
        if (_over)
        {
            _host.Say("Партия закончена: Энтер в окне продолжения — сыграть ещё, Эскейп — выйти.");
            return;
        }
        if (_phase == Phase.Show)
        {
            _host.Say("Подождите немного: открытые карточки сейчас закроются, и запомните их места.");
            return;
        }
        if (_phase == Phase.Bot)
        {
            _host.Say("Ход компьютера. Пока он ходит, запоминайте, что открывается: " +
                  "закрытые карточки он не видит.");
            return;
        }
        // In the Play phase _open holds zero or one card, because a second flip either clears it
        // or starts the reveal.
        var open = _open.Where(i => !Matched(i)).ToList();
        if (open.Count == 1)
        {
            _host.Say($"Открыта {Cell(open[0])} — {_b[open[0]].Name}. " +
                  "Вспоминайте, где вы её уже видели: пару ищут среди карточек, которые открывались раньше.");
            return;
        }
        _host.Say(Solo
            ? $"Открывайте любую закрытую карточку. Чем меньше попыток, тем больше очков: до " +
              $"{Numbers.Word(_pairsTotal + SoloSlack)} попыток они удваиваются. " +
              "Эф4 — счёт, Эф2 — что ещё закрыто."
            : "Открывайте карточку, которую уже видели: тогда вторую есть шанс угадать сразу. " +
              "Эф3 — собранные пары, Эф2 — что ещё закрыто, Эф4 — счёт.");
    }

    // --- время ---

    public void Tick(double dt)
    {
        // Time advances even after the game ends, so deadlines in the next game are measured on
        // the same continuing clock.
        _now += dt;
        if (_over) return;

        // At most one timer fires per tick, so a computer turn started inside CloseShown runs on a
        // later tick.
        if (_phase == Phase.Show && _now >= _until) CloseShown();
        else if (_phase == Phase.Bot && _now >= _botAt) BotStep();
    }

    // --- компьютер ---

    void BotStep()
    {
        // Repeats Tick's conditions so that the step does nothing outside the computer's turn.
        if (_over || _phase != Phase.Bot) return;

        // Forgetting happens before each card choice, so the computer may lose a card it saw a
        // moment ago.
        Forget();
        var pick = ChooseBotCard();
        // -1 comes only when no closed, unmatched card is left; returning to Play stops Tick from
        // calling this method again.
        if (pick < 0)
        {
            // Закрытых карточек нет — выходим из хода компьютера.
            _phase = Phase.Play;
            return;
        }
        // The pick goes through the player's Flip, so the computer's cards are spoken, logged,
        // counted as attempts and remembered like any other.
        Flip(pick);
        // Если ход всё ещё за компьютером — следующая карточка после паузы.
        if (!_over && _phase == Phase.Bot) _botAt = _now + BotPause;
    }

    void Forget()
    {
        // At level 1 each call forgets one random remembered card with chance 0.35, at the default
        // level 0.12, and at level 3 never, because forget is 0.
        var mind = BotMind(_setup.BotLevel);
        if (mind.forget <= 0 || _botKnows.Count == 0) return;
        if (_rng.NextDouble() >= mind.forget) return;
        var keys = _botKnows.Keys.ToList();
        _botKnows.Remove(keys[_rng.Next(keys.Count)]);
    }

    int ChooseBotCard()
    {
        // smart is the chance to use memory for this card; at level 3 it is 1.0, so a known mate
        // or a known pair is always taken.
        var mind = BotMind(_setup.BotLevel);

        // Вторая карточка: если первая уже открыта, а пара ей известна — добрать пару.
        if (_open.Count == 1)
        {
            // Mates are closed, unmatched positions remembered under the open card's name; the
            // open card itself is skipped because it is Open.
            var name = _b[_open[0]].Name;
            var mates = new List<int>();
            for (var i = 0; i < Cells; i++)
            {
                if (_b[i].Open || Matched(i)) continue;
                if (_botKnows.TryGetValue(i, out var known) && known == name) mates.Add(i);
            }
            // If the roll fails or no mate is known, control falls through to the exploration
            // choices below, not to the known-pair search.
            if (mates.Count > 0 && _rng.NextDouble() < mind.smart)
                return mates[_rng.Next(mates.Count)];
        }
        // Первая карточка: если пара какого-то имени уже известна целиком — открыть её
        // и «забрать» их обе за ход; иначе — любая закрытая, чтобы открыть новую.
        else if (_rng.NextDouble() < mind.smart)
        {
            // Remembered closed cards are grouped by name, and any name with two or more positions
            // is a pair the computer can collect over two steps.
            var byName = new Dictionary<string, List<int>>();
            for (var i = 0; i < Cells; i++)
            {
                if (_b[i].Open || Matched(i)) continue;
                if (!_botKnows.TryGetValue(i, out var known)) continue;
                if (!byName.TryGetValue(known, out var list)) byName[known] = list = new List<int>();
                list.Add(i);
            }
            var pairs = byName.Values.Where(l => l.Count >= 2).ToList();
            if (pairs.Count > 0)
            {
                var chosen = pairs[_rng.Next(pairs.Count)];
                // Opening the lowest listed position of the pair lets the mate search on the next
                // step find the other one.
                return chosen[0];
            }
        }

        // Неизвестное: карточка, которую ещё не видели, — исследовать поле; иначе —
        // любая закрытая.
        var unknown = UnknownCards();
        // Unseen cards are preferred for either card of the attempt, so when no mate is chosen the
        // second pick explores instead of reopening a known card.
        if (unknown.Count > 0) return unknown[_rng.Next(unknown.Count)];

        // Only when every closed card is remembered does it choose among all closed cards at
        // random.
        var anyClosed = Enumerable.Range(0, Cells)
            .Where(i => !_b[i].Open && !Matched(i)).ToList();
        return anyClosed.Count > 0 ? anyClosed[_rng.Next(anyClosed.Count)] : -1;
    }

    List<int> UnknownCards()
    {
        var list = new List<int>();
        for (var i = 0; i < Cells; i++)
        {
            // A position is unknown when it is closed, unmatched and absent from _botKnows, which
            // includes cards the computer has forgotten.
            if (!_b[i].Open && !Matched(i) && !_botKnows.ContainsKey(i)) list.Add(i);
        }
        return list;
    }

    // --- конец партии ---

    void Finish()
    {
        // Setting _over first makes Press, Tick and Hint treat the game as ended while the
        // continue dialog is open.
        _over = true;
        _phase = Phase.Over;

        if (Solo)
        {
            FinishSolo();
            return;
        }

        // Results are taken from seat 0's side: mine is the first player's pairs, and the shift
        // tallies and local award belong to that player.
        var mine = _pairs[0];
        var other = _pairs[1];
        var draw = mine == other;
        var win = mine > other;
        var loss = !draw && !win;

        if (draw) { _draws++; _host.Cue(GameCue.Finish); }
        else if (win) { _wins++; _host.Cue(GameCue.BigWin); }
        else { _losses++; _host.Cue(GameCue.Lose); }

        // A win gives 3 plus own pairs, a draw 1 plus pairs, and a loss pairs only. With 8 pairs,
        // 5–3 earns 8 points and 5 coins, while 4–4 earns 5 points and 2 coins.
        var points = (win ? 3 : draw ? 1 : 0) + mine;
        var coins = win ? 5 : draw ? 2 : 1;
        var scoreReport = $"Счёт: {_p1} — {Numbers.Word(mine)}, {_p2} — {Numbers.Word(other)}. ";
        var seasonReport = $"За смену: побед {Numbers.Word(_wins)}, ничьих {Numbers.Word(_draws)}, " +
                           $"поражений {Numbers.Word(_losses)}.";

        Note(FinishSpeech(mine, other, draw));
        _host.Say(FinishSpeech(mine, other, draw) + " " + scoreReport + seasonReport +
              " Открылось окно продолжения: Энтер — сыграть ещё, Эскейп — выйти в список игр.");
        _host.Status(Status);

        if (Online)
        {
            // Online, each seat is awarded from its own side; the last three numbers are the win,
            // draw and loss counts in that order.
            _host.AwardTo(0, "memory", points, coins,
                win ? "победу по парам" : draw ? "ничью по парам" : "поражение по парам",
                win ? 1 : 0, draw ? 1 : 0, loss ? 1 : 0);
            // Seat 1 mirrors seat 0: when seat 0 lost, seat 1 gets 3 plus its pairs, 5 coins and a
            // win count.
            _host.AwardTo(1, "memory", (loss ? 3 : draw ? 1 : 0) + other, loss ? 5 : draw ? 2 : 1,
                loss ? "победу по парам" : draw ? "ничью по парам" : "поражение по парам",
                loss ? 1 : 0, draw ? 1 : 0, win ? 1 : 0);
        }
        else
        {
            // Offline only the local player is awarded, including in games against the computer.
            _host.AwardPoints("memory", points, coins,
                win ? "победу по парам" : draw ? "ничью по парам" : "поражение по парам",
                win ? 1 : 0, draw ? 1 : 0, loss ? 1 : 0);
        }

        // Accepting deals a fresh board of the same size; declining leaves through the host just
        // as Escape does.
        _host.AskContinue("Сыграть ещё партию?", again =>
        {
            if (again)
            {
                NewGame();
                return;
            }
            _host.Say("Выходим из меморины.");
            _host.Exit();
        });
    }

    void FinishSolo()
    {
        // Без промахов поле собирается ровно за число пар; удвоение даётся,
        // если попыток не больше этого числа плюс SoloSlack.
        var perfect = _pairsTotal;
        // On 4 by 4 the bound is 8 + 2 = 10, so ten attempts earn 16 points and eleven earn 8.
        var doubled = _attempts <= perfect + SoloSlack;
        var points = doubled ? perfect * 2 : perfect;
        // Coins depend only on board size: 2 + 8 / 2 = 6 on 4 by 4, and 2 + 18 / 2 = 11 on 6 by 6.
        var coins = 2 + perfect / 2;

        // Finishing a solo game always counts as a win for the shift.
        _wins++;
        // Fewer attempts is better; 0 means no solo game yet, so the first result always becomes
        // the best.
        if (_best == 0 || _attempts < _best) _best = _attempts;

        _host.Cue(GameCue.BigWin);
        _host.Status(Status);

        var report = $"Все пары открыты за {Numbers.Items(_attempts, "попытка", "попытки", "попыток")}. " +
                     (doubled
                         ? "Почти без промахов — очки удвоены. "
                         : $"Без промахов уложились бы в {Numbers.Word(perfect + SoloSlack)} — тогда очки удваиваются. ");
        var season = $"Лучшая партия за смену: {Numbers.Items(_best, "попытка", "попытки", "попыток")}.";

        Note($"Партия собрана за {Numbers.Word(_attempts)} попыток");
        _host.Say(report + $"Начислено {Numbers.Points(points)}, монет {Numbers.Word(coins)}. " + season +
              " Открылось окно продолжения: Энтер — сыграть ещё, Эскейп — выйти в список игр.");
        _host.AwardPoints("memory", points, coins, $"все пары за {Numbers.Word(_attempts)} попыток", 1, 0, 0);
        _host.AskContinue("Сыграть ещё партию?", again =>
        {
            if (again)
            {
                NewGame();
                return;
            }
            _host.Say("Выходим из меморины.");
            _host.Exit();
        });
    }

    string FinishSpeech(int mine, int other, bool draw)
    {
        // A draw needs no winner's name, and solo never reaches this method because Finish hands
        // over to FinishSolo first.
        if (draw) return "Поровну: по " + Numbers.Items(mine, "пара", "пары", "пар") + " — ничья.";
        if (TwoPlayers)
            return mine > other
                ? $"Все пары открыты. Победил {_p1}: {Numbers.Word(mine)} против {Numbers.Word(other)}."
                : $"Все пары открыты. Победил {_p2}: {Numbers.Word(other)} против {Numbers.Word(mine)}.";
        // Reached only against the computer, where seat 1 is the computer and mine equals
        // _pairs[0].
        return _pairs[0] > _pairs[1]
            ? $"Все пары открыты. {_p1}, вы победили: {Numbers.Word(_pairs[0])} против {Numbers.Word(_pairs[1])}."
            : $"Все пары открыты. Компьютер собрал больше: {Numbers.Word(_pairs[1])} против {Numbers.Word(_pairs[0])}.";
    }

    // --- рисунок ---

    public void Render(IVisualSurface s, double time)
    {
        // The board fits 86% of the width and 72% of the height with square cells. A 4-row,
        // 6-column board on 1000 by 800 gives side 576, cell min(96, 144) = 96, and a 576 by 384
        // grid centred slightly above the middle.
        var side = Math.Min(s.Width * 0.86, s.Height * 0.72);
        var cell = Math.Min(side / _cols, side / _rows * 1.0);
        var total = cell * _cols;
        var height = cell * _rows;
        var left = (s.Width - total) / 2;
        var top = (s.Height - height) / 2 - 8;

        s.Clear(0xFF0E1220u);

        // Colours follow state in priority order: matched cards by owner seat, then open cards
        // with a thicker border, then face-down cards.
        for (var i = 0; i < Cells; i++)
        {
            var x = left + cell * Col(i);
            var y = top + cell * Row(i);
            var pad = cell * 0.06;

            var fill = 0xFF151B2Bu;
            var border = 0xFF3A4667u;
            if (Matched(i))
            {
                fill = _b[i].Owner == 0 ? 0xFF1D3A2Eu : 0xFF3A2530u;
                border = _b[i].Owner == 0 ? 0xFF4FC3F7u : 0xFFFF8A65u;
            }
            else if (_b[i].Open)
            {
                fill = 0xFF243055u;
                border = 0xFFFFD166u;
            }
            s.Rect(x + pad, y + pad, cell - 2 * pad, cell - 2 * pad, fill, border,
                _b[i].Open ? 3 : 1);

            // Names are drawn for open and matched cards, while face-down cards show a question
            // mark.
            if (_b[i].Open || Matched(i))
                s.Text(x + cell / 2, y + cell / 2 - 6, _b[i].Name,
                    Matched(i) ? 0xFF9BB4E8u : 0xFFE6ECFFu, cell * 0.17, true, true);
            else
                s.Text(x + cell / 2, y + cell / 2 + 4, "?", 0xFF3A4667u, cell * 0.3, true, true);
        }

        // Рамка курсора, пока карточки не закрываются.
        if (!_over && _phase != Phase.Show)
        {
            var x = left + cell * Col(Cur);
            var y = top + cell * Row(Cur);
            // The cursor border width swings between 1 and 5 over time, drawn on top after all the
            // cards.
            var pulse = 3.0 + 2.0 * Math.Sin(time * 4);
            s.Rect(x + 2, y + 2, cell - 4, cell - 4, 0x14FFD166u, 0xFFFFD166u, pulse);
        }

        // Mirrors the Status property's priority in shorter wording.
        var status = _over ? "Партия закончена" :
            _phase == Phase.Show ? "Открытые карточки закрываются…" :
            _phase == Phase.Bot ? "Ход компьютера…" :
            TwoPlayers ? $"Ход: {NameOf(_turn)}" : "Ваш ход";
        s.Text(s.Width / 2, top + height + 24, status, 0xFFE6ECFFu, 18, true, false);
        s.Text(s.Width / 2, top + height + 50,
            TwoPlayers
                ? $"{_p1}: {_pairs[0]} пар · {_p2}: {_pairs[1]} пар · попыток {_attempts}"
                : $"Пар {_pairs[0]} из {_pairsTotal} · попыток {_attempts}", 0xFF8FA0C4u, 15, true, false);
        s.Text(s.Width / 2, top - 24, $"Меморина {_rows} на {_cols}", 0xFF9BB4E8u, 20, true, true);
    }

    public void Dispose()
    {
    }

    /// <summary>
    /// Card state per position: an Owner above -1 means matched, which speech, drawing and the
    /// computer all check before Open.
    /// </summary>
    sealed class Card
    {
        public string Name = "";
        public int Owner = -1;      // -1: пары ещё нет; иначе 0 или 1 — кто её забрал
        public bool Open;
    }

    /// <summary>
    /// Play takes input from the seat whose turn it is, Show times the reveal after a miss, Bot
    /// times the computer's cards, and Over holds after Finish until a new game.
    /// </summary>
    enum Phase { Play, Show, Bot, Over }
}
