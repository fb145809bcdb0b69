/*
 * Runs one match between seat 0 and seat 1, round by round. NewRound clears dice, holds and roll
 * counts and picks who throws first. Key routes Enter, Space, the arrows and S to RollNow,
 * HoldToggle, MoveSel and StopRolling, which act only for the seat whose turn it is. Throw rolls
 * the unheld dice and, after the third roll, hands off through EndTurnFor, which passes the turn
 * or, once both seats are done, calls CompareRound to pay chips and go on to GameOver or
 * AskNextRound. The computer's throws are delayed: BotThrow arms a timer that Tick counts down
 * before BotStep runs. Speech is gathered by Talk in _said and sent as one phrase by Flush, so
 * each entry point flushes after acting.
 */
using Ralterix.Shared;

namespace Ralterix.Games.DicePoker;

public sealed partial class DicePokerGame {
    /// <summary>
    /// Session state is indexed by seat 0 and 1; _human is the local player's seat, and against the
    /// computer the other seat belongs to it. In hot seat both seats play from one keyboard.
    /// </summary>
    sealed class Session : IGameSession, ITurnGame {
        /// <summary>
        /// PhaseOver is both the state before Start and the state while the continue prompt is open
        /// between rounds; only PhaseRoll accepts dice actions.
        /// </summary>
        const int PhaseRoll = 0, PhaseCompare = 1, PhaseOver = 2;
        const int Dice = 5, MaxRolls = 3;
        const int Top = 2;

        /// <summary>
        /// _said buffers phrases until Flush or a per-seat send; _last keeps the latest throws for
        /// F7, trimmed to ten entries in Throw.
        /// </summary>
        readonly List<string> _said = new(), _last = new();
        /// <summary>
        /// A value of 0 means not yet thrown this round; because Throw sorts dice ascending, index
        /// 0 alone tells whether a seat has rolled.
        /// </summary>
        readonly int[][] _dice = [new int[Dice], new int[Dice]];
        readonly bool[][] _held = [new bool[Dice], new bool[Dice]];
        readonly int[] _rolls = new int[2];                 // сколько бросков сделано в текущем раунде
        readonly int[] _cash = new int[2];                  // фишки за весь матч
        readonly bool[] _done = new bool[2];                // решил больше не бросать

        int _phase = PhaseOver;
        /// <summary>
        /// _turn becomes -1 once the round is compared; _sel is the cursor position, 0..4.
        /// </summary>
        int _round, _rounds = 5, _turn, _human, _sel;
        int _hints;
        bool _online, _hot, _over, _botThinking;
        /// <summary>
        /// _botAt is the seconds left before Tick runs the next BotStep.
        /// </summary>
        double _botAt, _time;
        int _level = 2;

        public Session(IGameHost host) { Host = host; }
        IGameHost Host { get; }

        static int Other(int seat) => seat == 0 ? 1 : 0;
        void Talk(string text) => _said.Add(text);

        /// <summary>
        /// Sends the buffer through Host.Say as one interrupting phrase and empties it; an empty
        /// buffer sends nothing.
        /// </summary>
        void Flush() {
            if (_said.Count == 0) return;
            Host.Say(string.Join(" ", _said), interrupt: true);
            _said.Clear();
        }

        /// <summary>
        /// Online the text reaches only that seat; offline it is spoken at once, bypassing the
        /// buffer.
        /// </summary>
        void Tell(int seat, string text) {
            if (_online) Host.SayTo(seat, text, true); else Host.Say(text, interrupt: true);
        }

        /// <summary>
        /// Online, a seat missing from Host.Players or with an empty name falls back to its seat
        /// label.
        /// </summary>
        string Name(int seat) {
            if (_hot) return seat == 0 ? "Первый игрок" : "Второй игрок";
            if (!_online) return seat == _human ? "Вы" : "Соперник";
            var names = Host.Players;
            return seat < names.Count && names[seat].Length > 0 ? names[seat] : seat == 0 ? "Первый игрок" : "Второй игрок";
        }

        /// <summary>
        /// Outside named modes the words are relative to _human.
        /// </summary>
        string NameCap(int seat) => Named ? Name(seat) : seat == _human ? "Вы" : "Соперник";
        /// <summary>
        /// The seat whose view the cursor and speech follow; online the host seat is clamped so an
        /// out-of-range seat still indexes the arrays; in hot seat it is the seat whose turn it is.
        /// </summary>
        int Reader => _online ? Math.Clamp(Host.Seat, 0, 1) : _hot ? Math.Max(_turn, 0) : _human;

