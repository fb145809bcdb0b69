/*
 * Runs a single-player pet-raising game for the host: Info, Options and Actions describe it, and
 * CreateSession builds a Session that holds one pet's fullness, mood, experience and stage. A key
 * press goes to Do, which applies one action, then Grow checks the stage thresholds and PassDay
 * moves to the next day, takes evening hunger and calls Finish once the day count is reached. Text
 * is queued with Talk and sent as one utterance by Flush, which also keeps the last queued line
 * for replay. Finish awards points and asks the host whether to continue, and the answer leads to
 * Restart or to exit. Render draws the pet and two bars from the same state.
 */
using Ralterix.Shared;

namespace Ralterix.Games.Creatures;

/// <summary>
/// Питомник: одиночная игра на заботу. Игрок выращивает зверька от малыша до легенды,
/// делая каждый день одно дело — накормить, поиграть, поучить или уложить спать.
/// </summary>
public sealed class Nursery : IGameModule
{
    /// <summary>
    /// The same string serves as the module Id, as Info.Id, and as the game key passed to
    /// AwardPoints through _game.Id.
    /// </summary>
    public const string GameId = "nursery";
    public string Id => GameId;

    public GameInfo Info { get; } = new GameInfo
    {
        Id = GameId,
        Title = "Питомник",
        Author = "Игротека",
        Summary = "Одиночная игра: растите зверька от малыша до легенды — кормите, играйте и учите его.",
        MinPlayers = 1, MaxPlayers = 1,
        Genres = new[] { "существа", "забота", "одиночная" },
        HasBot = false, HotSeatAllowed = false, Online = false,
        Rules = "Питомник. Вы взяли в дом зверька и растите его. У зверька три числа: сытость, настроение и опыт. " +
                "Каждый день можно сделать одно дело: Ка — покормить, И — поиграть, У — поучить, Эс — уложить спать. " +
                "Кормление прибавляет сытости, игра — настроения, учёба — опыта, сон — и настроения, и опыта понемногу. " +
                "К вечеру зверёк сам хочет есть: сытость тает. Голодный зверёк начинает скучать, и настроение портится. " +
                "Опыт растит зверька: малыш — подросток — взрослый — старейшина — легенда. Растёт он только сытым и в добром " +
                "настроении, а когда дней больше не остаётся, игра подводит итог: взрослый зверёк — уже победа, легенда — победа славная.",
        RulesForSighted = "Питомник\n\n" +
                "Растите зверька: сытость, настроение и опыт.\n" +
                "• К — покормить: сытость плюс четыре, опыт плюс один.\n" +
                "• И — поиграть: настроение плюс четыре, опыт плюс два, сытость минус два.\n" +
                "• У — поучить: опыт плюс четыре, настроение минус два, сытость минус два.\n" +
                "• С — спать: настроение плюс два, опыт плюс один, сытость минус один.\n" +
                "• К вечеру сытость падает на два; голодный зверёк теряет настроение.\n" +
                "• Опыт растит зверька до старейшины и легенды, но только сытым и в добром настроении.\n",
        Version = "1.0"
    };

    /// <summary>
    /// Start reads these by index. The "pet" index is clamped to 0..2 and picks the element. The
    /// "days" index maps 0 to 12 and 2 to 28, and any other value to 20, so the default 1 gives
    /// twenty days.
    /// </summary>
    public IReadOnlyList<GameOption> Options { get; } =
    [
        new GameOption
        {
            Key = "pet", Title = "Кто у вас растёт",
            Values = new[] { "зверёныш огня", "зверёныш воды", "зверёныш леса" }, Default = 0,
            Note = "Огонь, вода или лес — на заботу это не влияет, только на имя зверька."
        },
        new GameOption
        {
            Key = "days", Title = "Сколько дней растить",
            Values = new[] { "двенадцать", "двадцать", "двадцать восемь" }, Default = 1,
            Note = "До старейшины зверёк растёт долго, а до легенды — ещё дольше."
        }
    ];

