/*
 * Runs a single-player Bulls and Cows game with spoken feedback. The module describes itself, its
 * two options and its keys, and CreateSession builds a Session bound to the host. Start reads the
 * options and calls NewNumber, which draws a secret of distinct digits and resets the per-number
 * state. Key presses edit the guess array cell by cell, and Check scores it against the secret,
 * calling Finish on a full match; Finish awards points and asks the host whether to go on. Deal
 * and win counts carry over between numbers within a session, and Render draws the cells and the
 * try history from the same fields.
 */
namespace Ralterix.Games.Bulls;

using Ralterix.Shared;

public sealed class BullsGame : IGameModule
{
	public const string GameId = "bulls";

	/// <summary>
	/// Indexed by digit value; Digit falls back to the empty-cell word for anything outside 0–9,
	/// which is how the -1 empty marker gets spoken.
	/// </summary>
	private static readonly string[] Digits = ["ноль", "один", "два", "три", "четыре", "пять", "шесть", "семь", "восемь", "девять"];
	/// <summary>
	/// Five entries cover the longest allowed number; Place and PlaceIn fall back to the one-based
	/// position beyond that.
	/// </summary>
	private static readonly string[] Places = ["первый", "второй", "третий", "четвёртый", "пятый"];
	private static readonly string[] PlacesIn = ["первом", "втором", "третьем", "четвёртом", "пятом"];
	/// <summary>
	/// Genitive forms, used in the "from X to Y" range phrases.
	/// </summary>
	private static readonly string[] DigitsOf = ["нуля", "единицы", "двух", "трёх", "четырёх", "пяти", "шести", "семи", "восьми", "девяти"];

	public string Id => GameId;
	public GameInfo Info { get; } = new()
	{
		Id = GameId,
		Title = "Быки и коровы",
		Author = "Игротека",
		Summary = "Угадать загаданное число: игра говорит, сколько цифр на своём месте, а сколько не на своём.",
		MinPlayers = 1, MaxPlayers = 1,
		Genres = ["логика", "классика"],
		MinLevel = 1, HasBot = false, HotSeatAllowed = false, Online = false,
		Rules = "Быки и коровы — игра на угадывание числа. Игра загадывает число из нескольких цифр, и все цифры в нём разные. Вы называете свою попытку — столько же цифр, — а игра отвечает двумя числами. Быки — сколько цифр стоит на своём месте. Коровы — сколько цифр угадано, но стоит не там. Например, загадано пять-два-семь-ноль, а вы назвали пять-семь-два-один: один бык — пятёрка на первом месте — и две коровы: семёрка и двойка угаданы, но стоят не там. Победа — когда игра скажет четыре быка: значит, число угадано целиком. Попыток можно делать сколько угодно: чем их меньше, тем больше очков. Подсказка открывает один разряд, но очков за партию оставляет меньше.",
		RulesForSighted = "БЫКИ И КОРОВЫ\n\nЧто это\nИгра на угадывание числа. Играет один человек против загаданного числа, соперника нет.\n\nЗагаданное число\nНесколько цифр, все разные. Длина числа и набор цифр выбираются в настройках партии: число из четырёх или пяти цифр, цифры от нуля до девяти или от одного до шести.\n\nКак играть\nВы называете попытку такой же длины, а игра отвечает двумя числами. Быки — сколько цифр стоит на своём месте. Коровы — сколько цифр угадано, но стоит не там.\nПример: загадано пять-два-семь-ноль, попытка пять-семь-два-один — один бык (пятёрка на первом месте) и две коровы (семёрка и двойка угаданы, но стоят не там).\n\nПобеда\nИгра сказала «четыре быка» — число угадано целиком. Чем меньше попыток, тем больше очков; каждая подсказка очков оставляет меньше.\n\nУправление\nСтрелка влево-вправо переходит по разрядам, стрелка вверх-вниз меняет цифру разряда. Цифру можно просто нажать — она встанет в текущий разряд, и курсор перейдёт дальше. Энтер проверяет попытку, Пробел стирает цифру разряда, Н загадывает новое число. Эф2 — ваша попытка, Эф3 — история попыток, Эф4 — счёт, Эф5 — подсказка, Эф1 — справка.",
		Version = "0.1"
	};

