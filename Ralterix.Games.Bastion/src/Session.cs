/*
 * Runs one game of fortress defence for a host that feeds it keys, ticks and draw calls, and
 * answers through speech, sound cues, status text and drawing. Between waves the player buys,
 * moves, repairs and revives units and buys one-wave boosts. During a wave each Space press draws
 * one attack card, and that card fights its way along one side's line of places. The game state is
 * a set of dictionaries keyed by place: garrison lists, enemy occupiers, durability and ruins. The
 * planned cards for the next wave are kept alongside them. Calls run Start, then NewGame and
 * PlanWave, then BeginWave, then Storm for each card. After the last card comes EndWave, which
 * gnaws the fortress, pays income and plans the next wave, or Finish, which scores the game and
 * offers a replay.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ralterix.Shared;

namespace Ralterix.Games.Bastion
{
    /// <summary>
    /// Holds the state of one game from Start until the host disposes it. Every key handler checks
    /// the current phase first, so actions only run in the phase where they make sense.
    /// </summary>
    internal sealed class Session : IGameSession, IDisposable
    {
        /// <summary>
        /// The phase goes from Hire to Storm, then back to Hire after each surviving wave, and ends
        /// in Over when Finish runs. In Over every action handler only replays the end-of-game
        /// prompt.
        /// </summary>
        private enum Phase { Hire, Storm, Over }
        /// <summary>
        /// This is the strength the raised drawbridge fights with, as a stone, at the gate.
        /// </summary>
        private const int BridgePower = 2;
        /// <summary>
        /// Each wave that ends with no breach and no donjon hit pays this many extra coins on top
        /// of income, unless hard mode is on.
        /// </summary>
        private const int CleanBonus = 1;

        /// <summary>
        /// One attack in a wave: the side it comes from and the troop that leads it. Extra marks a
        /// card added because a stone place on that side has collapsed; Repair looks for that flag
        /// to take the card away again.
        /// </summary>
        private sealed class Card
        {
            public Card(Side side, Troop troop, bool extra = false) { Side = side; Troop = troop; Extra = extra; }
            public Side Side { get; }
            public Troop Troop { get; }
            public bool Extra { get; }
        }

        // Боец: отряд или камень укрепления.
        private abstract class Fighter
        {
            /// <summary>
            /// Place is set once when the fighter is made. Only stones use it, to record in
            /// _stoneSpent which place's stone has already fought this wave.
            /// </summary>
            protected Fighter(Place place) => Place = place;
            public Place Place { get; }
            /// <summary>
            /// A spent fighter sits out the rest of the fight and is skipped by Pick. BeginWave and
            /// EndWave clear the flag on units.
            /// </summary>
            public bool Spent { get; set; }
            public bool Dead { get; set; }
            /// <summary>
            /// Bonus is set again before each fight, from walls, magic, tower support or trick. It
            /// can go negative when the trick lowers an attacker.
            /// </summary>
            public int Bonus { get; set; }
            public abstract int Power { get; }
            /// <summary>
            /// Every comparison in battle and every dice sum uses Total rather than Power.
            /// </summary>
            public int Total => Power + Bonus;
            public abstract string Name { get; }
            /// <summary>
            /// Gives only the power word when there is no bonus. Otherwise it gives the power word,
            /// then plus or minus, then the absolute bonus, so a bonus of -1 reads as minus one.
            /// </summary>
            public string TotalWord => Bonus != 0 ? $"{Numbers.Word(Power)} {(Bonus > 0 ? "плюс" : "минус")} {Numbers.Word(Math.Abs(Bonus))}" : Numbers.Word(Power);
        }

        /// <summary>
        /// A troop in play, used for garrison members, attackers, occupiers and the fallen. Its
        /// strength comes from the Units table for its troop.
        /// </summary>
        private sealed class Unit : Fighter
        {
            public Unit(Troop troop, Place place) : base(place) => Troop = troop;
            public Troop Troop { get; }
            /// <summary>
            /// Looked up on every read, so a unit always reflects the current Units table.
            /// </summary>
            public override int Power => Units.Power(Troop);
            public override string Name => Units.Word(Troop);
        }

        /// <summary>
        /// A place's built-in defence, or the drawbridge at the gate. LineStone makes a fresh one
        /// for each fight with a fixed power, and it only joins after every defender is used up.
        /// </summary>
        private sealed class Stone : Fighter
        {
            public Stone(Place place, int power) : base(place) => Power = power;
            public override int Power { get; }
            public override string Name => "камень";
        }

        /// <summary>
        /// The host receives all output: speech, cues, status, log, awards, the continue prompt and
        /// exit.
        /// </summary>
        private readonly IGameHost _host;
        private readonly Random _rng = new Random();

        /// <summary>
        /// The treasury. Every purchase checks it before spending, so it never drops below zero
        /// through the shown code.
        /// </summary>
        private int _money;
        private Phase _phase = Phase.Hire;

        // Отряды по местам крепости.
        private readonly Dictionary<Place, List<Unit>> _garrison = new Dictionary<Place, List<Unit>>();
        /// <summary>
        /// At most one enemy occupier per place. An occupied place is skipped by storm lines and
        /// blocks building, repair and revival there until it is retaken.
        /// </summary>
        private readonly Dictionary<Place, Unit> _enemy = new Dictionary<Place, Unit>();
        /// <summary>
        /// Current durability per place, filled from Fort.Durability in NewGame. Crumble, Grind and
        /// Smash lower it by one, and Repair raises it by one.
        /// </summary>
        private readonly Dictionary<Place, int> _durability = new Dictionary<Place, int>();
        /// <summary>
        /// Collapsed places. Storm lines skip them, Enter and Sortie refuse them, and each stone
        /// one adds an extra card in PlanWave. The donjon entering this set means defeat.
        /// </summary>
        private readonly HashSet<Place> _broken = new HashSet<Place>();
        /// <summary>
        /// A queue of preset dice values. Roll uses them before any random roll, and each one is
        /// clamped to 1..6.
        /// </summary>
        private readonly List<int> Forced = new List<int>();

        /// <summary>
        /// During Hire this holds the cards already planned for the coming wave. During Storm it
        /// holds the cards of the current wave, with _next pointing at the next one to draw.
        /// </summary>
        private readonly List<Card> _cards = new List<Card>();
        /// <summary>
        /// A shuffled deck of the five sides that persists across waves. No side repeats until all
        /// five have been dealt, and then the deck is reshuffled.
        /// </summary>
        private readonly List<Side> _dirDeck = new List<Side>();
        /// <summary>
        /// Places whose stone (or the bridge) has already fought this wave. LineStone gives such a
        /// place no second stone until the set is cleared at BeginWave or EndWave.
        /// </summary>
        private readonly HashSet<Place> _stoneSpent = new HashSet<Place>();

        /// <summary>
        /// A unit taken out of its place with the V key. While it is held it belongs to no
        /// garrison, so Alive does not count it, and Space will not start a wave.
        /// </summary>
        private Unit _hand;
        /// <summary>
        /// The place the held unit came from. Putting the unit back there is free, and Shelter
        /// tries this place after the fight place.
        /// </summary>
        private Place _handFrom;
        private int _peeks;
        private int _hints;
        /// <summary>
        /// These are counters for the score and report lines. _taken counts held units sent to
        /// retake a place, and _bought also counts units bought for retakes, even ones that die.
        /// </summary>
        private int _killed, _lost, _bought, _taken, _repaired, _magicUsed, _trickUsed, _sorties;
        /// <summary>
        /// These defaults are overwritten by Start. _growth picks the DirsInWave formula.
        /// </summary>
        private int _totalWaves = 5, _growth = 1;
        private int _income = 5;
        private bool _hard;
        private bool _magic, _trick;
        /// <summary>
        /// _clean starts true each wave and is cleared by any breach or donjon hit. _won is read by
        /// Status and Finish only after the phase has become Over.
        /// </summary>
        private bool _bridge = true, _won, _clean = true;
        /// <summary>
        /// _wave counts waves begun, starting at 0. Planning and announcements therefore use _wave
        /// + 1 for the coming wave.
        /// </summary>
        private int _wave, _next;
        /// <summary>
        /// These are indexes into Units.All and Fort.All, moved by the arrow keys and kept in range
        /// by Wrap.
        /// </summary>
        private int _pick, _place;
        /// <summary>
        /// The last card drawn. Render marks its side with a red circle while the wave runs.
        /// </summary>
        private Card _shown;
        /// <summary>
        /// Units that died or were disbanded, in order of loss. Sortie revives from here.
        /// </summary>
        private readonly List<Unit> _fallen = new List<Unit>();
        /// <summary>
        /// Picture names from the host's setup text, keyed with the "bastion." prefix removed.
        /// </summary>
        private readonly Dictionary<string, string> _art = new Dictionary<string, string>();
        private double _time;
        /// <summary>
        /// The text of the last battle or wave event, repeated by F11.
        /// </summary>
        private string _last = "";

        /// <summary>
        /// Only the host is kept; all game setup happens in Start.
        /// </summary>
        public Session(Bastion game, IGameHost host)
        {
            _host = host;
        }

        public void Start()
        {
            GameSetup setup = _host.Setup;
            // Each setting index maps to a wave count: 0 gives 3 waves, 2 gives 7, and anything
            // else gives 5. Income and starting coins use the same 0/1/2 pattern.
            _totalWaves = setup.Get("waves", 1) switch { 0 => 3, 2 => 7, _ => 5 };
            _growth = setup.Get("growth", 1);
            _income = setup.Get("income", 1) switch { 0 => 2, 2 => 10, _ => 5 };
            // Hard mode is on exactly when the setting reads 1, and 1 is also the default passed
            // to Get.
            _hard = setup.Get("hard", 1) == 1;
            // Hard mode takes a fifth off income, but never from the lowest setting. So income 5
            // becomes 4, 10 becomes 8, and 2 stays 2.
            if (_hard && _income > 2) _income -= _income / 5;
            // Cleared and refilled on every Start, so pictures always match the current setup
            // text.
            _art.Clear();
            foreach (var kv in setup.Text)
                if (kv.Key.StartsWith("bastion.", StringComparison.Ordinal)) _art[kv.Key.Substring("bastion.".Length)] = kv.Value;
            // NewGame is also the replay path from Finish, so all per-game resets live there
            // rather than here.
            NewGame();
        }

        private void NewGame()
        {
            // Starting coins are read again on each new game: 0 gives 20, 2 gives 60, and anything
            // else gives 40.
            _money = _host.Setup.Get("coins", 1) switch { 0 => 20, 2 => 60, _ => 40 };
            _garrison.Clear();
            // Every place gets an empty garrison list. Later code indexes _garrison[p] directly
            // and relies on this.
            foreach (var p in Fort.All) _garrison[p] = new List<Unit>();
            _enemy.Clear();
            _durability.Clear();
            // Durability starts at each place's maximum, so repair is refused until something has
            // been lost.
            foreach (var p in Fort.All) _durability[p] = Fort.Durability(p);
            _broken.Clear();
            _dirDeck.Clear();
            _stoneSpent.Clear();
            _hand = null;
            _shown = null;
            _wave = 0;
            _next = 0;
            _pick = 0; _place = 0;
            // These counters feed SayScore and Finish, so they must start at zero for each game.
            _peeks = _hints = _killed = _lost = _bought = _taken = _repaired = _magicUsed = _trickUsed = _sorties = 0;
            _magic = false; _trick = false;
            _bridge = true;
            _clean = true;
            _fallen.Clear();
            _won = false;
            _last = "";
            _time = 0;
            _phase = Phase.Hire;
            // The first wave is planned before the intro, so the intro line about wave size and a
            // Recon in the first Hire phase both see real cards.
            PlanWave();
            _host.Cue(GameCue.WaveStart);
            _host.Say($"Последний бастион. Вы управляющий гарнизоном крепости: наймите войско, расставьте его по стенам, " +
                $"башням, воротам, двору и донжону — и отбейте штурм. В казне {Money()}, впереди {Numbers.Items(_totalWaves, "волна", "волны", "волн")}. " +
                "Ворота прикрывает подъёмный мост: он держит удар силой " + Numbers.Word(BridgePower) + ". " +
                (_hard ? "Режим жёсткий: доход " + Numbers.Items(_income, "монета", "монеты", "монет") + " за волну, награды за чистую оборону нет. " +
                    "Вернуть прежний — настройка «Сложность», обычная игра. " : "") +
                "Стрелки влево-вправо выбирают место, вверх-вниз — род войск, Энтер покупает и ставит. " +
                WaveSize(_wave + 1));
            _host.Status(Status);
            _host.Log($"Новая партия в «Последнем бастионе»: {_money} монет, {_totalWaves} волн.");
        }

        // Сколько направлений штурма в волне.
        private int DirsInWave(int wave)
        {
            // With growth 0 every wave has one direction. With growth 2 waves 1, 2 and 3 have 1, 3
            // and 5 directions, and later waves stay at 5. Otherwise the count is the wave number
            // capped at 4, so wave 6 has 4.
            switch (_growth)
            {
                case 0: return 1;
                case 2: return Math.Min(2 * wave - 1, 5);
                default: return Math.Min(wave, 4);
            }
        }

        /// <summary>
        /// Spelled-out feminine ordinals cover 1 to 7. Higher numbers fall back to Numbers.Fem plus
        /// a suffix.
        /// </summary>
        private static string OrdinalFem(int n) => n switch
        {
            1 => "первая", 2 => "вторая", 3 => "третья", 4 => "четвёртая", 5 => "пятая",
            6 => "шестая", 7 => "седьмая", _ => Numbers.Fem(n) + "-я"
        };

        /// <summary>
        /// Builds the sentence that announces the coming wave: its number of directions plus the
        /// count of broken places as extra cards.
        /// </summary>
        private string WaveSize(int wave)
        {
            int dirs = DirsInWave(wave);
            int extra = _broken.Count;
            return $"Волна {OrdinalFem(wave)}: {Numbers.Items(dirs, "направление", "направления", "направлений", false, true)} штурма" +
                (extra > 0 ? ", да ещё " + Numbers.Items(extra, "лишняя карточка", "лишние карточки", "лишних карточек") + " за обрушенные укрепления" : "") + ".";
        }

        // Состав волны: каждое живое направление и обрушенная сторона получают своего нападающего, порядок перемешивается.
        private void PlanWave()
        {
            // Cards are planned for the coming wave, so during Hire this is one ahead of _wave.
            int wave = _wave + 1;
            int dirs = DirsInWave(wave);
            // A fresh copy of this wave's troop pool, so TakeTroop can remove from it without
            // changing the Units table.
            var pool = new List<Troop>(Units.WavePool(wave));
            _cards.Clear();
            // Each direction takes the next side from the persistent deck. With 3 directions and 2
            // sides left in the deck, the third card comes from a newly shuffled deck.
            for (int i = 0; i < dirs; i++)
                _cards.Add(new Card(NextSide(), TakeTroop(pool, wave)));
            // One extra card per collapsed stone place, aimed at that place's side. A side with
            // two ruined places gets two extra cards.
            foreach (var p in Fort.All)
                if (_broken.Contains(p) && Fort.IsStone(p))
                    _cards.Add(new Card(Fort.SideOf(p), TakeTroop(pool, wave), extra: true));
            // A Fisher–Yates shuffle, so extra cards are mixed in among the regular ones and not
            // always drawn last.
            for (int i = _cards.Count - 1; i > 0; i--)
            {
                int j = _rng.Next(i + 1);
                (_cards[i], _cards[j]) = (_cards[j], _cards[i]);
            }
            // Drawing starts from the first card. Recon during Hire peeks at index 0 for this
            // reason.
            _next = 0;
        }

        /// <summary>
        /// Draws a troop at random without replacement. When the pool runs out it is refilled from
        /// the same wave pool, so a wave can have more cards than the pool has troops.
        /// </summary>
        private Troop TakeTroop(List<Troop> pool, int wave)
        {
            if (pool.Count == 0) pool.AddRange(Units.WavePool(wave));
            var pick = pool[_rng.Next(pool.Count)];
            pool.Remove(pick);
            return pick;
        }

        private Side NextSide()
        {
            // Refilling only when empty keeps the five-side cycle going across waves instead of
            // restarting it each wave.
            if (_dirDeck.Count == 0)
            {
                _dirDeck.AddRange(new[] { Side.North, Side.East, Side.South, Side.West, Side.Gate });
                for (int i = _dirDeck.Count - 1; i > 0; i--)
                {
                    int j = _rng.Next(i + 1);
                    (_dirDeck[i], _dirDeck[j]) = (_dirDeck[j], _dirDeck[i]);
                }
            }
            // Dealing from the front of the already shuffled list gives a random order.
            var pick = _dirDeck[0];
            _dirDeck.RemoveAt(0);
            return pick;
        }

        /// <summary>
        /// Returns a die value from 1 to 6. Queued values come first, clamped to that range, so a
        /// queued 9 gives 6 and a queued 0 gives 1.
        /// </summary>
        private int Roll()
        {
            if (Forced.Count > 0)
            {
                int v = Forced[0]; Forced.RemoveAt(0);
                return v < 1 ? 1 : (v > 6 ? 6 : v);
            }
            // Random.Next with an upper bound of 7 excludes 7, so it yields 1 through 6.
            return _rng.Next(1, 7);
        }

        public void Key(GameKey k)
        {
            // Every key goes to its own handler. Keys not listed here are ignored.
            switch (k.Code)
            {
                case KeyCode.Up: MovePick(-1); break;
                case KeyCode.Down: MovePick(1); break;
                case KeyCode.Left: MovePlace(-1); break;
                case KeyCode.Right: MovePlace(1); break;
                case KeyCode.Enter: Enter(); break;
                case KeyCode.Space: Space(); break;
                case KeyCode.F2: SayFort(); break;
                case KeyCode.F3: SayMarket(); break;
                case KeyCode.F4: SayScore(); break;
                case KeyCode.F5: Hint(); break;
                case KeyCode.F11: SayLast(); break;
                case KeyCode.F7: Repair(); break;
                case KeyCode.F8: Magic(); break;
                case KeyCode.F9: Trick(); break;
                case KeyCode.F10: Sortie(); break;
                case KeyCode.Help:
                case KeyCode.F1: _host.Say(Help, true); break;
                // Both the Latin and the Cyrillic letter on the same key are accepted, so the
                // actions work in either keyboard layout.
                case KeyCode.Char:
                    if (k.Ch is 'v' or 'в') Take();
                    else if (k.Ch is 'r' or 'р') Recon();
                    break;
            }
        }

        /// <summary>
        /// Moves the troop selection up or down with wrap-around and speaks its price, power and
        /// note.
        /// </summary>
        private void MovePick(int dir)
        {
            // In Over, arrows only repeat the end prompt. The continue prompt from Finish handles
            // the actual replay.
            if (_phase == Phase.Over) { Done(); return; }
            // Wrap keeps the index in range: moving up from 0 with five troops goes to index 4.
            _pick = Wrap(_pick + dir, Units.All.Length);
            var T = Units.All[_pick];
            _host.Cue(GameCue.Move);
            _host.Say($"{Capital(Units.Word(T))}, {Numbers.Items(Units.Price(T), "монета", "монеты", "монет")} — " +
                $"сила {Numbers.Word(Units.Power(T))}. {Capital(Units.Note(T))}. " +
                $"В казне {Money()}. Энтер — купить {Fort.To(Fort.All[_place])}.");
            _host.Status(Status);
        }

        /// <summary>
        /// Moves the place selection with wrap-around and speaks that place's contents, free room
        /// and rule note.
        /// </summary>
        private void MovePlace(int dir)
        {
            if (_phase == Phase.Over) { Done(); return; }
            _place = Wrap(_place + dir, Fort.All.Length);
            var P = Fort.All[_place];
            _host.Cue(GameCue.Move);
            _host.Say($"{Capital(Fort.Word(P))}: {PlaceLine(P)}. {PlaceHint(P)} {PlaceNote(P)}");
            _host.Status(Status);
        }

        /// <summary>
        /// Describes one place as sentences joined with full stops. A ruined place replaces the
        /// garrison part with a repair notice.
        /// </summary>
        private string PlaceLine(Place p)
        {
            var parts = new List<string>();
            // A ruin has no garrison text, because its units were removed when it fell, and no
            // durability text.
            if (_broken.Contains(p)) parts.Add("обрушено, бой тут больше не идёт — место надо починить");
            else
            {
                var g = Gar(p);
                // This part lists the units with their spent marks and the count against capacity.
                // If the place is empty, it says what still holds there: the bridge at the gate,
                // the built-in stone elsewhere, or nothing.
                parts.Add(g.Count > 0
                    ? string.Join(", ", g.Select(u => Units.Word(u.Troop) + (u.Spent ? " (устал)" : ""))) + " — " + Numbers.Word(g.Count) + " из " + Numbers.Genitive(Fort.Capacity(p), false)
                    : (p == Place.Gate ? (_bridge ? "пусто, но подъёмный мост держит удар силой " + Numbers.Word(BridgePower) : "пусто, а мост разбит — эти ворота открыты") : (Fort.Stone(p) > 0 ? "пусто, но сам камень держит удар силой " + Numbers.Word(Fort.Stone(p)) : "пусто")));
            }
            // Durability is mentioned only for places that can crumble and are still standing.
            if (Fort.IsStone(p) && !_broken.Contains(p))
                parts.Add("прочность " + Numbers.Word(_durability[p]) + " из " + Numbers.Genitive(Fort.Durability(p), false));
            // The bridge state is added here only when the gate has a garrison, because an empty
            // gate already mentioned the bridge above.
            if (p == Place.Gate && !_broken.Contains(p) && Gar(p).Count > 0)
                parts.Add(_bridge ? "подъёмный мост поднят" : "мост разбит");
            // An occupier is listed even alongside a garrison, since the two can coexist after a
            // wall falls and its defenders die.
            if (_enemy.TryGetValue(p, out var E))
                parts.Add("враг: " + Units.Spoken(E.Troop) + " — засел тут, его надо выбивать");
            return string.Join(". ", parts);
        }

        private string PlaceHint(Place p)
        {
            if (_broken.Contains(p)) return "Эф7 — починить место, тогда оно снова примет бой.";
            // Free room is capacity minus the current garrison, not counting a unit held in hand.
            int free = Fort.Capacity(p) - Gar(p).Count;
            return free > 0 ? "Свободно " + Numbers.Word(free) + "." : "Мест больше нет.";
        }

        /// <summary>
        /// Gives one rule note per place. An occupier note comes first because retaking is the only
        /// action possible there.
        /// </summary>
        private string PlaceNote(Place p)
        {
            if (_enemy.ContainsKey(p)) return "Энтер с отрядом — выбить врага и вернуть место.";
            if (Fort.IsWall(p)) return "Стена держит крепче: стоящий на ней отряд сильнее на единицу.";
            if (Fort.IsTower(p)) return "Башня прикрывает свою стену: отряд, выбивающий врага с этой стороны, сильнее на единицу.";
            if (p == Place.Yard) return "Последний рубеж перед донжоном: тут просторно, но своей обороны у двора нет.";
            if (p == Place.Donjon) return "Донжон — сердце крепости: падёт его прочность, и партия кончена.";
            // The gate is the case left over once walls, towers, the yard and the donjon have been
            // checked.
            return _bridge ? "Ворота — проём, своей обороны у них нет; прикрывает их подъёмный мост: он держит один удар за волну."
                : "Мост разбит, и ворота открыты. Эф7 между волнами поднимает мост заново.";
        }

        // Энтер на месте: занятое врагом место — бой за место, иначе постановка отряда из руки или покупка.
        private void Enter()
        {
            // The checks run in a fixed order: phase, ruin, occupier, held unit, then purchase. An
            // occupied place therefore always becomes a retake, even with a held unit.
            if (_phase == Phase.Over) { Done(); return; }
            if (_phase == Phase.Storm) { _host.Cue(GameCue.Error); _host.Say("Идёт штурм. Пробел достаёт следующую карточку."); return; }
            var p = Fort.All[_place];
            if (_broken.Contains(p)) { _host.Cue(GameCue.Error); _host.Say(Capital(Fort.Word(p)) + " в руинах: сначала почините место — клавиша Эф7."); return; }
            if (_enemy.ContainsKey(p)) { Retake(p); return; }
            if (_hand != null)
            {
                // Returning a held unit to the place it came from is free; any other place costs
                // one coin.
                int tax = p == _handFrom ? 0 : 1;
                // Room is checked before money, so a full place reports a lack of room even when
                // the treasury is empty.
                if (_garrison[p].Count >= Fort.Capacity(p))
                    { _host.Cue(GameCue.Error); _host.Say(Capital(Fort.To(p)) + " больше не влезает: мест " + Numbers.Word(Fort.Capacity(p)) + ", всё занято."); return; }
                if (_money < tax)
                    { _host.Cue(GameCue.Error); _host.Say("На перестановку нужна монета, а в казне пусто. Вернуть отряд " + Fort.To(_handFrom) + " можно даром."); return; }
                // Holding a unit does not refund anything, so the unit keeps its original purchase
                // and only the move fee is charged.
                _money -= tax;
                _garrison[p].Add(_hand);
                _hand = null;
                _host.Cue(GameCue.Pickup);
                // The unit just added is the last in the list, and its troop names the message.
                _host.Say(Capital(Units.Word(_garrison[p][_garrison[p].Count - 1].Troop)) + " встал " + Fort.To(p) + "." + (tax > 0 ? " Перестановка стоила монету, в казне " + Money() + "." : " Вернул отряд на прежнее место."));
                _host.Status(Status);
                return;
            }
            // With nothing in hand, Enter buys the selected troop for the selected place.
            var T = Units.All[_pick];
            if (_garrison[p].Count >= Fort.Capacity(p))
                { _host.Cue(GameCue.Error); _host.Say(Capital(Fort.To(p)) + " больше не влезает: в место встаёт " + Numbers.Items(Fort.Capacity(p), "отряд", "отряда", "отрядов", false) + "."); return; }
            if (_money < Units.Price(T))
            {
                _host.Cue(GameCue.Error);
                _host.Say($"На {Units.WordAcc(T)} не хватает: цена — {Numbers.Items(Units.Price(T), "монета", "монеты", "монет")}, " +
                    $"а в казне {Money()}. Подождите дохода между волнами или возьмите отряд подешевле.");
                return;
            }
            // The price is charged only after both the room and money checks pass.
            _money -= Units.Price(T);
            _garrison[p].Add(new Unit(T, p));
            _bought++;
            _host.Cue(GameCue.Pickup);
            _host.Say($"{Capital(Units.Word(T))} куплен и встал {Fort.To(p)}. " +
                $"В казне {Money()}. {PlaceLine(p)}.");
            _host.Status(Status);
        }

        // Перестановка: Вэ берёт отряд в руку, стрелками выбирается другое место, Энтер ставит. Перестановка стоит монету,
        // свой отряд («вернуть на прежнее место») — даром.
        private void Take()
        {
            // Picking up is allowed only in Hire and only with an empty hand, so at most one unit
            // is ever outside the garrisons.
            if (_phase == Phase.Over) { Done(); return; }
            if (_phase == Phase.Storm) { _host.Cue(GameCue.Error); _host.Say("Идёт штурм — переставлять отряды некогда. Это делают между волнами."); return; }
            if (_hand != null) { _host.Cue(GameCue.Error); _host.Say("В руке уже " + Units.Word(_hand.Troop) + ". Поставьте его Энтером, потом берите следующего."); return; }
            var p = Fort.All[_place];
            var T = Units.All[_pick];
            // Takes the first unit of the selected troop in that list. With two of the same troop
            // at one place, the earlier one comes out.
            int at = _garrison[p].FindIndex(u => u.Troop == T);
            if (at < 0)
                { _host.Cue(GameCue.Error); _host.Say($"В месте «{Fort.Word(p)}» нет отряда «{Units.Word(T)}». " + "Выберите род войск стрелками вверх-вниз."); return; }
            // The unit leaves its garrison list at once, so it no longer fights or counts until it
            // is placed again.
            _hand = _garrison[p][at];
            _garrison[p].RemoveAt(at);
            _handFrom = p;
            _host.Cue(GameCue.Pickup);
            _host.Say(Capital(Units.Word(T)) + " взят из места «" + Fort.Word(p) + "» в руку. Стрелками выберите, куда его поставить, и нажмите Энтер. Перестановка стоит монету.");
            _host.Status(Status);
        }

        // Башня прикрывает свою стену: отряду, выбивающему врага с этой стороны, +1.
        private int Support(Place p)
        {
            // A place gets +1 when its side's tower holds at least one unit and the place is not
            // that tower. Retaking a tower itself never gets support.
            var tower = Fort.TowerOf(Fort.SideOf(p));
            if (tower == p) return 0;
            if (Gar(tower).Count == 0) return 0;
            return 1;
        }

        // Выбить врага: наш отряд против засевшего, бросок, проигравший погибает.
        private void Retake(Place p)
        {
            // The occupier keeps whatever Bonus it had from the storm, including a trick penalty,
            // until EndWave resets it.
            var E = _enemy[p];
            Unit u;
            int tax;
            // A held unit costs only the move fee, so returning it to its origin is free.
            // Otherwise a new unit of the selected troop is bought at full price.
            if (_hand != null)
            {
                u = _hand;
                tax = p == _handFrom ? 0 : 1;
                if (_money < tax)
                    { _host.Cue(GameCue.Error); _host.Say("На перестановку нужна монета, а в казне пусто. Отряд в руке — верните его " + Fort.To(_handFrom) + " даром или возьмите кого-то ещё."); return; }
            }
            else
            {
                var T = Units.All[_pick];
                tax = Units.Price(T);
                if (_money < tax)
                    { _host.Cue(GameCue.Error); _host.Say($"Чтобы выбить врага, нужен отряд, а на {Units.WordAcc(T)} не хватает: " + $"цена — {Numbers.Items(Units.Price(T), "монета", "монеты", "монет")}, " + $"в казне {Money()}."); return; }
                u = new Unit(T, p);
                // The purchase is counted before the fight, so it stays counted even if the unit
                // dies.
                _bought++;
            }
            _money -= tax;
            // Clearing the hand here, after the money checks, keeps the unit in hand if an earlier
            // check refused the retake.
            if (_hand != null) { _hand = null; _taken++; }
            // Only tower support applies while retaking. Wall and magic bonuses are given to a
            // unit only later, when it defends in a storm line.
            u.Bonus = Support(p);
            // Both sides start fresh, so one Exchange always settles the round. With ours set, our
            // unit is the attacker, and text and kill counts are phrased from our side.
            u.Spent = false;
            E.Spent = false;
            var sb = new System.Text.StringBuilder();
            sb.Append($"Выбиваем врага с места «{Fort.Word(p)}»: наш отряд — сила {u.TotalWord}, " +
                $"враг — {Units.Spoken(E.Troop)}");
            if (u.Bonus > 0) sb.Append(", башня прикрывает");
            sb.Append(". ");
            // One round only: a win, a loss or a tie, with no second Exchange.
            Exchange(u, E, sb, ours: true);
            if (E.Dead)
            {
                _enemy.Remove(p);
                // The winner takes the freed place. Its Spent flag stays as Exchange left it until
                // the next wave begins.
                _garrison[p].Add(u);
                sb.Append($"Враг выбит, место «{Fort.Word(p)}» снова наше!");
                _host.Cue(GameCue.Victory);
            }
            else if (u.Dead)
            {
                _lost++;
                _fallen.Add(u);
                sb.Append("Наш отряд погиб, враг остался на месте.");
                _host.Cue(GameCue.Defeat);
            }
            else
            {
                // On a tie both fighters are spent. The occupier stays, and our unit needs
                // somewhere to stand or it is disbanded and counted as fallen.
                bool back = Shelter(u, p);
                sb.Append("Схватка затянулась: никто не одолел, враг остался на месте. " + (back ? "Наш отряд отошёл в свободное место крепости." : "Нашему отряду не нашлось места — он распущен."));
                if (!back) { _lost++; _fallen.Add(u); }
                _host.Cue(GameCue.Hit);
            }
            _last = sb.ToString();
            _host.Say(_last);
            _host.Status(Status);
        }

        /// <summary>
        /// Puts a unit in the first place that is standing, unoccupied and has room, and returns
        /// false when none exists. The fight place, the place last taken from, the yard, the donjon
        /// and the gate are tried before the general scan.
        /// </summary>
        private bool Shelter(Unit u, Place prefer)
        {
            // Сначала место боя и прежнее место, затем двор, донжон и ворота, потом любое свободное.
            foreach (var p in new[] { prefer, _handFrom, Place.Yard, Place.Donjon, Place.Gate })
            {
                // Ruins and occupied places cannot receive units, the same rule Enter and Sortie
                // enforce.
                if (_broken.Contains(p) || _enemy.ContainsKey(p)) continue;
                if (Gar(p).Count >= Fort.Capacity(p)) continue;
                _garrison[p].Add(u);
                return true;
            }
            // The fallback scan goes in Fort.All order, so the first free place in that order
            // wins.
            foreach (var p in Fort.All)
            {
                if (_broken.Contains(p) || _enemy.ContainsKey(p)) continue;
                if (Gar(p).Count >= Fort.Capacity(p)) continue;
                _garrison[p].Add(u);
                return true;
            }
            return false;
        }

        // Пробел во время набора начинает волну, если в руке нет отряда. Во время штурма пробел достаёт следующую карточку.
        private void Space()
        {
            // In Over, Space only repeats the end prompt. In Hire it starts a wave, and in Storm
            // it draws the next card.
            if (_phase == Phase.Over) { Done(); return; }
            if (_phase == Phase.Hire)
            {
                // A held unit belongs to no place, so it would sit out the wave. Starting is
                // refused until it is set down.
                if (_hand != null)
                    { _host.Cue(GameCue.Error); _host.Say("Отряд " + Units.Word(_hand.Troop) + " ещё в руке — поставьте его в место Энтером."); return; }
                BeginWave();
                return;
            }
            Storm();
        }

        /// <summary>
        /// Opens the wave that PlanWave already prepared: it advances the counter, refreshes every
        /// unit and stone, and switches to Storm.
        /// </summary>
        private void BeginWave()
        {
            _wave++;
            // Drawing restarts at the first planned card. Repair may have removed an extra card
            // since planning.
            _next = 0;
            _shown = null;
            // Each place's stone, or the bridge, can fight once in the new wave.
            _stoneSpent.Clear();
            // Starts the wave as clean. Breach and Smash clear it, and EndWave reads it for the
            // clean-defence reward.
            _clean = true;
            foreach (var p in Fort.All)
                foreach (var u in _garrison[p]) u.Spent = false;
            // Occupiers are refreshed too, so they can fight again in Grind and in later retakes.
            foreach (var e in _enemy.Values) e.Spent = false;
            _phase = Phase.Storm;
            _host.Cue(GameCue.WaveStart);
            _host.Say($"Волна {OrdinalFem(_wave)}. Всего волн {Numbers.Word(_totalWaves)}. {Numbers.Items(_cards.Count, "карточка", "карточки", "карточек", false)} штурма" +
                (_broken.Count > 0 ? ", считая лишние за обрушенные укрепления" : "") + ". " +
                $"В казне {Money()}, отрядов {Numbers.Word(Alive())}." +
                (_magic ? " Магия коменданта придаёт защитникам силу." : "") +
                (_trick ? " Военная хитрость ослабила нападающих." : "") +
                " Пробел достаёт карточку.");
            _host.Status(Status);
            _host.Log($"Бастион: волна {_wave} из {_totalWaves}, карточек {_cards.Count}.");
        }

        /// <summary>
        /// Resolves one card. The attacker marches along its side's line; the first place that
        /// holds stops it, and each place it breaks may keep an occupier. If an attacker is still
        /// fresh after the line, it fights the donjon.
        /// </summary>
        private void Storm()
        {
            // If every card has been drawn, the wave ends instead. This also covers a wave whose
            // cards were all removed by repairs.
            if (_next >= _cards.Count) { EndWave(); return; }
            // _next is advanced before the announcement, so the ordinal spoken is 1-based: the
            // first card reads as card one of N.
            var card = _cards[_next++];
            _shown = card;
            var sb = new System.Text.StringBuilder();
            sb.Append("Карточка " + OrdinalFem(_next) + " из " + Numbers.Genitive(_cards.Count, true) +
                (card.Extra ? ", обрушенная сторона" : "") + $": нападение {Fort.SideFrom(card.Side)}, ведёт {Units.Word(card.Troop)}. ");
            // Each card starts as one attacker placed at the first place of its line. The list
            // form lets fights and breaches remove or mark attackers.
            var atk = new List<Fighter> { new Unit(card.Troop, Fort.Line(card.Side)[0]) };
            // Военная хитрость: нападающие слабее на единицу.
            if (_trick) foreach (var a in atk) a.Bonus--;
            bool held = false;
            // The line is walked in Fort.Line order. Ruined and occupied places are passed over
            // without a fight, so the attacker goes straight on to the next place.
            foreach (var p in Fort.Line(card.Side))
            {
                // The march stops when no fresh attacker is left, for example when the only
                // attacker stayed behind as an occupier or is spent after winning.
                if (Pick(atk) == null) break;
                if (_broken.Contains(p) || _enemy.ContainsKey(p)) continue;
                // A place that holds stops the whole card; the places after it are never reached.
                if (Line(atk, p, sb)) { held = true; break; }
                sb.Append($"{Capital(Fort.To(p))} враг прорвался. ");
                Breach(p, atk, sb);
            }
            // fell becomes true only when the donjon's durability reaches zero, which ends the
            // game.
            bool fell = false;
            if (held) sb.Append("Отбились.");
            else if (Pick(atk) == null) sb.Append("Прорвавшиеся выдохлись — дальше никто не пошёл.");
            else
            {
                // Counts only attackers still fresh, which are the ones Line can field at the
                // donjon.
                int left = atk.Where(x => !x.Spent && !x.Dead).Count();
                sb.Append("Враг в крепости: " + Numbers.Items(left, "боец", "бойца", "бойцов", false) + " идёт к донжону. ");
                // The donjon fights like any other place, with its garrison and, if unspent, its
                // own stone. Only losing that fight costs durability.
                if (Line(atk, Place.Donjon, sb)) sb.Append("Донжон выстоял!");
                else { sb.Append("Враг ворвался в донжон. "); fell = Smash(sb); }
            }
            _last = sb.ToString();
            _host.Cue(fell ? GameCue.Defeat : GameCue.Hit);
            _host.Say(_last);
            // On defeat Finish takes over the status and prompt. Otherwise the last card of the
            // wave ends it at once, without another Space press.
            if (fell) Finish(false);
            else { _host.Status(Status); if (_next >= _cards.Count) EndWave(); }
        }

        // Брешь: враг остаётся на сбитом месте и так грызёт укрепление до новых обрушений.
        private void Breach(Place p, List<Fighter> atk, System.Text.StringBuilder sb)
        {
            // Any breach makes the wave unclean, so it gets no reward even if every later card is
            // stopped.
            _clean = false;
            // The strongest attacker that is still alive stays behind, even if it is already
            // spent. A place already held by the enemy takes no second occupier, and a place that
            // collapsed takes none: from a ruin the enemy goes on with the march.
            var rem = atk.Where(x => !x.Dead).OrderByDescending(x => x.Total).FirstOrDefault();
            // Crumble runs before the occupier check, so a breach that collapses the place leaves
            // no occupier there, and the attacker keeps marching.
            if (Fort.IsStone(p)) Crumble(p, sb);
            // Only Unit attackers can stay; a Stone is never among attackers. The unit leaves the
            // attack list, so the march loop sees no fresh attacker unless others remain.
            if (rem is Unit u && !_enemy.ContainsKey(p) && !_broken.Contains(p))
            {
                // Marking the occupier as spent keeps it out of any further fighting in this wave.
                // BeginWave refreshes it.
                u.Spent = true;
                atk.Remove(u);
                _enemy[p] = u;
                sb.Append($"Враг остался {Fort.On(p)}: {Units.Spoken(u.Troop)}. " +
                    "Волна кончится — он примется грызть укрепление. Энтер с отрядом его выбьет. ");
            }
        }

        /// <summary>
        /// Removes one point of durability. At zero the place joins the ruins, and its stone is
        /// released from the spent set because a ruin fields no stone anyway.
        /// </summary>
        private void Crumble(Place p, System.Text.StringBuilder sb)
        {
            _durability[p]--;
            if (_durability[p] <= 0)
            {
                _broken.Add(p);
                // Keeping ruins out of _stoneSpent means Repair does not need to clear the set
                // when it rebuilds the place.
                _stoneSpent.Remove(p);
                sb.Append($"{Capital(Fort.Ruined(p))}! С этой стороны враг пойдёт дальше и будет ходить туда чаще — лишней карточкой в каждой волне. ");
            }
            else sb.Append($"Прочность «{Fort.Word(p)}» — {Numbers.Word(_durability[p])} " +
                $"из {Numbers.Genitive(Fort.Durability(p), false)}. ");
        }

        /// <summary>
        /// One enemy reaching the donjon costs one point of durability. The result is true when
        /// that brings it to zero, and the callers then end the game.
        /// </summary>
        private bool Smash(System.Text.StringBuilder sb)
        {
            _clean = false;
            // The guard keeps durability from going below zero if Smash runs again at zero.
            if (_durability[Place.Donjon] > 0) _durability[Place.Donjon]--;
            if (_durability[Place.Donjon] <= 0)
            {
                // Adding the donjon to the ruins also greys it out in Render's end-of-game frame.
                _broken.Add(Place.Donjon);
                sb.Append("Донжон разрушен! ");
                return true;
            }
            sb.Append("Прочность донжона — " + Numbers.Word(_durability[Place.Donjon]) + " из " + Numbers.Genitive(Fort.Durability(Place.Donjon), false) + ". ");
            return false;
        }

        // Бой за одно место: нападающие против защитников и камня. Возвращает, устояло ли место.
        private bool Line(List<Fighter> atk, Place p, System.Text.StringBuilder sb)
        {
            // Only living units fight, strongest base power first. Pick still chooses by Total, so
            // bonuses can change who actually fights first.
            var def = _garrison[p].Where(u => !u.Dead).OrderByDescending(u => u.Power).Cast<Fighter>().ToList();
            // Bonuses are recomputed here on every line fight, which replaces any tower support
            // left over from a retake.
            foreach (var d in def) d.Bonus = Bonus(p, d);
            var stone = LineStone(p);
            // Magic raises the stone to power+1. The gate bridge has power 2, so under magic it
            // fights at 3.
            if (stone != null && _magic) stone.Bonus = 1; // магия коменданта усиливает и крепость
            // At the gate the stone is the drawbridge, so losing it breaks the bridge instead of
            // costing gate durability.
            bool bridge = p == Place.Gate && stone != null;
            bool held = Fight(atk, def, stone, sb);
            // The bridge breaks whenever it dies, whether the gate held or not.
            if (bridge && stone.Dead)
            {
                _bridge = false;
                sb.Append("Подъёмный мост разбит: ворота остались открытыми. Эф7 между волнами поднимет мост заново. ");
            }
            else if (held && stone != null && stone.Dead) Crumble(p, sb);
            // Dead defenders leave their garrison and become revivable by Sortie.
            foreach (var u in def.OfType<Unit>().Where(u => u.Dead))
            {
                _garrison[p].Remove(u);
                _lost++;
                _fallen.Add(u);
            }
            // When the place falls, survivors are wiped too, spent or not. An occupier can then
            // sit in an empty place.
            if (!held)
            {
                var keep = def.OfType<Unit>().Where(u => !u.Dead).ToList();
                foreach (var u in keep)
                {
                    _garrison[p].Remove(u);
                    _lost++;
                    _fallen.Add(u);
                }
                if (keep.Count > 0) sb.Append($"Гарнизон места «{Fort.Word(p)}» перебит. ");
            }
            return held;
        }

        // Камень места в текущей волне: свой неистраченный, у ворот — мост; пустое укрепление держится само.
        private Stone LineStone(Place p)
        {
            // A place whose stone already fought this wave gets no stone at all.
            if (_stoneSpent.Contains(p)) return null;
            // The gate's stone exists only while the bridge is up. A broken bridge leaves an empty
            // gate defenceless.
            if (p == Place.Gate) return _bridge ? new Stone(p, BridgePower) : null;
            // Places where Fort.Stone gives 0 have no built-in defence.
            return Fort.Stone(p) > 0 ? new Stone(p, Fort.Stone(p)) : null;
        }

        // Боевой бонус отряда от укрепления: стена +1; магия коменданта +1.
        private int Bonus(Place p, Fighter f)
        {
            // Only units get these bonuses. A stone's magic bonus is set separately in Line.
            int bonus = 0;
            // A unit on a wall fights at +1.
            if (Fort.IsWall(p) && f is Unit) bonus++;
            // Magic adds another +1, so a unit of power 2 on a wall under magic fights at 4.
            if (_magic && f is Unit) bonus++;
            return bonus;
        }

        // Бой: сильнейший нападающий против сильнейшего защитника, пока у одной стороны не кончатся бойцы; камень вступает последним.
        private bool Fight(List<Fighter> atk, List<Fighter> def, Stone stone, System.Text.StringBuilder sb)
        {
            // Each Exchange makes at least one fighter spent or dead, so the loop always ends. It
            // returns true once no fresh attacker remains, and false once defenders and stone are
            // all used up while an attacker is still fresh.
            while (true)
            {
                var a = Pick(atk);
                if (a == null) return true;
                // Each round pairs the strongest fresh attacker with the strongest fresh defender.
                var d = Pick(def);
                if (d == null)
                {
                    // With no fresh defender, the stone gets one turn. If there is no stone, or it
                    // has fought already, the place is lost.
                    if (stone == null || stone.Spent) return false;
                    stone.Spent = true;
                    // Recording the stone as spent makes later cards in this wave find no stone at
                    // this place.
                    _stoneSpent.Add(stone.Place);
                    d = stone;
                }
                Exchange(a, d, sb);
            }
        }

        /// <summary>
        /// Returns the fresh, living fighter with the highest Total, or null. The strict comparison
        /// keeps the earliest one on ties, and Line sorts by power beforehand.
        /// </summary>
        private static Fighter Pick(List<Fighter> list)
        {
            Fighter best = null;
            foreach (var f in list)
                if (!f.Spent && !f.Dead && (best == null || f.Total > best.Total))
                    best = f;
            return best;
        }

        /// <summary>
        /// Resolves one round between fighter a and fighter d. Each adds a die roll to its Total,
        /// and the higher sum wins. The loser dies and the winner is normally spent, while a tie
        /// spends both. The ours flag means a is our unit, which flips the wording and which kills
        /// are counted.
        /// </summary>
        private void Exchange(Fighter a, Fighter d, System.Text.StringBuilder sb, bool ours = false)
        {
            // A stone defender changes the wording to "stone" and cannot be spared after winning.
            var stone = d as Stone;
            string ss = a is Stone ? "камень" : (ours ? "наш " + Units.Word(TroopOf(a)) : "вражеский " + Units.Word(TroopOf(a)));
            string sd = stone != null ? "камень" : (ours ? "вражеский " + Units.Word(TroopOf(d)) : "наш " + Units.Word(TroopOf(d)));
            string sdA = stone != null ? "камень" : (ours ? "вражеского " + Units.WordAcc(TroopOf(d)) : "нашего " + Units.WordAcc(TroopOf(d)));

            // An attacker at least twice the defender's Total does not tire when it wins. This
            // applies to stones too, so an attacker of 4 breaks a bridge of 2 and keeps marching.
            bool onStone = a.Total >= d.Total * 2;
            // Вдвое сильнейший защитник после победы не устаёт.
            bool sparedD = !(d is Stone) && d.Total >= a.Total * 2;
            // Two separate rolls, attacker first, so a queued roll goes to the attacker before the
            // defender.
            int r1 = Roll(), r2 = Roll();
            // Example: attacker 3 rolls 4 for 7, defender 2 rolls 6 for 8, so the attacker dies
            // and the defender is spent.
            int rs = a.Total + r1, ro = d.Total + r2;
            string bones = $"кубики {Numbers.Word(r1)} и {Numbers.Word(r2)}, " +
                $"в сумме {Numbers.Word(rs)} против {Numbers.Genitive(ro, false)}";
            // On a tie nobody dies, and both sit out the rest of the wave.
            if (rs == ro)
            {
                a.Spent = true;
                d.Spent = true;
                sb.Append($"Схватка: {ss} против {sdA} — {bones}, никто не одолел, оба выдохлись. ");
                return;
            }
            if (rs > ro)
            {
                d.Dead = true;
                // onStone decides whether the winning attacker may fight again on this card.
                a.Spent = !onStone;
                // A kill counts when our side wins, so here it counts only when our unit attacked
                // in a retake.
                if (ours) _killed++;
                string won = onStone ? sd + " погиб, " + ss + " не устал" : sd + " погиб, " + ss + " устал";
                sb.Append(stone != null ? $"Схватка: {ss} о камень — {bones}, камень проломлен" +
                    (onStone ? ", сильный отряд не устал. " : ". ") : $"Схватка: {ss} против {sdA} — {bones}, {won}. ");
            }
            else
            {
                a.Dead = true;
                // A defender at least twice the attacker's Total stays fresh and can block another
                // attacker this wave.
                d.Spent = !sparedD;
                // An enemy attacker dying counts as a kill only when the enemy was the attacker,
                // which is the storm or gnawing case.
                if (!ours) _killed++;
                sb.Append(stone != null
                    ? $"Схватка: {ss} о камень — {bones}, камень устоял, враг разбился. "
                    : $"Схватка: {ss} против {sdA} — {bones}, {ss} погиб, {sd} " + (sparedD ? "не устал." : "устал."));
            }
        }

        /// <summary>
        /// Gives a troop for any fighter. A stone maps to Militia, but the stone cases are worded
        /// as "stone" before this matters.
        /// </summary>
        private static Troop TroopOf(Fighter f) => f is Unit u ? u.Troop : Troop.Militia;

        // Враг, засевший на укреплении, между волнами грызёт камень: каждую волну прочность падает на единицу.
        private bool Grind(System.Text.StringBuilder sb)
        {
            // Runs between waves and gnaws once per occupier. It returns true when a donjon hit
            // destroys the donjon.
            bool fell = false;
            // Iterates over a snapshot, since occupiers are removed or moved to the yard during
            // the loop.
            foreach (var kv in _enemy.ToList())
            {
                var p = kv.Key;
                var e = kv.Value;
                // An occupier on a stone place with durability left takes one point away. It keeps
                // its post until the place reaches zero.
                if (Fort.IsStone(p) && _durability[p] > 0)
                {
                    _durability[p]--;
                    if (_durability[p] > 0)
                    {
                        sb.Append($"Враг на месте «{Fort.Word(p)}» грызёт укрепление: " +
                            $"прочность {Numbers.Word(_durability[p])} " + $"из {Numbers.Genitive(Fort.Durability(p), false)}. ");
                        continue;
                    }
                    // At zero the place collapses and the occupier leaves it. It moves into the
                    // yard if the yard is free of enemies, and otherwise hits the donjon once.
                    _broken.Add(p);
                    _stoneSpent.Remove(p);
                    _enemy.Remove(p);
                    sb.Append($"Враг на месте «{Fort.Word(p)}» догрыз укрепление до конца. " + Capital(Fort.Ruined(p)) +
                        $"! Враг пойдёт дальше, а с этой стороны " + $"теперь ходят чаще — лишней карточкой в каждой волне. ");
                    if (!_enemy.ContainsKey(Place.Yard))
                    {
                        _enemy[Place.Yard] = e;
                        sb.Append("Враг занял внутренний двор. ");
                        continue;
                    }
                    sb.Append("Враг ломится в донжон. ");
                    if (Smash(sb)) fell = true;
                    continue;
                }
                // Враг на месте без камня бьётся с гарнизоном двора; двор пуст — он ломится в донжон.
                var def = _garrison[Place.Yard].Where(x => !x.Dead).OrderByDescending(x => x.Power).ToList();
                // An occupier in a place without stone attacks the strongest yard defender, as the
                // enemy side. This includes one already sitting in the yard.
                if (def.Count > 0)
                {
                    // Yard defenders get magic only while it is active. EndWave clears magic after
                    // Grind, so magic from the wave just fought still counts here.
                    foreach (var d in def) d.Bonus = Bonus(Place.Yard, d);
                    // Only the strongest yard defender fights, once per occupier, with no stone
                    // involved.
                    Exchange(e, def[0], sb);
                    if (def[0].Dead)
                    {
                        _garrison[Place.Yard].Remove(def[0]);
                        _lost++;
                        _fallen.Add(def[0]);
                    }
                    // A dead occupier frees its place. On a tie or an occupier win it stays and
                    // gnaws again next time.
                    if (e.Dead) _enemy.Remove(p);
                    else if (!def[0].Dead) sb.Append("Двор держится. ");
                    continue;
                }
                sb.Append("Враг во внутреннем дворе ломится в донжон. ");
                if (Smash(sb)) fell = true;
            }
            return fell;
        }

        /// <summary>
        /// Ends a wave in this order: a final-wave check, then gnawing, then resets, then income,
        /// then planning the next wave.
        /// </summary>
        private void EndWave()
        {
            // The clean flag is read before Grind, because a donjon hit during gnawing calls Smash
            // and would otherwise cancel the reward for a wave that held.
            bool flawless = _clean;
            // After the last wave the game is won at once, before any gnawing.
            if (_wave >= _totalWaves) { _last = "Все " + Numbers.Items(_totalWaves, "волна", "волны", "волн") + " отбиты."; Finish(true); return; }
            var sb = new System.Text.StringBuilder();
            // Gnawing can destroy the donjon, in which case the game is lost here without income
            // or planning.
            bool broke = Grind(sb);
            if (broke)
            {
                _last = sb.ToString();
                _host.Cue(GameCue.Defeat);
                _host.Say(_last);
                Finish(false);
                return;
            }
            // The hand is cleared so a new Hire phase never starts with a stray held unit.
            _hand = null;
            _phase = Phase.Hire;
            // Stones and bridges get their one fight back for the Hire phase. Retakes do not use
            // stones, and the next storm starts clean anyway.
            _stoneSpent.Clear();
            // Magic and trick last exactly one wave, so they must be bought again before the next
            // one.
            _magic = false;
            _trick = false;
            // Occupier bonuses are reset after Grind, so a trick penalty still applied while they
            // gnawed.
            foreach (var e in _enemy.Values) e.Bonus = 0;
            foreach (var p in Fort.All)
                foreach (var u in _garrison[p]) u.Spent = false;
            // В жёстком режиме доплаты за чистую оборону нет.
            var flawlessPay = flawless && !_hard;
            // Example: normal mode with income 5 and a clean wave pays 6 coins; the same wave in
            // hard mode pays only the income, which is 4 there.
            var pay = _income + (flawlessPay ? CleanBonus : 0);
            _money += pay;
            // The next wave is planned only now, after gnawing, so places that collapsed during
            // Grind already add extra cards.
            PlanWave();
            _host.Cue(GameCue.Victory);
            // The report starts with the gnawing text collected by Grind. It closes with the size
            // of the next wave and the Hire-phase keys.
            _host.Say(sb.ToString() + "Волна " + OrdinalFem(_wave) + " отбита! " +
                (flawless ? (flawlessPay ? "Ни один враг не прорвался — награда за чистую оборону " + Numbers.Items(CleanBonus, "монета", "монеты", "монет") + " сверх дохода. " : "Ни один враг не прорвался, но в жёстком режиме доплаты за чистую оборону нет. ") : "") +
                (_income > 0 | flawlessPay ? $"В казну пришло {Numbers.Items(pay, "монета", "монеты", "монет")}, в казне {Money()}. " : "") +
                "Отрядов осталось " + Numbers.Word(Alive()) + ". " +
                (_bridge ? "Подъёмный мост цел. " : "Подъёмный мост разбит — Эф7 поднимет его заново. ") +
                WaveSize(_wave + 1) + " Доберите войско, переставьте отряды (Вэ — взять из места, Энтер — поставить), почините укрепления (Эф7), верните павшего (Эф10) или купите подмогу коменданту (Эф8, Эф9). Пробел начинает волну.");
            _host.Status(Status);
            // _last is set to a short summary after speaking, so F11 repeats a brief line and not
            // the whole report.
            _last = "Волна " + OrdinalFem(_wave) + " отбита.";
        }

        /// <summary>
        /// Ends the game, scores it, reports it to the host and asks whether to play again. The
        /// phase must already be Over so that keys during the prompt only repeat Done.
        /// </summary>
        private void Finish(bool won)
        {
            _phase = Phase.Over;
            _won = won;
            // A win scores 6 plus the wave count, so 5 waves score 11. A loss scores the wave
            // reached, with a minimum of 1.
            int score = won
                ? 6 + _totalWaves
                : Math.Max(1, _wave);
            // The rating is the score plus 2 for a win, so 11 becomes 13. A loss rates half the
            // wave reached, with a minimum of 1, so wave 3 rates 1.
            int rating = won ? score + 2 : Math.Max(1, _wave / 2);
            _host.Cue(won ? GameCue.Victory : GameCue.Defeat);
            _host.Say(won
                ? $"Штурм отбит! Донжон стоит, все {Numbers.Items(_totalWaves, "волна", "волны", "волн")} позади. " +
                $"Куплено отрядов {Numbers.Word(_bought)}, потеряно {Numbers.Word(_lost)}, " +
                $"врагов побито {Numbers.Word(_killed)}, ремонтов {Numbers.Word(_repaired)}. " +
                $"Очков {Numbers.Points(score)}."
                : $"Донжон разрушен на волне {Numbers.Word(_wave)}. Куплено отрядов {Numbers.Word(_bought)}, " +
                $"потеряно {Numbers.Word(_lost)}, врагов побито {Numbers.Word(_killed)}. Очков {Numbers.Points(score)}. " +
                "Крепость можно защитить и получше: подсказка — Эф5.");
            _host.Status(Status);
            _host.Log(won ? $"Бастион отбит за {_totalWaves} волн." : $"Бастион пал на волне {_wave}.");
            if (won) _host.AwardPoints("bastion", score, rating, "отбитый штурм", 1, 0, 0);
            else _host.AwardPoints("bastion", score, rating, "падение донжона", 0, 0, 1);
            // The callback either starts a fresh game, which resets every field, or says goodbye
            // and exits the host.
            _host.AskContinue(won ? "Сыграть ещё раз?" : "Попробовать защитить крепость снова?", again =>
            {
                if (again) NewGame();
                else { _host.Say("Выходим из бастиона."); _host.Exit(); }
            });
        }

        /// <summary>
        /// Shared by every handler once the phase is Over.
        /// </summary>
        private void Done() => _host.Say("Партия кончена. Энтер — сыграть заново, Эскейп — выйти в список игр.");

        // Каждый ремонт в партии дорожает на монету.
        private int RepairCost => 2 + _repaired;
        // Цены помощи коменданта растут с каждым применением.
        private int MagicCost => 4 + 2 * _magicUsed;
        /// <summary>
        /// Each trick costs 2 more than the last: 4, 6, 8.
        /// </summary>
        private int TrickCost => 4 + 2 * _trickUsed;
        /// <summary>
        /// Sorties start at 5 and rise by 2 each time, the same for any troop.
        /// </summary>
        private int SortieCost => 5 + 2 * _sorties;

        // Эф7 — ремонт места: единица прочности за монеты; у целых ворот с разбитым мостом — подъём моста.
        private void Repair()
        {
            // Repair is allowed only in Hire and only on stone places without an occupier.
            if (_phase == Phase.Over) { Done(); return; }
            if (_phase == Phase.Storm) { _host.Cue(GameCue.Error); _host.Say("Идёт штурм — чинить некогда. Ремонт делают между волнами."); return; }
            var p = Fort.All[_place];
            if (!Fort.IsStone(p))
                { _host.Cue(GameCue.Error); _host.Say(Capital(Fort.Word(p)) + " не укрепление — ломать там нечего. Чинят стены, башни, ворота и донжон."); return; }
            if (_enemy.ContainsKey(p))
                { _host.Cue(GameCue.Error); _host.Say("На месте «" + Fort.Word(p) + "» сидит враг — сначала выбейте его Энтером, потом чините."); return; }
            // At full durability only the gate can still use a repair, to raise a broken bridge.
            // Any other full place is refused without charge.
            if (_durability[p] >= Fort.Durability(p))
            {
                // Целые ворота без моста — не «ремонт места», а подъём моста.
                if (p == Place.Gate && !_bridge)
                {
                    // Raising the bridge shares RepairCost and the repair counter, so it also
                    // raises the price of later repairs.
                    int c = RepairCost;
                    if (_money < c)
                        { _host.Cue(GameCue.Error); _host.Say($"На ремонт не хватает: нужно {Numbers.Items(c, "монета", "монеты", "монет")}, " + $"а в казне {Money()}."); return; }
                    _money -= c;
                    _repaired++;
                    _bridge = true;
                    _host.Cue(GameCue.Repair);
                    _host.Say($"Подъёмный мост поднят заново: он снова держит один удар за волну, " +
                        $"силой {Numbers.Word(BridgePower)}. Ремонт стоил {Numbers.Items(c, "монета", "монеты", "монет")}, " + $"в казне {Money()}. Следующий ремонт будет дороже.");
                    _host.Status(Status);
                    return;
                }
                { _host.Cue(GameCue.Error); _host.Say($"{Capital(Fort.Word(p))} цела: прочность {Numbers.Word(Fort.Durability(p))} " + $"из {Numbers.Genitive(Fort.Durability(p), false)}."); return; }
            }
            // The first repair in a game costs 2, the next 3, and so on.
            int c2 = RepairCost;
            if (_money < c2)
                { _host.Cue(GameCue.Error); _host.Say($"На ремонт не хватает: нужно {Numbers.Items(c2, "монета", "монеты", "монет")}, " + $"а в казне {Money()}."); return; }
            _money -= c2;
            _repaired++;
            // Removing the place from the ruins lets storm lines fight there again and stops
            // PlanWave adding its extra card.
            var wasRuined = _broken.Remove(p);
            // The wave already planned loses one extra card from this side, if there is one, so
            // the next wave matches the repaired fortress.
            if (wasRuined) _cards.Remove(_cards.FirstOrDefault(c => c.Extra && c.Side == Fort.SideOf(p)));
            // A ruin comes back with 1 point of durability, and each further repair adds one more.
            _durability[p]++;
            var bridged = false;
            // Repairing the gate also raises a broken bridge at no extra cost.
            if (p == Place.Gate && !_bridge)
            {
                _bridge = true;
                bridged = true;
            }
            var place = p == Place.Gate ? (wasRuined ? "Ворота подняты из руин" : "Ворота починены") : Capital(Fort.Word(p)) + " " + (wasRuined ? "поднята из руин" : "починена");
            _host.Cue(GameCue.Repair);
            _host.Say($"{place}: прочность {Numbers.Word(_durability[p])} " + $"из {Numbers.Genitive(Fort.Durability(p), false)}. " + (bridged ? "Подъёмный мост поднят заново. " : "") + "Ремонт стоил " + Numbers.Items(c2, "монета", "монеты", "монет") + ", в казне " + Money() + ". Следующий ремонт будет дороже.");
            _host.Status(Status);
        }

        // Эф8 — магия коменданта: на следующую волну все защитники сильнее на единицу.
        private void Magic()
        {
            // The magic flag lasts until EndWave, so buying it during Hire strengthens the wave
            // that follows.
            if (!CommandantReady("Магия коменданта")) return;
            if (_magic)
                { _host.Cue(GameCue.Error); _host.Say("Магия коменданта уже готова — она действует на эту волну."); return; }
            // Magic costs 4 the first time, then 6, then 8.
            int c = MagicCost;
            if (_money < c)
                { _host.Cue(GameCue.Error); _host.Say($"На магию коменданта нужно {Numbers.Items(c, "монета", "монеты", "монет")}, " + $"а в казне {Money()}."); return; }
            _money -= c;
            _magicUsed++;
            _magic = true;
            _host.Cue(GameCue.Cast);
            _host.Say($"Магия коменданта готова: в эту волну все защитники крепости сильнее на единицу. " +
                $"Стоила {Numbers.Items(c, "монета", "монеты", "монет")}, в казне {Money()}.");
            _host.Status(Status);
        }

        // Эф9 — военная хитрость: на следующую волну все нападающие слабее на единицу.
        private void Trick()
        {
            // The trick lowers each attacker's Total by one for the next wave. Buying it twice in
            // one Hire phase is refused.
            if (!CommandantReady("Военная хитрость")) return;
            if (_trick)
                { _host.Cue(GameCue.Error); _host.Say("Военная хитрость уже готова — она действует на эту волну."); return; }
            int c = TrickCost;
            if (_money < c)
                { _host.Cue(GameCue.Error); _host.Say($"На военную хитрость нужно {Numbers.Items(c, "монета", "монеты", "монет")}, " + $"а в казне {Money()}."); return; }
            _money -= c;
            _trickUsed++;
            _trick = true;
            _host.Cue(GameCue.Cast);
            _host.Say($"Военная хитрость удалась: в эту волну все нападающие слабее на единицу. " +
                $"Стоила {Numbers.Items(c, "монета", "монеты", "монет")}, в казне {Money()}.");
            _host.Status(Status);
        }

        // Эф10 — вылазка коменданта: за монеты вернуть в строй павший отряд выбранного рода в выбранное место.
        private void Sortie()
        {
            // Sortie is allowed only in Hire, needs a fallen unit of the selected troop, and needs
            // a standing, unoccupied place with room.
            if (!CommandantReady("Вылазка коменданта")) return;
            Troop T = Units.All[_pick];
            if (_fallen.Count == 0)
            {
                _host.Cue(GameCue.Error);
                _host.Say("Павших нет — коменданту некого выручать.");
                return;
            }
            // Revives the earliest fallen unit of the selected troop.
            int at = _fallen.FindIndex(u => u.Troop == T);
            if (at < 0)
            {
                _host.Cue(GameCue.Error);
                _host.Say($"{Capital(Units.Word(T))} жив — в строю такого павшего нет. " + $"Ждут вылазки: {FallenList()}. Выберите род войск стрелками вверх-вниз.");
                return;
            }
            var p = Fort.All[_place];
            if (_broken.Contains(p))
            {
                _host.Cue(GameCue.Error);
                _host.Say(Capital(Fort.Word(p)) + " в руинах: сначала почините место — клавиша Эф7.");
                return;
            }
            if (_enemy.ContainsKey(p))
            {
                _host.Cue(GameCue.Error);
                _host.Say("На месте «" + Fort.Word(p) + "» сидит враг — вернувшемуся там не встать. " + "Сначала выбейте врага Энтером или выберите другое место стрелками.");
                return;
            }
            if (_garrison[p].Count >= Fort.Capacity(p))
            {
                _host.Cue(GameCue.Error);
                _host.Say(Capital(Fort.To(p)) + " больше не влезает: мест " + Numbers.Word(Fort.Capacity(p)) + ", всё занято.");
                return;
            }
            int price = SortieCost;
            if (_money < price)
            {
                _host.Cue(GameCue.Error);
                _host.Say($"На вылазку нужно {Numbers.Items(price, "монета", "монеты", "монет")}, " + $"а в казне {Money()}.");
                return;
            }
            // The same Unit object comes back with its Dead, Spent and Bonus flags cleared, so any
            // state it kept from its last fight is gone.
            var u = _fallen[at];
            _fallen.RemoveAt(at);
            u.Dead = false;
            u.Spent = false;
            u.Bonus = 0;
            _money -= price;
            _sorties++;
            _garrison[p].Add(u);
            _host.Cue(GameCue.Cast);
            _host.Say($"Вылазка коменданта удалась: {Units.Word(T)} возвращён в строй и встал {Fort.To(p)}. " +
                $"Стоила {Numbers.Items(price, "монета", "монеты", "монет")}, в казне {Money()}. " +
                (_fallen.Count > 0 ? "Ещё ждут вылазки: " + FallenList() + "." : "Больше павших нет."));
            _host.Status(Status);
        }

        /// <summary>
        /// Lists each fallen troop name once, however many units of that troop have fallen.
        /// </summary>
        private string FallenList() => string.Join(", ", _fallen.Select(u => Units.Word(u.Troop)).Distinct());

        /// <summary>
        /// Gate for the commandant's buys: it allows Hire, repeats the end prompt in Over, and
        /// refuses in Storm.
        /// </summary>
        private bool CommandantReady(string what)
        {
            if (_phase == Phase.Over) { Done(); return false; }
            if (_phase == Phase.Storm)
            {
                _host.Cue(GameCue.Error);
                _host.Say("Идёт штурм — " + what.ToLowerInvariant() + " готовят между волнами.");
                return false;
            }
            return true;
        }

        /// <summary>
        /// For one coin, speaks the next card without drawing it. It works in Hire and in Storm.
        /// </summary>
        private void Recon()
        {
            if (_phase == Phase.Over) { Done(); return; }
            if (_money < 1)
                { _host.Cue(GameCue.Error); _host.Say("На разведку нужна монета, а в казне пусто."); return; }
            // In Hire the next card is the first of the planned list. In Storm it is the one at
            // _next, which the next Space will draw.
            Card next = _phase == Phase.Hire
                ? (_cards.Count > 0 ? _cards[0] : null)
                : (_next < _cards.Count ? _cards[_next] : null);
            if (next == null)
                { _host.Cue(GameCue.Error); _host.Say("Больше карточек штурма в этой волне нет."); return; }
            _money--;
            _peeks++;
            _host.Cue(GameCue.Repair);
            _host.Say("Разведка: нападение " + Fort.SideFrom(next.Side) + " — ведёт " + Units.Word(next.Troop) + (next.Extra ? ", лишняя карточка за обрушенное укрепление" : "") + ". В казне " + Money() + ".");
            _host.Status(Status);
        }

        /// <summary>
        /// Gives one spoken suggestion and stops at the first match: occupied places, then
        /// affordable ruin repairs, then an affordable bridge repair, then the weakest standing
        /// place.
        /// </summary>
        private void Hint()
        {
            if (_phase == Phase.Over) { Done(); return; }
            // Asking for a hint is counted even when the answer is only that it is too late during
            // a storm.
            _hints++;
            if (_phase == Phase.Storm)
            {
                _host.Say("Идёт штурм — подсказывать поздно, всё решает бой. Что будет дальше, показывает разведка за монету: клавиша Эр.");
                return;
            }
            var hurt = Fort.All.Where(p => _enemy.ContainsKey(p)).ToList();
            var broken = Fort.All.Where(p => _broken.Contains(p)).ToList();
            if (hurt.Count > 0)
            {
                string where = string.Join(", ", hurt.Select(p => Fort.Word(p) + " (" + Units.Spoken(_enemy[p].Troop) + ")"));
                _host.Say("Подсказка. Враг сидит на местах: " + where + ". Пока его не выбьют, он будет грызть укрепления, " + "а обрушенную сторону станут атаковать чаще. Выберите это место стрелками и нажмите Энтер с отрядом — начнётся схватка.");
            }
            else if (broken.Count > 0 && _money >= RepairCost)
            {
                string where = string.Join(", ", broken.Select(Fort.Word));
                _host.Say($"Подсказка. В руинах: {where}. " + $"Починка стоит {Numbers.Items(RepairCost, "монета", "монеты", "монет")}: " + "выберите место стрелками и нажмите Эф7. Обрушенные места бьют по крепости дважды — и брешью, и лишней карточкой врагу.");
            }
            else if (!_bridge && !_enemy.ContainsKey(Place.Gate) && _money >= RepairCost)
            {
                _host.Say("Подсказка. Подъёмный мост у ворот разбит — ворота открыты настежь, а у них своей обороны нет. " + "Выберите ворота стрелками и нажмите Эф7: мост встанет за " +
                    Numbers.Items(RepairCost, "монета", "монеты", "монет") + " и снова будет держать удар силой " + Numbers.Word(BridgePower) + ".");
            }
            else
            {
                // Scores each standing place and picks the lowest, with ties going to the earlier
                // place in Fort.All.
                var weak = Fort.All[0];
                int power = int.MaxValue;
                foreach (var p in Fort.All)
                {
                    if (_broken.Contains(p)) continue;
                    int sum = 0;
                    // Units count at power plus their wall and magic bonus. For example, a unit of
                    // power 2 on a wall adds 3.
                    foreach (var u in Gar(p)) sum += u.Power + Bonus(p, u);
                    // The built-in stone or bridge is added only for empty places, and magic adds
                    // 1 to it.
                    if (Gar(p).Count == 0)
                    {
                        int stone = p == Place.Gate ? (_bridge ? BridgePower : 0) : Fort.Stone(p);
                        if (stone > 0) sum += stone + (_magic ? 1 : 0);
                    }
                    // Durability is always added, so a place without units can still outrank a
                    // garrisoned one.
                    sum += _durability[p];
                    if (sum < power) { power = sum; weak = p; }
                }
                var T = Units.All[_pick];
                // A score of 0 means no units, no stone and no durability.
                string note = power == 0 ? "Слабее всех " + Fort.Word(weak) + ": там пусто и своей обороны нет."
                    : $"Слабее всех {Fort.Word(weak)}: держит всего на {Numbers.Word(power)}.";
                // The hint suggests the troop currently selected at the market, not one chosen to
                // fit the weak place.
                if (_money >= Units.Price(T))
                    _host.Say($"Подсказка. {note} Можно поставить туда {Units.WordAcc(T)}: " + $"цена — {Numbers.Items(Units.Price(T), "монета", "монеты", "монет")}, " + $"в казне {Money()}.");
                else if (_money > 0)
                    _host.Say($"Подсказка. {note} На {Units.WordAcc(T)} не хватает: " + $"в казне {Money()}, а цена — {Numbers.Items(Units.Price(T), "монета", "монеты", "монет")}. " + "Возьмите кого-нибудь подешевле — за монету дают единицу силы.");
                else
                    _host.Say("Подсказка. " + note + " В казне пусто. Доход придёт за пережитую волну; до тех пор берегите то, что стоит — каждый отряд держит один удар.");
            }
            _host.Status(Status);
        }

        /// <summary>
        /// Speaks every place's line in Fort.All order, then the total number of units, the
        /// donjon's durability and whether the donjon is empty.
        /// </summary>
        private void SayFort()
        {
            var parts = new List<string>();
            foreach (var p in Fort.All)
                parts.Add(Capital(Fort.Word(p)) + ": " + PlaceLine(p));
            _host.Say($"Крепость. {string.Join(". ", parts)}. " +
                $"Всего отрядов {Numbers.Word(Alive())} из {Numbers.Genitive(Fort.Slots(), false)}. " +
                $"Прочность донжона — {Numbers.Word(_durability[Place.Donjon])} " +
                $"из {Numbers.Genitive(Fort.Durability(Place.Donjon), false)}. " +
                (DonjonEmpty() ? "Донжон пуст — если враг дойдёт, защищать его некому."
                    : "В донжоне " + Numbers.Items(Gar(Place.Donjon).Count, "отряд", "отряда", "отрядов", false) + "."));
        }

        /// <summary>
        /// Speaks every troop with its price and power, marks the selected troop, and adds the
        /// current prices of the commandant's options and the selected place's line.
        /// </summary>
        private void SayMarket()
        {
            var parts = new List<string>();
            for (int i = 0; i < Units.All.Length; i++)
            {
                Troop T = Units.All[i];
                parts.Add($"{Units.Word(T)} — {Numbers.Items(Units.Price(T), "монета", "монеты", "монет")}, " +
                    $"сила {Numbers.Word(Units.Power(T))}{(i == _pick ? " (выбран)" : "")}");
            }
            _host.Say($"Рынок. {string.Join(". ", parts)}. В казне {Money()}. " +
                $"Ремонт — {Numbers.Items(RepairCost, "монета", "монеты", "монет")} за единицу прочности, " +
                $"магия коменданта — {Numbers.Word(MagicCost)}, военная хитрость — {Numbers.Word(TrickCost)}, " +
                $"вылазка за павшим — {Numbers.Word(SortieCost)}. " +
                "Вылазка тем выгоднее, чем дороже был отряд: павшие возвращаются за одну цену. " +
                $"Выбрано место: {Fort.Word(Fort.All[_place])} — {PlaceLine(Fort.All[_place])}.");
        }

        /// <summary>
        /// Speaks the wave number, the mode and every counter. During the first Hire phase _wave is
        /// 0, so the Max makes it say wave one.
        /// </summary>
        private void SayScore()
        {
            _host.Say($"Идёт волна {Numbers.Word(Math.Max(1, _wave))} из {Numbers.Genitive(_totalWaves, false)}. " +
                (_hard ? "Режим жёсткий: доход " + Numbers.Items(_income, "монета", "монеты", "монет") + " за волну, чистой награды нет." : "Режим обычный: доход за волну и монета за чистую оборону.") + " " +
                $"В казне {Money()}, отрядов {Numbers.Word(Alive())}. " +
                $"Куплено {Numbers.Word(_bought)}, потеряно {Numbers.Word(_lost)}, " +
                $"врагов побито {Numbers.Word(_killed)}. Ремонтов {Numbers.Word(_repaired)}, " +
                $"магии {Numbers.Word(_magicUsed)}, хитростей {Numbers.Word(_trickUsed)}, " +
                $"вылазок {Numbers.Word(_sorties)}, разведок {Numbers.Word(_peeks)}. " +
                (_bridge ? "Подъёмный мост поднят." : "Подъёмный мост разбит.") +
                (_fallen.Count > 0 ? " Ждут вылазки: " + FallenList() + "." : ""));
        }

        /// <summary>
        /// Repeats the last event text. It stays empty until the first fight or wave report in a
        /// game.
        /// </summary>
        private void SayLast() => _host.Say(_last.Length > 0 ? "Последнее событие. " + _last : "Пока ничего не случилось.");

        /// <summary>
        /// A place missing from the map gives a fresh empty list instead of throwing. NewGame fills
        /// every place, so this only matters before setup.
        /// </summary>
        private List<Unit> Gar(Place p) => _garrison.TryGetValue(p, out var list) ? list : new List<Unit>();
        /// <summary>
        /// Counts units standing in garrisons only. Held units and occupiers are not included.
        /// </summary>
        private int Alive() { int n = 0; foreach (var p in Fort.All) n += Gar(p).Count; return n; }
        private bool DonjonEmpty() => Gar(Place.Donjon).Count == 0;
        private string Money() => Numbers.Items(_money, "монета", "монеты", "монет");
        /// <summary>
        /// Wraps any index into 0..n-1, negatives included: -1 with n 5 gives 4.
        /// </summary>
        private static int Wrap(int i, int n) => (i % n + n) % n;
        /// <summary>
        /// Uppercases the first character and leaves an empty string unchanged.
        /// </summary>
        private static string Capital(string s) => s.Length == 0 ? s : char.ToUpperInvariant(s[0]) + s.Substring(1);

        /// <summary>
        /// A status line that depends on the phase: the result in Over, cards left in Storm, and
        /// the coming wave with the current selection in Hire.
        /// </summary>
        public string Status
        {
            get
            {
                if (_phase == Phase.Over) return _won ? "Штурм отбит, донжон стоит." : "Донжон разрушен.";
                // Cards left is the card count minus _next, which is the number of Space presses
                // still to come in this wave.
                if (_phase == Phase.Storm)
                    return $"Волна {OrdinalFem(_wave)} из {Numbers.Genitive(_totalWaves, true)}. " +
                        $"Карточек осталось {Numbers.Word(_cards.Count - _next)}. " +
                        $"В казне {Money()}. Отрядов {Numbers.Word(Alive())}." +
                        (_enemy.Count > 0 ? " Враг занял мест: " + Numbers.Word(_enemy.Count) + "." : "");
                return $"Перед волной {Numbers.Word(_wave + 1)} из {Numbers.Genitive(_totalWaves, false)}. " +
                    $"В казне {Money()}. Отрядов {Numbers.Word(Alive())} из {Numbers.Genitive(Fort.Slots(), false)}. " +
                    (_broken.Count > 0 ? "Обрушено мест: " + Numbers.Word(_broken.Count) + ". " : "") +
                    (_enemy.Count > 0 ? "Враг занял мест: " + Numbers.Word(_enemy.Count) + ". " : "") +
                    $"Место: {Fort.Word(Fort.All[_place])}, род войск: {Units.Word(Units.All[_pick])}.";
            }
        }

        public string Help => "Последний бастион. Вы управляющий гарнизоном: наймите войско, расставьте его по крепости " +
            "и отбейте волны штурма. Крепость — четыре стены, четыре башни, ворота, внутренний двор и донжон; в стену встаёт два отряда, " +
            "в башню и ворота — один, во двор четыре, в донжон три. Цена отряда равна его силе: ополченец один, " +
            "солдат два, стрелок четыре, рыцарь восемь, маг шестнадцать. Стрелки влево-вправо выбирают место, " +
            "стрелки вверх-вниз — род войск, Энтер покупает выбранный отряд и ставит его в выбранное место. " +
            "Пробел начинает волну, а во время волны достаёт следующую карточку: направление нападения и нападающий отряд. " +
            "Бой идёт за место: сильнейший защитник против сильнейшего нападающего, и обе стороны бросают кубик, " +
            "прибавляя его к силе. У кого больше — тот победил; равно — никто не одолел. Проигравший погибает, " +
            "победитель устаёт до конца волны: значит, место держится столько ударов, сколько в нём отрядов. " +
            "Стена даёт стоящему на ней отряд прибавку к силе, а башня прикрывает свою стену: отряд, " +
            "выбивающий врага с этой стороны, сильнее на единицу. Стена и башня без защитников держат один удар сами, " +
            "у ворот и двора своей обороны нет. Ворота прикрывает подъёмный мост: он держит один удар за волну силой два. " +
            "Разбитый мост сам не встаёт — ворота остаются открытыми, пока ремонт ворот Эф7 не поднимет его заново. " +
            "Проломленное место враг занимает: он остаётся там и каждый раз между волнами грызёт укрепление. " +
            "Занятое место надо выбить — выберите его стрелками и нажмите Энтер с отрядом. У каждого укрепления " +
            "своя прочность: чем больше проломов, тем ближе обрушение. Обрушенная сторона бьёт сильнее — враг ходит " +
            "туда лишней карточкой в каждой волне, и об этом объявляют в голос. Прорвавшиеся идут к донжону: " +
            "пробьют его прочность — партия проиграна. Переживёте все волны — победа. " +
            "Волна, отбитая без единого пролома, приносит награду: монету сверх дохода. В жёстком режиме доход на монету " +
            "меньше, а награды за чистую оборону нет. " +
            "Вэ — взять отряд из места в руку, чтобы переставить (перестановка стоит монету). Эр — разведка: за монету " +
            "подсмотреть следующую карточку штурма. Эф7 — ремонт выбранного места: единица прочности за монеты, каждый ремонт в партии " +
            "дорожает. Целым воротам с разбитым мостом Эф7 поднимает мост. Эф8 — магия коменданта: на следующую волну все защитники " +
            "сильнее на единицу. Эф9 — военная хитрость: на следующую волну все нападающие слабее на единицу. " +
            "Эф10 — вылазка коменданта: за монеты вернуть в строй одного павшего; с каждой вылазкой она дорожает. Эф2 — вся крепость, " +
            "Эф3 — рынок и цены, Эф4 — счёт, Эф5 — подсказка, Эф11 — последнее событие, Эф1 — эта справка. Эскейп — выход с подтверждением.";

        /// <summary>
        /// Only accumulates time; nothing in the game is driven by it.
        /// </summary>
        public void Tick(double dt) => _time += dt;
        public void Dispose() { }

        /// <summary>
        /// Returns the configured picture name, or an empty string that Render treats as "draw a
        /// shape instead".
        /// </summary>
        private string Art(string key) => _art.TryGetValue(key, out var name) ? name : "";

        /// <summary>
        /// Draws one frame from the current state: a title and status, the fortress viewed from
        /// above with units as coloured dots, the side currently under attack, and the market row.
        /// </summary>
        public void Render(IVisualSurface s, double time)
        {
            s.Clear(0xFF12161C);

            // Фон — картинка из настроек, если она задана.
            string field = Art("field");
            // The optional background is drawn right after clearing, so everything else is painted
            // over it.
            if (field.Length > 0) s.Picture(field, 0, 0, s.Width, s.Height, true);

            s.Text(s.Width / 2.0, 8, "Последний бастион", 0xFFEAF2E9, 22, true, true);
            s.Text(s.Width / 2.0, 36, Status, 0xFFB9C9BB, 13, true, false);

            // Крепость сверху: по краям четыре стены, посередине стен башни, внизу ворота, в центре двор, на нём донжон.
            double size = Math.Min(s.Width * 0.5, (s.Height - 190) * 0.84);
            // Example: a 1280×720 surface gives min(640, 530×0.84), which is about 445. Very small
            // surfaces are held at a minimum of 120.
            if (size < 120) size = 120;
            double cx = s.Width / 2.0;
            // The square sits just below the title, with its centre half its size under y 70.
            double cy = 70 + size / 2;
            double x0 = cx - size / 2, y0 = cy - size / 2;
            // Wall thickness scales with the square, with a minimum of 8. At size 445 it is about
            // 20, and towers are about 42.
            double wallT = Math.Max(8, size * 0.045);
            double towerS = wallT * 2.1;
            string wallName = Art("wall"), towerName = Art("tower"), gateName = Art("gate"), donName = Art("donjon"), yardName = Art("yard");

            // The yard is an inner square at 62% of the fortress size, drawn before the walls so
            // that the walls frame it.
            double irow = size * 0.62;
            double ix = cx - irow / 2, iy = cy - irow / 2;
            if (yardName.Length > 0) s.Picture(yardName, ix, iy, irow, irow, true);
            else s.Rect(ix, iy, irow, irow, 0xFF2A2F26, 0xFF7C8A6A, 1);
            s.Text(cx, iy + 2, "двор", 0xFF9AAE86, 11, true, false);
            DrawUnits(s, Place.Yard, ix, iy, irow, irow);

            // The four walls are strips along the edges of the fortress square: north and south
            // across the top and bottom, west and east down the sides.
            var walls = new[]
            {
                (x0, y0, size, wallT, Place.NorthWall), (x0, y0 + size - wallT, size, wallT, Place.SouthWall),
                (x0, y0, wallT, size, Place.WestWall), (x0 + size - wallT, y0, wallT, size, Place.EastWall)
            };
            foreach (var (wx, wy, ww, wh, place) in walls)
            {
                bool dust = _broken.Contains(place);
                // Ruins never use the configured picture. They fall back to a dark rectangle with
                // a thin border.
                if (wallName.Length > 0 && !dust) s.Picture(wallName, wx, wy, ww, wh, true);
                else s.Rect(wx, wy, ww, wh, dust ? 0xFF3A3A3A : 0xFF6B6F76, dust ? 0xFF6A5A4A : 0xFF9AA4AE, dust ? 1 : 2);
                DrawUnits(s, place, wx, wy, ww, wh);
            }

            // Each tower is a square centred on its wall, pushed partly outside the fortress
            // outline.
            var towers = new[]
            {
                (cx - towerS / 2, y0 - towerS * 0.35, Place.NorthTower), (cx - towerS / 2, y0 + size - towerS * 0.65, Place.SouthTower),
                (x0 - towerS * 0.35, cy - towerS / 2, Place.WestTower), (x0 + size - towerS * 0.65, cy - towerS / 2, Place.EastTower)
            };
            foreach (var (wx, wy, place) in towers)
            {
                bool dust = _broken.Contains(place);
                if (towerName.Length > 0 && !dust) s.Picture(towerName, wx, wy, towerS, towerS, true);
                else s.Rect(wx, wy, towerS, towerS, dust ? 0xFF3A3A3A : 0xFF8A8F98, dust ? 0xFF6A5A4A : 0xFFC2C8D0, dust ? 1 : 2);
                DrawUnits(s, place, wx, wy, towerS, towerS);
            }

            double gw = towerS * 1.2;
            // The gate sits at the middle of the south wall.
            double gx = cx - gw / 2, gy = y0 + size - wallT;
            bool gd = _broken.Contains(Place.Gate);
            if (gateName.Length > 0 && !gd) s.Picture(gateName, gx, gy - wallT * 0.4, gw, wallT * 1.4, true);
            else s.Rect(gx, gy - wallT * 0.4, gw, wallT * 1.4, gd ? 0xFF3A3A3A : 0xFF8B5A2B, gd ? 0xFF6A5A4A : 0xFFC9A227, 2);
            // Gate units are drawn in a box twice the wall's thickness, so they stay readable over
            // the narrow gate shape.
            DrawUnits(s, Place.Gate, gx, gy - wallT, gw, wallT * 2);

            // The donjon is drawn last in the centre of the yard, about a third of the fortress
            // size, and its durability is printed below it.
            double dsize = size * 0.34;
            double dx = cx - dsize / 2, dy = cy - dsize / 2;
            if (donName.Length > 0) s.Picture(donName, dx, dy, dsize, dsize, true);
            else
            {
                s.Rect(dx, dy, dsize, dsize, 0xFF7A6E5E, 0xFFD9C9A5, 2);
                s.Line(dx + dsize * 0.2, dy + dsize * 0.22, dx + dsize * 0.8, dy + dsize * 0.22, 0xFFD9C9A5, 2);
            }
            DrawUnits(s, Place.Donjon, dx, dy, dsize, dsize);
            s.Text(cx, dy + dsize + 4, "донжон " + _durability[Place.Donjon] + "/" + Fort.Durability(Place.Donjon), 0xFFD9C9A5, 12, true, false);

            // Направление текущей атаки — красный кружок за стеной.
            bool inBattle = _shown != null && _phase != Phase.Hire;
            // The attack marker appears only during a wave, and only after the first card has been
            // drawn.
            if (inBattle)
            {
                var (ax, ay) = Edge(cx, cy, size, _shown.Side);
                s.Circle(ax, ay, wallT * 0.9, 0xFFE05A5A, 0xFFFFC1C1, 2);
                s.Text(ax, ay + wallT * 1.3, Units.Word(_shown.Troop), 0xFFFF9A9A, 12, true, false);
            }

            // Рынок внизу, выбранный отряд подсвечен.
            double mx = 24, my = s.Height - 40;
            s.Text(mx, my, "Рынок:", 0xFFB9C9BB, 14, false, false);
            // Market cells start 70 units right of the label and are spaced 130 apart. The
            // treasury is printed after the last cell.
            double cell = mx + 70;
            for (int i = 0; i < Units.All.Length; i++)
            {
                Troop T = Units.All[i];
                string item = $"{Units.Word(T)} {Units.Price(T)}";
                bool picked = i == _pick;
                // The selected troop is drawn larger and in a highlight colour.
                s.Text(cell, my, item, picked ? 0xFFFFE082 : 0xFF9AA4AE, picked ? 17 : 14, false, picked);
                cell += 130;
            }
            s.Text(cell + 10, my, $"В казне {_money}", 0xFFB9C9BB, 14, false, false);
        }

        // Точка направления штурма: за серединой своей стены; для ворот — у угла.
        private static (double X, double Y) Edge(double cx, double cy, double size, Side side)
        {
            // Each side's point lies 11% of the size beyond the middle of its wall. Any other
            // side, which is the gate, lies beyond the south-east corner.
            switch (side)
            {
                case Side.North: return (cx, cy - size / 2 - size * 0.11);
                case Side.South: return (cx, cy + size / 2 + size * 0.11);
                case Side.West: return (cx - size / 2 - size * 0.11, cy);
                case Side.East: return (cx + size / 2 + size * 0.11, cy);
                default: return (cx + size / 2 + size * 0.10, cy + size / 2 + size * 0.10);
            }
        }

        /// <summary>
        /// Draws a place's units as a centred row of circles coloured by troop, followed by the
        /// occupier as a larger red circle with its name.
        /// </summary>
        private void DrawUnits(IVisualSurface s, Place p, double x, double y, double w, double h)
        {
            var list = Gar(p);
            // The dot radius is 16% of the box's shorter side, with a minimum of 4, and dots are
            // spaced 2.4 radii apart.
            double r = Math.Max(4, Math.Min(w, h) * 0.16);
            double pitch = r * 2.4;
            // Shifting left by half the row's width centres the row. One unit sits exactly at the
            // centre of the box.
            double x0 = x + w / 2 - pitch * (list.Count - 1) / 2;
            double yc = y + h / 2;
            for (int i = 0; i < list.Count; i++)
            {
                Unit u = list[i];
                s.Circle(x0 + i * pitch, yc, r, Color(u.Troop, u.Spent), 0xFF10141A, 1);
            }
            if (_enemy.TryGetValue(p, out Unit e))
            {
                // The occupier takes the next slot after the units, or the centre if the place is
                // empty.
                double ex = list.Count > 0 ? x0 + list.Count * pitch : x + w / 2;
                s.Circle(ex, yc, r * 1.15, 0xFFE05A5A, 0xFFFFC1C1, 2);
                s.Text(ex, yc + r * 1.6, Units.Word(e.Troop), 0xFFFF9A9A, 10, true, false);
            }
        }

        /// <summary>
        /// Picks a colour per troop, with every troop outside the four named ones sharing the last
        /// colour. Spent units are shown at half brightness.
        /// </summary>
        private static uint Color(Troop t, bool spent)
        {
            uint c;
            switch (t)
            {
                case Troop.Militia: c = 0xFF9AA4AE; break;
                case Troop.Soldier: c = 0xFF5B8DD6; break;
                case Troop.Archer: c = 0xFF6FBF7A; break;
                case Troop.Knight: c = 0xFFD9A64A; break;
                default: c = 0xFFB07FD8; break;
            }
            // Fresh units keep their full colour.
            if (!spent) return c;
            // Alpha is kept, and each of red, green and blue is halved. For example, 0xFF5B8DD6
            // becomes 0xFF2D466B.
            uint a = (c >> 24) & 0xFF;
            uint rr = ((c >> 16) & 0xFF) / 2;
            uint gg = ((c >> 8) & 0xFF) / 2;
            uint bb = (c & 0xFF) / 2;
            return (a << 24) | (rr << 16) | (gg << 8) | bb;
        }
    }
}