        /// <summary>Чьи кубики и фишки зовутся «ваши»: вдвоём — того, чей бросок, по сети — спросившего.</summary>
        int Mine => _hot || _online ? Reader : _human;

        /// <summary>Игроков называют по именам: по сети и вдвоём за одним компьютером.</summary>
        bool Named => _online || _hot;

        public int TurnSeat => _over ? -1 : _turn;

        /// <summary>
        /// Must run before any key: it reads the setup, zeroes the match chips and opens round one.
        /// Setting "first" to 1 puts the human in seat 1; "rounds" set to 1 picks three rounds, any
        /// other value five.
        /// </summary>
        public void Start() {
            _online = Host.Setup.IsOnline;
            _hot = Host.Setup.HotSeat;
            _human = Host.Setup.Get("first") == 1 ? 1 : 0;
            _rounds = Host.Setup.Get("rounds") == 1 ? 3 : 5;
            _level = Host.Setup.BotLevel;
            _cash[0] = _cash[1] = 0;
            _round = 0;
            Host.Cue(GameCue.MenuOpen);
            Talk("Покер на костях. Пять кубиков, три броска за раунд. " +
                 "Комбинации от младшей к старшей: пара, две пары, тройка, стрит, фулл-хаус, каре, покер — пять одинаковых. " +
                 $"Отложи кубики пробелом и перебрось остальные энтером; кто взял раунд — забирает две фишки. " +
                 $"Партия идёт {(_rounds == 3 ? "три раунда" : "пять раундов")}. " +
                 (_hot ? "Играете вдвоём, первым бросает первый игрок. " : _human == 0 ? "Первый бросок в партии ваш. " : "Первым бросает компьютер. ") +
                 "Стрелки ведут по кубикам, пробел откладывает, энтер бросает, С — хватит.");
            Host.Log($"Новая партия в покер на костях: {_rounds} раундов.");
            // NewRound adds its round line to the same buffer, so the introduction and the first
            // round are spoken together by the following Flush.
            NewRound();
            Flush();
        }

        void NewRound() {
            _round++;
            for (int s = 0; s < 2; s++) {
                for (int i = 0; i < Dice; i++) { _dice[s][i] = 0; _held[s][i] = false; }
                _rolls[s] = 0; _done[s] = false;
            }
            _phase = PhaseRoll;
            _over = false;
            // With the setting unchanged since Start, first is seat 0 in both cases: "first" = 1
            // makes _human 1 and Other gives 0, otherwise _human itself is 0.
            int first = Host.Setup.Get("first") == 1 ? Other(_human) : _human;
            // Odd rounds open with first and even rounds with the other seat, e.g. over five
            // rounds seat 0 opens rounds one, three and five.
            _turn = (_round - 1) % 2 == 0 ? first : Other(first);
            _sel = 0;
            _botThinking = false;
            Talk($"{RoundLine(_round, _rounds)} " +
                 (Named ? $"Первым бросает {Name(_turn)}." : (_turn == _human ? "Ваш бросок." : "Бросает соперник.")));
            // When the computer opens, its throw is only scheduled here; the roll itself happens
            // later from Tick.
            if (!Named && _turn != _human) { BotThrow(); Host.Status(Status); return; }
            if (_online) Tell(_turn, "Ваш бросок: энтер бросает кубики.");
            Host.Cue(GameCue.MenuOpen);
            Host.Status(Status);
        }

        bool InRoll => _phase == PhaseRoll;

        /// <summary>
        /// Reads any seat's five dice in stored order, a dash for an unthrown die and a mark for
        /// each held one.
        /// </summary>
        string DiceSpeech(int seat) {
            var parts = new List<string>();
            for (int i = 0; i < Dice; i++) {
                int v = _dice[seat][i];
                parts.Add(v == 0 ? "—" : Numbers.Word(v) + (_held[seat][i] ? " (отложен)" : ""));
            }
            return string.Join(", ", parts);
        }

        /// <summary>
        /// Same listing for the reading seat, also marking the die under the cursor.
        /// </summary>
        string MyDiceSpeech() {
            int s = Reader;
            var parts = new List<string>();
            for (int i = 0; i < Dice; i++) {
                string v = _dice[s][i] == 0 ? "ещё не брошен" : Numbers.Word(_dice[s][i]);
                if (i == _sel) v += " (под курсором)";
                if (_held[s][i]) v += " отложен";
                parts.Add(v);
            }
            return $"Кубики: {string.Join(", ", parts)}.";
        }

