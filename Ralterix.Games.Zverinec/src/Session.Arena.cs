/*
 * Runs the arena: duels against a second animal from the collection or a friend's animal over the
 * network, and knockout tournaments. ArenaPick turns a menu choice into StartDuel or StartTourney,
 * and both switch the pane to Duel so that DuelKey gets the keys. A network duel starts only once
 * both the challenge flag and the friend's collection exist, and the collection may arrive before
 * or after the challenge. A tournament lives in _arena: NextMatch either gives the player a Duel
 * or waits for Num5 to auto-play a bot pair, Played moves the bracket on, and TourneyOver hands
 * out rewards and saves.
 */
namespace Ralterix.Games.Zverinec;

using Ralterix.Shared;

/// <summary>
/// Арена: дуэль за одним компьютером или по сети и турниры на четверых и на восьмерых. Бои арены
/// идут на копиях бойцов — зверь после них тот же, что до, меняются только монеты и трофеи.
/// </summary>
internal sealed partial class ZverinecSession
{
    /// <summary>За одним компьютером дуэль берёт второго зверя коллекции.</summary>
    private bool Online => _host.Players.Count > 1;

    /// <summary>
    /// The first animal in the collection other than the current one, or null when the current
    /// animal is the only one.
    /// </summary>
    private Zver? Second => _save.Zveri.FirstOrDefault(z => z != _zver);

    private void OpenArena()
    {
        if (Unfit()) return;
        Open(Menu.Arena, ArenaLines(), "Арена.");
    }

    private List<string> ArenaLines()
    {
        // The network option comes first, then a local duel against the second animal, and
        // otherwise an explanation; ArenaPick reads this line back when no duel is possible.
        var duel = Online ? $"Дуэль по сети: {_host.Players[1]} выставит своего зверя."
            : Second is { } other ? $"Дуэль: {_zver!.Name} против {other.Name} за одним компьютером, ходы закрытые."
            : "Дуэль: нужен второй зверь в коллекции или друг по сети.";
        // Days left are rounded up with a floor of one, so 1.2 days reads as 2 and 0.1 days reads
        // as 1.
        var weekly = WeeklyLeft() is { } left
            ? $"Недельный турнир уже играли: снова через {Math.Max(1, (int)Math.Ceiling(left.TotalDays))} дн."
            : $"Недельный турнир на {World.BigBracket}: победа даёт {World.WeeklyCells} ячейки.";
        return [duel, $"Турнир на {World.SmallBracket}: твой зверь и звери из центра.", weekly, "Назад."];
    }

    private TimeSpan? WeeklyLeft()
    {
        // Adds the weekly period to the last weekly start and subtracts the current time; a
        // positive result means the weekly tournament is still locked, and zero or less returns
        // null, which means it is open.
        var left = _save.WeeklyAt + World.Weekly - _clock();
        return left > TimeSpan.Zero ? left : null;
    }

    private void ArenaPick(int i)
    {
        // The cases follow the order of ArenaLines: 0 is the duel, 1 the small tournament, 2 the
        // weekly one, and anything else goes back; the guarded duel cases are tried in order.
        switch (i)
        {
            case 0 when Online:
                _challenge = true;
                _pane = Pane.Pet;
                // If the friend's collection came before the challenge, Pocket is replayed with
                // it; _challenge is already set, so the replay starts the duel at once.
                if (_guest is { } sent) { Pocket(sent.Seat, sent.Data); break; }
                _host.Say($"Послан вызов: {_host.Players[1]}. Ждём, когда {_host.Players[1]} выставит своего зверя — до ответа никто не ходит.", true);
                break;
            case 0 when Second is { } other:
                StartDuel(new Entrant(other.Name, other, 1));
                break;
            case 0:
                _host.Say(Line(0), true);
                break;
            case 1:
                StartTourney(World.SmallBracket, false);
                break;
            case 2 when WeeklyLeft() is not null:
                _host.Say(Line(2), true);
                break;
            case 2:
                StartTourney(World.BigBracket, true);
                break;
            default:
                _pane = Pane.Pet;
                _host.Say($"{_zver!.Name} рядом.", true);
                break;
        }
    }

    /// <summary>Коллекция друга, присланная столом сразу после начала: место и данные.</summary>
    private (int Seat, string Data)? _guest;