	public IReadOnlyList<GameOption> Options { get; } =
	[
		new()
		{
			// Index 1 gives five digits; Start maps every other stored value to four.
			Key = "len", Title = "Сколько цифр в числе", Values = ["четыре", "пять"], Default = 0,
			Note = "Длина загаданного числа и вашей попытки. Четыре цифры угадать легче, пять — заметно труднее: вариантов становится в десять с лишним раз больше."
		},
		new()
		{
			Key = "set", Title = "Какие цифры", Values = ["от нуля до девяти", "от одного до шести"], Default = 0,
			Note = "Из каких цифр состоит число. С шестью цифрами угадывать проще: каждая названная цифра отсекает больше вариантов."
		}
	];

	/// <summary>
	/// Only declares the keys; Session.Key does the handling and also accepts the Cyrillic letter
	/// and Space.
	/// </summary>
	public IReadOnlyList<GameAction> Actions { get; } =
	[
		GameAction.Special("check", "Проверить попытку", KeyCode.Enter),
		GameAction.Special("clear", "Стереть цифру", KeyCode.Backspace),
		GameAction.Letter("new", "Новое число", 'n'),
		GameAction.Special("try", "Ваша попытка", KeyCode.F2),
		GameAction.Special("history", "История попыток", KeyCode.F3),
		GameAction.Special("score", "Счёт", KeyCode.F4),
		GameAction.Special("hint", "Подсказка", KeyCode.F5)
	];

	public IGameSession CreateSession(IGameHost host) => new Session(host);

	private static string PlaceIn(int i) => i >= 0 && i < PlacesIn.Length ? PlacesIn[i] : (i + 1).ToString();
	private static string Digit(int d) => d >= 0 && d < Digits.Length ? Digits[d] : "пусто";
	private static string DigitOf(int d) => d >= 0 && d < DigitsOf.Length ? DigitsOf[d] : d.ToString();
	private static string Place(int i) => i >= 0 && i < Places.Length ? Places[i] : (i + 1).ToString();

	/// <summary>
	/// Joins spoken digit words with hyphens, so {5,2,7,0} is read as four words separated by
	/// dashes.
	/// </summary>
	private static string Number(IEnumerable<int> digits) => string.Join("-", digits.Select(Digit));
	private static string Attempts(int n) => Cards.Plural(n, "попытка", "попытки", "попыток");

	/// <summary>Партия в быки и коровы.</summary>
	private sealed class Session : IGameSession
	{
		private IGameHost _host;

		/// <summary>
		/// Always 4 or 5 once Start has run.
		/// </summary>
		private int _len;
		/// <summary>
		/// Inclusive digit range, either 0–9 or 1–6, so the pool always holds at least six digits,
		/// enough for five distinct ones.
		/// </summary>
		private int _low;
		private int _high;
		/// <summary>
		/// Distinct digits; Check relies on that when counting cows.
		/// </summary>
		private int[] _secret;
		/// <summary>Попытка игрока, -1 в пустом разряде.</summary>
		private int[] _guess;
		/// <summary>Сделанные попытки с ответами.</summary>
		private readonly List<(int[] Guess, int Bulls, int Cows)> _tries;
		/// <summary>Курсор ввода.</summary>
		private int _pos;
		/// <summary>
		/// Reset by NewNumber; each hint takes two points off in Finish.
		/// </summary>
		private int _hints;
		/// <summary>
		/// Deals and wins are never reset, so they count across every number in this session.
		/// </summary>
		private int _deals;
		private int _wins;
		/// <summary>
		/// Set by Finish; it blocks editing, checking and hints until NewNumber clears it.
		/// </summary>
		private bool _over;
		/// <summary>Ждём подтверждения нового числа.</summary>
		private bool _askNew;