    /// <summary>
    /// Key also accepts the Cyrillic letters к, и, у and с for the four letter actions, in either
    /// case, and it handles F1 as help.
    /// </summary>
    public IReadOnlyList<GameAction> Actions { get; } =
    [
        GameAction.Letter("feed", "Покормить", 'k', "Сытость плюс четыре, опыт плюс один."),
        GameAction.Letter("play", "Поиграть", 'i', "Настроение плюс четыре, опыт плюс два, сытость минус два."),
        GameAction.Letter("teach", "Поучить", 'u', "Опыт плюс четыре, настроение минус два, сытость минус два."),
        GameAction.Letter("sleep", "Уложить спать", 's', "Настроение плюс два, опыт плюс один, сытость минус один."),
        GameAction.Special("pet", "Как зверёк", Ralterix.Shared.KeyCode.F2, "Читает сытость, настроение, опыт и то, кто он сейчас."),
        GameAction.Special("journal", "Дневник", Ralterix.Shared.KeyCode.F3, "Перечитывает последние дни."),
        GameAction.Special("score", "Счёт", Ralterix.Shared.KeyCode.F4, "Сколько дней прошло и сколько осталось."),
        GameAction.Special("hint", "Подсказка", Ralterix.Shared.KeyCode.F5, ""),
        GameAction.Special("last", "Последнее событие", Ralterix.Shared.KeyCode.F7, "")
    ];

    public IGameSession CreateSession(IGameHost host) => new Session(this, host);

    internal sealed class Session : IGameSession
    {
        // Стадии роста и сколько нужно опыта, чтобы перейти на каждую.
        private static readonly int[] Stages = { 0, 6, 16, 30, 48 };
        /// <summary>
        /// All stage arrays are indexed by _stage, 0..4. StageNames is used in status and pet
        /// lines, StageWords after "до" in the final text, and StageWordsBy after "остался".
        /// </summary>
        private static readonly string[] StageNames = { "малыш", "подросток", "взрослый", "старейшина", "легенда" };
        private static readonly string[] StageWords = { "малыша", "подростка", "взрослого", "старейшины", "легенды" };
        private static readonly string[] StageWordsBy = { "малышом", "подростком", "взрослым", "старейшиной", "легендой" };
        /// <summary>
        /// Its order matches the order of the "pet" option values, so the option index picks the
        /// element directly.
        /// </summary>
        private static readonly Element[] Elements = { Element.Fire, Element.Water, Element.Forest };

        private readonly Nursery _game;
        private readonly IGameHost _host;
        /// <summary>
        /// Lines waiting for the next Flush. A single key press may add several lines, and they are
        /// spoken together.
        /// </summary>
        private readonly List<string> _said = new List<string>();
        /// <summary>
        /// Holds at most 30 entries, because Note drops the oldest one when the count goes over.
        /// </summary>
        private readonly List<string> _journal = new List<string>();
        private readonly Random _rng = new Random();

        /// <summary>
        /// Only a default. Start always overwrites it from the "days" option.
        /// </summary>
        private int _days = 20;
        private int _day;
        /// <summary>
        /// Do and PassDay clamp fullness and mood to 0..10. Experience has no upper bound.
        /// </summary>
        private int _fed = 5;     // сытость 0..10
        private int _mood = 5;    // настроение 0..10
        private int _xp;          // опыт
        /// <summary>
        /// Index into Stages and the name arrays. Grow stops at 4, so the index stays in range.
        /// </summary>
        private int _stage;
        private bool _over;
        /// <summary>
        /// The last line of the most recent flushed batch, which F7 repeats. It starts empty, so F7
        /// first says nothing has happened yet.
        /// </summary>
        private string _last = "";
        private Element _kind = Element.Fire;
        private string _pet = "Уголёк";
        /// <summary>
        /// Only Restart increments this. The exit message says _grown + 1, which counts the current
        /// pet.
        /// </summary>
        private int _grown;       // сколько питомцев уже выращено

        public Session(Nursery game, IGameHost host) { _game = game; _host = host; }

        internal int Fed => _fed;
        internal int Mood => _mood;
        internal int Xp => _xp;
        internal int Stage => _stage;
        internal bool Over => _over;

        /// <summary>
        /// Only queues the text. Nothing reaches the host until Flush.
        /// </summary>
        private void Talk(string text) => _said.Add(text);

        private void Flush()
        {
            // An empty queue returns early, so _last keeps the previous line and is not cleared.
            if (_said.Count == 0) return;
            _host.Say(string.Join(" ", _said), true);
            _last = _said[_said.Count - 1];
            _said.Clear();
        }

        /// <summary>
        /// Uses _day before PassDay increments it, so the first action is logged under day zero.
        /// </summary>
        private void Note(string text)
        {
            _journal.Add("День " + Numbers.Word(_day) + ": " + text);
            if (_journal.Count > 30) _journal.RemoveAt(0);
        }

