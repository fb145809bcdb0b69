/*
 * Runs a two-seat card duel as a pluggable game module. The outer class publishes metadata, one
 * option and the action keys, and CreateSession builds a Session that holds all per-match state.
 * Start reads the setup, deals two hands from a shuffled bestiary and opens round one. In each
 * round seat 0 plays, then seat 1, and the second play triggers Resolve, which compares powers
 * with a two-point element bonus and counts the win. After the last round Finish awards points and
 * offers a rematch. Talk queues speech, and Flush sends it at the end of each entry point: Start,
 * Key, Tick and the continue callback.
 */
using System;
using System.Collections.Generic;
using Ralterix.Shared;

namespace Ralterix.Games.Creatures
{
    /// <summary>
    /// Дуэль зверей — карточная дуэль на двоих.
    /// У каждого на руке по три, пять или шесть зверей: у каждого своя сила и своя стихия.
    /// Стихия даёт два очка сверху: огонь сильнее леса, лес — воды, вода — огня.
    /// В раунде оба кладут по зверю закрыто, потом открывают и сравнивают силы;
    /// у кого сила больше, тот взял раунд. Раундов столько, сколько зверей на руке: по умолчанию пять.
    /// Играют вдвоём: за одним компьютером по очереди, против компьютера или по сети.
    /// </summary>
    public sealed class BeastDuel : IGameModule
    {
        /// <summary>
        /// Id returns this constant; the Info block below repeats the same literal rather than
        /// referencing it.
        /// </summary>
        public const string GameId = "beastduel";
        public string Id => GameId;

        public GameInfo Info { get; } = new GameInfo
        {
            Id = "beastduel",
            Title = "Дуэль зверей",
            Author = "Игротека",
            Summary = "Карточная дуэль на двоих: пять зверей на руке, пять раундов и стихии, которые бьют друг друга.",
            MinPlayers = 2,
            MaxPlayers = 2,
            Genres = new[] { "существа", "карточная", "дуэль" },
            HasBot = true,
            HotSeatAllowed = true,
            Online = true,
            Version = "1.0",
            Rules =
                "Дуэль зверей. Играют двое: за одним компьютером, против компьютера или по сети. " +
                "У каждого на руке пять зверей — у каждого своя сила и своя стихия: огонь, вода или лес. " +
                "Игра идёт пять раундов. В раунде оба кладут по одному зверю закрыто, потом звери " +
                "открываются и сравниваются силы. Стихия даёт два очка сверху: огонь сильнее леса, " +
                "лес — воды, вода — огня. У кого сила больше, тот взял раунд; при равной силе раунд " +
                "ничейный и не идёт никому. Победил тот, кто взял больше раундов; при равном счёте — ничья. " +
                "Стрелки выбирают зверя на руке, Энтер кладёт его на стол.",
            RulesForSighted =
                "Дуэль зверей\n\n" +
                "• Двое игроков, у каждого пять зверей с силой и стихией.\n" +
                "• Пять раундов: оба кладут по зверю закрыто, потом открывают и сравнивают силу.\n" +
                "• Стихия даёт плюс два: огонь бьёт лес, лес — воду, вода — огонь.\n" +
                "• Раунд берёт тот, у кого сила больше; при равенстве раунд ничейный.\n" +
                "• Побеждает взявший больше раундов.\n" +
                "• Стрелки — выбор зверя, Энтер — положить его на стол.\n"
        };

        /// <summary>Настройка: сколько зверей на руке — столько и раундов. Дольше шести быть не может.</summary>
        public IReadOnlyList<GameOption> Options { get; } = new[]
        {
            new GameOption
            {
                // Start reads this key with a fallback of 1, which is the index of the default
                // value here.
                Key = "hand",
                Title = "Сколько зверей на руке",
                Values = new[] { "по три", "по пять", "по шесть" },
                Default = 1,
                Note = "Сколько зверей каждый получает и сколько будет раундов. " +
                       "Дольше шести раундов не бывает: в бестиарии всего двенадцать зверей."
            }
        };