		/// <summary>
		/// The arrays start empty, so Start must run before any key arrives, because the editing
		/// methods index _guess at _pos.
		/// </summary>
		public Session(IGameHost host)
		{
			_host = host;
			_len = 4;
			_secret = [];
			_guess = [];
			_tries = [];
		}

		public void Start()
		{
			var s = _host.Setup;
			// Options are read only here, so a new number inside the session keeps the same length
			// and digit set.
			_len = s.Get("len", 0) == 1 ? 5 : 4;
			var six = s.Get("set", 0) == 1;
			_low = six ? 1 : 0;
			_high = six ? 6 : 9;
			NewNumber();
		}

		/// <summary>Загадывает новое число: _len разных цифр из диапазона.</summary>
		private void NewNumber()
		{
			// Fisher–Yates shuffle of the allowed digits, then the first _len are taken, which
			// keeps the secret's digits distinct.
			var pool = new List<int>();
			for (var d = _low; d <= _high; d++) pool.Add(d);
			for (var i = pool.Count - 1; i > 0; i--)
			{
				// Next(i + 1) returns 0..i, so an element may stay where it is, as the shuffle
				// requires.
				var j = Random.Shared.Next(i + 1);
				(pool[i], pool[j]) = (pool[j], pool[i]);
			}
			_secret = pool.Take(_len).ToArray();
			// Every cell starts at -1, meaning empty.
			_guess = new int[_len];
			Array.Fill(_guess, -1);
			_tries.Clear();
			_pos = 0;
			_hints = 0;
			_over = false;
			_askNew = false;
			// Counted on each draw including the first, so the first number is deal 1.
			_deals++;
			_host.Cue(GameCue.New);
			_host.Say(
				$"Быки и коровы. Загадал число из {NumOf(_len)} цифр, все цифры разные, " +
				$"от {DigitOf(_low)} до {DigitOf(_high)}. " +
				"Стрелка влево-вправо переходит по разрядам, стрелка вверх-вниз меняет цифру, можно просто нажать цифру. " +
				"Энтер проверяет попытку. Курсор на " + PlaceIn(_pos) + " разряде, он пуст.");
			_host.Status(Status);
			_host.Log("Новое число в быках и коровах.");
		}

		/// <summary>
		/// Genitive form for "made of N digits"; Num is the masculine form used for bulls, and NumF
		/// the feminine form for cows.
		/// </summary>
		private static string NumOf(int n) => n switch
		{
			1 => "одной",
			2 => "двух",
			3 => "трёх",
			4 => "четырёх",
			5 => "пяти",
			_ => n.ToString()
		};

		private static string Num(int n) => n switch
		{
			1 => "один",
			2 => "два",
			3 => "три",
			4 => "четыре",
			5 => "пять",
			_ => n.ToString()
		};

		private static string NumF(int n) => n switch
		{
			1 => "одна",
			2 => "две",
			3 => "три",
			4 => "четыре",
			5 => "пять",
			_ => n.ToString()
		};

		/// <summary>Курсор по разрядам.</summary>
		private void Step(int d, bool throughEdge)
		{
			// Without Shift, moving past either end stops with an edge cue; with Shift the cursor
			// wraps.
			var p = _pos + d;
			if (p < 0 || p >= _len)
			{
				if (!throughEdge)
				{
					_host.Cue(GameCue.Edge); _host.Say((d < 0 ? "Это " + Place(0) + " разряд — начало числа. " : "Это " + Place(_len - 1) + " разряд — конец числа. ") + PosSpeech());
					return;
				}
				// Adding _len keeps the remainder non-negative, since C# % keeps the sign: _len 4,
				// _pos 0, step -1 gives p = -1, then (3) % 4 = 3.
				p = (p + _len) % _len;
			}
			_pos = p;
			_host.Cue(GameCue.Move); _host.Say(PosSpeech());
			_host.Status(Status);
		}