        public void Start()
        {
            // Restart does not reread these options, so a restarted game keeps the same element,
            // name and day count.
            var s = _host.Setup;
            _kind = Elements[Math.Clamp(s.Get("pet", 0), 0, 2)];
            _days = s.Get("days", 1) switch { 0 => 12, 2 => 28, _ => 20 };
            _pet = _kind switch { Element.Fire => "Уголёк", Element.Water => "Капля", _ => "Мох" };
            // _grown and _last are not reset here; only the per-pet state is.
            _day = 0; _fed = 5; _mood = 5; _xp = 0; _stage = 0; _over = false;
            _journal.Clear();
            _host.Cue(GameCue.Chime);
            Talk(
                $"Питомник. У вас растёт {StageNames[0]} {_pet}, зверёныш {Bestiary.OfWord(_kind)}. " +
                $"Дней впереди — {Numbers.Word(_days)}. Каждый день одно дело: " +
                $"Ка — покормить, И — поиграть, У — поучить, Эс — уложить спать. " +
                $"К вечеру зверёк проголодается, а сытый и довольный растёт быстрее.");
            Talk(PetLine());
            _host.Status(Status);
            Flush();
        }

        private string PetLine()
        {
            // Thresholds are checked top down. For example, mood 4 gives "скучает" and fullness 2
            // gives "голодный".
            string mood = _mood >= 8 ? "веселёхонек" : _mood >= 5 ? "в добром настроении" : _mood >= 3 ? "скучает" : "совсем приуныл";
            string fed = _fed >= 8 ? "сыт" : _fed >= 5 ? "не голоден" : _fed >= 3 ? "проголодался" : "голодный";
            return $"{_pet} сейчас {StageNames[_stage]}, {fed} и {mood}.";
        }

        private void Do(string what)
        {
            // Once the game is over, every action key only repeats this reminder and changes no
            // stats.
            if (_over) { Talk("Дни кончились. Ответьте на окно: растить ещё?"); _host.Cue(GameCue.High); return; }
            var lines = new List<string>();
            // The default branch handles "sleep", and it would also catch any unlisted action
            // name.
            switch (what)
            {
                case "feed":
                    // Fullness is capped before evening hunger. For example, fullness 8 becomes
                    // min(10, 12) = 10, and PassDay then lowers it to 8.
                    _fed = Math.Min(10, _fed + 4);
                    _xp += 1;
                    lines.Add(Pick($"{_pet} съел всё до крошки и облизнулся.", $"{_pet} уплетает за обе щеки.", $"{_pet} поел и довольно урчит."));
                    break;
                case "play":
                    _mood = Math.Min(10, _mood + 4);
                    _fed = Math.Max(0, _fed - 2);
                    _xp += 2;
                    lines.Add(Pick($"Вы гоняли с {_pet} мяч по всей комнате.", $"{_pet} носится кругами и не хочет останавливаться.", $"Вы играли с {_pet} в прятки, и он нашёл вас сразу."));
                    break;
                case "teach":
                    _xp += 4;
                    _mood = Math.Max(0, _mood - 2);
                    _fed = Math.Max(0, _fed - 2);
                    lines.Add(Pick($"Вы учили {_pet} приносить палку.", $"{_pet} старательно выполняет команды, но путается.", $"Урок с {_pet} вышел трудным, зато толк есть."));
                    break;
                default:
                    _mood = Math.Min(10, _mood + 2);
                    _fed = Math.Max(0, _fed - 1);
                    _xp += 1;
                    lines.Add(Pick($"{_pet} свернулся клубком и уснул.", $"{_pet} спал весь день и видел что-то хорошее.", $"{_pet} дремлет у окна и шевелит ушами."));
                    break;
            }
            Talk(string.Join(" ", lines));
            Note(lines[lines.Count - 1]);
            // Growth is judged on the stats right after the action and before evening hunger. For
            // example, playing at fullness 4 leaves 2, which is below 3, so growth is blocked that
            // day.
            Grow();
            PassDay();
        }

        /// <summary>
        /// Picks one variant uniformly at random from the arguments.
        /// </summary>
        private string Pick(params string[] variants) => variants[_rng.Next(variants.Length)];

