/*
 * Runs a single-player, keyboard-driven net-hunting game behind the host's game-module interface.
 * BeastHunt describes the game, its option and key actions, and creates a Session for each play. A
 * session moves between searching, meeting a beast and finished. Key routes each key to Search,
 * Throw, Pass or a spoken report, and Talk queues every reaction so that Flush speaks it as one
 * batch. Search draws a random beast of the selected spot's element from Bestiary, Throw compares
 * a die plus net strength with the beast's power, and AfterDay hands over to Finish once supplies
 * or days run out.
 */
using Ralterix.Shared;

namespace Ralterix.Games.Creatures;

/// <summary>
/// Охота на зверей: одиночный поход на несколько дней. На каждой из трёх полян выходит зверь одной
/// из трёх стихий, а сеть крепостью два плюс кубик одолевает не всякого; каждые три пойманных зверя
/// делают сеть крепче.
/// </summary>
public sealed class BeastHunt : IGameModule
{
    /// <summary>
    /// Shared by Id and Info.Id, and passed to AwardPoints, so the three always agree.
    /// </summary>
    public const string GameId = "beasthunt";

    public string Id => GameId;

    /// <summary>
    /// Each call builds a fresh Session with its own state; the module itself holds no per-play
    /// data.
    /// </summary>
    public IGameSession CreateSession(IGameHost host) => new Session(this, host);

    public GameInfo Info { get; } = new()
    {
        Id = GameId,
        Title = "Охота на зверей",
        Author = "Студия Полынь",
        Summary = "Одиночный поход: ищите зверей в трёх местах и берите их сетью — чем сильнее зверь, тем труднее он даётся.",
        MinPlayers = 1,
        MaxPlayers = 1,
        Genres = ["существа", "охота", "одиночная"],
        HasBot = false,
        HotSeatAllowed = false,
        Online = false,
        Rules = "Охота на зверей. Поход длится несколько дней, и каждый день — одна вылазка. Стрелками выбирается место: на Опушке живут звери леса, в Реке — воды, на Кострище — огня. Энтер ищет зверя в выбранном месте: припас тратится, и зверь выходит навстречу — игра называет его имя, стихию и силу. После этого Энтер накидывает сеть, а О отсылает отступить. Сеть берёт зверя, если бросок кубика плюс крепость сети не меньше его силы: у Капли сила один, у Головни — восемь, и на неё с новой сетью надежды мало. Пойманного зверя кладут в добычу, и каждые три зверя сеть становится крепче на единицу. Когда дни кончаются, поход заканчивается: очки идут за общую силу добычи, а двадцать и больше считается удалым походом.",
        RulesForSighted = "Охота на зверей\n\nОдиночный поход на несколько дней. Каждый день — одна вылазка.\n• Стрелки — выбрать место: Опушка (лес), Река (вода), Кострище (огонь).\n• Энтер — искать зверя; припас тратится, зверь выходит навстречу.\n• На встрече Энтер накидывает сеть, О — отступить.\n• Сеть берёт зверя, если кубик плюс крепость сети не меньше его силы.\n• Каждые три пойманных зверя крепость сети растёт на единицу.\n• Когда дни кончились, очки идут за общую силу добычи.\n",
        Version = "1.0"
    };

    public IReadOnlyList<GameOption> Options { get; } =
    [
        new GameOption
        {
            // Start reads this key through host.Setup.Get and maps the chosen index to a day
            // count: 0 gives 8, 2 gives 16, and 1 or any other value gives 12, which matches
            // Default.
            Key = "days",
            Title = "Сколько дней в походе",
            Values = ["восемь", "двенадцать", "шестнадцать"],
            Default = 1,
            Note = "Чем длиннее поход, тем больше зверей попадёт в добычу."
        }
    ];

    /// <summary>
    /// Key also accepts Space as Enter, the Cyrillic letter as well as the Latin 'o', and F1 for
    /// help.
    /// </summary>
    public IReadOnlyList<GameAction> Actions { get; } =
    [
        GameAction.Special("search", "Искать зверя", KeyCode.Enter,
            "Энтер ищет зверя в выбранном месте, а когда зверь уже вышел — накидывает сеть."),
        GameAction.Letter("pass", "Отступить", 'o', "Уйти от зверя подобру-поздорову: день потрачен, зато сеть цела."),
        GameAction.Special("place", "Прочитать места", KeyCode.F2, "Читает три места и говорит, где вы стоите сейчас."),
        GameAction.Special("haul", "Моя добыча", KeyCode.F3, "Перечисляет пойманных зверей и их силу."),
        GameAction.Special("score", "Счёт похода", KeyCode.F4, "Сколько дней прошло, сколько припасов осталось и какова сила добычи."),
        GameAction.Special("hint", "Подсказка", KeyCode.F5),
        GameAction.Special("last", "Последнее событие", KeyCode.F7)
    ];