        /// <summary>
        /// Key handles each of these codes; for placing a beast it also accepts Space, and the
        /// arrow keys move the selection without having an entry in this list.
        /// </summary>
        public IReadOnlyList<GameAction> Actions { get; } = new[]
        {
            GameAction.Special("play", "Положить зверя", KeyCode.Enter,
                "Кладёт выбранного зверя на стол. Когда оба выложили — раунд открывается."),
            GameAction.Special("hand",   "Моя рука",      KeyCode.F2, "Перечисляет ваших зверей: имя, сила и стихия."),
            GameAction.Special("score",  "Счёт раундов",  KeyCode.F3, "Сколько раундов взял каждый и какой раунд идёт сейчас."),
            GameAction.Special("table",  "На столе",      KeyCode.F4, "Что открыто в раунде: чьи звери и с какой силой."),
            GameAction.Special("hint",   "Подсказка",     KeyCode.F5),
            GameAction.Special("last",   "Последнее событие", KeyCode.F7),
        };

        /// <summary>
        /// Every call returns a fresh Session, so concurrent matches share nothing but this module
        /// object.
        /// </summary>
        public IGameSession CreateSession(IGameHost host) => new Session(this, host);

        /// <summary>
        /// One match plus any rematches; the host drives it through Start, Key, Tick and Render,
        /// and reads TurnSeat, Help and Status.
        /// </summary>
        internal sealed class Session : IGameSession, ITurnGame
        {
            private readonly BeastDuel _game;
            private readonly IGameHost _host;
            /// <summary>
            /// Talk fills this list and Flush empties it, joining all the phrases into one spoken
            /// message.
            /// </summary>
            private readonly List<string> _said = new List<string>();      // фразы, ещё не сказанные вслух
            private readonly Random _rng = new Random();

            /// <summary>
            /// Indexed by seat 0 or 1; Deal fills each list with as many beasts as there are
            /// rounds, and Play removes one per round.
            /// </summary>
            private readonly List<Beast>[] _hand;       // рука по местам
            /// <summary>
            /// Rebuilt by every Deal; only the first two beasts per round are handed out, and the
            /// rest stay unused.
            /// </summary>
            private readonly List<Beast> _deck;         // колода раунда: все звери бестиария, перетасованные
            /// <summary>
            /// When both entries are set, Resolve runs; it clears them again so that SayTable can
            /// tell mid-round from between rounds.
            /// </summary>
            private readonly Beast[] _played;           // что положено в текущем раунде; null — ещё не клал
            private readonly int[] _wins;               // сколько раундов взял каждый
            /// <summary>
            /// Stores powers after the element bonus; it is null before the first round and after
            /// Restart.
            /// </summary>
            private Battle _lastBattle;                 // чем кончился прошлый раунд — для F4
            private int _roundCount;                    // сколько раундов в партии — по настройке
            private int _round;                         // 1..count
            /// <summary>
            /// Besides deciding who may act, this chooses whose hand the cursor, Enter and Render's
            /// highlight refer to.
            /// </summary>
            private int _turn;                          // чей сейчас ход: место (0/1)
            /// <summary>
            /// Shared by both seats and reset to 0 on every turn, which after Deal's sort points at
            /// the strongest beast.
            /// </summary>
            private int _cursor;                        // какой зверь в руке выбран
            /// <summary>
            /// Only Finish sets this and only Restart clears it; while set, StartTurn and a second
            /// Finish do nothing, and Key answers only F1.
            /// </summary>
            private bool _over;
            private bool _online;
            private bool _hotseat;
            /// <summary>
            /// Together with _botAt, this forms a countdown: StartTurn arms it for the computer
            /// seat, and Tick subtracts elapsed time and plays when it reaches zero.
            /// </summary>
            private bool _botThinking;
            private double _botAt;
            private string _last;                       // последняя сказанная фраза — для F7
            private int _games;                         // номер текущей партии — для итога
            // Подмена выбора для проверки: ForcedPicks.Add(k) — что взять следующей картой с руки.
            // Порядок — по очерёдности ходов: сначала место 0, затем место 1.

            internal readonly List<int> ForcedPicks = new List<int>();

            /// <summary>
            /// These values are only defaults; Start overwrites the round count and reads the mode
            /// flags, and the hands stay empty until Start calls Deal.
            /// </summary>
            public Session(BeastDuel game, IGameHost host)
            {
                _game = game;
                _host = host;
                _hand = new[] { new List<Beast>(), new List<Beast>() };
                _deck = new List<Beast>();
                _played = new Beast[2];
                _wins = new int[2];
                _roundCount = 5;
                _round = 1;
                _last = "";
            }

            /// <summary>Встаёт в очередь, чтобы фраза ушла одним сообщением вместе с другими.</summary>
            private void Talk(string text) => _said.Add(text);