		/// <summary>Подпись курсора для речи.</summary>
		private string PosSpeech() => Char.ToUpperInvariant(Place(_pos)[0]) + Place(_pos)[1..] + " разряд: " + Digit(_guess[_pos]) + ".";

		/// <summary>Меняет цифру в разряде круговым перебором допустимого диапазона.</summary>
		private void Turn(int d)
		{
			if (_over) { _host.Say("Число уже угадано. Клавиша Н загадает новое."); return; }
			var range = _high - _low + 1;
			var cur = _guess[_pos];
			// An empty cell starts at _low going up and at _high going down; otherwise the digit
			// wraps inside the range. With 1–6: 6 up gives (5+1)%6 = 0, so 1; 1 down gives ((-1)%6
			// + 6)%6 = 5, so 6.
			var next = cur < 0 ? (d > 0 ? _low : _high) : _low + ((cur - _low + d) % range + range) % range;
			_guess[_pos] = next;
			_host.Cue(GameCue.Move);
			_host.Say(Place(_pos) + " разряд: " + Digit(next) + ".");
			_host.Status(Status);
		}

		/// <summary>Ввод цифры с клавиатуры в текущий разряд.</summary>
		private void TypeDigit(int d)
		{
			if (_over) { _host.Say("Число уже угадано. Клавиша Н загадает новое."); return; }
			// With the 1–6 set, typing 0, 7, 8 or 9 is refused and the cell is left unchanged.
			if (d < _low || d > _high)
			{
				_host.Cue(GameCue.Edge); _host.Say($"В этой партии цифры от {DigitOf(_low)} до {DigitOf(_high)}, а {Digit(d)} не подходит.");
				return;
			}
			// Looked up before writing, so finding the current cell just means it is being
			// retyped; a repeat elsewhere is announced but allowed, and the other cell keeps its
			// digit.
			var dup = Array.IndexOf(_guess, d);
			_guess[_pos] = d;
			_host.Cue(GameCue.Select);
			var moved = dup >= 0 && dup != _pos ? " Такая цифра уже стоит в " + PlaceIn(dup) + " разряде — в числе цифры не повторяются." : "";
			_host.Say(Place(_pos) + " разряд: " + Digit(d) + "." + moved + (_pos + 1 < _len ? " Курсор на " + PlaceIn(_pos + 1) + " разряде." : ""));
			// The cursor advances except on the last cell, where it stays.
			if (_pos + 1 < _len) _pos++;
			_host.Status(Status);
		}

		/// <summary>Стирает цифру текущего разряда.</summary>
		private void Clear()
		{
			if (_over) { _host.Say("Число уже угадано. Клавиша Н загадает новое."); return; }
			if (_guess[_pos] < 0) { _host.Say(Place(_pos) + " разряд и так пуст."); return; }
			_guess[_pos] = -1;
			_host.Cue(GameCue.Move);
			_host.Say(Place(_pos) + " разряд стёрт.");
			_host.Status(Status);
		}