    /// <summary>Место похода: имя, стихия, имя после «на» и имя после «в».</summary>
    internal sealed record Spot(string Name, Element Kind, string On, string Into);

    /// <summary>
    /// Holds one hunt's state and answers the host's key presses. The phase and the current beast
    /// change together: _meet is set only in PhaseMeet and cleared when the phase returns to
    /// searching. Spoken text is buffered and released by Flush at the end of Start, Key and the
    /// restart callback.
    /// </summary>
    internal sealed class Session(BeastHunt game, IGameHost host) : IGameSession
    {
        /// <summary>
        /// Array order sets the cursor indexes 0 to 2 used by the arrow keys, SaySpots and Render.
        /// The On and Into forms are used where a phrase needs "на" or "в".
        /// </summary>
        internal static readonly Spot[] Spots =
        [
            new("Опушка", Element.Forest, "Опушке", "Опушку"),
            new("Река", Element.Water, "Реке", "Реку"),
            new("Кострище", Element.Fire, "Кострище", "Кострище")
        ];

        /// <summary>
        /// Phrases queued by Talk during one key press, spoken together and cleared by Flush.
        /// </summary>
        private readonly List<string> _said = [];
        private readonly Random _rng = new();
        private readonly List<Beast> _haul = [];
        /// <summary>
        /// Rolls queued here are consumed front first by Throw before the random die is used; each
        /// one is clamped to 1..6.
        /// </summary>
        internal readonly List<int> ForcedRolls = [];

        /// <summary>
        /// Placeholder only: Start overwrites it from the option.
        /// </summary>
        private int _days = 12;
        private int _day;
        /// <summary>
        /// Set equal to _days at start, then decremented in step with the _day increment on every
        /// search.
        /// </summary>
        private int _supplies;
        private int _cursor;
        /// <summary>
        /// Net strength added to every die roll. It starts at 2 and grows by one for every third
        /// catch.
        /// </summary>
        private int _net = 2;
        private bool _over;
        private string _last = "";
        private Beast? _meet;
        internal const int PhaseSearch = 0, PhaseMeet = 1, PhaseOver = 2;
        private int _phase;
        /// <summary>
        /// Counts restarts. The exit message reports it plus one as the number of hunts played.
        /// </summary>
        private int _wins;

        private void Talk(string text) => _said.Add(text);

        private void Flush()
        {
            // Nothing is spoken when no phrase was queued, so _last keeps the previous text.
            if (_said.Count == 0) return;
            host.Say(string.Join(" ", _said), true);
            // Only the final phrase of the batch is kept for F7, not the whole joined text.
            _last = _said[^1];
            _said.Clear();
        }

        public void Start()
        {
            // Index 0 gives 8 days, 2 gives 16, and anything else, including the default 1, gives
            // 12.
            _days = host.Setup.Get("days", 1) switch { 0 => 8, 2 => 16, _ => 12 };
            _supplies = _days;
            _day = 0;
            _cursor = 0;
            _net = 2;
            _haul.Clear();
            _over = false;
            _phase = PhaseSearch;
            _meet = null;
            host.Cue(GameCue.GameStart);
            Talk($"{game.Info.Title}. Дней в походе — {Numbers.Word(_days)}, и каждый день одна вылазка. " +
                 $"Стрелками выбирайте место, Энтер ищет зверя. {Spots[0].Name} — {Bestiary.OfWord(Spots[0].Kind)}, {Spots[1].Name} — {Bestiary.OfWord(Spots[1].Kind)}, {Spots[2].Name} — {Bestiary.OfWord(Spots[2].Kind)}. " +
                 $"Сейчас вы на «{Spots[_cursor].On}»: Энтер — искать.");
            // Spoken after the greeting so that the net strength is announced in the same batch.
            SayRulesOnce();
            // Status is pushed before Flush, so the status line is already current when the
            // greeting is spoken.
            host.Status(Status);
            Flush();
        }