            /// <summary>Сбрасывает накопленные фразы одним сообщением.</summary>
            private void Flush()
            {
                if (_said.Count == 0) return;
                // Each flush asks the host to interrupt what it was saying, so batching keeps one
                // step's events together instead of letting later phrases cut off earlier ones.
                _host.Say(string.Join(" ", _said), interrupt: true);
                // F7 replays only this final phrase, not the whole joined message.
                _last = _said[_said.Count - 1];
                _said.Clear();
            }

            /// <summary>Фраза одному: в сети — личному адресату, за столом — всем.</summary>
            private void Tell(int seat, string text)
            {
                // Online, the private line goes out at once through SayTo and skips the shared
                // queue; offline it joins the queue and is heard by everyone at the table.
                if (_online) _host.SayTo(seat, text, true);
                else Talk(text);
            }

            /// <summary>Имя места: в сети — ник, против компьютера — «Вы» и «Компьютер», на двоих — порядковый.</summary>
            private string Name(int seat)
            {
                if (_online)
                {
                    var players = _host.Players;
                    // If the host's player list is too short or a nickname is empty, the seat
                    // falls back to a numbered label.
                    return seat < players.Count && players[seat].Length > 0 ? players[seat] : "Игрок " + (seat + 1);
                }
                if (_hotseat) return seat == 0 ? "Первый игрок" : "Второй игрок";
                return seat == 0 ? "Вы" : "Компьютер";
            }

            /// <summary>
            /// Only seat 1 can be the computer, and only when the game is neither online nor
            /// hot-seat.
            /// </summary>
            private bool IsBot(int seat) => !_online && !_hotseat && seat != 0;

            /// <summary>Кто спрашивает: в сети — своё место, на двоих — тот, чей ход, против компьютера — человек.</summary>
            private int Asker => _online ? _host.Seat : _hotseat ? _turn : 0;

            /// <summary>Противник места.</summary>
            internal static int Other(int seat) => 1 - seat;

            // ----- ITurnGame -----

            public int TurnSeat => _over ? -1 : _turn;


            /// <summary>
            /// The order matters: the mode flags are read first because Name and StartTurn depend
            /// on them, Deal must run before the first turn prompt reads a hand, and the single
            /// Flush at the end sends the introduction and the first prompt as one message.
            /// </summary>
            public void Start()
            {
                var setup = _host.Setup;
                _online = setup.IsOnline;
                _hotseat = setup.HotSeat;

                // По выбору в настройках: по три, по пять или по шесть зверей — столько же раундов;
                // по умолчанию — по пять.
                int asked;
                // Index 0 gives three beasts and index 2 gives six; every other value, including
                // the fallback 1, gives five.
                switch (setup.Get("hand", 1)) { case 0: asked = 3; break; case 2: asked = 6; break; default: asked = 5; break; }
                // Каждому нужна своя половина колоды — дольше половины бестиария раундов не выходит.
                _roundCount = Math.Min(asked, Bestiary.All.Length / 2);
                _round = 1;
                _cursor = 0;
                _over = false;
                _botThinking = false;
                _games = 0;
                _wins[0] = _wins[1] = 0;

                // Deal uses _roundCount, so it has to follow the calculation above.
                Deal();
                _host.Cue(GameCue.TurnStart);
                Talk("Дуэль зверей. " +
                     (_online ? "За столом " + Name(0) + " и " + Name(1) + ". " : "") +
                     "Раундов " + Numbers.Word(_roundCount) + ", у каждого по " +
                     Numbers.Items(_roundCount, "зверь", "зверя", "зверей") + " на руке. " +
                     "Стрелками выбирайте зверя, Энтер кладёт его на стол. " +
                     "Огонь сильнее леса, лес — воды, вода — огня: за это плюс два к силе.");
                StartTurn(0);
                Flush();
            }

