namespace Ralterix.Games.Zverinec;

// Участник: имя, зверь и место за столом; у ботов место отрицательное.
public sealed record Entrant(string Name, Zver Z, int Seat)
{
    public bool Human => Seat >= 0;
}

// Один бой двух игроков. Очерёдность такая же, как в обычном бою: сперва оба берут приём, и лишь потом он
// считается
// — каждый гадает, что будет у того напротив.
public sealed class Duel(Entrant a, Entrant b, int difficulty = 2)
{
    private readonly Entrant _a = a, _b = b;
    private int? _pickA, _pickB;
    public Battle Battle { get; } = new(new Fighter(a.Z), new Fighter(b.Z), difficulty);
    public Entrant A { get => _a; }
    public Entrant B { get => _b; }
    public bool Over { get => Battle.Over; }
    public int Rounds { get => Battle.Round; }
    public int Winner
    {
        // Seat of the winner, or -1 while the battle goes on; Won is read from the first entrant's
        // side.
        get => Battle.Over ? (Battle.Won ? _a.Seat : _b.Seat) : -1;
    }

    public Entrant? Victor
    {
        get => Battle.Over ? (Battle.Won ? _a : _b) : null;
    }

    // Чей ход ждём. Если оба игрока — люди, выбор принимается в любом порядке, кто успел.
    public int Turn
    {
        get
        {
            if (Battle.Over)
                return -1;
            // The first human without a pick is reported first, so with two humans this names the
            // first seat until it picks, though Choose accepts either order.
            if (_a.Human && _pickA == null)
                return _a.Seat;
            if (_b.Human && _pickB == null)
                return _b.Seat;
            return -1;
        }
    }

    public Entrant? At(int seat) => seat == _a.Seat ? _a : seat == _b.Seat ? _b : null;
    public bool IsFirst(int seat) => seat == _a.Seat;

    // Ход одного игрока: выбор держится, пока не выберет второй; за бота выбирает бой.
    // Оба выбрали — ход считается.
    public List<string> Choose(int seat, int index)
    {
        if (Battle.Over)
            return [];
        // A bot's seat never lands here, so a pick can't be forced for a bot; an unknown seat
        // returns an empty list and changes nothing.
        if (_a.Human && seat == _a.Seat)
            _pickA = index;
        else if (_b.Human && seat == _b.Seat)
            _pickB = index;
        else
            return [];
        // Bot picks are taken only once the human has picked, so the bot never sees a choice made
        // later in the same round.
        if (!_a.Human && _pickA == null)
            _pickA = Battle.Pick(true);
        if (!_b.Human && _pickB == null)
            _pickB = Battle.Pick(false);
        if (_pickA == null || _pickB == null)
            return [];
        var line = Battle.Duel(_pickA.Value, _pickB.Value);
        // Picks are cleared after each resolved round; a second Choose from the same human before
        // the other picks just overwrites the first.
        _pickA = _pickB = null;
        return line;
    }

    public List<string> AutoRound() => Battle.Over ? [] : Battle.AutoRound();

    // Как сейчас у игрока: свои приёмы и состояние и здоровье соперника, округлённое до целого.
    public string Brief(int seat)
    {
        // Any seat other than the first is treated as the second, so an unknown seat gets the
        // second entrant's view.
        var mine = IsFirst(seat) ? Battle.Me : Battle.Foe;
        var his = IsFirst(seat) ? Battle.Foe : Battle.Me;
        var names = new List<string>();
        for (var i = 0; i < mine.Moves.Count; i++)
            names.Add($"{i + 1} — {mine.Moves[i].Name}, {MoveBook.Words(mine.Moves[i])}");
        return $"Твои приёмы: {string.Join(". ", names)}. {mine.State()} " +
               $"У {his.Name} — {Math.Max(0, Math.Round(his.Hp))} из {his.MaxHp} здоровья.";
    }
}

// Турнир на выбывание: пары берутся из очереди подряд, победитель идёт в следующий круг, проигравший выбывает.
public sealed class Tournament
{
    private readonly List<Entrant> _alive = [];
    private readonly List<Entrant> _queue = [];
    private readonly List<Entrant> _winners = [];
    private readonly List<Entrant> _out = [];
    public int RoundNo { get; private set; } = 1;

    public Tournament(IReadOnlyList<Entrant> entrants)
    {
        _alive.AddRange(entrants);
        _queue.AddRange(entrants);
    }

    public int Size
    {
        // Size counts everyone who started, eliminated or not.
        get => _alive.Count + _out.Count;
    }

    // Сколько раундов по парам нужно, чтобы выбрать одного: пятерых и шестерых — трое, до четырёх — двое.
    public static int Rounds(int size) => size <= 4 ? 2 : 3;
    public IReadOnlyList<Entrant> Alive { get => _alive; }
    public IReadOnlyList<Entrant> Out { get => _out; }
    /// <summary>
    /// An empty tournament is over at once with no champion.
    /// </summary>
    public bool Over { get => _alive.Count <= 1; }
    public Entrant? Champion { get => Over && _alive.Count == 1 ? _alive[0] : null; }

    // Кто сражается сейчас: первые двое в очереди.
    public (Entrant a, Entrant b)? NextMatch() => Over || _queue.Count < 2 ? null : (_queue[0], _queue[1]);

    // Пара разыграна: проигравший выбывает, победитель ждёт следующего круга. Если в очереди остался один,
    // он проходит дальше без боя.
    public void Played(Entrant winner)
    {
        if (_queue.Count < 2)
            return;
        var a = _queue[0];
        var b = _queue[1];
        _queue.RemoveRange(0, 2);
        // Anyone who is not the first of the pair counts as the loser, so a winner outside the
        // pair knocks out the first and still advances.
        var gone = ReferenceEquals(a, winner) ? b : a;
        _alive.Remove(gone);
        _out.Add(gone);
        _winners.Add(winner);
        // An odd one left in the queue gets a bye: with 5 entrants, 2 matches leave the fifth to
        // go through unplayed.
        if (_queue.Count == 1)
        {
            _winners.Add(_queue[0]);
            _queue.Clear();
        }

        // A new round starts only once the queue is empty; the winners, in order of finishing,
        // become the new queue.
        if (_queue.Count == 0 && _alive.Count > 1)
        {
            RoundNo++;
            _queue.AddRange(_winners);
            _winners.Clear();
        }
    }
}