        private void SayRulesOnce() =>
            Talk("Сеть сейчас крепостью " + Numbers.Word(_net) + ": она берёт зверя, если кубик с этой прибавкой не ниже его силы.");

        private void Act()
        {
            // A single key serves both phases: it throws while a beast is present and searches
            // otherwise.
            if (_phase == PhaseMeet) Throw(); else Search();
        }

        /// <summary>
        /// Поиск тратит припас и день: выходит случайный зверь стихии выбранного места. Кончились
        /// припасы — поход окончен.
        /// </summary>
        private void Search()
        {
            // A search with no supplies left ends the hunt instead of spending a day.
            if (_supplies <= 0) { Finish(); return; }
            _supplies--;
            _day++;
            Spot spot = Spots[_cursor];
            Beast[] all = Bestiary.Of(spot.Kind);
            // The pick is uniform over the element's four beasts, so each has a one-in-four chance
            // whatever its power.
            Beast met = all[_rng.Next(all.Length)];
            _meet = met;
            _phase = PhaseMeet;
            host.Cue(GameCue.Menu);
            Talk($"День {Numbers.Word(_day)}. На «{spot.On}» показался {met.Name}: " +
                 $"сила {Numbers.Word(met.Power)}, стихия {Bestiary.OfWord(met.Kind)}. " +
                 "Энтер — накинуть сеть, О — отступить.");
        }

        /// <summary>
        /// Бросок сетью: кубик и крепость вместе — зверь берётся, если набрано не ниже его силы. Каждый
        /// третий пойманный зверь укрепляет сеть на единицу.
        /// </summary>
        private void Throw()
        {
            Beast? met = _meet;
            // Guards against a throw with no beast present; Act calls Throw only in PhaseMeet.
            if (met is null) return;
            // Next(1, 7) excludes the upper bound, so the die is 1 to 6.
            int roll = ForcedRolls.Count > 0 ? TakeRoll() : _rng.Next(1, 7);
            int total = roll + _net;
            // The beast is cleared before the outcome, so a throw resolves the encounter whether
            // it catches or misses.
            _meet = null;
            _phase = PhaseSearch;
            // For example, a roll of 4 with net 2 totals 6, which catches Пламень at power 6 but
            // not Омут at 7.
            if (total >= met.Power)
            {
                _haul.Add(met);
                host.Cue(GameCue.RoundWin);
                Talk($"Кубик {Numbers.Word(roll)}, с сетью {Numbers.Word(total)} — {met.Name} " +
                     $"силой {Numbers.Word(met.Power)} в добыче. " +
                     $"Поймано {Numbers.Items(_haul.Count, "зверь", "зверя", "зверей", false, false)}.");
                // Checked after the add, so the net grows on the 3rd, 6th, 9th catch and so on.
                if (_haul.Count % 3 == 0)
                {
                    _net++;
                    Talk("Сеть починена и стала крепче: теперь крепость " + Numbers.Word(_net) + ".");
                }
            }
            else
            {
                host.Cue(GameCue.Beep);
                Talk($"Кубик {Numbers.Word(roll)}, с сетью {Numbers.Word(total)}, " +
                     $"а сила зверя — {Numbers.Word(met.Power)}: сеть скользнула, и {met.Name} ушёл.");
            }
            // Runs after either outcome, so every throw ends the day.
            AfterDay();
        }

        private void Pass()
        {
            // O with no beast present costs nothing: no day, no supplies and no phase change.
            if (_meet is null)
            {
                Talk("Сейчас никто не вышел навстречу: сперва поищите зверя.");
                host.Cue(GameCue.MenuDeny);
                return;
            }
            Beast met = _meet;
            _meet = null;
            _phase = PhaseSearch;
            // Retreating keeps the net and the haul unchanged, but the day already spent in Search
            // stays spent.
            Talk(met.Name + " ушёл в «" + Spots[_cursor].Into + "» — вы отступили.");
            AfterDay();
        }

        /// <summary>После вылазки: кончились припасы или дни — поход окончен, иначе говорит, сколько осталось.</summary>
        private void AfterDay()
        {
            // Both limits are checked, so the hunt ends once either supplies reach zero or the day
            // count reaches the limit.
            if (_supplies <= 0 || _day >= _days) Finish();
            else Talk($"Припасов осталось {Numbers.Items(_supplies, "день", "дня", "дней", false, false)}. " +
                      $"На «{Spots[_cursor].On}» — Энтер ищет зверя.");
        }