        private void Grow()
        {
            // This is a loop, so blocked growth can catch up later. For example, with 17
            // experience at stage 0 and good stats, one call climbs to stage 1 at 6 and then to
            // stage 2 at 16.
            while (_stage < 4 && _xp >= Stages[_stage + 1])
            {
                // The condition is rechecked before each step. A failure stops all further growth
                // for this call and keeps the stage reached so far.
                if (_mood < 5 || _fed < 3)
                {
                    Talk($"{_pet} готов расти, но сейчас не до того: нужен сытый день и доброе настроение.");
                    return;
                }
                _stage += 1;
                _host.Cue(GameCue.Celebrate);
                string the = $"{_pet} вырос: теперь это {StageNames[_stage]}!";
                Talk(the + (_stage == 4 ? " Такого зверька показывают соседям." : ""));
                Note(the);
            }
        }

        private void PassDay()
        {
            // Guard so that no day passes after the game has ended.
            if (_over) return;
            _day += 1;
            _fed = Math.Max(0, _fed - 2);
            // Hunger is applied before the end check, so on the last day a pet at zero fullness
            // still loses 3 mood, and that loss shows in the final text.
            if (_fed == 0) { _mood = Math.Max(0, _mood - 3); Talk($"{_pet} голоден и скучает — настроение упало."); }
            // On the final day the summary line is skipped, and Finish speaks the result instead.
            if (_day >= _days) { Finish(); return; }
            Talk($"День {Numbers.Word(_day)} прошёл. {PetLine()} {NextGrowth()}");
        }

        private string NextGrowth()
        {
            if (_stage >= 4) return $"{_pet} дорос до легенды — выше некуда. Опыт {Numbers.Word(_xp)}.";
            // Clamped at zero because experience can pass the next threshold while growth is
            // blocked, for example 20 experience at stage 1.
            int need = Math.Max(0, Stages[_stage + 1] - _xp);
            return $"До следующего роста опыта {Numbers.Word(need)}, а у вас {Numbers.Word(_xp)}.";
        }

        /// <summary>
        /// Experience plus ten per stage. For example, stage 2 with 20 experience gives 40.
        /// </summary>
        internal int Score() => _xp + _stage * 10;

        private void Finish()
        {
            if (_over) return;
            _over = true;
            int score = Score();
            // The game counts as won from stage 2, the adult, upward. That threshold decides the
            // cue, the awarded result and the spoken text.
            bool grown = _stage >= 2;
            Talk("Дни кончились. " + PetLine() + " " + (grown
                ? $"{_pet} вырос до {StageWords[_stage]} — славный питомец!"
                : $"{_pet} остался {StageWordsBy[_stage]}: опыта мало, а без заботы он не растёт."));
            _host.Cue(grown ? GameCue.Victory : GameCue.Low);
            // The second value uses integer division, so 40 gives 13. The win flag goes in one
            // counter position and the loss flag in another.
            _host.AwardPoints(_game.Id, score, score / 3, grown ? $"{_pet} вырос до {StageWords[_stage]}" : $"{_pet} остался {StageWordsBy[_stage]}", grown ? 1 : 0, 0, grown ? 0 : 1);
            Flush();
            // The callback runs later, when the host returns the answer. A yes restarts and
            // flushes the new greeting, and a no speaks directly and exits.
            _host.AskContinue("Растить ещё одного?", ok =>
            {
                if (ok) { Restart(); Flush(); }
                else { _host.Say($"Выходим из «{_game.Info.Title}». Питомцев выращено: {Numbers.Word(_grown + 1)}.", true); _host.Exit(); }
            });
        }

        private void Restart()
        {
            // Unlike Start, this plays no cue and keeps the element, name and day count. It also
            // counts the finished pet in _grown.
            _over = false; _day = 0; _fed = 5; _mood = 5; _xp = 0; _stage = 0; _grown++; _journal.Clear();
            Talk($"Новый зверёныш. {PetLine()} Напоминаю: Ка кормит, И развлекает, У учит, Эс укладывает спать.");
        }

        public void Key(GameKey k)
        {
            // Letter keys are lowercased first, and unknown letters do nothing. Either way the
            // queue is flushed and the status is refreshed.
            if (k.Code == KeyCode.Char)
            {
                switch (char.ToLowerInvariant(k.Ch))
                {
                    case 'k' or 'к': Do("feed"); break;
                    case 'i' or 'и': Do("play"); break;
                    case 'u' or 'у': Do("teach"); break;
                    case 's' or 'с': Do("sleep"); break;
                }
                Flush(); _host.Status(Status); return;
            }
            switch (k.Code)
            {
                case KeyCode.F1: Talk(Help); break;
                case KeyCode.F2: SayPet(); break;
                case KeyCode.F3: SayJournal(); break;
                case KeyCode.F4: Talk(Status); break;
                case KeyCode.F5: DoHint(); break;
                case KeyCode.F7: Talk(_last.Length > 0 ? "Последнее: " + _last : "Пока ничего не было."); break;
            }
            Flush(); _host.Status(Status);
        }