            /// <summary>Перетасовывает колоду и раздаёт зверей на места — по числу раундов. Стол чистый.</summary>
            private void Deal()
            {
                // Перетасовка Фишера — Йетса.
                _deck.Clear();
                _deck.AddRange(Bestiary.All);
                // Fisher–Yates: each position i, from the last down to 1, swaps with a random k in
                // 0..i, which makes every ordering equally likely under this Random.
                for (int i = _deck.Count - 1; i > 0; i--)
                {
                    int k = _rng.Next(i + 1);
                    (_deck[i], _deck[k]) = (_deck[k], _deck[i]);
                }
                _hand[0].Clear();
                _hand[1].Clear();
                // The hands alternate through the shuffled deck, so seat 0 takes positions 0, 2, 4
                // and seat 1 takes 1, 3, 5; with five rounds, deck positions 0 to 9 are dealt. The
                // second condition stops once no full pair is left.
                for (int n = 0; n < _roundCount && n * 2 + 1 < _deck.Count; n++)
                {
                    _hand[0].Add(_deck[n * 2]);
                    _hand[1].Add(_deck[n * 2 + 1]);
                }
                // Сильных кладём первыми.
                _hand[0].Sort((a, b) => b.Power.CompareTo(a.Power));
                _hand[1].Sort((a, b) => b.Power.CompareTo(a.Power));
                // The null-forgiving operator only silences nullable warnings; the null values
                // mark that nobody has played yet.
                _played[0] = _played[1] = null!;
            }

            private void StartTurn(int seat)
            {
                // Keeps a finished match from reopening a turn if a late call arrives.
                if (_over) return;
                _turn = seat;
                _cursor = 0;

                if (IsBot(seat))
                {
                    Talk(Name(seat) + " выбирает зверя.");
                    _botThinking = true;
                    // This is counted down by the dt values passed to Tick, so the computer
                    // answers after that much host time has passed.
                    _botAt = 0.9;
                }
                else if (_online)
                {
                    // Online, the prompt, the hand and the turn cue go only to the seat that must
                    // move.
                    Tell(seat, "Ваш ход: выберите зверя стрелками и положите Энтером. Ваша рука: " + HandLine(seat));
                    _host.CueTo(seat, GameCue.TurnStart);
                }
                else
                {
                    _host.Cue(GameCue.TurnStart);
                    // Against the computer this branch is reached only for seat 0, so it always
                    // reads out seat 0's hand.
                    Talk(_hotseat ? "Теперь ходит " + Name(seat) + ": Энтер кладёт выбранного зверя."
                                  : "Ваша рука: " + HandLine(0) + ". Энтер кладёт выбранного зверя.");
                }
                _host.Status(Status);
            }

            /// <summary>Рука одной строкой: имя, сила и стихия каждого зверя.</summary>
            private string HandLine(int seat)
            {
                var parts = new List<string>();
                for (int i = 0; i < _hand[seat].Count; i++)
                {
                    var b = _hand[seat][i];
                    parts.Add(b.Name + " — сила " + Numbers.Word(b.Power) + ", " + Bestiary.Word(b.Kind));
                }
                // An empty hand is spoken as a word, so the sentence never ends in a bare colon.
                return parts.Count == 0 ? "пусто" : string.Join(", ", parts);
            }

            /// <summary>Кладёт на стол выбранного зверя и передаёт ход дальше; после второго — раунд открывается.</summary>
            private void Play(int seat)
            {
                // Finish runs here only when both hands are empty; if just one is empty, the press
                // is ignored without ending the match.
                if (_hand[seat].Count == 0)
                {
                    // На руке пусто: раунды расчислены заранее, но защита оставлена.
                    if (_hand[0].Count == 0 && _hand[1].Count == 0) Finish();
                    return;
                }
                // A queued forced pick takes priority over the cursor; otherwise the cursor is
                // clamped, so a cursor of 4 with three beasts left plays index 2.
                int i = ForcedPicks.Count > 0 ? Taken() : Math.Clamp(_cursor, 0, _hand[seat].Count - 1);
                var beast = _hand[seat][i];
                _hand[seat].RemoveAt(i);
                _played[seat] = beast;
                _host.Cue(GameCue.Place);
                Talk(Name(seat) + " кладёт зверя на стол закрыто.");

                // When only one side has played, the turn passes to the other seat; when the
                // second beast lands, the round is revealed immediately.
                if (_played[0] != null && _played[1] != null) Resolve();
                else StartTurn(Other(seat));
            }

            /// <summary>Расход подмены выбора — для проверки.</summary>
            private int Taken()
            {
                // Picks are consumed in play order, first for seat 0 and then for seat 1, within
                // each round.
                int v = ForcedPicks[0];
                ForcedPicks.RemoveAt(0);
                return v;
            }

