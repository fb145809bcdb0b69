/*
 * Runs three timing and guessing mini-games (ball, hide, run) driven by single key presses,
 * scoring hits over five rounds. Begin picks the game, resets counters and announces the rules.
 * Key then sends each press to the active game's handler until Done is set. The handlers share one
 * state: _phase says whether a round is in progress, _t0 holds the reference time and _side the
 * hidden position. Each finished round goes through Next, which reports the verdict and raises
 * Done after the fifth round.
 */
using System;
using Ralterix.Shared;

namespace Ralterix.Games.Zverinec;

/// <summary>Три развлекательные игры с героем: Мячик, Бег, Прятки.</summary>
internal sealed class Amusement
{
    public enum Game { Ball, Hide, Run }

    public const int Rounds = 5;
    /// <summary>
    /// Ball flight length; a catch is judged by how far the second press lands from this mark after
    /// the throw.
    /// </summary>
    private const int FlightMs = 1200;
    private const int StepMs = 1000;
    /// <summary>
    /// Tolerances around the target time: within ExactMs is exact, within CloseMs is a near hit,
    /// and both score in the ball game.
    /// </summary>
    private const int ExactMs = 200;
    private const int CloseMs = 450;

    private readonly IGameHost _host;
    private readonly Func<DateTime> _clock;

    private Game _game;
    /// <summary>
    /// _phase is 0 while waiting for a start press and 1 while a throw, hide or run is under way;
    /// _round counts finished rounds.
    /// </summary>
    private int _round, _hits, _phase;
    private DateTime _t0;
    /// <summary>
    /// Hidden position for the hide game: 0 left, 1 middle, 2 right.
    /// </summary>
    private int _side;

    public bool Done { get; private set; }
    public int Hits => _hits;
    public string Title => _game switch
    {
        Game.Ball => "мячик",
        Game.Hide => "прятки",
        _ => "бег",
    };

    /// <summary>
    /// Math.Min keeps the shown round at 5 once all five rounds are done, instead of showing 6.
    /// </summary>
    public string ScoreLine => $"{Title}: {_hits} из {Rounds}, раунд {Math.Min(_round + 1, Rounds)}";

    public Amusement(IGameHost host, Func<DateTime> clock)
    {
        _host = host;
        _clock = clock;
    }

    /// <summary>
    /// Clears every counter and Done, so one instance can be reused for any number of games in
    /// turn.
    /// </summary>
    public void Begin(Game game)
    {
        _game = game;
        _round = 0;
        _hits = 0;
        _phase = 0;
        Done = false;
        switch (game)
        {
            case Game.Ball: _host.Say("Мячик. Бросаю — мяч летит секунду с небольшим, нажми Пробел, когда мяч долетит. Пять бросков. Пробел — бросок.", true); break;
            case Game.Hide: _host.Say("Прятки. Зверь спрячется за одним из трёх кустов и подаст голос: слева — низким, в середине — средним, справа — высоким. Он же звучит и с той стороны. Угадывай: единица — слева, двойка — в середине, тройка — справа. Пять раундов. Пробел — первый.", true); break;
            default: _host.Say("Бег. Шаг — раз в секунду: нажимай Пробел ровно через секунду после прошлого шага. Пять шагов, первый не считается. Пробел — побежали.", true); break;
        }
    }

    /// <summary>Любая клавиша активной игры.</summary>
    public void Key(GameKey key)
    {
        // After the fifth round every key is ignored until Begin starts a new game.
        if (Done)
        {
            return;
        }

        switch (_game)
        {
            case Game.Ball: BallKey(key); break;
            case Game.Hide: HideKey(key); break;
            default: RunKey(key); break;
        }
    }