        private int TakeRoll()
        {
            int v = ForcedRolls[0];
            ForcedRolls.RemoveAt(0);
            // A queued 0 becomes 1 and a 9 becomes 6, so forced rolls stay within the die's range.
            return Math.Clamp(v, 1, 6);
        }

        /// <summary>
        /// Recomputed from the haul on every call; the status line and Finish both use it.
        /// </summary>
        internal int Power()
        {
            int sum = 0;
            foreach (Beast b in _haul) sum += b.Power;
            return sum;
        }

        private void Finish()
        {
            // The flag keeps the hunt from being finished twice, so the award and the continue
            // prompt happen only once per hunt.
            if (_over) return;
            _over = true;
            _phase = PhaseOver;
            int power = Power();
            // A total power of 20 or more is a win; for example, Головня 8 plus Омут 7 plus Волна
            // 5 gives exactly 20.
            bool won = power >= 20;
            Talk($"Поход окончен: поймано {Numbers.Items(_haul.Count, "зверь", "зверя", "зверей", false, false)}, " +
                 $"общей силой {Numbers.Word(power)}. " + (won ? "Удалой поход!" : "Маловато будет — в другой раз повезёт больше."));
            host.Cue(won ? GameCue.GameWon : GameCue.Beep);
            // Passes the power and half of it, rounded down by integer division (for example, 23
            // gives 11). The trailing numbers are 1, 0, 0 on a win and 0, 0, 1 otherwise.
            host.AwardPoints(game.Id, power, power / 2,
                won ? "добыча силой " + Numbers.Word(power) : "добыча всего силой " + Numbers.Word(power),
                won ? 1 : 0, 0, won ? 0 : 1);
            // Flushed before the prompt so the summary is spoken first.
            Flush();
            host.AskContinue("Сходить ещё раз?", ok =>
            {
                // The Restart text is spoken right away, since no key press follows to flush it.
                if (ok) { Restart(); Flush(); }
                else
                {
                    host.Say($"Выходим из «{game.Info.Title}». Походов пройдено: {Numbers.Word(_wins + 1)}.", true);
                    host.Exit();
                }
            });
        }

        /// <summary>
        /// Resets the per-hunt state but keeps _days, so a new hunt has the length chosen at start.
        /// </summary>
        private void Restart()
        {
            _over = false;
            _supplies = _days;
            _day = 0;
            _cursor = 0;
            _net = 2;
            _haul.Clear();
            _meet = null;
            _phase = PhaseSearch;
            _wins++;
            host.Cue(GameCue.GameStart);
            Talk($"Новый поход: снова {Numbers.Word(_days)} дней и новая сеть крепостью {Numbers.Word(_net)}. " +
                 $"На «{Spots[_cursor].On}» — Энтер ищет зверя.");
        }

        public void Key(GameKey k)
        {
            if (k.Code == KeyCode.Char)
            {
                // Both letters are accepted so that O works with either a Latin or a Cyrillic
                // layout.
                switch (char.ToLowerInvariant(k.Ch))
                {
                    case 'o' or 'о':
                        // Once the hunt is over, the letter only reminds the player to answer the
                        // continue prompt.
                        if (_over) { Talk("Поход кончен. Ответьте на окно: сходить ещё?"); host.Cue(GameCue.MenuDeny); break; }
                        Pass();
                        break;
                }
                // This branch flushes speech but does not refresh the host status line; the branch
                // below does both.
                Flush();
            }
            else
            {
                switch (k.Code)
                {
                    case KeyCode.Enter:
                    case KeyCode.Space:
                        // After the end, Enter and Space are refused, so Search cannot run again
                        // until Restart.
                        if (_over) { Talk("Поход кончен. Ответьте на окно: сходить ещё?"); host.Cue(GameCue.MenuDeny); break; }
                        Act();
                        break;
                    case KeyCode.Left:
                        Move(-1);
                        break;
                    case KeyCode.Right:
                        Move(1);
                        break;
                    case KeyCode.F1:
                        Talk(Help);
                        break;
                    case KeyCode.F2:
                        SaySpots();
                        break;
                    case KeyCode.F3:
                        SayHaul();
                        break;
                    case KeyCode.F4:
                        Talk(Status);
                        break;
                    case KeyCode.F5:
                        DoHint();
                        break;
                    case KeyCode.F7:
                        Talk(_last.Length > 0 ? "Последнее: " + _last : "Пока ничего не было.");
                        break;
                    case KeyCode.F6:
                        break;
                }
                Flush();
                host.Status(Status);
            }
        }