            /// <summary>Вскрывает раунд: звери открыты, сила считается с бонусом стихии, победитель раунда получает очко.</summary>
            private void Resolve()
            {
                var a = _played[0];
                var b = _played[1];
                // The bonus is added to local copies, so the beasts keep their printed power for
                // later announcements.
                int powerA = a.Power;
                int powerB = b.Power;

                Talk("Раунд " + Numbers.Word(_round) + ". " +
                     Name(0) + " кладёт " + a.Name + " — сила " + Numbers.Word(a.Power) +
                     ", стихия " + Bestiary.OfWord(a.Kind) + ". " +
                     Name(1) + " кладёт " + b.Name + " — сила " + Numbers.Word(b.Power) +
                     ", стихия " + Bestiary.OfWord(b.Kind) + ".");

                // Because of the else-if, at most one side gets the bonus, and neither does when
                // Beats holds in neither direction. For example, 5 against 6 becomes 7 against 6
                // when seat 0's element beats seat 1's, and seat 0 takes the round.
                if (Bestiary.Beats(a.Kind, b.Kind))
                {
                    powerA += 2;
                    Talk(Bestiary.Word(a.Kind) + " сильнее " + Bestiary.OfWord(b.Kind) + ": " + Name(0) + " получает два сверху.");
                }
                else if (Bestiary.Beats(b.Kind, a.Kind))
                {
                    powerB += 2;
                    Talk(Bestiary.Word(b.Kind) + " сильнее " + Bestiary.OfWord(a.Kind) + ": " + Name(1) + " получает два сверху.");
                }

                // The winner is -1 on equal boosted powers; a tie gives no point to either side,
                // and it still uses up the round.
                int winner = powerA > powerB ? 0 : powerB > powerA ? 1 : -1;
                if (winner < 0)
                {
                    Talk("Силы равны — " + Numbers.Word(powerA) + " против " + Numbers.Word(powerB) + ": раунд ничейный.");
                }
                else
                {
                    _wins[winner]++;
                    // The success cue goes to the round winner alone.
                    _host.CueTo(winner, GameCue.Success);
                    Talk("Раунд берёт " + Name(winner) + ": " + Numbers.Word(Math.Max(powerA, powerB)) +
                         " против " + Numbers.Word(Math.Min(powerA, powerB)) + ".");
                }

                // Saved before the table is cleared, so that F4 and Render can still describe this
                // round afterwards.
                _lastBattle = new Battle(a, b, powerA, powerB, winner);
                _played[0] = _played[1] = null!;

                // The last round ends the match without announcing the score or starting another
                // turn, because Finish reads out the final count.
                if (_round >= _roundCount) { Finish(); return; }

                _round++;
                Talk("Счёт: " + Name(0) + " — " + Numbers.Word(_wins[0]) + ", " + Name(1) + " — " + Numbers.Word(_wins[1]) + ".");
                StartTurn(0);
            }

            private void Finish()
            {
                // The guard makes a repeated call harmless, and clearing _botThinking stops Tick
                // from playing after the end.
                if (_over) return;
                _over = true;
                _botThinking = false;

                // The winner is decided by rounds won, not by total power; equal counts, including
                // 0–0 after all-tied rounds, give -1 for a drawn match.
                int winner = _wins[0] > _wins[1] ? 0 : _wins[1] > _wins[0] ? 1 : -1;
                var verdict = "Счёт раундов: " + Name(0) + " — " + Numbers.Word(_wins[0]) +
                              ", " + Name(1) + " — " + Numbers.Word(_wins[1]) + ".";
                if (winner < 0)
                {
                    Talk(verdict + " Партия ничейная.");
                    _host.Cue(GameCue.Gameover);
                    AwardOutcome(-1);
                }
                else
                {
                    Talk(verdict + " Победил " + Name(winner) + ".");
                    _host.CueTo(winner, GameCue.Win);
                    _host.CueTo(Other(winner), GameCue.Lose);
                    AwardOutcome(winner);
                }
                // Flushing before AskContinue makes sure the verdict is spoken before the rematch
                // prompt appears.
                Flush();

                _host.AskContinue("Ещё дуэль?", ok =>
                {
                    // The callback runs outside Key and Tick, so it has to flush its own speech.
                    if (ok) { Restart(); Flush(); return; }
                    _host.Say("Выходим из «" + _game.Info.Title + "». Дуэлей сыграно: " +
                              Numbers.Word(_games + 1) + ".", interrupt: true);
                    _host.Exit();
                });
            }