        // Кубики обычно лежат по старшинству, но отметки «отложен» следим за индексом, так что
        // после сортировки переносим и их.
        void SortDice(int seat) {
            // Stable ascending order by value, ties by old index; holds are copied in the same
            // order so each flag stays with its die. The cursor follows its die: dice 5,2,2,6,1
            // with _sel 0 give order 4,1,2,0,3, and IndexOf finds old index 0 at position 3.
            int[] order = Enumerable.Range(0, Dice).OrderBy(i => _dice[seat][i]).ThenBy(i => i).ToArray();
            int[] vals = order.Select(i => _dice[seat][i]).ToArray();
            bool[] held = order.Select(i => _held[seat][i]).ToArray();
            Array.Copy(vals, _dice[seat], Dice);
            Array.Copy(held, _held[seat], Dice);
            if (seat == Reader) _sel = Array.IndexOf(order, _sel);
        }

        void Throw(int seat) {
            var rng = Random.Shared;
            // Next(1, 7) yields 1..6; held dice keep their value, and on a round's first roll
            // nothing is held because NewRound cleared the flags.
            for (int i = 0; i < Dice; i++) if (!_held[seat][i]) _dice[seat][i] = rng.Next(1, 7);
            SortDice(seat);
            _rolls[seat]++;
            Host.Cue(seat == Reader ? GameCue.MenuMove : GameCue.MenuClick);
            _last.Add($"{NameCap(seat)}: {string.Join(", ", _dice[seat].Select(Numbers.Word))}");
            // Keeps only the ten most recent throws.
            if (_last.Count > 10) _last.RemoveAt(0);
            string name = Named ? NameCap(seat) + " бросает" : seat == _human ? "Вы бросаете" : "Соперник бросает";
            Talk($"{name}: {DiceSpeech(seat)}. {Describe(_dice[seat])}.");
            // After the third roll the seat's turn ends by itself through EndTurnFor, which may
            // also start the comparison.
            if (_rolls[seat] < MaxRolls) {
                if (seat == Reader && !_online) Talk("Стрелки ведут по кубикам, пробел откладывает, энтер бросает ещё раз, С — хватит.");
            }
            else {
                Talk(seat == Reader && !_online ? "Три броска вышли — сравниваем." : "Три броска вышли.");
                EndTurnFor(seat);
            }
        }

        /// <summary>
        /// Marks the seat finished; if the other seat is finished too the round is compared,
        /// otherwise the turn passes to it. Online the new seat is told privately and nothing is
        /// added to the shared buffer.
        /// </summary>
        void EndTurnFor(int seat) {
            _done[seat] = true;
            int other = Other(seat);
            if (_done[other]) { CompareRound(); return; }
            _turn = other;
            if (_online) {
                Tell(_turn, "Ваш бросок.");
                Host.Status(Status);
                return;
            }
            // Offline the next seat is either a local player, who is prompted, or the computer,
            // whose throw is scheduled.
            if (_turn == _human || _hot) {
                Host.Cue(GameCue.MenuOpen);
                Talk((_hot ? Name(_turn) + ", ваш" : "Ваш") + " бросок: энтер бросает кубики.");
            }
            else BotThrow();
            Host.Status(Status);
        }

        /// <summary>
        /// Only arms the timer: Tick calls BotStep after 0.8 seconds, and while _botThinking is set
        /// the player's dice keys are refused.
        /// </summary>
        void BotThrow() {
            _botThinking = true;
            _botAt = 0.8;
            Host.Cue(GameCue.MenuClick);
        }