        private void Move(int delta)
        {
            if (_over) { Talk("Поход кончен."); host.Cue(GameCue.MenuDeny); return; }
            // The spot cannot change during an encounter, so Pass and the status always refer to
            // the spot where the beast appeared.
            if (_meet is not null) { Talk("Зверь уже вышел: Энтер бросает сеть, О — отступить."); host.Cue(GameCue.MenuDeny); return; }
            // Adding the array length before the modulo keeps the index non-negative: from 0 with
            // delta -1 this gives (0 - 1 + 3) % 3 = 2, the third spot.
            _cursor = (_cursor + delta + Spots.Length) % Spots.Length;
            Spot spot = Spots[_cursor];
            Talk($"«{spot.Name}»: тут живут звери {Bestiary.OfWord(spot.Kind)}.");
            host.Cue(GameCue.MenuMove);
        }

        private void SaySpots()
        {
            List<string> parts = [];
            // The current spot is named in its "на" form with "вы на"; the others use the plain
            // name.
            for (int i = 0; i < Spots.Length; i++) parts.Add((i == _cursor ? "вы на «" + Spots[i].On + "»" : "«" + Spots[i].Name + "»") + " — " + Bestiary.OfWord(Spots[i].Kind));
            Talk(string.Join(", ", parts) + ".");
        }

        private void SayHaul()
        {
            if (_haul.Count == 0) { Talk("Добыча пока пуста."); return; }
            List<string> parts = [];
            foreach (Beast b in _haul) parts.Add(b.Name + " силой " + Numbers.Word(b.Power));
            Talk("В добыче " + Numbers.Items(_haul.Count, "зверь", "зверя", "зверей", false, false) +
                 ": " + string.Join(", ", parts) + ". Общая сила " + Numbers.Word(Power()) + ".");
        }

        /// <summary>
        /// The advice depends on the state: game over, a beast present, or searching.
        /// </summary>
        private void DoHint()
        {
            if (_over) { Talk("Поход кончен: осталось ответить на окно продолжения."); return; }
            if (_meet is not null)
            {
                // The smallest die roll that catches the beast. For example, Головня at 8 against
                // net 2 needs a 6, and Капля at 1 gives a negative value.
                int need = _meet.Power - _net;
                // A need of 1 or less always catches, because the die never shows less than 1. A
                // need above 6 never catches, because the die never shows more than 6.
                Talk(need <= 1 ? $"{_meet.Name} берётся наверняка: силы {Numbers.Word(_meet.Power)} против сети крепостью {Numbers.Word(_net)}."
                    : need > 6 ? _meet.Name + " и с сетью не дастся: нужен кубик " + Numbers.Word(need) + ", а больше шести не выпадает."
                    : $"{_meet.Name}: нужен кубик {Numbers.Word(need)} и выше — сила {Numbers.Word(_meet.Power)}, сеть {Numbers.Word(_net)}.");
                return;
            }
            Talk($"Припасов {Numbers.Items(_supplies, "день", "дня", "дней", false, false)}, сеть крепостью {Numbers.Word(_net)}. " +
                 $"Выбирайте место стрелками и жмите Энтер; в добыче уже {Numbers.Items(_haul.Count, "зверь", "зверя", "зверей", false, false)}.");
        }

        public string Help => "Охота на зверей. Стрелки влево и вправо выбирают место, Энтер ищет зверя, " +
                              "а на встрече накидывает сеть. О — отступить. Эф1 — эта справка, Эф2 — места, " +
                              "Эф3 — добыча, Эф4 — счёт похода, Эф5 — подсказка, Эф7 — последнее событие. " +
                              "Сеть берёт зверя, если кубик с её крепостью не ниже его силы.";

        /// <summary>
        /// Built fresh on every read, so Start, Key and Render always show the current day,
        /// supplies, haul and net.
        /// </summary>
        public string Status => $"День {Numbers.Word(_day)} из {Numbers.Word(_days)}. " +
                                $"Припасов {Numbers.Word(_supplies)}. " +
                                $"Добыча: {Numbers.Items(_haul.Count, "зверь", "зверя", "зверей", false, false)} силой {Numbers.Word(Power())}. " +
                                $"Сеть {Numbers.Word(_net)}.";