            /// <summary>Начисляет очки и итоги партии: победа, поражение или ничья.</summary>
            private void AwardOutcome(int winner)
            {
                if (_online)
                {
                    for (int seat = 0; seat < 2; seat++)
                    {
                        bool won = seat == winner, tie = winner < 0;
                        // The arguments are two amounts (12 and 10 for a win, 6 and 4 for a tie, 2
                        // and 0 for a loss), a reason text, and then win, tie and loss counters,
                        // of which exactly one is 1.
                        _host.AwardTo(seat, _game.Id, tie ? 6 : won ? 12 : 2, tie ? 4 : won ? 10 : 0,
                                      tie ? "ничья в дуэли зверей" : won ? "дуэль выиграна" : "дуэль проиграна",
                                      tie ? 0 : (won ? 1 : 0), tie ? 1 : 0, tie ? 0 : (won ? 0 : 1));
                    }
                }
                else
                {
                    bool tie = winner < 0;
                    // Offline the result is recorded once, from seat 0's side, so in hot-seat a
                    // win for seat 1 is booked as a loss.
                    bool me = winner == 0;
                    _host.AwardPoints(_game.Id, tie ? 6 : me ? 12 : 2, tie ? 4 : me ? 10 : 0,
                                      tie ? "ничья в дуэли зверей" : me ? "дуэль выиграна" : "дуэль проиграна",
                                      tie ? 0 : (me ? 1 : 0), tie ? 1 : 0, tie ? 0 : (me ? 0 : 1));
                }
            }

            private void Restart()
            {
                // The mode flags and _roundCount are kept, so a rematch uses the same settings
                // without reading the setup again.
                _over = false;
                _round = 1;
                _cursor = 0;
                _wins[0] = _wins[1] = 0;
                _lastBattle = null!;
                _games++;
                Deal();
                Talk("Новая дуэль: звери перетасованы и снова по рукам.");
                StartTurn(0);
            }

            // ----- ввод -----

            public void Key(GameKey k)
            {
                // While the rematch prompt is open, only help is given; every other key just
                // repeats the reminder.
                if (_over)
                {
                    if (k.Code == KeyCode.F1) Talk(Help);
                    else Talk("Партия кончена. Ответьте на окно: ещё дуэль?");
                    Flush();
                    return;
                }

                switch (k.Code)
                {
                    case KeyCode.Enter:
                    case KeyCode.Space:
                        // Enter always plays for the seat whose turn it is, never for the seat
                        // that pressed it, so CanAct has to gate it first.
                        if (!CanAct()) { Refused(); break; }
                        Play(_turn);
                        break;

                    case KeyCode.Left:
                    case KeyCode.Up:
                        Move(-1);
                        break;
                    case KeyCode.Right:
                    case KeyCode.Down:
                        Move(1);
                        break;

                    case KeyCode.F1: Talk(Help); break;
                    case KeyCode.F2: SayHand(); break;
                    case KeyCode.F3: SayScore(); break;
                    case KeyCode.F4: SayTable(); break;
                    case KeyCode.F5: DoHint(); break;
                    // Replays the last phrase of the previous flush, or a placeholder before
                    // anything has been spoken.
                    case KeyCode.F7: Talk(_last.Length > 0 ? "Последнее: " + _last : "Пока ничего не было."); break;
                }
                // Every key flushes and refreshes the status, even keys that queued nothing.
                Flush();
                _host.Status(Status);
            }

            /// <summary>
            /// Online, only the seat on turn may act; in hot-seat, whoever holds the keyboard may
            /// act; against the computer, the human may act only on seat 0's turn.
            /// </summary>
            private bool CanAct() => !_over && (_online ? _host.Seat == _turn : (_hotseat || _turn == 0));

            private void Refused()
            {
                Talk(_over ? "Партия кончена." :
                     _online ? "Сейчас ходит " + Name(_turn) + " — дождитесь своего хода."
                             : "Сейчас ходит " + Name(_turn) + ".");
                _host.Cue(GameCue.Error);
            }

            private void Move(int delta)
            {
                if (!CanAct()) { Refused(); return; }
                int n = _hand[_turn].Count;
                if (n == 0) { Talk("Рука пуста."); _host.Cue(GameCue.Error); return; }
                // The double modulo wraps in both directions: a cursor of 0 moved by -1 with five
                // beasts gives ((-1 % 5) + 5) % 5 = 4, which is the last beast.
                _cursor = ((_cursor + delta) % n + n) % n;
                var b = _hand[_turn][_cursor];
                // Online the name of the selected beast is heard only by its owner, so the
                // opponent's choice stays hidden.
                Tell(_turn, b.Name + ": сила " + Numbers.Word(b.Power) + ", стихия " + Bestiary.OfWord(b.Kind) + ".");
                _host.Cue(GameCue.Click);
            }