        // Компьютер останавливается на тройке и старше; иначе откладывает длинную дорожку подряд
        // или самую частую грань и бросает снова.
        void BotStep() {
            _botThinking = false;
            // The computer always plays the seat opposite _human.
            int s = Other(_human);
            // A step arriving after the seat has finished compares the round instead of rolling.
            if (_done[s] || _rolls[s] >= MaxRolls) { CompareRound(); return; }
            Throw(s);
            // Throw may already have ended the turn after the third roll, or started the
            // comparison, so the step stops there.
            if (_phase != PhaseRoll || _done[s]) return;
            var (type, _) = Evaluate(_dice[s]);
            // Class 3 or higher means three of a kind or better, and the computer stands on it.
            bool keepWhole = type >= 3 || _rolls[s] >= MaxRolls;
            if (keepWhole) { Talk("Соперник останавливается."); EndTurnFor(s); return; }

            int[] count = new int[7];
            foreach (int v in _dice[s]) count[v]++;
            int best = 0, bestN = 0;
            // Counting down with a strict > sends ties to the higher face; with all counts at 1
            // the best face is simply the highest die, so 1,2,4,5,6 holds the six.
            for (int v = 6; v >= 1; v--) if (count[v] > bestN) { bestN = count[v]; best = v; }
            var (start, len) = BestRun(_dice[s]);
            // A run of four or more is held for a straight, one die per value; otherwise only the
            // most frequent face, e.g. 1,2,3,4,6 holds 1 to 4 and rerolls the six, and 1,2,2,3,4
            // rerolls one of the twos.
            bool runFully = len >= 4;
            // kept ensures each value of the run is held on one die only; all earlier holds are
            // overwritten on this step.
            bool[] kept = new bool[7];
            for (int i = 0; i < Dice; i++) {
                int v = _dice[s][i];
                _held[s][i] = runFully ? v >= start && v < start + len && !kept[v] : v == best;
                kept[v] |= _held[s][i];
            }
            // The next roll is again delayed through the timer.
            BotThrow();
        }

        void CompareRound() {
            _phase = PhaseCompare;
            _turn = -1;
            // Both keys are read from _human's side, so a negative Compare result means _human's
            // dice are better and zero is a tie.
            var (_, mine) = Evaluate(_dice[_human]);
            var (_, theirs) = Evaluate(_dice[Other(_human)]);
            int c = Compare(mine, theirs);
            int winner = c == 0 ? -1 : c < 0 ? _human : Other(_human);
            Talk($"Сравниваем броски. {NameCap(0)}: {Describe(_dice[0])}. {NameCap(1)}: {Describe(_dice[1])}.");
            // Each round hands out two chips in total: both to the winner, or one each on a tie.
            if (winner < 0) { _cash[0]++; _cash[1]++; Talk("Ничья в раунде: каждому по фишке."); }
            else { _cash[winner] += 2; Talk($"Раунд за {(Named ? Name(winner) : winner == _human ? "вами" : "соперником")}: две фишки."); }
            // The cue is picked relative to _human.
            Host.Cue(winner < 0 ? GameCue.Turn : winner == _human ? GameCue.Win : GameCue.Lose);
            Talk(Named ? $"Фишки: {Name(0)} — {Numbers.Word(_cash[0])}, {Name(1)} — {Numbers.Word(_cash[1])}."
                : $"Фишки: у вас {Numbers.Word(_cash[_human])}, у соперника {Numbers.Word(_cash[Other(_human)])}.");
            Host.Status(Status);
            // After the last round the match ends; otherwise the player is asked whether to
            // continue.
            if (_round >= _rounds) GameOver(); else AskNextRound();
        }

        void AskNextRound() {
            // PhaseOver blocks the dice keys while the prompt is open. Agreeing starts the next
            // round; after a finished match _over is set, so chips and the round count are reset
            // first and play restarts at round one. Declining speaks the final chips from _human's
            // side and exits.
            _phase = PhaseOver;
            Host.AskContinue("Следующий раунд?", ok => {
                // После конца партии новая партия начинается с нуля: фишки и раунды сброшены.
                if (ok) { if (_over) { _cash[0] = _cash[1] = 0; _round = 0; } NewRound(); Flush(); return; }
                Host.Say($"Выходим из покера на костях. Фишки: {_cash[_human]} — {_cash[Other(_human)]}.", interrupt: true);
                Host.Exit();
            });
        }