    /// <summary>Мячик: пробел — бросок, второй пробел — ловля.</summary>
    private void BallKey(GameKey key)
    {
        var accept = key.Code is KeyCode.Space or KeyCode.Enter;
        if (_phase == 0)
        {
            if (!accept)
            {
                return;
            }

            // Throw time is the reference that the catching press is measured against.
            _t0 = _clock();
            _phase = 1;
            _host.Tone(700, FlightMs, 0);
            return;
        }

        if (!accept)
        {
            return;
        }

        var diff = (_clock() - _t0).TotalMilliseconds;
        _phase = 0;
        _round++;
        string verdict;
        // Anything past 2250 ms (1200 + 450 + 600) is a miss, whatever the other tolerances say.
        if (diff > FlightMs + CloseMs + 600)
        {
            verdict = "Мимо: мяч давно упал.";
        }
        else
        {
            // Examples: a press at 1350 ms is off by 150 and is exact; 1600 ms is off by 400, late
            // but still a hit; 700 ms is off by 500 and misses as early.
            var off = Math.Abs(diff - FlightMs);
            if (off <= ExactMs)
            {
                verdict = "В такт! Крепко поймал.";
                _hits++;
            }
            else if (off <= CloseMs)
            {
                verdict = diff < FlightMs ? "Рано — задел мяч." : "Поздно — удержал еле-еле.";
                _hits++;
            }
            else
            {
                verdict = diff < FlightMs ? "Рано: мяч ещё летел." : "Поздно: мяч упал.";
            }
        }

        // The sound cue is decided apart from the score: it is positive only for 1000 to 1400 ms,
        // so a hit at 850 ms still gets the negative cue.
        _host.Cue(diff >= StepMs && diff <= FlightMs + 200 ? GameCue.Positive : GameCue.Negative);
        Next(verdict);
    }

    /// <summary>Прятки: голос зверя, ответ клавишей 1/2/3.</summary>
    private void HideKey(GameKey key)
    {
        if (_phase == 0)
        {
            if (key.Code is not (KeyCode.Space or KeyCode.Enter))
            {
                return;
            }

            // The hidden side comes from the clock's tick count modulo 3, so it depends on when
            // the round is started.
            _side = (int)(_clock().Ticks % 3);
            _phase = 1;
            Call();
            return;
        }

        // Space during a round replays the voice without using up the guess.
        if (key.Code == KeyCode.Space)
        {
            Call();
            return;
        }

        if (key.Code != KeyCode.Char || key.Ch is not ('1' or '2' or '3'))
        {
            return;
        }

        // Maps the keys '1', '2', '3' to sides 0, 1, 2 so they compare directly with _side.
        var answer = key.Ch - '1';
        _phase = 0;
        _round++;
        var ok = answer == _side;
        if (ok)
        {
            _hits++;
        }

        _host.Cue(ok ? GameCue.Positive : GameCue.Negative);
        Next(ok ? "Нашёл! Он был " + Side(_side) + "." : $"Мимо: он был {Side(_side)}, а не {Side(answer)}.");
    }

    /// <summary>
    /// For sides 0, 1, 2 the first argument is 400, 800 or 1200 and the last is -1, 0 or 1,
    /// matching the left, middle and right order.
    /// </summary>
    private void Call() => _host.Tone(400 + 400 * _side, 260, _side - 1);

    /// <summary>
    /// Clamping keeps an out-of-range index on the nearest end name instead of throwing.
    /// </summary>
    private static string Side(int i) => new[] { "слева", "в середине", "справа" }[Math.Clamp(i, 0, 2)];

    /// <summary>Бег: шаг каждую секунду, пробелом в такт.</summary>
    private void RunKey(GameKey key)
    {
        if (key.Code is not (KeyCode.Space or KeyCode.Enter))
        {
            return;
        }

        // The first press only sets the rhythm's starting time and resets _round; it is not
        // scored.
        if (_phase == 0)
        {
            _t0 = _clock();
            _phase = 1;
            _round = 0;
            _host.Tone(500, 90, 0);
            return;
        }

        var diff = (_clock() - _t0).TotalMilliseconds;
        // Each step is measured from the step before it, not from the start, so one late step
        // doesn't spoil the next.
        _t0 = _clock();
        _round++;
        _host.Tone(500, 90, 0);
        string verdict;
        // Example: steps 1150 ms apart are off by 150 and count as even; 750 ms is faster; 1300 ms
        // is slower.
        var off = Math.Abs(diff - StepMs);
        if (off <= ExactMs && diff < StepMs + CloseMs)
        {
            verdict = "Ровно.";
            _hits++;
        }
        else if (diff < StepMs - ExactMs)
        {
            verdict = $"Быстрее: {diff / 1000:0.##} секунды.";
        }
        else
        {
            verdict = $"Медленнее: {diff / 1000:0.##} секунды.";
        }

        Next(verdict);
    }

    /// <summary>
    /// Adds the round count or, after the fifth round, the final score to the verdict, and sets
    /// Done at that point.
    /// </summary>
    private void Next(string verdict)
    {
        if (_round >= Rounds)
        {
            Done = true;
            _host.Say($"{verdict} Итог: {Title} — {_hits} из {Rounds}.", true);
        }
        else
        {
            _host.Say($"{verdict} {_round} из {Rounds}.", true);
        }
    }
}