            // ----- ход компьютера -----

            public void Tick(double dt)
            {
                // Nothing happens unless StartTurn armed the countdown and the match is still
                // running.
                if (_over || !_botThinking) return;
                _botAt -= dt;
                if (_botAt > 0) return;
                _botThinking = false;
                // The computer picks a uniformly random beast and ignores power and element.
                _cursor = _hand[1].Count > 0 ? _rng.Next(_hand[1].Count) : 0;
                Play(1);
                Flush();
            }

            // ----- обзоры -----

            private void SayHand()
            {
                // The hand shown is the asker's own: the local seat when online, the seat on turn
                // in hot-seat, and seat 0 against the computer.
                int seat = Asker;
                Tell(seat, Name(seat) + ", ваша рука: " + HandLine(seat) + ".");
            }

            private void SayScore()
            {
                // The score and round number are public, so they go through the shared queue.
                Talk("Раунд " + Numbers.Word(_round) + " из " + Numbers.Word(_roundCount) + ". " +
                     "Счёт: " + Name(0) + " — " + Numbers.Word(_wins[0]) + ", " + Name(1) + " — " + Numbers.Word(_wins[1]) + ".");
            }

            /// <summary>Что открыто на столе: в раунде — по двоим, между раундами — итог прошлого.</summary>
            private void SayTable()
            {
                var a = _played[0];
                var b = _played[1];
                // When both slots are empty, the time is between rounds, and the answer comes from
                // the saved battle.
                if (a == null && b == null)
                {
                    // This case covers the time before the first round and right after Restart.
                    if (_lastBattle == null) { Talk("Стол пуст: раунд ещё не открывался."); return; }
                    Talk("В прошлом раунде " + Name(0) + " клал " + _lastBattle.A.Name + ", " + Name(1) + " — " + _lastBattle.B.Name + ". " +
                         (_lastBattle.Winner < 0 ? "Раунд кончился ничьей."
                          : "Раунд взял " + Name(_lastBattle.Winner) + ": " + Numbers.Word(Math.Max(_lastBattle.PowerA, _lastBattle.PowerB)) +
                            " против " + Numbers.Word(Math.Min(_lastBattle.PowerA, _lastBattle.PowerB)) + "."));
                    return;
                }
                // Свою карту место видит всегда; чужая называется, только когда обе на столе.
                int mine = Asker;
                // The opponent's slot is read only to decide which sentence to use; its name is
                // spoken only in the last branch.
                Beast mineCard = _played[mine];
                Beast theirCard = _played[Other(mine)];
                if (mineCard == null) Tell(mine, "Вы ещё не выкладывали зверя.");
                else if (theirCard == null) Tell(mine, "Вы положили " + mineCard.Name + ": сила " + Numbers.Word(mineCard.Power) + ". Соперник ещё думает.");
                else Tell(mine, "Вы положили " + mineCard.Name + ", соперник — " + theirCard.Name + ".");
            }

            private void DoHint()
            {
                if (_over)
                {
                    Talk("Партия кончена: осталось ответить на окно продолжения.");
                    return;
                }
                int seat = Asker;
                // Offline the hint is refused when it is not the asker's turn; online the hint is
                // still given, but only to the asker's own hand.
                if (!CanAct() && !_online)
                {
                    Talk("Сейчас ходит " + Name(_turn) + ".");
                    return;
                }
                if (_hand[seat].Count == 0) { Talk("Рука пуста — все звери уже сыграны."); return; }
                var best = _hand[seat][0];
                // The strict greater-than keeps the first beast of equal top power, which is index
                // 0 after Deal's sort.
                foreach (var b in _hand[seat]) if (b.Power > best.Power) best = b;
                Tell(seat, "Выбирайте зверя стрелками и жмите Энтер. Самый сильный на руке — " + best.Name +
                     ": сила " + Numbers.Word(best.Power) + ", стихия " + Bestiary.OfWord(best.Kind) + ". " +
                     "Помните: стихия даёт два сверху — огонь бьёт лес, лес бьёт воду, вода бьёт огонь.");
            }