        void GameOver() {
            _over = true;
            _phase = PhaseOver;
            // Online each seat hears its own result and gets its own award, after the round's lines to all.
            if (_online) Flush();
            // Online both seats get a result; offline only _human's result is announced and
            // awarded, to Host.Seat.
            foreach (int seat in _online ? new[] { 0, 1 } : [_human]) {
                int mine = _cash[seat], theirs = _cash[Other(seat)];
                // s, d and l are one-hot flags for win, draw and loss from this seat, passed to
                // AwardTo.
                int s = mine > theirs ? 1 : 0, d = mine == theirs ? 1 : 0, l = mine < theirs ? 1 : 0;
                // A win gives 8 points and 6 coins, a draw 4 and 3, a loss 1 point and no coins.
                int xp = d == 1 ? 4 : s == 1 ? 8 : 1;
                int coins = s == 1 ? 6 : d == 1 ? 3 : 0;
                if (_online) Host.CueTo(seat, s == 1 ? GameCue.Win : d == 1 ? GameCue.Turn : GameCue.Lose);
                else Host.Cue(s == 1 ? GameCue.Win : d == 1 ? GameCue.Turn : GameCue.Lose);
                Talk($"Партия окончена. Фишки: {Numbers.Word(mine)} против {Numbers.Word(theirs)}. " +
                     (d == 1 ? "Ничья." : _hot ? $"Партию выиграл {Name(s == 1 ? _human : Other(_human))}." : s == 1 ? "Вы выиграли партию." : "Вы проиграли партию.") +
                     (d == 1 || s == 1 ? $" Очков {xp}, монет {coins}." : " Очков за проигранную партию не начисляю."));
                // Online the lines just built go to this seat alone and the buffer is emptied, so
                // the next seat does not hear them; offline they stay for the final Flush.
                if (_online) { Host.SayTo(seat, string.Join(" ", _said), false); _said.Clear(); }
                Host.AwardTo(_online ? seat : Host.Seat, GameId, xp, coins, s == 1 ? "выигранный покер на костях" : d == 1 ? "ничья в покер на костях" : "проигранный покер на костях", s, d, l);
            }
            Flush();
            // The continue prompt after a finished match starts a new match from round one.
            AskNextRound();
        }

        /// <summary>
        /// Handles one key and then flushes, so action keys speak through Host.Say; online the
        /// reading keys are answered only to the seat that pressed them, which leaves the buffer
        /// empty for Flush.
        /// </summary>
        public void Key(GameKey k) {
            switch (k.Code) {
                case KeyCode.Left: MoveSel(-1); break;
                case KeyCode.Right: MoveSel(1); break;
                case KeyCode.Enter: RollNow(); break;
                case KeyCode.Space: HoldToggle(); break;
                // Only lowercase 's' or 'с' stops rolling; any other letter falls through.
                case KeyCode.Char when k.Ch is 's' or 'с': StopRolling(); break;
                case KeyCode.Help: Talk(Help); break;
                case KeyCode.F2: SayTable(); break;
                case KeyCode.F3: Talk(MyDiceSpeech()); break;
                case KeyCode.F4: SayScore(); break;
                case KeyCode.F5: DoHint(); break;
                case KeyCode.F7: DoLast(); break;
                default: break;
            }
            // Online the reading keys answer the seat that asked.
            if (_online && k.Code is KeyCode.Help or KeyCode.F2 or KeyCode.F3 or KeyCode.F4 or KeyCode.F5 or KeyCode.F7) { Tell(Reader, string.Join(" ", _said)); _said.Clear(); }
            Flush();
        }

        // Стрелки водят выделение по кубикам.
        void MoveSel(int delta) {
            // Each dice action checks phase, the bot timer, whose turn it is and whether the seat
            // has rolled; the first failing check explains itself and nothing changes.
            if (!InRoll) { Talk("Сейчас бросок не ваш."); return; }
            if (_botThinking) { Talk("Соперник бросает — подождите."); return; }
            int s = Reader;
            if (_turn != s || _dice[s][0] == 0) { Talk("Сначала бросок: энтер."); return; }
            int next = _sel + delta;
            // The cursor does not wrap: moving past the first or fifth die only plays the edge
            // cue.
            if (next < 0 || next >= Dice) { Host.Cue(GameCue.MenuEdge); return; }
            _sel = next;
            Host.Cue(GameCue.MenuMove);
            int v = _dice[s][_sel];
            Talk($"Кубик {Numbers.Word(_sel + 1)}: {(v == 0 ? "ещё не брошен" : Numbers.Word(v))}" +
                 (_held[s][_sel] ? ", отложен." : ", не отложен."));
        }