		/// <summary>Проверяет попытку: быки и коровы.</summary>
		private void Check()
		{
			if (_over) { _host.Say("Число уже угадано. Клавиша Н загадает новое."); return; }
			// Enter while a new-number request is pending confirms it instead of checking.
			if (_askNew) { NewNumber(); return; }
			var empty = new List<string>();
			// All empty cells are named at once, and nothing is scored until every cell is filled.
			for (var i = 0; i < _len; i++) if (_guess[i] < 0) empty.Add(Place(i));
			if (empty.Count > 0)
			{
				_host.Cue(GameCue.Edge);
				_host.Say("В попытке не хватает цифр: пустые разряды — " + string.Join(", ", empty) + ".");
				return;
			}
			var bulls = 0;
			var cows = 0;
			// Each position counts once: a bull if it matches in place, otherwise a cow if the
			// digit is anywhere in the secret. Secret 5270, guess 5721: 5 is a bull, 7 and 2 are
			// cows, 1 counts for nothing, giving 1 bull and 2 cows.
			for (var i = 0; i < _len; i++)
			{
				if (_guess[i] == _secret[i])
					bulls++;
				else if (Array.IndexOf(_secret, _guess[i]) >= 0)
					cows++;
			}
			// Copied so that later edits to _guess leave the stored history unchanged.
			var guess = (int[])_guess.Clone();
			_tries.Add((guess, bulls, cows));
			// A full match skips the usual answer; Finish does all the speaking.
			if (bulls == _len) { Finish(); return; }
			_host.Cue(GameCue.New);
			_host.Say(
				"Попытка " + _tries.Count + ": " + Number(guess) + ". " + Answer(bulls, cows) + ". " +
				HintLine() + "Попыток сделано " + _tries.Count + ". Меняйте цифры и жмите Энтер.");
			_host.Status(Status);
		}

		/// <summary>
		/// Zero is spoken as "none"; the first letter is capitalized, and SayHistory lowercases the
		/// whole line again.
		/// </summary>
		private static string Answer(int bulls, int cows)
		{
			var b = bulls == 0 ? "быков нет" : Num(bulls) + " " + Cards.Plural(bulls, "бык", "быка", "быков");
			var c = cows == 0 ? "коров нет" : NumF(cows) + " " + Cards.Plural(cows, "корова", "коровы", "коров");
			return Char.ToUpperInvariant(b[0]) + b[1..] + ", " + c;
		}

		/// <summary>Направление для угадывания по последнему неверному ответу.</summary>
		private string HintLine()
		{
			// Reads the try that Check has just added, so it comments on the current answer; a mix
			// of bulls and cows adds nothing.
			if (_tries.Count == 0) return "";
			var last = _tries[^1];
			var bulls = last.Bulls;
			var cows = last.Cows;
			if (bulls == 0 && cows == 0)
				return "Ни одна цифра не угадана — все они другие. ";
			if (bulls == 0)
				return "Ни одна цифра не на своём месте. ";
			if (cows == 0)
				return "Ни одной лишней цифры — угаданные стоят на своих местах. ";
			return "";
		}

		/// <summary>Подсказка: раскрывает один разряд. Очки за партию из-за этого падают.</summary>
		private void Hint()
		{
			if (_over) { _host.Say("Число уже угадано. Клавиша Н загадает новое."); return; }
			// Overwrites the cell under the cursor with the secret digit without moving the
			// cursor; asking again on the same cell still counts as another hint.
			_guess[_pos] = _secret[_pos];
			_hints++;
			_host.Cue(GameCue.Hint);
			_host.Say(
				"Подсказка: в " + PlaceIn(_pos) + " разряде " + Digit(_secret[_pos]) + ". " +
				"Подсказок за партию " + _hints + ", каждая оставляет меньше очков. " +
				(AllFilled() ? "Все разряды заполнены — жмите Энтер." : "Набирайте остальные разряды."));
			_host.Status(Status);
		}

		private bool AllFilled() => Array.IndexOf(_guess, -1) < 0;

		/// <summary>Повтор попытки: F2.</summary>
		private void SayTry()
		{
			var parts = new List<string>();
			for (var i = 0; i < _len; i++) parts.Add(Digit(_guess[i]));
			var cur = _guess[_pos] < 0 ? "пусто" : Digit(_guess[_pos]);
			_host.Say("Ваша попытка: " + string.Join("-", parts) + ". " +
				"Курсор на " + PlaceIn(_pos) + " разряде: " + cur + ".");
		}