            /// <summary>
            /// F1 speaks this text both during play and after the match ends.
            /// </summary>
            public string Help => "Дуэль зверей. Стрелки выбирают зверя на руке, Энтер кладёт его на стол; " +
                "когда оба выложили, раунд открывается и силы сравниваются. " +
                "Эф1 — эта справка, Эф2 — своя рука, Эф3 — счёт раундов, Эф4 — что на столе, Эф5 — подсказка, " +
                "Эф7 — последнее событие. Огонь сильнее леса, лес — воды, вода — огня: за это плюс два к силе.";

            /// <summary>
            /// This text is sent to the host after each turn start and each key, and drawn under
            /// the title; the score is listed seat 0 first.
            /// </summary>
            public string Status => "Раунд " + Numbers.Word(_round) + " из " + Numbers.Word(_roundCount) + ". " +
                 "Счёт: " + Numbers.Word(_wins[0]) + " — " + Numbers.Word(_wins[1]) + ". " +
                 "На руке зверей: " + Numbers.Word(_hand[0].Count) + " и " + Numbers.Word(_hand[1].Count) + ".";

            // ----- отрисовка -----

            public void Render(IVisualSurface surface, double time)
            {
                // The layout is proportional to the surface size, so it stretches with the window.
                surface.Clear(0xFF101B22);
                double w = surface.Width, h = surface.Height;

                // заголовок и счёт
                surface.Text(w / 2, 34, _game.Info.Title, 0xFFF3F7F9, 24, center: true, bold: true);
                surface.Text(w / 2, 68, Status, 0xFFB9CBD4, 16, center: true);

                // два места: первое вверху, второе внизу
                for (int seat = 0; seat < 2; seat++)
                {
                    // Seat 0's row sits at 34% of the height and seat 1's at 72%, leaving the band
                    // around 53% for the result of the last round.
                    double rowY = seat == 0 ? h * 0.34 : h * 0.72;

                    // The name of the seat on turn is drawn in gold and bold.
                    surface.Text(w * 0.06, rowY - 26, Name(seat), seat == _turn ? 0xFFFFD166 : 0xFFB9CBD4, 18, false, seat == _turn);
                    for (int i = 0; i < _hand[seat].Count; i++)
                    {
                        var b = _hand[seat][i];
                        bool selected = seat == _turn && i == _cursor;
                        // В сети чужие звери рисуются рубашкой вверх.
                        bool hidden = _online && seat != _host.Seat;
                        // Cards step by 13% of the width and are 11% wide, so six cards span from
                        // 6% to 82% of the width.
                        double x = w * 0.06 + i * (w * 0.13);
                        // Hidden cards get a plain back colour; the selected card gets a thicker,
                        // light outline.
                        surface.Rect(x, rowY, w * 0.11, h * 0.16, hidden ? 0xFF22343D : CardColor(b.Kind),
                                     selected ? 0xFFFFE08A : 0xFF33505E, selected ? 4 : 2);
                        if (!hidden)
                        {
                            surface.Text(x + w * 0.055, rowY + 18, b.Name, 0xFF10161A, 15, center: true, bold: true);
                            surface.Text(x + w * 0.055, rowY + 42, Numbers.Word(b.Power), 0xFF10161A, 20, center: true, bold: true);
                        }
                    }
                }

                // Nothing is drawn here until the first round has resolved.
                if (_lastBattle != null)
                    surface.Text(w / 2, h * 0.53,
                                 _lastBattle.Winner < 0 ? "Прошлый раунд: ничья " + Numbers.Word(_lastBattle.PowerA) + " — " + Numbers.Word(_lastBattle.PowerB)
                                                        : "Прошлый раунд взял " + Name(_lastBattle.Winner),
                                 0xFFF3F7F9, 17, center: true, bold: false);
            }

            /// <summary>
            /// Fire and Water have their own colours, and every other element shares the third one.
            /// </summary>
            private static uint CardColor(Element kind)
            {
                switch (kind)
                {
                    case Element.Fire: return 0xFFE0895A;
                    case Element.Water: return 0xFF7FB6DE;
                    default: return 0xFF8FCB8A;
                }
            }

            public void Dispose() { }

            /// <summary>Итог раунда: кто что клал, сколько стоил каждый с бонусом стихии, чей раунд.</summary>
            internal sealed record Battle(Beast A, Beast B, int PowerA, int PowerB, int Winner);
        }
    }
}