        void HoldToggle() {
            if (!InRoll) { Talk("Откладывать кубики можно только в свой бросок."); return; }
            if (_botThinking) { Talk("Соперник бросает — подождите."); return; }
            int s = Reader;
            if (_turn != s) { Talk("Сейчас бросает соперник."); return; }
            // The die under the cursor must have been thrown before it can be held or released.
            if (_dice[s][_sel] == 0) { Talk("Сначала бросок: энтер."); return; }
            _held[s][_sel] = !_held[s][_sel];
            Host.Cue(_held[s][_sel] ? GameCue.Select : GameCue.MenuMove);
            Talk($"Кубик {Numbers.Word(_sel + 1)} — {Numbers.Word(_dice[s][_sel])}: " +
                 (_held[s][_sel] ? "отложен." : "снова в игре."));
        }

        void RollNow() {
            // After the match is over Enter here only explains; the new round itself comes from
            // the continue prompt.
            if (_over) { Talk("Партия кончена. Энтер — следующий раунд, Эскейп — выход."); return; }
            if (!InRoll) { Talk("Сейчас не бросок — раунд сравнивается."); return; }
            if (_botThinking) { Talk("Соперник бросает — подождите."); return; }
            int s = Reader;
            if (_turn != s) { Talk("Сейчас бросает соперник."); return; }
            if (_rolls[s] >= MaxRolls) { Talk("Три броска вышли — сравниваем."); return; }
            Throw(s);
        }

        /// <summary>
        /// Ending early is allowed only after at least one roll; the current dice then stand for
        /// the comparison.
        /// </summary>
        void StopRolling() {
            if (!InRoll) { Talk("Сейчас не бросок."); return; }
            if (_botThinking) { Talk("Соперник бросает — подождите."); return; }
            int s = Reader;
            if (_turn != s) { Talk("Сейчас бросает соперник."); return; }
            if (_dice[s][0] == 0) { Talk("Сначала бросок: энтер."); return; }
            Talk("Хватит. Ваш бросок: " + Describe(_dice[s]) + ".");
            EndTurnFor(s);
        }

        /// <summary>
        /// Reads the round for Mine; the opponent's dice are read only while the round is being
        /// compared, when both hands are final.
        /// </summary>
        void SayTable() {
            if (_over) { Talk("Партия кончена."); return; }
            Talk($"{RoundLine(_round, _rounds)} " +
                 (_turn < 0 ? "Раунд сыгран." : Named ? $"Бросает {Name(_turn)}." : (_turn == _human ? "Ваш бросок." : "Бросает соперник.")) +
                 $" Ваши кубики: {DiceSpeech(Mine)}." +
                 (_phase == PhaseCompare ? $" Кубики соперника: {DiceSpeech(Other(Mine))}." : "") +
                 $" Бросков сделано: {Numbers.Word(_rolls[Mine])} из {Numbers.Genitive(MaxRolls, false)}.");
        }

        void SayScore() {
            Talk($"Счёт по фишкам: у вас {Numbers.Word(_cash[Mine])}, у соперника {Numbers.Word(_cash[Other(Mine)])}. " +
                 $"{RoundLine(_round, _rounds)}");
        }

        // F5 подсказывает, что держать: дорожку к стриту, самую частую грань или старший кубик.
        void DoHint() {
            // Checks that the reading seat is rolling and has thrown; unlike the dice actions it
            // does not check whose turn it is.
            if (!InRoll || _dice[Reader][0] == 0) {
                Talk("Подсказка: сначала бросьте кубики."); return;
            }
            int s = Reader;
            _hints++;
            int[] mine = _dice[s];
            var (type, _) = Evaluate(mine);
            // With no rolls left the hint only describes the hand.
            if (_rolls[s] >= MaxRolls) {
                Talk($"Броски кончились. У вас {Describe(mine)}.");
                return;
            }
            int[] count = new int[7];
            foreach (int v in mine) count[v]++;
            int best = 0, bestN = 0;
            // As in BotStep, ties go to the higher face, and with no repeats best is the highest
            // die, which the last branch suggests holding.
            for (int v = 6; v >= 1; v--) if (count[v] > bestN) { bestN = count[v]; best = v; }
            var (_, runLen) = BestRun(mine);
            // A run of four comes first, then any repeated face, then the highest die: 2,3,4,5,5
            // advises the run, 1,3,3,5,6 advises the threes.
            if (runLen >= 4) Talk($"Подсказка: близко к стриту — держите дорожку подряд, а лишний кубик перебрасывайте. Сейчас у вас {Describe(mine)}.");
            else if (bestN >= 2) Talk($"Подсказка: держите {Pips(bestN, best)} — отложите их и перебрасывайте остальные. " +
                                      $"Сейчас у вас {Describe(mine)}.");
            else Talk($"Подсказка: держите старший кубик — {Numbers.Word(best)}. Сейчас у вас {Describe(mine)}.");
        }