		/// <summary>История попыток с ответами: F3.</summary>
		private void SayHistory()
		{
			// Each line repeats the numbered guess and its answer in the order the tries were
			// made.
			if (_tries.Count == 0) { _host.Say("Попыток ещё не было."); return; }
			var lines = new List<string>();
			for (var i = 0; i < _tries.Count; i++)
			{
				var (guess, bulls, cows) = _tries[i];
				lines.Add("Попытка " + (i + 1) + ": " + Number(guess) + " — " + Answer(bulls, cows).ToLowerInvariant());
			}
			_host.Say("Попыток сделано " + _tries.Count + ". " + string.Join(". ", lines) + ".");
		}

		/// <summary>Счёт партии: F4.</summary>
		private void SayScore() => _host.Say(
			"Партия " + _deals + ". Попыток сделано " + _tries.Count + ", подсказок " + _hints + ". " +
			"Число из " + NumOf(_len) + " цифр, они от " + DigitOf(_low) + " до " + DigitOf(_high) + ". " +
			"Угаданных чисел " + _wins + ".");

		private void Finish()
		{
			_over = true;
			_wins++;
			// Start from 8 minus tries, at least 2, take 2 per hint, and never go below 1. For
			// example, 3 tries with no hints give 5; 7 tries give 2; 6 tries with one hint give 0,
			// raised to 1.
			var points = Math.Max(2, 8 - _tries.Count) - 2 * _hints;
			if (points < 1) points = 1;
			// Always one more than the points.
			var bits = points + 1;
			_host.Cue(GameCue.Fanfare);
			_host.Say(
				"Все " + Num(_len) + " " + Cards.Plural(_len, "бык", "быка", "быков") + "! " +
				"Число угадано: " + Number(_secret) + ". " +
				"Попыток " + _tries.Count + ", подсказок " + _hints + ", очков " + points + ". " +
				"Угаданных чисел " + _wins + ". " +
				"Открылось окно продолжения: Энтер — новое число, Эскейп — выйти в список игр.");
			_host.Status(Status);
			_host.Log("Число " + Number(_secret) + " угадано за " + _tries.Count + " " + Attempts(_tries.Count) + ".");
			_host.AwardPoints(GameId, points, bits, "угаданное число", 1, 0, 0);
			// Yes draws a new number in the same session; no announces leaving and calls Exit.
			_host.AskContinue("Загадать новое число?", again =>
			{
				if (again) NewNumber();
				else { _host.Say("Выходим из быков и коров."); _host.Exit(); }
			});
		}

		/// <summary>
		/// Shift on the side arrows makes the cursor wrap; Space is both "keep the number" for a
		/// pending request and clear.
		/// </summary>
		public void Key(GameKey k)
		{
			switch (k.Code)
			{
				case KeyCode.Left:
					Step(-1, k.Shift);
					break;
				case KeyCode.Right:
					Step(1, k.Shift);
					break;
				case KeyCode.Up:
					Turn(1);
					break;
				case KeyCode.Down:
					Turn(-1);
					break;
				case KeyCode.Enter:
					Check();
					break;
				case KeyCode.Backspace:
					Clear();
					break;
				case KeyCode.Space:
					// Only cancels the request; the cell under the cursor is left untouched.
					if (_askNew) { _askNew = false; _host.Say("Хорошо, число прежнее."); }
					else Clear();
					break;
				case KeyCode.F2:
					SayTry();
					break;
				case KeyCode.F3:
					SayHistory();
					break;
				case KeyCode.F4:
					SayScore();
					break;
				case KeyCode.F5:
					Hint();
					break;
				case KeyCode.F1:
				case KeyCode.Help:
					_host.Say(Help);
					break;
				case KeyCode.Char:
					// Any other character key cancels a pending new-number request, so 'n' pressed
					// twice in a row confirms through AskNew.
					if (k.Ch is 'n' or 'н') { AskNew(); break; }
					_askNew = false;
					// Digit characters go to TypeDigit; any other character is ignored once the
					// pending request has been cancelled.
					if (k.Ch >= '0' && k.Ch <= '9') TypeDigit(k.Ch - '0');
					break;
			}
		}

