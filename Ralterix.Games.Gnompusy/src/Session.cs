/*
 * Runs one game of a turn-based mining contest on a five-by-five board of card stacks. It
 * announces every event as queued speech and draws the board on request. The host drives it
 * through Start, Key, Tick and Render: Start and Restart deal a fresh Mine, put the gnomes in
 * their doorways and open seat 0's turn, and Key dispatches input by the string phase ("roll",
 * "step", "aim", "over"). A normal turn runs StartTurn, then RollDice, then Dig or a step, then
 * EndTurn, which checks the end conditions and either picks the next seat or hands a reply to the
 * monster in a fight. Tick counts down the delays for that reply and for computer seats. Sentences
 * gathered by Talk go out in one batch when Flush runs at the end of each public entry point,
 * while _clash, _calls and _mobs carry fight state from turn to turn.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Ralterix.Shared;

namespace Ralterix.Games.Gnompusy;

/// <summary>Игра целиком: шахта пять на пять, стопки по пять карточек, кубик.</summary>
internal sealed class Session : IGameSession, IDisposable, ITurnGame
{
    /// <summary>
    /// Appended to every fight announcement in Spawn, EnterMob and AnswerCall; the die-to-blow
    /// mapping it describes is the one ClashAct switches on, so the two must change together.
    /// </summary>
    private const string ClashKeys = "В бою кубик называет удар: один — побег, два — толчок, три — раскопки, четыре — бросок через себя, пять — воровство, шесть — дуэль.";

    private readonly Gnompusy _game;
    private readonly IGameHost _host;
    /// <summary>
    /// One generator serves the deal, every die roll that Forced does not supply, the random side
    /// in Sink and the random tie-breaks in the bot's scoring.
    /// </summary>
    private readonly Random _rng = new();
    private readonly List<Gnome> _gnomes = new();
    /// <summary>
    /// Replaced by Mine.Deal on each Start and Restart, so code must read the mine through this
    /// field and never keep an old reference.
    /// </summary>
    private Mine _mine = new();

    /// <summary>
    /// A monster has its own board position, separate from any gnome. A dead one can stay in _mobs
    /// with Dead set, so drawing, Around, WhereAll and EnterMob all filter on Dead, and Lives
    /// counts down in Steal, Duel and MobAct until KillMob runs.
    /// </summary>
    internal sealed class Mob { public int Row, Col; public int Lives; public bool Boss; public bool Dead; public string Name = ""; }

    /// <summary>
    /// Per-seat state; a gnome's index in _gnomes is its seat number everywhere in the class,
    /// including the host calls SayTo, CueTo and AwardTo.
    /// </summary>
    internal sealed class Gnome
    {
        public int Row, Col;
        public int Lives = 3;
        public int Rubies, Emeralds, Diamonds, Sapphires;
        public int Pick = 10;                    // прочность кирки
        public bool Alive = true, Boots, Lantern, Helmet;
        /// <summary>
        /// One-shot effects, each cleared when it is used: Firm cancels one push, NoDig cancels one
        /// dig, Skip costs one whole turn in StartTurn, and Vigour grants one extra roll after a
        /// dig.
        /// </summary>
        public bool Firm, NoDig, Skip, Vigour;
        /// <summary>
        /// -1 means nothing chosen; DrinkPotion treats any index outside the bag as 0 and resets
        /// the choice to 0 after drinking.
        /// </summary>
        public int Chosen = -1;                 // выбранное зелье
        public List<Potion> Potions { get; } = new();
    }
    /// <summary>
    /// A running fight. With a monster, A is the gnome and B stays -1; between gnomes, A and B are
    /// the two seats, and EndTurn then alternates the turn between them until the fight ends.
    /// </summary>
    internal sealed class Clash
    {
        public int A;
        public int B = -1;
        public bool WithMob => Mob != null;
        public Mob? Mob;
    }

    /// <summary>
    /// Every monster dug up this game, alive or dead; cleared only by Restart and Dispose.
    /// </summary>
    private readonly List<Mob> _mobs = new();
    private Session.Clash? _clash;
    /// <summary>
    /// Seats that were challenged; each seat appears at most once, and AnswerCall removes it when
    /// that seat's turn begins.
    /// </summary>
    private readonly List<int> _calls = new();
    /// <summary>
    /// Number of seats, fixed in Start; the "Компьютер N" naming and the opening text depend on it.
    /// </summary>
    private int _count;
    private int _turn;
    /// <summary>
    /// "roll" waits for the die, "step" waits for an arrow and Enter, "aim" steers the sapphire
    /// teleport, and "over" is set by Finish.
    /// </summary>
    private string _phase = "roll";
    private int _die;
    private int _aimRow, _aimCol;             // прицел Тэ
    private int _stepRow, _stepCol;           // прицел выбора клетки
    /// <summary>
    /// Set by a rolled one in a fight; the next successful step then ends the fight and the turn,
    /// and does not issue a challenge.
    /// </summary>
    private bool _fleeing;
    /// <summary>
    /// _mobThinking means a monster reply is pending in Tick; while it is set, CanAct refuses all
    /// input and Refused names the monster.
    /// </summary>
    private bool _online, _hotseat, _over, _mobThinking;
    /// <summary>
    /// Countdown in Tick's dt units before MobAct runs, armed by EndTurn at 0.7.
    /// </summary>
    private double _mobAt;
    /// <summary>
    /// Countdown before the next BotTurn step, armed at 0.9 when a bot's turn starts and at 0.8
    /// after a monster reply.
    /// </summary>
    private double _botAt;
    /// <summary>
    /// Counts restarts; the exit message adds one to include the game that just ended.
    /// </summary>
    private int _games;
    private int _lives = 3, _pick = 10;       // жизни и кирка из настроек
    /// <summary>
    /// Only the last sentence queued before a Flush is kept, so F8 repeats that sentence and not
    /// the whole batch.
    /// </summary>
    private string _last = "";
    /// <summary>
    /// Sentences waiting for the next Flush; Talk only appends, so nothing is heard until a public
    /// entry point flushes.
    /// </summary>
    private readonly List<string> _said = new();
    /// <summary>
    /// Picture paths taken from setup text keys, stored without their "gnompusy." prefix and read
    /// back through Art.
    /// </summary>
    private readonly Dictionary<string, string> _art = new();
    /// <summary>
    /// Die values used before any random roll, consumed in order from the front by Roll.
    /// </summary>
    internal readonly List<int> Forced = new();
    /// <summary>
    /// Toggled by F1; while true, Render draws the help slab instead of the board.
    /// </summary>
    private bool _slab;
    /// <summary>
    /// The last dug card, kept for DrawCard; _hasShown stays false until the first dig, so the card
    /// back is drawn until then.
    /// </summary>
    private Find _shownFind;
    private int _shownWhich;
    private bool _hasShown;

    public Session(Gnompusy game, IGameHost host)
    {
        _game = game;
        _host = host;
    }

    private void Talk(string text) => _said.Add(text);
    /// <summary>
    /// Sends the whole queue as one message joined by spaces, then empties it; an empty queue sends
    /// nothing and leaves _last as it was.
    /// </summary>
    private void Flush()
    {
        if (_said.Count == 0) return;
        _host.Say(string.Join(" ", _said), true);
        _last = _said[^1];
        _said.Clear();
    }

    /// <summary>
    /// Online, the text goes straight to that seat only; offline, it joins the shared queue and is
    /// heard at the next Flush.
    /// </summary>
    private void Tell(int seat, string text)
    {
        if (_online) _host.SayTo(seat, text, true); else Talk(text);
    }

    private string Name(int seat)
    {
        // Any seat outside the gnome list is named "Никто", so callers can pass -1 without a
        // check.
        if (seat < 0 || seat >= _gnomes.Count) return "Никто";
        // Online, the host's player name is used when present and non-empty; otherwise seat 2, for
        // example, is called "Гном 3".
        if (_online) return seat < _host.Players.Count && _host.Players[seat].Length > 0 ? _host.Players[seat] : $"Гном {seat + 1}";
        if (_hotseat) return seat switch { 0 => "Первый гном", 1 => "Второй гном", 2 => "Третий гном", _ => "Четвёртый гном" };
        // Solo play names seat 0 the player's gnome; with two seats the other is "Компьютер", and
        // with three or four, seat 2 becomes "Компьютер 2".
        return seat == 0 ? "Ваш гном" : _count == 2 ? "Компьютер" : $"Компьютер {seat}";
    }

    /// <summary>
    /// Only in solo play are all seats except 0 run by BotTurn; hot-seat and online seats are all
    /// human.
    /// </summary>
    private bool IsBot(int seat) => !_online && !_hotseat && seat != 0;
    /// <summary>
    /// Input is accepted only while the game runs and no monster reply is pending. Online, the
    /// local seat must hold the turn; hot-seat accepts anyone, and solo play accepts input only on
    /// seat 0's turn.
    /// </summary>
    private bool CanAct() => !_over && !_mobThinking && (_online ? _host.Seat == _turn : _hotseat || _turn == 0);

    /// <summary>
    /// -1 after Finish, so the host sees no one holding the turn.
    /// </summary>
    public int TurnSeat => _over ? -1 : _turn;

    // ---- Новая партия

    public void Start()
    {
        var setup = _host.Setup;
        _online = setup.IsOnline;
        _hotseat = setup.HotSeat;
        // Online there are at least two seats even with one player. Offline, the "players" setting
        // is clamped to 0..2 and added to 2, so a setting of 1 gives three gnomes and a setting of
        // 7 gives four.
        _count = _online ? Math.Max(2, _host.Players.Count) : 2 + Math.Clamp(setup.Get("players", 0), 0, 2);
        // Setting 1 gives 15 pick strength and setting 2 gives 20; any other value, including a
        // missing one read as 0, gives 10. Lives on the next line follow the same pattern with 5,
        // 8 or 3.
        int pick = setup.Get("pick", 0) switch { 1 => 15, 2 => 20, _ => 10 };
        int lives = setup.Get("lives", 0) switch { 1 => 5, 2 => 8, _ => 3 };
        _gnomes.Clear();
        (_lives, _pick) = (lives, pick);
        for (int i = 0; i < _count; i++) _gnomes.Add(new Gnome { Lives = lives, Pick = pick });
        _art.Clear();
        // Only keys with the game's prefix are kept, with the prefix cut off, so "gnompusy.field"
        // is stored as "field" and found by Art("field").
        foreach (var (key, value) in setup.Text)
            if (key.StartsWith("gnompusy.", StringComparison.Ordinal)) _art[key["gnompusy.".Length..]] = value;
        _mine = Mine.Deal(_rng);
        Seats();
        _host.Cue(GameCue.Start);
        // Any count of four or more gets the four-sides wording, matching Seats, which wraps
        // doorways by seat modulo 4.
        string sides = _count switch { 2 => "сверху и снизу", 3 => "сверху, снизу и слева", _ => "со всех четырёх сторон" };
        Talk("Гномпусы: Экзамен шахтёра. За столом " + Numbers.Items(_count, "гном", "гнома", "гномов") + ". "
            + $"Кланы заходят в шахту {sides}, каждый через свой проём посередине стены. "
            + $"Поле пять на пять, в каждой клетке стопка вглубь на пять карточек. Пробел бросает кубик: один, три, пять — можно шагнуть в любую сторону; два, четыре, шесть — раскопки под собой. Пятая карта из-под ног открывает провал: туда не пройти никому, у кого нет сапог. У каждого гнома {Numbers.Items(lives, "жизнь", "жизни", "жизней", true)} и {Numbers.Word(pick)} прочности кирки. Кончилась прочность — копать нечем. Экзамен кончается, когда кончились алмазы, кирки или жизни. Кто выкопает больше алмазов, тот и сдал экзамен; остался в шахте один — победил он.");
        // The first turn starts before the Flush, so the opening text and seat 0's first prompt go
        // out as one message.
        StartTurn(0);
        Flush();
    }

    /// <summary>Проёмы кланов посередине стен: сверху, снизу, слева и справа.</summary>
    private void Seats()
    {
        // Doorways are the wall midpoints in the order top, bottom, left, right; seat 2 starts at
        // row 2, column 0, and a fifth online seat would share seat 0's doorway.
        var sides = new[] { (0, 2), (4, 2), (2, 0), (2, 4) };
        for (int i = 0; i < _gnomes.Count; i++) { _gnomes[i].Row = sides[i % 4].Item1; _gnomes[i].Col = sides[i % 4].Item2; }
    }

    private void StartTurn(int seat)
    {
        if (_over) return;
        // A seat outside the list ends the game at once; normally EndTurn always passes an index
        // inside the list.
        if (seat < 0 || seat >= _gnomes.Count) { Finish(); return; }
        _turn = seat;
        _phase = "roll";
        _die = 0;
        _fleeing = false;
        var gnome = _gnomes[seat];
        // A dead seat passes the turn on at once, so EndTurn's own scan and this check together
        // skip fallen gnomes.
        if (!gnome.Alive) { EndTurn(); return; }
        // Капкан держит ровно один ход: следующий гном ходит обычно.
        if (gnome.Skip) { gnome.Skip = false; Talk(Name(seat) + " пропускает ход."); _host.Cue(GameCue.Stop); EndTurn(); return; }
        // A living monster on the gnome's cell takes priority over a pending challenge; the ||
        // stops at the first fight started, and in either case phase is already "roll" and no
        // ordinary prompt is given.
        if (EnterMob(gnome, seat) || AnswerCall(gnome, seat)) { _host.Status(Status); return; }
        string where = Where(gnome, seat);
        if (IsBot(seat))
        {
            Talk("Теперь ходит " + Name(seat) + ". " + where);
            // A bot does nothing here beyond announcing; Tick runs BotTurn once this delay runs
            // out.
            _botAt = 0.9;
        }
        else if (_online)
        {
            Tell(seat, "Ваш ход. " + where + " Пробел бросает кубик.");
            _host.CueTo(seat, GameCue.Start);
        }
        else
        {
            _host.Cue(GameCue.Start);
            Talk(_hotseat ? $"Теперь ходит {Name(seat)}. {where} Пробел бросает кубик." : where + " Ваш ход: пробел бросает кубик.");
        }
        _host.Status(Status);
    }

    /// <summary>
    /// Describes the gnome's cell and how deep its stack is dug, for every turn prompt and step
    /// message.
    /// </summary>
    private string Where(Gnome g, int seat) => Name(seat) + ": " + Loot.WhereDeep(g.Row, g.Col, _mine.At(g.Row, g.Col).Dug) + ".";

    private void EndTurn()
    {
        if (_over) return;
        // The game ends when no diamonds are left in the mine, no cell can be dug, every living
        // gnome's pick is at zero, or at most one gnome lives.
        int alive = _gnomes.Count(x => x.Alive);
        bool picksOut = _gnomes.Where(x => x.Alive).All(x => x.Pick <= 0);
        if (_mine.DiamondsLeft() == 0 || !_mine.AnyDig() || picksOut || alive <= 1) { Finish(); return; }
        // Живой зверь в бою отвечает после хода гнома.
        if (_clash is { Mob: { Dead: false } })
        {
            _mobThinking = true;
            _mobAt = 0.7;
            _host.Status(Status);
        }
        else
        {
            int next;
            if (_clash != null && _clash.B != -1)
            {
                // In a gnome-against-gnome fight the turn bounces between the two fighters,
                // skipping everyone else: on A's turn it goes to B, and on any other turn it goes
                // to A.
                next = _turn == _clash.A ? _clash.B : _clash.A;
            }
            else
            {
                next = _turn;
                // Walks forward with wraparound to the first living seat. With three gnomes, turn
                // 2 and gnome 0 dead, it tries 0, then stops at 1; if none is alive it ends on a
                // dead seat and the next line finishes the game.
                for (int i = 0; i < _gnomes.Count; i++) { next = (next + 1) % _gnomes.Count; if (_gnomes[next].Alive) break; }
                if (!_gnomes[next].Alive) { Finish(); return; }
            }
            StartTurn(next);
        }
    }

    // ---- Раскоп, ход, попадание

    private int Roll()
    {
        // A queued Forced value is taken first and removed, then clamped, so a queued 9 yields 6
        // and a queued 0 yields 1; with the queue empty the roll is uniform from 1 to 6.
        int die = Forced.Count > 0 ? Forced[0] : _rng.Next(1, 7);
        if (Forced.Count > 0) Forced.RemoveAt(0);
        return Math.Clamp(die, 1, 6);
    }

    /// <summary>Бросок кубика: нечётное — шаг в любую сторону, чётное — раскоп, бой снимает кубик.</summary>
    private void RollDice()
    {
        int seat = _turn;
        _die = Roll();
        Talk(Name(seat) + " бросает кубик: " + Numbers.Word(_die) + ".");
        // In a fight the die picks a blow in ClashAct instead of a step or a dig.
        if (_clash != null) { ClashAct(seat, _die); return; }
        // Odd rolls (one, three, five) open the step phase with the aim on the gnome's own cell,
        // so the first arrow press moves it to a neighbour.
        if (_die % 2 == 1)
        {
            _phase = "step";
            _stepRow = _gnomes[seat].Row;
            _stepCol = _gnomes[seat].Col;
            Talk("Можно шагнуть в любую из четырёх сторон. Стрелки ведут прицел, Энтер шагает.");
        }
        else Dig(seat);
    }

    private void Dig(int seat)
    {
        var g = _gnomes[seat];
        // NoDig is checked and consumed before the cell and the pick, so the curse costs this dig
        // even on a cell that could not be dug anyway.
        if (g.NoDig) { g.NoDig = false; Talk("Бессилие: копать не можете, руки не слушаются."); _host.Cue(GameCue.Stop); EndTurn(); return; }
        var cell = _mine.At(g.Row, g.Col);
        // A cell that cannot be dug ends the turn without spending pick strength; the message
        // tells a stone slab from a stack dug to the bottom.
        if (!cell.CanDig) { Talk(cell.Blocked ? "Под вами каменная плита — дальше не докопаться." : "Тут уже всё выкопано до дна."); _host.Cue(GameCue.Stop); EndTurn(); return; }
        // Out of pick strength the turn is lost; only an emerald exchange or a found pick brings
        // strength back.
        if (g.Pick <= 0) { Talk("Кирка сломана: копать нечем. Обменяйте изумруд — И — или найдите новую кирку."); _host.Cue(GameCue.Stop); EndTurn(); return; }
        var card = cell.Top!;
        // The card is read from Top before Dug is raised, and each dig costs exactly one point of
        // pick strength.
        cell.Dug++;
        card.Taken = true;
        g.Pick--;
        _shownFind = card.Find;
        _shownWhich = card.Which;
        _hasShown = true;
        Talk($"{Name(seat)} копает: {Loot.FindWord(card.Find)}{Tail(card)}. Прочность кирки — {Numbers.Word(g.Pick)}.");
        // Apply returns false only when a monster came up and a clash began; the turn end then waits
        // for the battle, unless the sink below moves the gnome off and so ends it.
        bool result = Apply(g, seat, card);
        // The card count, not a fixed five, marks the bottom; once Dug reaches it the cell is
        // impassable without boots and the gnome, if still on it, is moved off.
        if (cell.Dug >= cell.Cards.Count && _mine.At(g.Row, g.Col) == cell) Sink(g, seat);
        // A monster fight that is still running keeps the turn open for the monster's reply;
        // returning here skips both the Vigour reroll and EndTurn.
        if (!result && _clash != null) return;
        // Vigour keeps the same turn by resetting the phase to "roll" without calling EndTurn, so
        // the gnome rolls again and the effect is then gone.
        if (g.Vigour) { g.Vigour = false; _phase = "roll"; Talk("Бодрость: бросайте кубик ещё раз."); }
        else EndTurn();
    }

    /// <summary>Пятая карта вынута: под ногами провал. Непроходимая клетка, гном отходит в сторону.</summary>
    private void Sink(Gnome g, int seat)
    {
        // Directions are numbered 0 up, 1 down, 2 left and 3 right, as elsewhere in the class. A
        // side counts as free when the gnome can pass it and no other living gnome stands there.
        var free = new List<int>();
        for (int i = 0; i < 4; i++)
        {
            int dr = i switch { 0 => -1, 1 => 1, _ => 0 };
            int dc = i switch { 2 => -1, 3 => 1, _ => 0 };
            if (Passable(g.Row + dr, g.Col + dc, g) && Occupied(g.Row + dr, g.Col + dc, seat) < 0) free.Add(i);
        }
        // With every side blocked the gnome stays on the pit and loses one life through Hurt, so a
        // helmet can absorb it.
        if (free.Count == 0) { Talk("Пятая карта вынута, под ногами открылся провал — отойти некуда."); Hurt(g, seat, 1, "провал под ногами"); return; }
        int r0 = g.Row, c0 = g.Col;
        // The side is chosen at random among the free ones, not by any preference.
        int side = free[_rng.Next(free.Count)];
        int row = g.Row + (side == 0 ? -1 : side == 1 ? 1 : 0);
        int col = g.Col + (side == 2 ? -1 : side == 3 ? 1 : 0);
        g.Row = row;
        g.Col = col;
        _host.Cue(GameCue.Nav);
        Talk($"Пятая карта вынута — под ногами провал, дальше не пройти. {Name(seat)} отходит {Loot.SideWord(side)}: {Loot.Where(row, col)}.");
        var clash = _clash;
        // A monster fight bound to the pit cell is dropped once the gnome steps off, while the
        // monster stays on the board and can fight again through EnterMob.
        if (clash is { WithMob: true } && clash.Mob!.Row == r0 && clash.Mob.Col == c0) { _clash = null; Talk(clash.Mob!.Name + " остаётся у провала."); }
    }

    /// <summary>Подпись к карточке: зелье, снаряжение, западня — без них клетку не разобрать.</summary>
    private string Tail(Card card) => card.Find switch
    {
        Find.Potion => " «" + Loot.PotionWord((Potion)card.Which) + "»",
        Find.Gear => " «" + Loot.GearWord((Gear)card.Which) + "»",
        Find.Trap => " «" + Loot.TrapWord((Trap)card.Which) + "»",
        _ => "",
    };

    /// <summary>Откопанная карта: камень, зелье, снаряжение, западня или зверь. Ложь — из земли вылез зверь и завязался бой.</summary>
    private bool Apply(Gnome g, int seat, Card card)
    {
        // The card kind picks the effect; every kind except a monster or boss that actually starts
        // a fight returns true and lets the turn go on.
        switch (card.Find)
        {
            case Find.Empty:
                Talk("Пустая порода: ни камня, ни зелья.");
                return true;
            case Find.Ruby:
                g.Rubies++;
                Talk(Name(seat) + " забирает рубин. Рубинов стало " + Numbers.Word(g.Rubies) + ".");
                return true;
            case Find.Emerald:
                g.Emeralds++;
                Talk(Name(seat) + " забирает изумруд. Изумрудов стало " + Numbers.Word(g.Emeralds) + ".");
                return true;
            case Find.Diamond:
                g.Diamonds++;
                _host.CueTo(seat, GameCue.GameWon);
                Talk($"Алмаз! {Name(seat)} забирает его себе. Алмазов у гнома теперь {Numbers.Word(g.Diamonds)}.");
                return true;
            case Find.Sapphire:
                g.Sapphires++;
                // A sapphire is only counted here; it is spent later by the T key or by the bot's
                // teleport.
                Talk("Сапфир: Тэ перенесёт на любую клетку не ближе одной от других гномов.");
                return true;
            case Find.Potion:
                g.Potions.Add((Potion)card.Which);
                Talk("Зелье в мешке.");
                return true;
            case Find.Gear:
                GearFound(g, seat, (Gear)card.Which);
                return true;
            case Find.Trap:
                TrapHit(g, seat, (Trap)card.Which);
                return true;
            // Spawn returns false when a fight is already running, so in that case Apply returns
            // true and the dig goes on normally while the new monster waits on the board.
            case Find.Monster:
                return !Spawn(g, seat, false);
            case Find.Boss:
                return !Spawn(g, seat, true);
        }
        return true;
    }

    private void GearFound(Gnome g, int seat, Gear gear)
    {
        switch (gear)
        {
            case Gear.Pick:
                // A found pick adds 3 strength capped at 30, so 29 becomes 30, and a gnome at 0
                // gets 3.
                g.Pick = Math.Min(30, g.Pick + 3);
                Talk("Новая кирка: прочность " + Numbers.Word(g.Pick) + ".");
                break;
            case Gear.Helmet:
                g.Helmet = true;
                Talk("Каска: первый удар примет на себя.");
                break;
            case Gear.Boots:
                g.Boots = true;
                Talk("Сапоги: теперь можно ходить по каменным плитам.");
                break;
            // Any gear value other than pick, helmet or boots is treated as the lantern.
            default:
                g.Lantern = true;
                Talk("Фонарь: Эф3 покажет, что лежит на соседних клетках.");
                break;
        }
    }

    /// <summary>Яма режет жизнь, капкан держит ровно один ход, катапульта бросает на две клетки.</summary>
    private void TrapHit(Gnome g, int seat, Trap trap)
    {
        switch (trap)
        {
            case Trap.Pit:
                // Pit: a roll of one or six saves the gnome; two to five costs one life through
                // Hurt, which a helmet can absorb.
                int die = Roll();
                if (die == 1 || die == 6) Talk("Яма: кубик " + Numbers.Word(die) + " — удержались на краю.");
                else { Talk("Яма: кубик " + Numbers.Word(die) + " — падаете."); Hurt(g, seat, 1, "яма"); }
                break;
            case Trap.Snare:
                // Snare: an odd roll frees the gnome; an even roll sets Skip, which StartTurn
                // spends on the gnome's next turn.
                int pin = Roll();
                if (pin is 1 or 3 or 5) Talk("Капкан: кубик " + Numbers.Word(pin) + " — вырвались.");
                else { g.Skip = true; Talk("Капкан: кубик " + Numbers.Word(pin) + " — ход пропущен."); }
                break;
            default:
                Catapult(g, seat);
                break;
        }
    }

    private void Catapult(Gnome g, int seat)
    {
        // The catapult costs one pick strength, never below zero, before its roll, so it is paid
        // even when the mechanism jams.
        g.Pick = Math.Max(0, g.Pick - 1);
        int die = Roll();
        // Three or five jams the throw but still sets Skip.
        if (die is 3 or 5) { g.Skip = true; Talk("Катапульта: кубик " + Numbers.Word(die) + " — механизм заело, но ход пропущен."); return; }
        // One throws up, two down, four left and six right. From row 2, column 3, a four lands on
        // row 2, column 1.
        int side = die switch { 1 => 0, 2 => 1, 4 => 2, _ => 3 };
        int dr = side == 0 ? -1 : side == 1 ? 1 : 0;
        int dc = side == 2 ? -1 : side == 3 ? 1 : 0;
        int row = g.Row + dr, col = g.Col + dc;
        int to_r = g.Row + dr * 2, to_c = g.Col + dc * 2;
        // Both the cell passed over and the landing cell must be passable; otherwise the gnome
        // stays put and loses one life through Hurt.
        if (!Mine.Inside(to_r, to_c) || !Passable(to_r, to_c, g) || !Passable(row, col, g))
        {
            Talk($"Катапульта бросает {Loot.SideWord(side)} — там стена. Прочность кирки {Numbers.Word(g.Pick)}.");
            Hurt(g, seat, 1, "удар о стену");
        }
        else
        {
            g.Row = to_r;
            g.Col = to_c;
            Talk($"Катапульта бросает {Loot.SideWord(side)} на две клетки: {Loot.Where(g.Row, g.Col)}. " + $"Прочность кирки — {Numbers.Word(g.Pick)}.");
        }
    }

    /// <summary>Клетку можно пройти: в границах, не каменная плита и не провал, кроме сапог.</summary>
    private bool Passable(int row, int col, Gnome g)
    {
        // Outside the board is never passable; with boots any cell inside is, including stone
        // slabs and stacks dug to the bottom. Other gnomes are not considered here; callers check
        // Occupied separately.
        if (!Mine.Inside(row, col)) return false;
        var cell = _mine.At(row, col);
        if (g.Boots) return true;
        if (cell.Blocked) return false;
        if (cell.Dug >= cell.Cards.Count) return false;
        return true;
    }

    // ---- Шаг

    private void StepAct(int seat, int dir)
    {
        // dir uses the shared numbering 0 up, 1 down, 2 left, 3 right.
        var g = _gnomes[seat];
        int dr = dir switch { 0 => -1, 1 => 1, _ => 0 };
        int dc = dir switch { 2 => -1, 3 => 1, _ => 0 };
        int row = g.Row + dr, col = g.Col + dc;
        // Refusals here return without ending the turn, so the phase stays "step" and the player
        // can pick another side.
        if (!Mine.Inside(row, col)) { Talk("Там край шахты — " + Loot.SideWord(dir) + " не пройти."); return; }
        int occupied1 = Occupied(row, col, seat);
        // A cell held by another gnome can never be entered; getting next to that gnome is what
        // starts a challenge.
        if (occupied1 >= 0) { Talk("Там стоит " + Name(occupied1) + " — встаньте вплотную рядом: бой завяжется сам."); return; }
        if (!Passable(row, col, g))
        {
            var cell = _mine.At(row, col);
            Talk(cell.Blocked ? Loot.SideWord(dir) + " каменная плита — без сапог не пройти." : Loot.SideWord(dir) + " провал до дна — без сапог не пройти.");
            return;
        }
        g.Row = row;
        g.Col = col;
        _host.Cue(GameCue.Nav);
        Talk($"{Name(seat)} шагает {Loot.SideWord(dir)}: {Where(g, seat)}");
        // A flee step ends the fight and the turn at once, so it never issues a challenge on
        // arrival.
        if (_fleeing)
        {
            _fleeing = false;
            if (_clash != null) { bool stayed = _clash.WithMob; _clash = null; Talk(stayed ? "Зверь остаётся стеречь свою клетку." : "Бой кончен: разошлись по клеткам."); }
            EndTurn();
            return;
        }
        // After a normal step, the first living gnome in an adjacent cell is challenged
        // automatically, and the fight starts on that gnome's turn.
        int near = Neighbour(seat);
        if (near >= 0) Challenged(seat, near, true);       // шаг к сопернику = вызов
        EndTurn();
    }

    /// <summary>
    /// Returns the lowest-numbered living gnome on the cell other than the excepted seat, or -1
    /// when the cell is free.
    /// </summary>
    private int Occupied(int row, int col, int except)
    {
        for (int i = 0; i < _gnomes.Count; i++)
            if (i != except && _gnomes[i].Alive && _gnomes[i].Row == row && _gnomes[i].Col == col) return i;
        return -1;
    }

    /// <summary>Живой гном в одном шаге — встретились вплотную.</summary>
    private int Neighbour(int seat)
    {
        // Only orthogonal neighbours count, at a sum of row and column distances of exactly 1;
        // diagonals and shared cells do not. The lowest seat found is returned.
        var g = _gnomes[seat];
        for (int i = 0; i < _gnomes.Count; i++)
        {
            if (i == seat || !_gnomes[i].Alive) continue;
            var o = _gnomes[i];
            if (Math.Abs(o.Row - g.Row) + Math.Abs(o.Col - g.Col) == 1) return i;
        }
        return -1;
    }

    private void Hurt(Gnome g, int seat, int n, string why)
    {
        // A helmet absorbs one whole hit of any size and is then gone, and no life is lost.
        if (g.Helmet) { g.Helmet = false; Talk("Каска приняла удар на себя (" + why + ")."); return; }
        g.Lives -= n;
        _host.CueTo(seat, GameCue.Failed);
        // Lives are clamped to zero on death. A fight involving the fallen seat ends at once,
        // including a monster fight, since the gnome is always side A there.
        if (g.Lives <= 0)
        {
            g.Lives = 0;
            g.Alive = false;
            Talk(Name(seat) + " выбывает из экзамена: " + why + ".");
            if (_clash != null && (_clash.A == seat || _clash.B == seat)) { _clash = null; Talk("Бой кончен."); }
        }
        else Talk($"{Name(seat)} теряет жизнь ({why}). Осталось {Numbers.Word(g.Lives)}.");
    }

    // ---- Конец партии

    private void Finish()
    {
        // Runs at most once per game; _over also turns every later Tick, StartTurn and EndTurn
        // into a no-op.
        if (_over) return;
        _over = true;
        _phase = "over";
        _mobThinking = false;
        int alive = _gnomes.Count(x => x.Alive);
        int winner = -1;
        int best = -1;
        bool tie = false;
        // A sole survivor wins regardless of diamonds; otherwise every gnome, including dead ones,
        // is compared by diamonds.
        if (alive == 1)
        {
            winner = _gnomes.FindIndex(x => x.Alive);
        }
        else
        {
            for (int i = 0; i < _gnomes.Count; i++)
            {
                int n = _gnomes[i].Diamonds;
                // The tie flag resets only on a strictly higher count, so diamonds 2, 3, 3 end as
                // a tie, while 3, 3, 4 give seat 2 a clear win.
                if (n > best) { best = n; winner = i; tie = false; }
                else if (n == best) tie = true;
            }
        }
        var found = new List<string>();
        for (int i = 0; i < _gnomes.Count; i++) found.Add(Name(i) + " — " + Numbers.Word(_gnomes[i].Diamonds));
        string score = "Алмазы: " + string.Join(", ", found) + ".";
        // A tie goes to the shared result and rewards, with no single winner.
        if (winner < 0 || tie)
        {
            Talk(score + " Экзамен сдан всеми кланами поровну.");
            _host.Cue(GameCue.Draw);
            Reward(-1);
        }
        else
        {
            Talk(alive == 1 ? score + " Экзамен сдал " + Name(winner) + ": он один остался в шахте." : score + " Экзамен сдал " + Name(winner) + ".");
            _host.CueTo(winner, GameCue.Won);
            for (int i = 0; i < _gnomes.Count; i++) if (i != winner) _host.CueTo(i, GameCue.Failed);
            Reward(winner);
        }
        Flush();
        // The host's answer decides: yes restarts and flushes the new opening, no says goodbye and
        // exits; _games + 1 counts the game just finished.
        _host.AskContinue("Ещё экспедиция в шахту?", ok =>
        {
            if (ok) { Restart(); Flush(); }
            else { _host.Say($"Выходим из «{_game.Info.Title}». Экспедиций сыграно: {Numbers.Word(_games + 1)}.", true); _host.Exit(); }
        });
    }

    private void Reward(int winner)
    {
        for (int i = 0; i < _gnomes.Count; i++)
        {
            bool won = i == winner;
            bool shared = winner < 0;
            // Win gives 14 points and 10 coins, loss 3 and 0, and a shared result 6 and 4 to
            // everyone; w, d and l mark exactly one of win, draw or loss.
            int points = shared ? 6 : won ? 14 : 3;
            int coins = shared ? 4 : won ? 10 : 0;
            string why = shared ? "ничья в экзамене шахтёра" : won ? "экзамен сдан" : "экзамен провален";
            int w = shared ? 0 : won ? 1 : 0, d = shared ? 1 : 0, l = shared ? 0 : won ? 0 : 1;
            // Online, every seat is awarded through its own player; offline, only seat 0 is, since
            // other seats are bots or share one device.
            if (_online) _host.AwardTo(i, _game.Id, points, coins, why, w, d, l);
            else if (i == 0) _host.AwardPoints(_game.Id, points, coins, why, w, d, l);
        }
    }

    private void Restart()
    {
        _over = false;
        _games++;
        // Fight state, pending challenges and monsters from the old mine are all dropped before
        // the new deal.
        _clash = null;
        _calls.Clear();
        _mobs.Clear();
        _mine = Mine.Deal(_rng);
        foreach (var g in _gnomes)
        {
            // Lives and pick come back to the setup values chosen in Start.
            g.Lives = _lives;
            g.Pick = _pick;
            g.Rubies = g.Emeralds = g.Diamonds = g.Sapphires = 0;
            // Gear and one-shot effects all reset, so nothing carries over between games;
            // StartTurn then sets the phase back to "roll".
            g.Helmet = g.Lantern = g.Boots = g.Firm = g.NoDig = g.Skip = g.Vigour = false;
            g.Alive = true;
            g.Potions.Clear();
        }
        Seats();
        Talk("Новая шахта: карточки перетасованы и разложены заново.");
        StartTurn(0);
    }

    // ---- Ход по таймеру: зверь в бою и компьютер

    public void Tick(double dt)
    {
        // After Finish nothing ticks; the host's continue prompt owns the flow.
        if (_over) return;
        // A pending monster reply runs before any bot step, and the bot waits until it is done.
        if (_mobThinking)
        {
            _mobAt -= dt;
            if (_mobAt > 0) return;
            _mobThinking = false;
            MobAct();
            Flush();
            _host.Status(Status);
            return;
        }
        // Ticks are ignored unless a computer seat holds the turn.
        if (!IsBot(_turn) || _phase == "over") return;
        _botAt -= dt;
        if (_botAt > 0) return;
        BotTurn();
        Flush();
        _host.Status(Status);
    }

    // ---- Что есть в мешке и вокруг, счёт, подсказки

    /// <summary>Мешок гнома целиком: жизни, кирка, камни, сапоги, фонарь, каска, зелья, чары.</summary>
    private string Bag(int seat)
    {
        // Lives, pick and diamonds are always listed; other stones and gear appear only when
        // present. Potions are numbered from 1, matching the digit keys that ChoosePotion reads.
        var g = _gnomes[seat];
        var parts = new List<string>();
        parts.Add(Numbers.Items(g.Lives, "жизнь", "жизни", "жизней", true));
        parts.Add("кирка на " + Numbers.Word(g.Pick));
        parts.Add(Numbers.Items(g.Diamonds, "алмаз", "алмаза", "алмазов"));
        if (g.Rubies > 0) parts.Add(Numbers.Items(g.Rubies, "рубин", "рубина", "рубинов"));
        if (g.Emeralds > 0) parts.Add(Numbers.Items(g.Emeralds, "изумруд", "изумруда", "изумрудов"));
        if (g.Sapphires > 0) parts.Add(Numbers.Items(g.Sapphires, "сапфир", "сапфира", "сапфиров"));
        var gear = new List<string>();
        if (g.Boots) gear.Add("сапоги");
        if (g.Lantern) gear.Add("фонарь");
        if (g.Helmet) gear.Add("каска");
        if (gear.Count > 0) parts.Add("из снаряжения: " + string.Join(", ", gear));
        if (g.Potions.Count > 0)
        {
            var list = new List<string>();
            for (int i = 0; i < g.Potions.Count; i++) list.Add($"{i + 1} — {Loot.PotionWord(g.Potions[i])}");
            parts.Add("зелья: " + string.Join(", ", list));
        }
        if (g.Firm) parts.Add("выпито зелье стойкости");
        if (g.NoDig) parts.Add("бессилие: копать нельзя");
        if (g.Vigour) parts.Add("бодрость: можно копать ещё раз");
        return string.Join(", ", parts) + ".";
    }

    /// <summary>Четыре клетки вокруг и зверь, если он рядом.</summary>
    private void Around(int seat)
    {
        // Each of the four sides is described in the shared direction order; a side off the board
        // is called the shaft's edge.
        var g = _gnomes[seat];
        var parts = new List<string>();
        for (int i = 0; i < 4; i++)
        {
            int dr = i switch { 0 => -1, 1 => 1, _ => 0 };
            int dc = i switch { 2 => -1, 3 => 1, _ => 0 };
            int r = g.Row + dr, c = g.Col + dc;
            if (!Mine.Inside(r, c)) { parts.Add(Loot.SideWord(i) + " — край шахты"); continue; }
            var cell = _mine.At(r, c);
            // A stack dug to the bottom is reported first, then a slab, and any other cell is
            // plain earth.
            string what = cell.Dug >= cell.Cards.Count ? "пусто, дно" : cell.Blocked ? "каменная плита" : "земля";
            // Фонарь подсматривает карточку снизу; каменную плиту без сапог не вскроет и фонарь.
            if (g.Lantern && cell.Top is { } peek && !cell.Blocked) what += ", а под ней " + Loot.FindWord(peek.Find) + Tail(peek);
            parts.Add(Loot.SideWord(i) + " — " + what);
        }
        // Living monsters on orthogonally adjacent cells are named; the name is looked up again by
        // that position.
        foreach (var (row, col) in _mobs.Where(m => !m.Dead).Select(m => (m.Row, m.Col)))
            if (Math.Abs(row - g.Row) + Math.Abs(col - g.Col) == 1)
                parts.Add("рядом зверь: " + _mobs.First(m => m.Row == row && m.Col == col).Name);
        int near = Neighbour(seat);
        if (near >= 0) parts.Add("вплотную " + Name(near));
        // Sent only to the asking seat when online; offline it goes into the shared queue.
        Tell(seat, Name(seat) + ": " + Loot.WhereDeep(g.Row, g.Col, _mine.At(g.Row, g.Col).Dug) + ". " + string.Join("; ", parts) + ".");
    }

    /// <summary>Счёт по гномам, что найдено алмазов, сколько ещё в шахте.</summary>
    private void Score()
    {
        var parts = new List<string>();
        for (int i = 0; i < _gnomes.Count; i++)
        {
            var g = _gnomes[i];
            // A fallen gnome is named as out, with no stats.
            if (!g.Alive) { parts.Add(Name(i) + " выбыл"); continue; }
            parts.Add($"{Name(i)}: {Numbers.Items(g.Lives, "жизнь", "жизни", "жизней", true)}, " +
                      $"кирка {Numbers.Word(g.Pick)}, {Numbers.Items(g.Diamonds, "алмаз", "алмаза", "алмазов")}");
        }
        // Also reports the diamonds left in the mine, the same count EndTurn tests to end the
        // game.
        Talk(string.Join("; ", parts) + ". В земле осталось алмазов: " + Numbers.Word(_mine.DiamondsLeft()) + ".");
    }

    /// <summary>Подсказка по ситуации: клетка под ногами, кирка, сапфир, рубин, соперник рядом.</summary>
    private void Hint(int seat)
    {
        var g = _gnomes[seat];
        var parts = new List<string>();
        var cell = _mine.At(g.Row, g.Col);
        if (cell.Blocked) parts.Add("Под вами плита — тут не докопаться, шагайте дальше.");
        else if (!cell.CanDig) parts.Add("Клетка выкопана до дна — тут делать нечего, шагайте дальше.");
        if (g.Pick <= 0) parts.Add("Кирка сломана — обменяйте изумруд.");
        if (g.NoDig) parts.Add("Бессилие: сначала переждите.");
        if (g.Sapphires > 0) parts.Add("Есть сапфир: Тэ перенесёт подальше от чужих глаз.");
        // The ruby tip appears only below three lives, a fixed number that does not follow the
        // lives setting.
        if (g.Rubies > 0 && g.Lives < 3) parts.Add("Рубин вернёт три жизни — О.");
        int near = Neighbour(seat);
        if (near >= 0) parts.Add("Рядом стоит " + Name(near) + ": вызов брошен, бой начнётся в его ход.");
        else
        {
            // A rival two cells away is only mentioned; no challenge is issued until the two
            // gnomes are adjacent.
            int other = RivalNear(seat, 2);
            // RivalNear returns -1 when no rival is within two cells, and then nothing is said.
            if (other >= 0) parts.Add("Рядом ходит " + Name(other) + " — сойдётесь вплотную, бой завяжется сам.");
        }
        Tell(seat, string.Join(" ", parts));
    }

    /// <summary>Ближайший соперник в пределах limit клеток.</summary>
    private int RivalNear(int seat, int limit)
    {
        // bestD starts one past the limit, so only rivals within limit cells qualify, and ties
        // keep the lower seat. With limit 2 and rivals at distances 3 and 2, the second one is
        // returned.
        var g = _gnomes[seat];
        int best = -1;
        int bestD = limit + 1;
        for (int i = 0; i < _gnomes.Count; i++)
        {
            if (i == seat || !_gnomes[i].Alive) continue;
            var o = _gnomes[i];
            int d = Math.Abs(o.Row - g.Row) + Math.Abs(o.Col - g.Col);
            if (d < bestD) { bestD = d; best = i; }
        }
        return best;
    }

    /// <summary>Где гном и где соперники — расстояние до зверя и до ближайшего гнома.</summary>
    private void WhereAll(int seat)
    {
        var g = _gnomes[seat];
        var parts = new List<string> { "Вы на " + Loot.WhereDeep(g.Row, g.Col, _mine.At(g.Row, g.Col).Dug) };
        // Only living monsters are listed; a boss passes the filter even at zero lives.
        var foes = _mobs.Where(m => !m.Dead && (m.Boss || m.Lives > 0)).ToList();
        foreach (var (row, col) in foes.Select(m => (m.Row, m.Col)))
        {
            int dist = Math.Abs(row - g.Row) + Math.Abs(col - g.Col);
            var mob = foes.First(m => m.Row == row && m.Col == col);
            parts.Add($"{(mob.Boss ? "босс" : "зверь")} {mob.Name} на {Loot.Where(row, col)}, до него {Len(dist)}");
        }
        for (int i = 0; i < _gnomes.Count; i++)
        {
            if (i == seat || !_gnomes[i].Alive) continue;
            var o = _gnomes[i];
            int dist = Math.Abs(o.Row - g.Row) + Math.Abs(o.Col - g.Col);
            // Distance 0 means the two gnomes share the cell.
            parts.Add(dist == 0 ? Name(i) + " стоит рядом с вами" : $"{Name(i)} на {Loot.Where(o.Row, o.Col)}, до него {Len(dist)}");
        }
        Tell(seat, string.Join("; ", parts) + ".");
    }

    /// <summary>
    /// Plural-aware cell count, such as "две клетки", for the distance phrases in WhereAll.
    /// </summary>
    private static string Len(int n) => Numbers.Items(n, "клетка", "клетки", "клеток", true)!;

    /// <summary>
    /// Spoken by F1 and, when no slab art is set, wrapped onto the slab by DrawSlab; the blow list
    /// inside it repeats ClashKeys.
    /// </summary>
    public string Help =>
        "Гномпусы: Экзамен шахтёра. Пробел бросает кубик: один, три, пять — можно шагнуть; стрелка ведёт прицел по сторонам света и говорит, что на клетке, Энтер шагает. два, четыре, шесть — раскопки под собой, снимается верхняя карточка стопки. Раскопка тратит прочность кирки; изумруд возвращает пять — И, рубин даёт три жизни — О. Цифрами выбирается зелье, Зэт его применяет. Подошёл вплотную — бой завязывается сам, когда до соперника дойдёт ход; Вэ бьёт вызов вручную. Тэ — сапфир переносит на любую клетку не ближе одной от других гномов. Пятая карта из-под ног открывает провал: клетка становится непроходимой, а гном отходит в сторону. Экзамен кончается, когда алмазы найдены, копать нечем или в шахте остался один живой. В бою кубик называет удар: один — побег, два — толчок, три — раскопки, четыре — бросок через себя, пять — воровство, шесть — дуэль. " +
        "Эф1 — эта справка каменной плитой, Эф2 — сумка, Эф3 — вокруг, Эф4 — счёт, Эф5 — подсказка, Эф8 — последнее событие, Эф7 — где я и где соперники.";

    public string Status
    {
        get
        {
            // Shown in the host status line and drawn under the title by Render.
            if (_over) return "Экзамен сдан.";
            int alive = _gnomes.Count(g => g.Alive);
            string battle = _clash == null ? "" : _clash.WithMob ? ", бой с " + _clash.Mob!.Name : ", бой";
            return $"Ходит {Name(_turn)}{battle}. Живых гномов: {Numbers.Word(alive)}. " +
                   $"Алмазов в земле: {Numbers.Word(_mine.DiamondsLeft())}.";
        }
    }

    // ---- Управление

    public void Key(GameKey k)
    {
        // After Finish only F1 reads the help; every other key reminds the player to answer the
        // continue prompt.
        if (_over)
        {
            Talk(k.Code == KeyCode.F1 ? Help : "Экзамен кончен. Ответьте на окно: ещё экспедиция?");
            Flush();
            return;
        }
        switch (k.Code)
        {
            case KeyCode.Space:
            case KeyCode.Enter:
                // The turn check comes first, so only the turn seat teleports with its sapphires.
                if (!CanAct()) Refused();
                else if (_phase == "aim") Teleport();
                else if (_phase == "roll") RollDice();
                else if (_phase == "step") StepHere();
                break;
            // Arrow gets both a sign for moving the teleport aim along an axis and a direction
            // index for the step aim; left is -1 on the column axis, direction 2.
            case KeyCode.Left:   Arrow(-1, 2); break;
            case KeyCode.Right:  Arrow(1, 3); break;
            case KeyCode.Up:     Arrow(-1, 0); break;
            case KeyCode.Down:   Arrow(1, 1); break;
            // F1 both toggles the slab drawing and speaks the help.
            case KeyCode.F1:     _slab = !_slab; Talk(Help); break;
            case KeyCode.F2:     BagSay(); break;
            // Online, look-around, hints and position describe the local seat; offline, they
            // describe whoever holds the turn.
            case KeyCode.F3:     Around(_online ? _host.Seat : _turn); break;
            case KeyCode.F4:     Score(); break;
            case KeyCode.F5:     Hint(_online ? _host.Seat : _turn); break;
            case KeyCode.F7:     WhereAll(_online ? _host.Seat : _turn); break;
            case KeyCode.F8:     Talk(_last.Length > 0 ? "Последнее: " + _last : "Пока ничего не было."); break;
            case KeyCode.Char: Letter(k.Ch); break;
        }
        // Every key ends with one Flush and a status update, so all text a key produced is heard
        // as a single message.
        Flush();
        _host.Status(Status);
    }

    private void Arrow(int sign, int dir)
    {
        // Arrows steer the teleport aim in "aim", the step aim in "step", and otherwise only
        // remind the player to roll.
        if (!CanAct()) { Refused(); return; }
        if (_phase == "aim") { AimMove(sign, dir); return; }
        if (_phase != "step") { Talk("Сначала бросок кубика — пробел."); return; }
        StepAim(dir);
    }

    /// <summary>Прицел на соседней клетке: чья она или что там, без выхода за границу.</summary>
    private void StepAim(int dir)
    {
        // The aim moves one cell per press and is clamped to the board. It can wander past the
        // neighbours, but only a cell at distance exactly 1 gets a description.
        var g = _gnomes[_turn];
        int dr = dir switch { 0 => -1, 1 => 1, _ => 0 };
        int dc = dir switch { 2 => -1, 3 => 1, _ => 0 };
        // Clamping keeps the aim inside rows and columns 0 to 4, so pressing against the edge
        // leaves it in place.
        _stepRow = Math.Clamp(_stepRow + dr, 0, 4);
        _stepCol = Math.Clamp(_stepCol + dc, 0, 4);
        int d = Math.Abs(_stepRow - g.Row) + Math.Abs(_stepCol - g.Col);
        if (d == 0 || d > 1)
        {
            Talk("Прицел на " + Loot.Where(_stepRow, _stepCol) + ". Шагнуть можно только на соседнюю клетку — ведите прицел к своей.");
            _host.Cue(GameCue.Nav);
            return;
        }
        string why = StepWhy(_stepRow, _stepCol);
        Talk($"Прицел на {Loot.Where(_stepRow, _stepCol)}: {why} Энтер — шагнуть.");
        _host.Cue(GameCue.Nav);
    }

    /// <summary>
    /// Builds the one-line description for a neighbouring cell: edge, gnome, impassable, or earth,
    /// with the lantern's peek when the gnome has one.
    /// </summary>
    private string StepWhy(int row, int col)
    {
        var g = _gnomes[_turn];
        if (!Mine.Inside(row, col)) return "край шахты, туда не пройти.";
        int occupied = Occupied(row, col, _turn);
        if (occupied >= 0) return "там стоит " + Name(occupied) + " — встаньте рядом: бой завяжется сам.";
        if (!Passable(row, col, g))
        {
            var blocked = _mine.At(row, col);
            return blocked.Blocked ? "каменная плита — без сапог не пройти." : "провал до дна — без сапог не пройти.";
        }
        var cell = _mine.At(row, col);
        // A lantern reveals the top card of any non-slab cell, matching what Around reports.
        if (g.Lantern && !cell.Blocked && cell.Top is { } peek) return "земля, а под ней " + Loot.FindWord(peek.Find) + Tail(peek) + ".";
        return cell.Dug > 0 ? "начатая земля." : "земля.";
    }

    private void StepHere()
    {
        var g = _gnomes[_turn];
        // With no open neighbour the gnome gives up the step and its turn, as the bot does.
        bool open = false;
        for (int i = 0; i < 4; i++)
        {
            int r = g.Row + (i == 0 ? -1 : i == 1 ? 1 : 0), c = g.Col + (i == 2 ? -1 : i == 3 ? 1 : 0);
            if (Passable(r, c, g) && Occupied(r, c, _turn) < 0) open = true;
        }
        // With no free neighbour the turn is given up, whatever the aim points at, and the bot
        // does the same.
        if (!open) { Talk(Name(_turn) + " топчется: идти некуда."); _phase = "roll"; EndTurn(); return; }
        int d = Math.Abs(_stepRow - g.Row) + Math.Abs(_stepCol - g.Col);
        if (d == 0) Talk("Прицел на вашей клетке. Стрелкой выберите соседнюю и нажмите Энтер.");
        else if (d > 1) { Talk("До прицела " + Numbers.Word(d) + " клеток — шагнуть можно только на соседнюю."); _host.Cue(GameCue.Stop); }
        else
        {
            // The aim is a neighbour here, so comparing rows, then columns, picks the direction. A
            // gnome at row 2, column 2 aiming at row 2, column 3 gets 3, to the right.
            int dir = _stepRow < g.Row ? 0 : _stepRow > g.Row ? 1 : _stepCol < g.Col ? 2 : 3;
            StepAct(_turn, dir);
        }
    }

    private void BagSay()
    {
        // Online, the bag shown is the local seat's, not the turn holder's.
        int seat = _online ? _host.Seat : _turn;
        Tell(seat, Name(seat) + ". " + Bag(seat));
    }

    private void Refused()
    {
        // While a monster reply is pending the fight is active, so the monster is the one named as
        // holding the turn.
        string who = _mobThinking ? _clash!.Mob!.Name : Name(_turn);
        Talk(_online ? "Сейчас ходит " + who + " — дождитесь своего хода." : "Сейчас ходит " + who + ".");
        _host.Cue(GameCue.Stop);
    }

    // ---- Буквы: вызов, зелья, обмены, телепорт

    private void Letter(char ch)
    {
        // Letters match both Latin and Cyrillic keys except the potion key, which matches only
        // Latin z; digits 1 to 9 become potion indexes 0 to 8.
        switch (char.ToLowerInvariant(ch))
        {
            case 'v' or 'в': CallOut(); break;
            case 'z': DrinkPotion(); break;
            case 'o' or 'о': ExchangeRuby(); break;
            case 'i' or 'и': ExchangeEmerald(); break;
            case 't' or 'т': AimStart(); break;
            case >= '1' and <= '9': ChoosePotion(ch - '1'); break;
        }
    }

    /// <summary>Вызов соперника вручную; бой зажигают ещё и те, кто встали рядом сами.</summary>
    private void CallOut()
    {
        // A manual challenge needs the turn and an adjacent living gnome, the same check that a
        // step makes automatically.
        if (!CanAct()) { Refused(); return; }
        int near = Neighbour(_turn);
        if (near < 0) { Talk("Вплотную никого нет — подойдите ближе."); _host.Cue(GameCue.Stop); return; }
        Challenged(_turn, near, false);
    }

    /// <summary>Занесённый вызов: бой начнётся в ход вызванного, когда до него дойдёт очередь.</summary>
    private void Challenged(int seat, int near, bool auto)
    {
        // A seat can be challenged only once at a time; a repeat just repeats the notice. The
        // fight begins in AnswerCall when the challenged seat's turn starts.
        if (_calls.Contains(near))
        {
            Talk(auto ? "Рядом стоит " + Name(near) + " — вызов уже брошен, бой начнётся в его ход." : "Вызов " + Name(near) + " уже брошен — бой начнётся в его ход.");
            return;
        }
        _calls.Add(near);
        Talk(auto ? "Рядом становится " + Name(near) + " — бой завязан сам: когда до него дойдёт ход, начнётся схватка."
                  : Name(seat) + " бросает вызов. Соперник — " + Name(near) + ": когда до него дойдёт ход, начнётся бой.");
    }

    /// <summary>Зелье: лечение, стойкость и бодрость — себе; паралич, ржавчина и бессилие — сопернику.</summary>
    private void DrinkPotion()
    {
        if (!CanAct()) { Refused(); return; }
        var g = _gnomes[_turn];
        if (g.Potions.Count == 0) { Talk("Зелий нет."); _host.Cue(GameCue.Stop); return; }
        // An unset or stale choice falls back to the first potion in the bag.
        if (g.Chosen < 0 || g.Chosen >= g.Potions.Count) g.Chosen = 0;
        var potion = g.Potions[g.Chosen];
        // The potion leaves the bag before its effect is decided, and the choice returns to the
        // first slot.
        g.Potions.RemoveAt(g.Chosen);
        g.Chosen = 0;
        // Loot.Against splits potions into those drunk for oneself and those aimed at a rival.
        if (!Loot.Against(potion))
        {
            switch (potion)
            {
                case Potion.Healing:  g.Lives++; Talk("Лечение: жизней стало " + Numbers.Word(g.Lives) + "."); break;
                case Potion.Firmness: g.Firm = true; Talk("Стойкость: следующий толчок вас не сдвинет."); break;
                // Any non-hostile potion other than healing and firmness grants Vigour.
                default:              g.Vigour = true; Talk("Бодрость: после раскопки можно копать ещё раз."); break;
            }
            return;
        }
        // The target is the rival gnome in the current fight, or else an adjacent gnome; a monster
        // can never be the target.
        int foe = FoeSeat(_turn);
        if (foe < 0) { Talk("Это зелье — противнику, а рядом никого нет."); _host.Cue(GameCue.Stop); return; }
        var target = _gnomes[foe];
        switch (potion)
        {
            case Potion.Paralysis: target.Skip = true; Talk("Паралич: " + Name(foe) + " пропустит ход."); return;
            case Potion.Weakness: target.NoDig = true; Talk("Бессилие: " + Name(foe) + " не сможет копать."); return;
        }
        // Any hostile potion other than paralysis and weakness takes 2 pick strength, never below
        // zero, so a pick at 1 drops to 0.
        target.Pick = Math.Max(0, target.Pick - 2);
        Talk($"Ржавчина: {Name(foe)} теряет прочность кирки — до {Numbers.Word(target.Pick)}.");
    }

    /// <summary>Сосед, на которого действует чужое зелье: соперник по схватке или гном вплотную.</summary>
    private int FoeSeat(int seat)
    {
        // In a monster fight no gnome is a valid target; in a gnome fight the other fighter is,
        // even when not adjacent.
        if (_clash != null) return _clash.WithMob ? -1 : (_clash.A == seat ? _clash.B : _clash.A);
        return Neighbour(seat);
    }

    /// <summary>Выбор зелья цифрой: Зэт применит именно его.</summary>
    private void ChoosePotion(int index)
    {
        // Choosing a potion is allowed outside one's turn; only drinking needs the turn.
        int seat = _online ? _host.Seat : _turn;
        var g = _gnomes[seat];
        if (g.Potions.Count == 0) { Tell(seat, "Зелий нет."); return; }
        if (index < 0 || index >= g.Potions.Count) { Tell(seat, "Столько зелий нет."); return; }
        g.Chosen = index;
        Tell(seat, $"Выбрано зелье: {Loot.PotionWord(g.Potions[index])} — {Loot.PotionNote(g.Potions[index])}. Зэт применяет.");
    }

    /// <summary>Рубин на три жизни — О.</summary>
    private void ExchangeRuby()
    {
        if (!CanAct()) { Refused(); return; }
        var g = _gnomes[_turn];
        if (g.Rubies <= 0) { Talk("Рубинов нет."); _host.Cue(GameCue.Stop); return; }
        g.Rubies--;
        // A ruby adds three lives with no upper limit.
        g.Lives += 3;
        Talk("Рубин обменян: жизней стало " + Numbers.Word(g.Lives) + ".");
    }

    /// <summary>Изумруд на пять прочности кирки — И.</summary>
    private void ExchangeEmerald()
    {
        if (!CanAct()) { Refused(); return; }
        var g = _gnomes[_turn];
        if (g.Emeralds <= 0) { Talk("Изумрудов нет."); _host.Cue(GameCue.Stop); return; }
        g.Emeralds--;
        // An emerald adds 5 pick strength capped at 30, so 28 becomes 30.
        g.Pick = Math.Min(30, g.Pick + 5);
        Talk("Изумруд обменян: прочность кирки — " + Numbers.Word(g.Pick) + ".");
    }

    // ---- Телепорт сапфиром

    /// <summary>Тэ включает прицел телепорта на своей клетке, повторное Тэ его отменяет.</summary>
    private void AimStart()
    {
        if (!CanAct()) { Refused(); return; }
        var g = _gnomes[_turn];
        if (g.Sapphires <= 0) { Talk("Сапфиров нет."); _host.Cue(GameCue.Stop); return; }
        // A second T during aiming cancels it and returns the phase to "roll" without spending a
        // sapphire.
        if (_phase == "aim")
        {
            _phase = "roll";
            Talk("Телепорт отменён.");
            return;
        }
        // The aim starts on the gnome's own cell, which AimWhy always rejects, so it must be moved
        // first.
        _aimRow = g.Row;
        _aimCol = g.Col;
        _phase = "aim";
        Talk("Прицел на " + Loot.Where(_aimRow, _aimCol) + ". Стрелки двигают, Энтер переносит, Тэ отменяет.");
    }

    private void AimMove(int sign, int dir)
    {
        // Up and down move rows, left and right move columns, by the given sign; the aim is
        // clamped to the board.
        int dr = dir switch { 0 or 1 => sign, _ => 0 };
        int dc = dir switch { 2 or 3 => sign, _ => 0 };
        int row = Math.Clamp(_aimRow + dr, 0, 4);
        int col = Math.Clamp(_aimCol + dc, 0, 4);
        _aimRow = row;
        _aimCol = col;
        Talk("Прицел: " + Loot.Where(row, col) + ". " + AimWhy(row, col));
        _host.Cue(GameCue.Nav);
    }

    /// <summary>Можно ли перенести на клетку: не ближе одной от любого живого гнома.</summary>
    private string AimWhy(int row, int col)
    {
        foreach (var g in _gnomes)
        {
            if (!g.Alive) continue;
            // Every living gnome counts, the mover included, and the test uses the larger of the
            // row and column gaps. With a gnome at row 2, column 2, row 3, column 3 is too close,
            // while row 4, column 3 is allowed.
            if (Math.Max(Math.Abs(g.Row - row), Math.Abs(g.Col - col)) < 2) return "Слишком близко к гному — сапфир туда не перенесёт.";
        }
        return "Можно переносить.";
    }

    private void Teleport()
    {
        var g = _gnomes[_turn];
        if (g.Sapphires <= 0) { _phase = "roll"; Talk("Сапфиров нет."); return; }
        // The allow or refuse decision is read from AimWhy's text prefix, so that message and this
        // check must change together.
        if (AimWhy(_aimRow, _aimCol).StartsWith("Слишком", StringComparison.Ordinal))
        {
            Talk("Сапфир туда не перенесёт — выберите клетку подальше.");
            _host.Cue(GameCue.Stop);
            return;
        }
        g.Sapphires--;
        g.Row = _aimRow;
        g.Col = _aimCol;
        _phase = "roll";
        _host.Cue(GameCue.Select);
        Talk($"{Name(_turn)} исчезает и появляется на {Loot.Where(g.Row, g.Col)}. Сапфиров осталось {Numbers.Word(g.Sapphires)}.");
        // Teleporting out of a fight ends it, and the turn ends through EndTurn like any other
        // move.
        if (_clash != null) { _clash = null; Talk("Бой кончен."); }
        EndTurn();
    }

    // ---- Рисунок: шахта, гномы, звери, последняя карточка, справка плитой

    public void Render(IVisualSurface surface, double time)
    {
        surface.Clear(0xFF141019);
        double width = surface.Width;
        double height = surface.Height;
        surface.Text(width / 2, 20, _game.Info.Title, 0xFFF3F7F9, 20, true, true);
        surface.Text(width / 2, 46, Status, 0xFFB9CBD4, 13, true, false);
        // With the slab shown, only the title, the status and the help slab are drawn.
        if (_slab) { DrawSlab(surface, width, height); return; }
        // Five cells fit the smaller of 56% of the width and 74% of the space below the header. At
        // 800 by 600 this gives min(448, 318.2) / 5, about 63.6 per cell.
        double cell = Math.Min(width * 0.56, (height - 170) * 0.74) / 5;
        double left = 34;
        double top = 84;
        double size = cell * 5;
        string field = Art("field");
        // A field picture from the art keys replaces the plain frame when one is configured.
        if (field.Length > 0) surface.Picture(field, left - 18, top - 18, size + 36, size + 36, true);
        else surface.Rect(left - 18, top - 18, size + 36, size + 36, 0xFF241C18, 0xFF6E5A46, 4);
        for (int r = 0; r < 5; r++)
        {
            for (int c = 0; c < 5; c++)
            {
                var spot = _mine.At(r, c);
                // Cell shading, in order, marks a stack dug to the bottom, a slab, a started stack
                // and untouched earth; the dig count is printed on started cells that are not yet
                // at the bottom.
                bool bottom = spot.Dug >= spot.Cards.Count;
                uint fill = bottom ? 0xFF0A0810 : spot.Blocked ? 0xFF565660 : spot.Dug > 0 ? 0xFF2E241C : 0xFF3A2E25;
                double x = left + c * cell;
                double y = top + r * cell;
                surface.Rect(x + 2, y + 2, cell - 4, cell - 4, fill, spot.CanDig ? 0xFF6E5A46 : 0xFF2A2226, 2);
                if (bottom) surface.Circle(x + cell / 2, y + cell / 2, cell * 0.3, 0xFF05040A, 0xFF3A2E25, 2);
                else if (spot.Dug > 0) surface.Text(x + cell / 2, y + cell * 0.72, spot.Dug.ToString(), 0xFF9E8B75, 12, true, false);
            }
        }
        for (int i = 0; i < _gnomes.Count; i++)
        {
            var g = _gnomes[i];
            if (!g.Alive) continue;
            // The seat holding the turn gets a thicker frame in its seat colour, except after the
            // game is over.
            surface.Rect(left + g.Col * cell + 1, top + g.Row * cell + 1, cell - 2, cell - 2, 0u, SeatColor(i), i == _turn && !_over ? 4 : 2);
        }
        // The step aim is highlighted only during the step phase, so the teleport aim is not
        // drawn.
        if (_phase == "step" && !_over) surface.Rect(left + _stepCol * cell + 2, top + _stepRow * cell + 2, cell - 4, cell - 4, 0x33FFD166, 0xFFFFD166, 3);
        double midX = left + size / 2;
        double midY = top + size / 2;
        // Four circles mark the doorways at the wall midpoints, the same spots Seats uses.
        surface.Circle(midX, top - 18, cell * 0.3, 0xFF0B0910, 0xFF6E5A46, 3);
        surface.Circle(midX, top + size + 18, cell * 0.3, 0xFF0B0910, 0xFF6E5A46, 3);
        surface.Circle(left - 18, midY, cell * 0.3, 0xFF0B0910, 0xFF6E5A46, 3);
        surface.Circle(left + size + 18, midY, cell * 0.3, 0xFF0B0910, 0xFF6E5A46, 3);
        foreach (var mob in _mobs.Where(m => !m.Dead))
        {
            double mx = left + mob.Col * cell + cell / 2;
            double my = top + mob.Row * cell + cell / 2;
            surface.Circle(mx, my, cell * 0.26, mob.Boss ? 0xFFB03A48 : 0xFF7A5AA8, 0xFF141019, 2);
            surface.Circle(mx - cell * 0.07, my - cell * 0.05, cell * 0.045, 0xFFF3F7F9, 0u, 0);
            surface.Circle(mx + cell * 0.07, my - cell * 0.05, cell * 0.045, 0xFFF3F7F9, 0u, 0);
            if (mob.Boss) surface.Line(mx - cell * 0.2, my - cell * 0.26, mx + cell * 0.2, my - cell * 0.26, 0xFFE0B84A, 3);
        }
        for (int i = 0; i < _gnomes.Count; i++)
        {
            var g = _gnomes[i];
            if (!g.Alive) continue;
            DrawGnome(surface, left + g.Col * cell + cell / 2, top + g.Row * cell + cell / 2, cell * 0.32, i, i == _turn && !_over);
            double x = left + g.Col * cell;
            double y = top + g.Row * cell;
            surface.Circle(x + cell * 0.17, y + cell * 0.17, cell * 0.13, SeatColor(i), 0xFF141019, 2);
            surface.Text(x + cell * 0.17, y + cell * 0.17, (i + 1).ToString(), 0xFF141019, 11, true, true);
        }
        double cardX = left + size + 46;
        double cardW = width - cardX - 18;
        double cardH = Math.Min(height - top - 30, size * 0.78);
        // The card goes to the right of the board when there is at least 150 units of room, else
        // below it; with no room at all it is not drawn.
        if (cardW >= 150 && cardH >= 150) DrawCard(surface, cardX, top + 6, cardW, cardH);
        else if (height - (top + size) - 40 >= 150) DrawCard(surface, left, top + size + 36, size, 150);
        surface.Text(width / 2, top + size + 16, "Ходит " + Name(_turn), 0xFFF3F7F9, 15, true, true);
    }

    /// <summary>
    /// Maps a find to its art key; the gear, trap or potion kind is not part of the key, and any
    /// unlisted find uses the slab face.
    /// </summary>
    private static string ArtKey(Find f, int which) => f switch
    {
        Find.Diamond => "face.diamond",
        Find.Ruby => "face.ruby",
        Find.Emerald => "face.emerald",
        Find.Sapphire => "face.sapphire",
        Find.Potion => "face.potion",
        Find.Gear => "face.gear",
        Find.Trap => "face.trap",
        Find.Monster => "face.monster",
        Find.Boss => "face.boss",
        Find.Empty => "face.empty",
        _ => "face.slab",
    };

    /// <summary>
    /// Missing art gives an empty string, and every caller checks Length to fall back to vector
    /// drawing.
    /// </summary>
    private string Art(string key) => _art.TryGetValue(key, out var path) ? path : "";

    private void DrawGnome(IVisualSurface s, double cx, double cy, double r, int seat, bool turn)
    {
        uint color = SeatColor(seat);
        // A configured gnome picture replaces the vector figure for every seat, leaving only the
        // turn ring to tell seats apart beyond the badge.
        string art = Art("gnome");
        if (art.Length > 0)
        {
            s.Picture(art, cx - r, cy - r * 1.25, r * 2, r * 2.5, false);
            if (turn) s.Circle(cx, cy, r * 1.2, 0u, 0xFFFFD166, 3);
            return;
        }
        double head = r * 0.62;
        if (turn) s.Circle(cx, cy + r * 0.25, r * 1.15, 0u, 0xFFFFD166, 3);
        s.Circle(cx, cy + r * 0.8, r * 0.95, color, 0xFF1A1418, 2);
        s.Circle(cx, cy + head * 0.5, head * 1.05, 0xFFF1ECE4, 0xFF1A1418, 1);
        s.Circle(cx, cy - head * 0.3, head * 0.78, 0xFFE8B98D, 0xFF1A1418, 1);
        s.Circle(cx - head * 0.3, cy - head * 0.38, head * 0.14, 0xFF20161C, 0u, 0);
        s.Circle(cx + head * 0.3, cy - head * 0.38, head * 0.14, 0xFF20161C, 0u, 0);
        s.Circle(cx, cy - head * 1.3, head * 0.8, color, 0xFF1A1418, 1);
        s.Line(cx - head * 0.85, cy - head * 0.85, cx + head * 0.85, cy - head * 0.85, 0xFF1A1418, 2);
    }

    /// <summary>
    /// Colours repeat every four seats, like the doorways.
    /// </summary>
    private static uint SeatColor(int seat) => (seat % 4) switch
    {
        0 => 0xFF6FA8DC,
        1 => 0xFFE06C6C,
        2 => 0xFF6FBF7A,
        _ => 0xFFD9A64A,
    };

    /// <summary>Последняя откопанная карточка; до первой раскопки — рубашка.</summary>
    private void DrawCard(IVisualSurface s, double x, double y, double w, double h)
    {
        s.Rect(x, y, w, h, 0xFF20222A, 0xFF8A7A62, 2);
        string back = Art("back");
        // Until the first dig the card back is drawn, from art when set, or as a plain slab with
        // two words.
        if (!_hasShown)
        {
            if (back.Length > 0) s.Picture(back, x + 6, y + 6, w - 12, h - 12, true);
            else
            {
                s.Rect(x + 6, y + 6, w - 12, h - 12, 0xFF7B766A, 0xFF4A453C, 2);
                s.Text(x + w / 2, y + h / 2 - 16, "мраморная", 0xFF3A362E, 13, true, true);
                s.Text(x + w / 2, y + h / 2, "плита", 0xFF3A362E, 13, true, true);
            }
            return;
        }
        double face = h * 0.6;
        s.Rect(x + 6, y + 6, w - 12, face - 12, 0xFF15131A, 0u, 0);
        // A picture for the find kind is used when set; otherwise Icon draws a vector shape.
        string art = Art(ArtKey(_shownFind, _shownWhich));
        if (art.Length > 0) s.Picture(art, x + 6, y + 6, w - 12, face - 12, true);
        else Icon(s, x + w / 2, y + face / 2, Math.Min(w, face) * 0.26, _shownFind, _shownWhich);
        s.Text(x + w / 2, y + face + 2, Loot.FindWord(_shownFind) + _tail, 0xFFF3F7F9, 14, true, true);
        s.Text(x + w / 2, y + face + 22, Loot.FindNote(_shownFind), 0xFFB9CBD4, 11, true, false);
    }

    /// <summary>
    /// Same suffix as Tail but built from the stored last card, with nothing before the first dig.
    /// </summary>
    private string _tail => !_hasShown ? "" : _shownFind switch
    {
        Find.Potion => " «" + Loot.PotionWord((Potion)_shownWhich) + "»",
        Find.Gear => " «" + Loot.GearWord((Gear)_shownWhich) + "»",
        Find.Trap => " «" + Loot.TrapWord((Trap)_shownWhich) + "»",
        _ => "",
    };

    private void Icon(IVisualSurface s, double cx, double cy, double r, Find f, int which)
    {
        // Vector fallback faces, one per find kind, with gear and traps split further by their
        // kind.
        switch (f)
        {
            case Find.Diamond:
                s.Line(cx, cy - r, cx + r, cy, 0xFF8FE3F5, 3);
                s.Line(cx + r, cy, cx, cy + r, 0xFF8FE3F5, 3);
                s.Line(cx, cy + r, cx - r, cy, 0xFF8FE3F5, 3);
                s.Line(cx - r, cy, cx, cy - r, 0xFF8FE3F5, 3);
                break;
            case Find.Ruby:
                s.Circle(cx, cy, r, 0xFFD2455A, 0xFFF3F7F9, 2);
                break;
            case Find.Emerald:
                s.Circle(cx, cy, r, 0xFF3FA36B, 0xFFF3F7F9, 2);
                break;
            case Find.Sapphire:
                s.Circle(cx, cy, r, 0xFF4A7FD2, 0xFFF3F7F9, 2);
                break;
            case Find.Potion:
                s.Circle(cx, cy + r * 0.2, r * 0.75, 0xFF8E6BC8, 0xFFF3F7F9, 2);
                s.Rect(cx - r * 0.25, cy - r, r * 0.5, r * 0.6, 0xFF8E6BC8, 0xFFF3F7F9, 2);
                break;
            case Find.Gear:
                switch ((Gear)which)
                {
                    case Gear.Pick:
                        s.Line(cx - r * 0.7, cy + r * 0.7, cx + r * 0.6, cy - r * 0.5, 0xFFC8A46A, 5);
                        s.Line(cx + r * 0.2, cy - r * 0.9, cx + r, cy - r * 0.2, 0xFFC8A46A, 5);
                        break;
                    case Gear.Helmet:
                        s.Circle(cx, cy - r * 0.1, r * 0.8, 0xFF9AA5B1, 0xFFF3F7F9, 2);
                        s.Rect(cx - r, cy - r * 0.05, r * 2, r * 0.35, 0xFF9AA5B1, 0xFFF3F7F9, 2);
                        break;
                    case Gear.Boots:
                        s.Rect(cx - r * 0.85, cy - r * 0.6, r * 0.6, r * 1.3, 0xFF8A5A3A, 0xFFF3F7F9, 2);
                        s.Rect(cx + r * 0.25, cy - r * 0.6, r * 0.6, r * 1.3, 0xFF8A5A3A, 0xFFF3F7F9, 2);
                        break;
                    default:
                        s.Circle(cx, cy, r * 0.7, 0xFFE0B84A, 0xFFF3F7F9, 2);
                        s.Line(cx - r * 0.8, cy - r * 0.9, cx - r * 0.8, cy + r, 0xFFC8A46A, 3);
                        break;
                }
                break;
            case Find.Trap:
                switch ((Trap)which)
                {
                    case Trap.Pit:
                        s.Circle(cx, cy, r, 0xFF0A0810, 0xFF6E5A46, 3);
                        break;
                    case Trap.Snare:
                        s.Line(cx - r, cy - r, cx + r, cy + r, 0xFFB9CBD4, 3);
                        s.Line(cx + r, cy - r, cx - r, cy + r, 0xFFB9CBD4, 3);
                        break;
                    default:
                        s.Line(cx - r, cy + r, cx + r, cy + r, 0xFF8A5A3A, 4);
                        s.Line(cx - r, cy + r, cx, cy - r, 0xFF8A5A3A, 4);
                        s.Line(cx + r, cy + r, cx, cy - r, 0xFF8A5A3A, 4);
                        break;
                }
                break;
            case Find.Monster:
                s.Circle(cx, cy, r, 0xFF7A5AA8, 0xFFF3F7F9, 2);
                s.Circle(cx - r * 0.35, cy - r * 0.15, r * 0.18, 0xFFF3F7F9, 0u, 0);
                s.Circle(cx + r * 0.35, cy - r * 0.15, r * 0.18, 0xFFF3F7F9, 0u, 0);
                break;
            case Find.Boss:
                s.Circle(cx, cy + r * 0.15, r * 0.85, 0xFFB03A48, 0xFFF3F7F9, 2);
                s.Line(cx - r * 0.9, cy - r * 0.6, cx - r * 0.45, cy - r * 1.1, 0xFFE0B84A, 3);
                s.Line(cx - r * 0.45, cy - r * 1.1, cx, cy - r * 0.6, 0xFFE0B84A, 3);
                s.Line(cx, cy - r * 0.6, cx + r * 0.45, cy - r * 1.1, 0xFFE0B84A, 3);
                s.Line(cx + r * 0.45, cy - r * 1.1, cx + r * 0.9, cy - r * 0.6, 0xFFE0B84A, 3);
                break;
            case Find.Empty:
                s.Circle(cx - r * 0.4, cy, r * 0.22, 0xFF6E5A46, 0u, 0);
                s.Circle(cx + r * 0.3, cy + r * 0.35, r * 0.16, 0xFF6E5A46, 0u, 0);
                break;
            default:
                s.Rect(cx - r, cy - r * 0.7, r * 2, r * 1.4, 0xFF7B766A, 0xFF4A453C, 2);
                break;
        }
    }

    /// <summary>Справка каменной плитой поверх шахты.</summary>
    private void DrawSlab(IVisualSurface s, double w, double h)
    {
        // The slab is at most 560 units wide and centred, and it leaves room for the return hint
        // below.
        double slabW = Math.Min(w * 0.82, 560);
        double slabH = h - 130;
        double left = (w - slabW) / 2;
        double top = 96;
        s.Rect(left, top, slabW, slabH, 0xFF6B665C, 0xFF3A362E, 5);
        s.Rect(left + 10, top + 10, slabW - 20, slabH - 20, 0xFF7B766A, 0xFF4A453C, 2);
        string art = Art("slab");
        if (art.Length > 0) s.Picture(art, left + 10, top + 10, slabW - 20, slabH - 20, true);
        else
        {
            double lineY = top + 30;
            foreach (string line in Wrap(Help, 48))
            {
                s.Text(left + slabW / 2, lineY, line, 0xFF2F2A22, 15, true, true);
                lineY += 24;
                // Lines stop once the next one would fall within 24 units of the slab's bottom, so
                // long help is cut off and not shrunk.
                if (lineY > top + slabH - 24) break;
            }
        }
        s.Text(w / 2, top + slabH + 14, "Эф1 — вернуться к шахте", 0xFFB9CBD4, 13, true, false);
    }

    /// <summary>
    /// Greedy wrap on spaces by character count: a word goes to a new line when adding it plus a
    /// space would pass width. With width 10, "ab cdefgh ij" becomes "ab cdefgh" and "ij"; a word
    /// longer than width stands alone.
    /// </summary>
    private static IEnumerable<string> Wrap(string text, int width)
    {
        var line = new StringBuilder();
        foreach (string word in text.Split(' '))
        {
            if (line.Length > 0 && line.Length + word.Length + 1 > width)
            {
                yield return line.ToString();
                line.Clear();
            }
            if (line.Length > 0) line.Append(' ');
            line.Append(word);
        }
        if (line.Length > 0) yield return line.ToString();
    }

    public void Dispose()
    {
        // Drops fight and monster state; gnomes and the mine remain.
        _clash = null;
        _mobs.Clear();
    }

    // ---- Бой

    /// <summary>Из земли лезет зверь или хранитель сокровищницы — true, если с ним завязался бой.</summary>
    private bool Spawn(Gnome g, int seat, bool boss)
    {
        Mob mob;
        // The boss always has three lives, while a common monster's name and lives come from
        // Loot.PickMonster, given the cell's dig count after this dig.
        if (boss) mob = new Mob { Name = "Хранитель сокровищницы", Lives = 3, Boss = true };
        else
        {
            var (name, lives) = Loot.PickMonster(_rng, _mine.At(g.Row, g.Col).Dug);
            mob = new Mob { Name = name, Lives = lives };
        }
        mob.Row = g.Row;
        mob.Col = g.Col;
        _mobs.Add(mob);
        // A monster dug up during a running fight is still placed on the board; it waits there
        // until a gnome starts a turn on its cell and EnterMob opens the fight.
        if (_clash != null)
        {
            Talk("Из земли лезет ещё и " + mob.Name + ", но бой уже идёт — зверь ждёт своей минуты.");
            return false;
        }
        // The monster fights the digging gnome as side A, with B left at -1.
        _clash = new Clash { A = seat, Mob = mob };
        _phase = "roll";
        _host.Cue(GameCue.Slam);
        Talk($"{Name(seat)} копает и будит {mob.Name}! Бой. {ClashKeys}");
        return true;
    }

    /// <summary>Живой зверь на клетке гнома снова вступает в бой — true, если бой начался.</summary>
    private bool EnterMob(Gnome g, int seat)
    {
        // Only one fight at a time; a monster left on a cell re-engages whoever starts a turn
        // there.
        if (_clash != null) return false;
        var mob = _mobs.FirstOrDefault(m => !m.Dead && m.Row == g.Row && m.Col == g.Col);
        if (mob == null) return false;
        _clash = new Clash { A = seat, Mob = mob };
        _phase = "roll";
        _host.Cue(GameCue.Slam);
        Talk($"{Name(seat)} снова лицом к лицу: {mob.Name} не отступает. {ClashKeys}");
        return true;
    }

    /// <summary>Ответить на вызов: бой с соседом, если он ещё стоит вплотную.</summary>
    private bool AnswerCall(Gnome g, int seat)
    {
        // The challenge is removed whether or not the fight happens, so a rival who walked away
        // cancels it for good.
        if (_clash != null || !_calls.Contains(seat)) return false;
        int near = Neighbour(seat);
        _calls.Remove(seat);
        if (near < 0) { Talk("Вызов повис: соперник отошёл на другую клетку."); return false; }
        // Side A is whichever gnome is adjacent now, found by Neighbour, which need not be the one
        // who made the challenge.
        _clash = new Clash { A = near, B = seat };
        _phase = "roll";
        _host.Cue(GameCue.Slam);
        Talk($"Вызов принят: {Name(near)} против {Name(seat)}. Бой. {ClashKeys}");
        return true;
    }

    /// <summary>Кубик в бою называет удар.</summary>
    private void ClashAct(int seat, int die)
    {
        switch (die)
        {
            // One lets the gnome flee: the phase switches to step without ending the turn, and the
            // flee step in StepAct ends the fight.
            case 1: _fleeing = true; _phase = "step"; Talk("Побег: стрелка в любую сторону — и бой кончен."); return;
            case 2: Push(seat); break;
            // A dig ends the turn by itself, or rerolls with Vigour, so returning here avoids a
            // second EndTurn.
            case 3: Dig(seat); return;
            case 4: Throw(seat); break;
            case 5: Steal(seat); break;
            default: Duel(seat); break;
        }
        // After any other blow the turn ends, which in a monster fight queues the monster's reply.
        if (!_over) EndTurn();
    }

    /// <summary>Соперник-гном в бою; -1, если бой со зверем или боя нет.</summary>
    private int FoeOf(int seat)
    {
        // -1 both with no fight and in a monster fight, so blows branch on it to act on the
        // monster instead.
        if (_clash == null || _clash!.WithMob) return -1;
        return _clash.A == seat ? _clash.B : _clash.A;
    }

    /// <summary>Толчок: соперника сдвигают на клетку дальше; зелье стойкости держит, стена не пускает.</summary>
    private void Push(int seat)
    {
        var g = _gnomes[seat];
        int foe = FoeOf(seat);
        if (foe < 0)
        {
            var m = _clash!.Mob!;
            // The push direction is the sign of the gap from the pusher to the target on each
            // axis. A monster only has to stay inside the board; a gnome must also reach a
            // passable cell.
            int dr = Math.Sign(m.Row - g.Row), dc = Math.Sign(m.Col - g.Col);
            int row = m.Row + dr, col = m.Col + dc;
            if (!Mine.Inside(row, col)) { Talk(m.Name + " упирается, сдвинуть некуда."); return; }
            m.Row = row;
            m.Col = col;
            _host.Cue(GameCue.Nav);
            Talk($"Толчок: {m.Name} отлетает на {Loot.Where(row, col)}.");
            return;
        }
        var target = _gnomes[foe];
        // Firmness cancels one push and is then spent.
        if (target.Firm) { target.Firm = false; Talk(Name(foe) + " стоит как вкопанный: зелье стойкости держит."); return; }
        int tr = Math.Sign(target.Row - g.Row), tc = Math.Sign(target.Col - g.Col);
        int r = target.Row + tr, c = target.Col + tc;
        if (!Mine.Inside(r, c) || !Passable(r, c, target)) { Talk($"Толчок: {Name(foe)} упирается в стену и остаётся на месте."); return; }
        target.Row = r;
        target.Col = c;
        _host.Cue(GameCue.Nav);
        Talk($"Толчок: {Name(foe)} отлетает на {Loot.Where(r, c)}.");
    }

    /// <summary>Бросок через себя: через бойца в клетку за ним; стена бьёт его о себя.</summary>
    private void Throw(int seat)
    {
        var g = _gnomes[seat];
        int foe = FoeOf(seat);
        if (foe < 0)
        {
            var m = _clash!.Mob!;
            // The thrown fighter is mirrored through the thrower: with the thrower at row 2,
            // column 2 and the target at row 2, column 3, it lands at row 2, column 1.
            int row = 2 * g.Row - m.Row, col = 2 * g.Col - m.Col;
            if (!Mine.Inside(row, col)) { Talk("Бросок: " + m.Name + " врезается в стену."); return; }
            m.Row = row;
            m.Col = col;
            _host.Cue(GameCue.Nav);
            Talk($"Бросок через себя: {m.Name} летит на {Loot.Where(row, col)}.");
            return;
        }
        var target = _gnomes[foe];
        int r = 2 * g.Row - target.Row, c = 2 * g.Col - target.Col;
        // A gnome thrown at the edge or into an impassable cell stays put and loses a life through
        // Hurt, while a monster thrown at the edge is not hurt.
        if (!Mine.Inside(r, c) || !Passable(r, c, target))
        {
            Talk("Бросок: " + Name(foe) + " врезается в стену и падает на месте.");
            Hurt(target, foe, 1, "удар о стену");
            return;
        }
        target.Row = r;
        target.Col = c;
        _host.Cue(GameCue.Nav);
        Talk($"Бросок через себя: {Name(foe)} летит на {Loot.Where(r, c)}.");
    }

    /// <summary>Воровство: один — прочность кирки, три — жизнь, пять — снаряжение, иначе мимо.</summary>
    private void Steal(int seat)
    {
        var g = _gnomes[seat];
        // The theft roll is its own die, separate from the die that chose the blow; only three,
        // against a monster, costs it a life.
        int die = Roll();
        Talk(Name(seat) + " тянется к чужому мешку: кубик " + Numbers.Word(die) + ".");
        int foe = FoeOf(seat);
        if (foe < 0)
        {
            var m = _clash!.Mob!;
            switch (die)
            {
                case 1: Talk(m.Name + " держит добро при себе — воровать нечего."); break;
                case 3:
                    m.Lives--;
                    Talk(m.Name + " теряет силы: осталось " + Numbers.Word(Math.Max(0, m.Lives)) + ".");
                    if (m.Lives <= 0) KillMob(m, seat);
                    break;
                case 5: Talk(m.Name + " не носит ни сапог, ни фонаря."); break;
                default: Talk("Воровство не удалось."); _host.Cue(GameCue.Stop); break;
            }
            return;
        }
        var target = _gnomes[foe];
        switch (die)
        {
            case 1:
                if (target.Pick <= 0) { Talk(Name(foe) + " и так без прочности кирки — воровать нечего."); return; }
                target.Pick--;
                Talk(Name(foe) + " теряет прочность кирки: осталось " + Numbers.Word(target.Pick) + ".");
                break;
            case 3:
                // A stolen life moves straight from one gnome to the other, bypassing Hurt, so a
                // helmet does not protect against it.
                target.Lives--;
                g.Lives++;
                _host.CueTo(foe, GameCue.Failed);
                // A gnome killed by theft is out and the fight ends, matching what Hurt does for
                // other deaths.
                if (target.Lives <= 0) { target.Lives = 0; target.Alive = false; Talk(Name(foe) + " выбывает из экзамена: жизнь украдена."); _clash = null; }
                else Talk($"Украдена жизнь: у {Name(foe)} их осталось {Numbers.Word(target.Lives)}.");
                break;
            case 5:
                // Gear is taken in order helmet, boots, lantern, one piece per success.
                if (StealGear(target)) Talk(Name(foe) + " теряет снаряжение — оно уходит в чужой мешок.");
                else Talk(Name(foe) + " без снаряжения — воровать нечего.");
                break;
            default:
                Talk("Воровство не удалось.");
                _host.Cue(GameCue.Stop);
                break;
        }
    }

    private bool StealGear(Gnome target)
    {
        // The receiver is whoever holds the turn, which in a fight is the thief.
        var g = _gnomes[_turn];
        if (target.Helmet) { target.Helmet = false; g.Helmet = true; return true; }
        if (target.Boots) { target.Boots = false; g.Boots = true; return true; }
        if (target.Lantern) { target.Lantern = false; g.Lantern = true; return true; }
        return false;
    }

    /// <summary>Дуэль: больший кубик берёт над соперником верх, при ничьей устоят оба.</summary>
    private void Duel(int seat)
    {
        int foe = FoeOf(seat);
        // Two fresh rolls, the actor's first; the higher one wins a life, and a draw changes
        // nothing.
        int mine = Roll();
        int theirs = Roll();
        if (foe < 0)
        {
            var m = _clash!.Mob!;
            Talk($"Дуэль: {Name(seat)} — {Numbers.Word(mine)}, {m.Name} — {Numbers.Word(theirs)}.");
            if (mine > theirs)
            {
                m.Lives--;
                if (m.Lives <= 0) KillMob(m, seat); else Talk(m.Name + " проигрывает дуэль: осталось " + Numbers.Word(m.Lives) + ".");
            }
            else if (theirs > mine)
            {
                Hurt(_gnomes[seat], seat, 1, "проигранная дуэль со зверем");
                if (m.Boss) BossToll(seat);
            }
            else Talk("Ничья: оба устояли.");
            // The duel ends the fight whatever its result, so a monster that survives stays on the
            // board.
            _clash = null;
            return;
        }
        Talk($"Дуэль: {Name(seat)} — {Numbers.Word(mine)}, {Name(foe)} — {Numbers.Word(theirs)}.");
        if (mine > theirs)
        {
            Hurt(_gnomes[foe], foe, 1, "проигранная дуэль");
        }
        else if (theirs > mine)
        {
            Hurt(_gnomes[seat], seat, 1, "проигранная дуэль");
        }
        else Talk("Ничья: оба устояли.");
        _clash = null;
    }

    /// <summary>Хранитель сокровищницы забирает алмаз у проигравшего ему гнома.</summary>
    private void BossToll(int seat)
    {
        // Only a loss to the boss costs a diamond, and it only does so when the gnome has one.
        var g = _gnomes[seat];
        if (g.Diamonds <= 0) { Talk("Хранитель сокровищницы шарит по мешку — алмазов нет."); return; }
        g.Diamonds--;
        _host.CueTo(seat, GameCue.Failed);
        Talk("Хранитель сокровищницы забирает алмаз. У гнома осталось алмазов: " + Numbers.Word(g.Diamonds) + ".");
    }

    private void KillMob(Mob mob, int seat)
    {
        // A slain monster stays in _mobs marked dead, so it is no longer drawn or re-engaged.
        mob.Dead = true;
        mob.Lives = 0;
        _host.CueTo(seat, GameCue.Won);
        Talk(mob.Name + " повержен.");
        _clash = null;
    }

    // ---- Ход зверя в своё время

    /// <summary>Ход зверя в бою: свой кубик и свой удар.</summary>
    private void MobAct()
    {
        var clash = _clash;
        if (clash == null || clash.Mob == null) return;
        var mob = clash.Mob;
        // The monster always fights side A, the gnome who dug it up or met it on its cell.
        int seat = clash.A;
        var g = _gnomes[seat];
        // Зверь повержен или гном выбыл: схватка кончена.
        if (mob.Dead || !g.Alive) { _clash = null; return; }
        int die = Roll();
        Talk(mob.Name + " бросает кубик: " + Numbers.Word(die) + ".");
        switch (die)
        {
            // On a one the monster leaves the board entirely and the fight and the turn both end.
            case 1:
                mob.Dead = true;
                _mobs.Remove(mob);
                Talk(mob.Name + " уходит в темноту — бой кончен.");
                _clash = null;
                EndTurn();
                return;
            case 2:
            {
                // The push direction is the sign of the gap from the monster to the gnome, and the
                // gnome must land on a passable cell.
                int dr = Math.Sign(g.Row - mob.Row), dc = Math.Sign(g.Col - mob.Col);
                int r = g.Row + dr, c = g.Col + dc;
                if (g.Firm) { g.Firm = false; Talk(Name(seat) + " стоит как вкопанный: зелье стойкости держит."); }
                else if (!Mine.Inside(r, c) || !Passable(r, c, g))
                    Talk(mob.Name + " толкает, но " + Name(seat) + " упирается в стену.");
                else
                {
                    g.Row = r;
                    g.Col = c;
                    Talk($"{mob.Name} толкает: {Name(seat)} отлетает на {Loot.Where(r, c)}.");
                }
                break;
            }
            case 3: Talk(mob.Name + " роет землю когтями."); break;
            case 4:
            {
                // The gnome is mirrored through the monster's cell; an edge or impassable landing
                // hurts it instead of moving it.
                int r = 2 * mob.Row - g.Row, c = 2 * mob.Col - g.Col;
                if (!Mine.Inside(r, c) || !Passable(r, c, g))
                    { Talk(mob.Name + " швыряет " + Name(seat) + " о стену."); Hurt(g, seat, 1, "удар о стену"); }
                else
                {
                    g.Row = r;
                    g.Col = c;
                    Talk($"{mob.Name} швыряет {Name(seat)} на {Loot.Where(r, c)}.");
                }
                break;
            }
            case 5: Talk(mob.Name + " шарит по мешку, но гном успевает заслонить добро."); break;
            default:
            {
                // The six only chose the duel; the mob's strength is a fresh die, like the gnome's.
                int strength = Roll(), theirs = Roll();
                Talk($"Дуэль: {mob.Name} — {Numbers.Word(strength)}, {Name(seat)} — {Numbers.Word(theirs)}.");
                if (strength > theirs)
                {
                    Hurt(g, seat, 1, "проигранная дуэль со зверем");
                    if (mob.Boss) BossToll(seat);
                }
                else if (theirs > strength)
                {
                    mob.Lives--;
                    // A monster killed in its own duel ends the turn at once, since no reroll is
                    // owed.
                    if (mob.Lives <= 0) { KillMob(mob, seat); EndTurn(); return; }
                    Talk(mob.Name + " проигрывает дуэль: осталось " + Numbers.Word(mob.Lives) + ".");
                }
                else Talk("Ничья: оба устояли.");
                break;
            }
        }
        // If the reply killed the gnome, the fight is over and the turn moves on.
        if (!g.Alive) { _clash = null; EndTurn(); return; }
        // Otherwise the same gnome rolls again in the fight, and a bot gets a fresh delay first.
        _phase = "roll";
        if (IsBot(_turn)) _botAt = 0.8;
    }

    // ---- Ход бота: бросок, ход, наладка телепорта

    /// <summary>Ход компьютера: наладка телепорта, бросок или шаг.</summary>
    private void BotTurn()
    {
        // Each call does one phase step; aiming and rolling may lead to a step phase that a later
        // tick handles.
        switch (_phase)
        {
            case "aim":
                BotAim();
                break;
            case "roll":
                // С сапфиром и соперником в двух клетках компьютер уходит телепортом.
                if (_clash == null && _gnomes[_turn].Sapphires > 0 && RivalNear(_turn, 2) >= 0) { _phase = "aim"; BotAim(); }
                else RollDice();
                break;
            case "step":
            {
                int seat = _turn;
                var g = _gnomes[seat];
                // Шаг на проходимую свободную клетку: лучше с землёй для раскопа, подальше от зверей и гномов.
                int dir = -1;
                int best = int.MinValue;
                for (int i = 0; i < 4; i++)
                {
                    int dr = i switch { 0 => -1, 1 => 1, _ => 0 };
                    int dc = i switch { 2 => -1, 3 => 1, _ => 0 };
                    int r = g.Row + dr, c = g.Col + dc;
                    if (!Passable(r, c, g)) continue;
                    if (Occupied(r, c, seat) >= 0) continue;
                    // Each free passable side starts at 3, gains 2 if it can be dug and loses 5
                    // under a living monster, then gets a random 0 or 1. A diggable cell scores 5
                    // or 6, and the highest total wins, with ties keeping the lower direction.
                    int score = 3;
                    var cell = _mine.At(r, c);
                    if (cell.CanDig) score += 2;
                    if (_mobs.Any(m => !m.Dead && m.Row == r && m.Col == c)) score -= 5;
                    if (_gnomes.Any(o => o.Alive && !ReferenceEquals(o, g) && o.Row == r && o.Col == c)) score -= 4;
                    score += _rng.Next(2);
                    if (score > best) { best = score; dir = i; }
                }
                // With every side blocked the bot gives up its turn, as StepHere does for a human.
                if (dir < 0) { Talk(Name(seat) + " топчется: идти некуда."); _phase = "roll"; EndTurn(); break; }
                StepAct(seat, dir);
                break;
            }
        }
    }

    /// <summary>Наладка телепорта: клетка подальше от гномов, с землёй для раскопа и без зверя.</summary>
    private void BotAim()
    {
        int seat = _turn;
        var g = _gnomes[seat];
        int best = int.MinValue;
        int row = g.Row, col = g.Col;
        for (int r = 0; r < 5; r++)
        {
            for (int c = 0; c < 5; c++)
            {
                // Cells too close to any gnome are skipped; with none left the bot rolls instead.
                if (AimWhy(r, c).StartsWith("Слишком", StringComparison.Ordinal)) continue;
                // Every allowed cell scores a random 0 or 1, plus 2 if it can be dug, minus 5
                // under a living monster, and the first best cell in row order wins.
                int score = _rng.Next(2);
                if (_mine.At(r, c).CanDig) score += 2;
                if (_mobs.Any(m => !m.Dead && m.Row == r && m.Col == c)) score -= 5;
                if (score > best)
                {
                    best = score;
                    row = r;
                    col = c;
                }
            }
        }
        if (best == int.MinValue) { _phase = "roll"; RollDice(); return; }
        _aimRow = row;
        _aimCol = col;
        // The chosen cell already passed AimWhy, so Teleport spends a sapphire and ends the turn.
        Teleport();
    }
}