        private void SayPet() => Talk(PetLine() + " " + NextGrowth());

        private void SayJournal()
        {
            if (_journal.Count == 0) { Talk("Дневник пока пуст: зверёк только-только у вас."); return; }
            // Reads only the last five entries. For example, with 12 entries it starts at index 7.
            int start = Math.Max(0, _journal.Count - 5);
            Talk("Дневник. " + string.Join(" ", _journal.Skip(start)));
        }

        /// <summary>
        /// Checks run in priority order: game over, legend, hunger at 2 or less, mood at 2 or less,
        /// enough experience, and otherwise the experience still needed. The readiness message is
        /// reached only when fullness and mood are both above 2.
        /// </summary>
        private void DoHint()
        {
            if (_over) { Talk("Дни кончились: осталось ответить на окно продолжения."); return; }
            if (_stage >= 4) { Talk($"{_pet} уже легенда: расти дальше некуда, можно просто дожить дни."); return; }
            if (_fed <= 2) Talk($"{_pet} голоден — покормите его Ка.");
            else if (_mood <= 2) Talk($"{_pet} приуныл — поиграйте с ним И или уложите спать Эс.");
            else if (_xp >= Stages[_stage + 1]) Talk($"{_pet} готов расти: нужен сытый день и доброе настроение.");
            else Talk($"Растите опыт: кормление даёт один, игра — два, учёба — четыре. До следующего роста {Numbers.Word(Stages[_stage + 1] - _xp)}.");
        }

        public string Help => "Питомник. Ка — покормить, И — поиграть, У — поучить, Эс — уложить спать: одно дело в день. " +
            "Эф1 — эта справка, Эф2 — как зверёк, Эф3 — дневник, Эф4 — счёт, Эф5 — подсказка, Эф7 — последнее событие. " +
            "Зверёк растёт на опыте, но только сытым и в добром настроении.";

        /// <summary>
        /// Sent to the host after every key and read aloud by F4, so it always reflects the current
        /// state.
        /// </summary>
        public string Status => $"День {Numbers.Word(_day)} из {Numbers.Word(_days)}. {_pet}: {StageNames[_stage]}. " +
            $"Сытость {Numbers.Word(_fed)}, настроение {Numbers.Word(_mood)}, опыт {Numbers.Word(_xp)}.";

        public void Render(IVisualSurface surface, double time)
        {
            surface.Clear(0xFF221A2A);
            double w = surface.Width, h = surface.Height;
            uint col = _kind switch { Element.Fire => 0xFFC4622B, Element.Water => 0xFF2E6E9E, _ => 0xFF3B7A44 };
            // The radius grows by 16 per stage, from 30 for the baby to 94 for the legend. Labels
            // below the circle are offset by this size.
            double size = 30 + _stage * 16;
            surface.Circle(w / 2, h * 0.42, size, col, 0xFFFFE08A, 3);
            surface.Text(w / 2, h * 0.42, _pet, 0xFF1A1016, 20, true, true);
            surface.Text(w / 2, h * 0.42 + size + 30, StageNames[_stage], 0xFFF3F7F9, 22, true, false);
            // Both bars take a value from 0..10 as a fraction of full width. For example, fullness
            // 7 fills 0.7 of the bar.
            Bar(surface, w * 0.2, h * 0.75, w * 0.6, 18, _fed / 10.0, 0xFFE0A458u);
            Bar(surface, w * 0.2, h * 0.82, w * 0.6, 18, _mood / 10.0, 0xFF6FB1E0u);
            surface.Text(w / 2, h * 0.94, Status, 0xFFF3F7F9, 17, true, false);
        }

        private void Bar(IVisualSurface s, double x, double y, double w, double h, double part, uint fill)
        {
            s.Rect(x, y, w, h, 0xFF372B3C, 0xFF5A4A62, 2);
            // The outlined background is drawn first and the fill on top of it. The fraction is
            // clamped so the fill never spills past the frame.
            s.Rect(x, y, w * Math.Clamp(part, 0, 1), h, fill, fill, 0);
        }

        /// <summary>
        /// No time-based behaviour: the game advances only through Key.
        /// </summary>
        public void Tick(double dt) { }
        public void Dispose() { }
    }
}

/// <summary>
/// The member order matches the Elements array and the "pet" option values.
/// </summary>
internal enum Element { Fire, Water, Forest }