    /// <summary>Друг прислал свою коллекцию: его первый зверь выходит на дуэль, когда брошен вызов.</summary>
    public void Pocket(int seat, string data)
    {
        // Only the first delivery is kept, so a challenge made later can replay it.
        _guest ??= (seat, data);
        var guest = ZverinecSave.FromJson(data)?.Zveri.FirstOrDefault();
        // Without a pending challenge or a current animal, the data is only stored.
        if (!_challenge || _zver is null) return;
        // A null guest covers both data that does not parse and a collection with no animals;
        // either way the challenge is dropped.
        if (guest is null)
        {
            _host.Say($"У игрока {Name(seat)} нет зверя — дуэль не состоится.", true);
            _challenge = false;
            return;
        }
        // The flag is cleared before the duel starts, so a later Pocket call cannot start a second
        // duel.
        _challenge = false;
        StartDuel(new Entrant(Name(seat), guest, seat));
    }

    /// <summary>
    /// A seat inside the player list gives that player's name; seat 0 outside the list gives the
    /// host's name; any other seat, such as -2, becomes "Гость".
    /// </summary>
    private string Name(int seat) => seat >= 0 && seat < _host.Players.Count ? _host.Players[seat] : seat == 0 ? _host.PlayerName : "Гость";

    private void StartDuel(Entrant rival)
    {
        // The player's own animal is always side A at seat 0, and the rival takes seat 1 locally
        // or the friend's seat online.
        _duel = new Duel(new Entrant(Name(0), _zver!, 0), rival);
        _pane = Pane.Duel;
        _host.Cue(GameCue.New);
        _host.Say($"Дуэль: {_zver!.Name} против {rival.Z.Name}. Ходы закрытые: каждый выбирает приём, и оба открываются разом. Первым выбирает {_zver.Name}.", true);
        Brief(0);
    }

    /// <summary>Приёмы — только тому, чей ход: по сети его месту, за одним компьютером вслух.</summary>
    private void Brief(int seat)
    {
        // Negative seats belong to bots and get no move list.
        if (_duel is null || seat < 0) return;
        var text = _duel.Brief(seat);
        // Online, the move list goes only to the chooser's seat so the closed choice stays hidden;
        // locally it is spoken aloud.
        if (Online) _host.SayTo(seat, text);
        else _host.Say(text);
    }

    private void DuelKey(GameKey key)
    {
        // Maps the '1'–'4' characters or Num1–Num4 to move indices 0–3; every other key gives -1.
        var digit = key.Code == KeyCode.Char && key.Ch is >= '1' and <= '4' ? key.Ch - '1'
            : key.Code is >= KeyCode.Num1 and <= KeyCode.Num4 ? key.Code - KeyCode.Num1 : -1;
        if (_duel is null)
        {
            // When no duel is active during a tournament, Num5 or Enter plays the bot pair that is
            // waiting.
            if (_arena is not null && key.Code is KeyCode.Num5 or KeyCode.Enter) BotMatch();
            return;
        }
        if (digit < 0) return;
        // In a network duel outside a tournament, the move belongs to whoever pressed the key;
        // otherwise it belongs to the side whose turn it is.
        var seat = Online && _arena is null ? _host.Seat : _duel.Turn;
        // Keys for a non-human side or an empty seat are ignored.
        if (_duel.At(seat) is not { Human: true }) return;
        var lines = _duel.Choose(seat, digit);
        // An empty result means the choice was recorded but the round is still waiting for the
        // other side.
        if (lines.Count == 0)
        {
            _host.Say(Online ? "Приём выбран, ждём соперника." : "Приём выбран закрыто.", true);
            Brief(_duel.Turn);
            return;
        }
        _host.Say(string.Join(" ", lines));
        if (!_duel.Over) { Brief(_duel.Turn); return; }
        // _duel is cleared before the result is handed on, so Played and NextMatch can set up the
        // next pair.
        var duel = _duel;
        _duel = null;
        // A tournament duel goes to the bracket rather than to duel rewards.
        if (_arena is not null) { Played(duel); return; }
        DuelOver(duel);
    }

    private void DuelOver(Duel duel)
    {
        var victor = duel.Victor!;
        _pane = Pane.Pet;
        _host.Say($"Дуэль кончена: победил {victor.Z.Name}.");
        if (Online)
        {
            // Online, both seats get an award, but only the host's save counts a win, and only
            // when seat 0 won.
            var loser = victor == duel.A ? duel.B : duel.A;
            _host.AwardTo(victor.Seat, GameId, World.DuelWin, World.DuelCoins, "победа в дуэли", wins: 1);
            _host.AwardTo(loser.Seat, GameId, World.DuelLose, World.DuelLoseCoins, "дуэль на арене", losses: 1);
            if (victor.Seat == 0) _save.DuelWins++;
        }
        else _host.AwardPoints(GameId, World.DuelWin, World.DuelCoins, "дуэль на арене");
        Save();
    }