        public void Render(IVisualSurface surface, double time)
        {
            surface.Clear(0xFF10202Au);
            for (int i = 0; i < Spots.Length; i++)
            {
                // Centres the spots in equal thirds; a width of 900 puts them at 150, 450 and 750.
                double x = surface.Width * (i + 0.5) / Spots.Length;
                bool here = i == _cursor;
                // The fill colour is chosen by the spot's element, so reordering Spots moves the
                // colours with it.
                uint fill = Spots[i].Kind == Element.Fire ? 0xFF8A3B18u
                    : Spots[i].Kind == Element.Water ? 0xFF1B4B6Bu : 0xFF1F5B2Au;
                // The selected spot is drawn with a larger radius, 58 against 44, a brighter rim
                // and a border of 4 against 2.
                surface.Circle(x, surface.Height * 0.45, here ? 58 : 44, fill, here ? 0xFFFFE08Au : 0xFF33505Eu, here ? 4 : 2);
                surface.Text(x, surface.Height * 0.45, Spots[i].Name, 0xFFF3F7F9u, 20, true, here);
                surface.Text(x, surface.Height * 0.45 + 78, Bestiary.Word(Spots[i].Kind), 0xFFB9CBD4u, 15, true);
            }
            surface.Text(surface.Width / 2, surface.Height * 0.82, Status, 0xFFF3F7F9u, 18, true);
            // The encounter line is drawn only while a beast is present.
            if (_meet is not null)
                surface.Text(surface.Width / 2, surface.Height * 0.9,
                    "Навстречу вышел " + _meet.Name + " — сила " + Numbers.Word(_meet.Power), 0xFFFFD166u, 22, true, true);
        }

        public void Tick(double dt)
        {
        }

        public void Dispose()
        {
        }
    }
}

/// <summary>
/// Зверь: своё имя, стихия и сила. Сеть одолевает того, у кого сила не выше кубика с её крепостью.
/// </summary>
internal sealed record Beast(string Name, Element Kind, int Power);

/// <summary>
/// Двенадцать зверей, четыре на каждую стихию, и сила каждого своя — от Капли в единицу
/// до Головни в восемь.
/// </summary>
internal static class Bestiary
{
    /// <summary>
    /// Four beasts per element, with powers from 1 to 8: water has 1, 3, 5, 7; forest 1, 2, 4, 6;
    /// fire 2, 3, 6, 8.
    /// </summary>
    internal static readonly Beast[] All =
    [
        new("Капля", Element.Water, 1),
        new("Мох", Element.Forest, 1),
        new("Уголёк", Element.Fire, 2),
        new("Листок", Element.Forest, 2),
        new("Искра", Element.Fire, 3),
        new("Ручей", Element.Water, 3),
        new("Корень", Element.Forest, 4),
        new("Волна", Element.Water, 5),
        new("Пламень", Element.Fire, 6),
        new("Валежник", Element.Forest, 6),
        new("Омут", Element.Water, 7),
        new("Головня", Element.Fire, 8)
    ];

    /// <summary>
    /// Builds a new array of the beasts with the given element, kept in the order of All; Search
    /// indexes into it at random.
    /// </summary>
    internal static Beast[] Of(Element kind)
    {
        List<Beast> picked = [];
        foreach (Beast b in All)
            if (b.Kind == kind) picked.Add(b);
        return [.. picked];
    }

    /// <summary>
    /// The default arm covers the forest element, and any other value falls there too.
    /// </summary>
    internal static string Word(Element kind) => kind switch
    {
        Element.Fire => "огонь",
        Element.Water => "вода",
        _ => "лес"
    };

    /// <summary>
    /// The genitive forms used in phrases such as "звери леса"; the default arm covers the forest
    /// element as in Word.
    /// </summary>
    internal static string OfWord(Element kind) => kind switch
    {
        Element.Fire => "огня",
        Element.Water => "воды",
        _ => "леса"
    };

    /// <summary>Огонь бьёт лес, лес бьёт воду, вода бьёт огонь.</summary>
    internal static bool Beats(Element a, Element b) =>
        (a == Element.Fire && b == Element.Forest) || (a == Element.Forest && b == Element.Water) ||
        (a == Element.Water && b == Element.Fire);
}