		/// <summary>
		/// The first press only sets _askNew and asks; a second press, or Enter through Check,
		/// draws the new number. No _over check here, so pressing the letter twice also works after
		/// a win.
		/// </summary>
		private void AskNew()
		{
			if (_askNew) NewNumber();
			else { _askNew = true; _host.Cue(GameCue.Select); _host.Say("Загадать новое число? Энтер — да, Пробел — нет."); }
		}

		public string Status
		{
			get
			{
				// Counts the filled cells and reads the guess with the empty-cell word for each
				// -1.
				var filled = _guess.Count(g => g >= 0);
				var guess = string.Join("-", _guess.Select(Digit));
				return "Заполнено " + filled + " из " + _len + ". Попытка: " + guess + ". " +
					"Попыток сделано " + _tries.Count + ", подсказок " + _hints + ". Угадано " + _wins + ".";
			}
		}

		public string Help => "Быки и коровы. Игра загадала число, все цифры в нём разные. " +
			"Быки — сколько цифр угадано на своём месте, коровы — сколько угадано, но не на своём. " +
			"Стрелка влево-вправо переходит по разрядам, стрелка вверх-вниз меняет цифру разряда, " +
			"а можно просто нажать цифру — она встанет в текущий разряд и курсор пойдёт дальше. " +
			"Энтер проверяет попытку, Пробел стирает цифру разряда, Н загадывает новое число. " +
			"Эф2 — ваша попытка, Эф3 — история попыток с ответами, " +
			"Эф4 — счёт, Эф5 — подсказка (она открывает разряд, но очков за партию оставляет меньше), " +
			"Эф1 — эта справка. Эскейп — выход с подтверждением.";

		/// <summary>
		/// No timed behaviour; state changes only through Key and the continue callback.
		/// </summary>
		public void Tick(double dt) { }

		public void Render(IVisualSurface s, double time)
		{
			s.Clear(0xFF141A16);
			s.Text(s.Width / 2, 12, "Быки и коровы", 0xFFE8F2E9, 22, true, true);
			// Cell width shares the width minus an 80-pixel margin among the cells, capped at 86;
			// Max guards against a zero length. At width 800 and four cells: 720/4 = 180, capped
			// to 86, height 112, row width 4·86 + 3·10 = 374, so x0 = 213.
			var cell = Math.Min((s.Width - 80) / Math.Max(1, _len), 86.0);
			var height = Math.Round(cell * 1.3);
			var gap = 10.0;
			var cells = _len * cell + (_len - 1) * gap;
			var x0 = (s.Width - cells) / 2;
			var top = 70.0;
			for (var i = 0; i < _len; i++)
			{
				var x = x0 + (cell + gap) * i;
				var cur = i == _pos;
				// The cursor cell gets a highlight color and a border of 3 instead of 1.
				s.Rect(x, top, cell, height, 0xFFF2EDE0, cur ? 0xFFFFE082 : 0xFF39493F, cur ? 3 : 1);
				// An empty cell shows a dot instead of a digit.
				s.Text(x + cell / 2, top + height * 0.30, _guess[i] < 0 ? "·" : _guess[i].ToString(), 0xFF1F2A33, height * 0.42, true, true);
			}
			var y = top + height + 30;
			s.Text(s.Width / 2, y, "Попытки", 0xFFB9C9BB, 16, true, true);
			// History rows go below the heading, 24 pixels apart, one per try.
			for (var i = 0; i < _tries.Count; i++)
			{
				var (guess, bulls, cows) = _tries[i];
				var line = (i + 1) + ". " + Number(guess) + " — быков " + bulls + ", коров " + cows;
				s.Text(s.Width / 2, y + 26 + i * 24, line, 0xFF9FB0A2, 15, true);
			}
			s.Text(s.Width / 2, s.Height - 18, Status, 0xFFB9C9BB, 13, true);
		}

		/// <summary>
		/// The session holds nothing that needs releasing.
		/// </summary>
		public void Dispose() { }
	}
}