    // ---- турниры

    private void StartTourney(int size, bool weekly)
    {
        var z = _zver!;
        var entrants = new List<Entrant> { new(Name(0), z, 0) };
        // Centre animals take the slots after the player and get negative seats -1, -2 and so on;
        // with size 4 and one centre animal the seats are 0 and -1, then bots take -2 and -3.
        foreach (var c in _save.Centre.Take(size - 1)) entrants.Add(new(c.Name, c, -entrants.Count));
        while (entrants.Count < size)
        {
            // Bot level is the player's level plus a value from -3 to +1, with a floor of 1, so a
            // level-2 animal can meet a level-1 bot.
            var bot = World.FromCentre(_rng, Math.Max(1, z.Level + _rng.Next(-3, 2)));
            entrants.Add(new(bot.Name, bot, -entrants.Count));
        }
        _arena = new Tournament(entrants);
        _weekly = weekly;
        _pane = Pane.Duel;
        _host.Cue(GameCue.New);
        _host.Say($"Турнир на {size}{(weekly ? ", недельный" : "")}: {string.Join(", ", entrants.Select(e => e.Z.Name))}. Бои на выбывание.", true);
        NextMatch();
    }

    /// <summary>Следующая пара: свой бой — сразу приёмы, чужой — Num5, чтобы посмотреть.</summary>
    private void NextMatch()
    {
        var arena = _arena!;
        // A null pair means the bracket is finished.
        if (arena.NextMatch() is not { } match) { TourneyOver(); return; }
        var (a, b) = match;
        if (a.Human || b.Human)
        {
            // The human is put on side A so the briefing at seat 0 reaches the player.
            _duel = a.Human ? new Duel(a, b) : new Duel(b, a);
            _host.Say($"Круг {arena.RoundNo}: {a.Z.Name} против {b.Z.Name}. Твой бой.");
            Brief(0);
            return;
        }
        // A pair with no human waits here until Num5 or Enter reaches BotMatch through DuelKey.
        _host.Say($"Круг {arena.RoundNo}: {a.Z.Name} против {b.Z.Name}. Num5 — посмотреть бой.");
    }

    private void BotMatch()
    {
        if (_arena!.NextMatch() is not { } match) { TourneyOver(); return; }
        var duel = new Duel(match.a, match.b);
        // Automatic rounds stop at 500, so a bot duel always ends even without a knockout.
        for (var i = 0; i < 500 && !duel.Over; i++) duel.AutoRound();
        Played(duel);
    }

    private void Played(Duel duel)
    {
        // If the duel ended without a victor, side A advances.
        var victor = duel.Victor ?? duel.A;
        var loser = victor == duel.A ? duel.B : duel.A;
        _host.Say($"{victor.Z.Name} побеждает {loser.Z.Name} за {duel.Rounds} {Cards.Plural(duel.Rounds, "ход", "хода", "ходов")}.");
        _arena!.Played(victor);
        // The player gets a consolation award on elimination, and the remaining pairs still play
        // on until TourneyOver.
        if (loser.Human) _host.AwardPoints(GameId, World.TourneyOut, World.TourneyOutCoins, "турнир на арене");
        NextMatch();
    }

    private void TourneyOver()
    {
        var arena = _arena!;
        // The tournament is detached first, so key handling no longer treats a duel as part of a
        // bracket.
        _arena = null;
        _pane = Pane.Pet;
        var champ = arena.Champion;
        _host.Say($"Турнир на {arena.Size} выиграл {champ?.Z.Name ?? "никто"}!");
        // The weekly cooldown starts whether or not the player won.
        if (_weekly) _save.WeeklyAt = _clock();
        if (champ is { Human: true })
        {
            _save.TourneyWins++;
            // Extra collection cells are given only to the winner of the weekly tournament.
            if (_weekly) _save.WonCells += World.WeeklyCells;
            _host.AwardPoints(GameId, World.TourneyChamp, World.ChampCoins, _weekly ? "победа в недельном турнире" : "победа в турнире", wins: 1);
            if (_weekly) _host.Say($"Награда недели: ещё {World.WeeklyCells} ячейки коллекции, теперь их {_save.CellCount}.");
        }
        Save();
    }
}