        void DoLast() {
            if (_last.Count == 0) { Talk("Бросков ещё не было."); return; }
            Talk("Последние броски. " + string.Join(". ", _last) + ".");
        }

        public string Help => "Покер на костях. Энтер бросает кубики, пробел откладывает кубик под курсором, " +
                              "С — хватит, сравнивать. Стрелки ведут по кубикам. " +
                              "Эф2 — раунд, Эф3 — кубики, Эф4 — счёт, Эф5 — подсказка, Эф7 — последние броски.";

        public string Status {
            get {
                // While rolling, the thrower is named when _turn is set; PhaseOver reads as the
                // end of the match or just a break between rounds.
                string phase = _phase switch {
                    PhaseRoll => _turn >= 0 ? "бросок " + (Named ? Name(_turn) : _turn == _human ? "ваш" : "соперника") : "бросок",
                    PhaseCompare => "сравнение",
                    _ => _over ? "партия кончена" : "раунд"
                };
                // The status goes to every seat: online it shows the table's own seat.
                int mine = _online ? _human : Mine;
                return $"Покер на костях. Раунд {_round} из {_rounds}, {phase}. " +
                       $"Фишки: {_cash[mine]} — {_cash[Other(mine)]}. " +
                       $"Ваши кубики: {string.Join(", ", _dice[mine].Select(Numbers.Word))}. " +
                       $"Бросков: {_rolls[mine]}.";
            }
        }

        /// <summary>
        /// _time always advances; the bot countdown moves only while a bot step is pending and the
        /// match is not over. When it runs out BotStep runs and its speech is flushed here, since
        /// no key handler will do it.
        /// </summary>
        public void Tick(double dt) {
            _time += dt;
            if (_over || !_botThinking) return;
            _botAt -= dt;
            if (_botAt > 0) return;
            BotStep();
            Flush();
        }

        /// <summary>
        /// Draws the table from _human's side: both seats' hands with their combination, holds
        /// shown by a lighter fill and the cursor by a thicker light border on _human's row only.
        /// </summary>
        public void Render(IVisualSurface s, double time) {
            s.Clear(0xFF1A1420);
            s.Text(s.Width / 2, 12, "Покер на костях", 0xFFF2EAEE, 22, true, true);
            s.Text(20, 44, $"Раунд {_round} из {_rounds}   Фишки: вы {_cash[_human]} — соперник {_cash[Other(_human)]}", 0xFFD8C4CE, 15, false, false);

            double rowY = 96;
            for (int s2 = 0; s2 < 2; s2++) {
                string label = Named ? Name(s2) : s2 == _human ? "Вы" : "Соперник";
                // Describe is called only once the seat has thrown, since unthrown dice are 0.
                string combo = _dice[s2][0] == 0 ? "ещё не бросал" : Describe(_dice[s2]);
                s.Text(20, rowY, $"{label}: {combo}", 0xFFC7A6B8, 15, false, true);
                rowY += 24;
                // Die size is capped at 64 and otherwise shares the width minus 60 among five dice
                // with 8 between them, e.g. width 400 gives 340 / 5 - 8 = 60.
                double side = Math.Min(64, (s.Width - 60) / Dice - 8);
                for (int i = 0; i < Dice; i++) {
                    double x = 24 + i * (side + 8);
                    bool sel = s2 == _human && i == _sel;
                    uint fill = _held[s2][i] ? 0xFF4A3B52 : 0xFF2A2030;
                    uint border = sel ? 0xFFF2EAEE : 0xFF5A4A62;
                    s.Rect(x, rowY, side, side, fill, border, sel ? 2 : 1);
                    string v = _dice[s2][i] == 0 ? "·" : Numbers.Word(_dice[s2][i]);
                    s.Text(x + side / 2, rowY + side / 2 - 10, v, 0xFFF2EAEE, 16, true, true);
                }
                rowY += side + 28;
            }
            s.Text(20, rowY + 6, $"Бросков сделано: {_rolls[_human]} из {MaxRolls}", 0xFF9A8AA2, 14, false, false);
        }

        /// <summary>
        /// Only the speech buffer and the throw history are cleared.
        /// </summary>
        public void Dispose() { _said.Clear(); _last.Clear(); }
    }
}
