/*
 * Runs a two-to-four seat city-building dice game inside a host. The module side publishes the
 * info card, options and key actions and creates a Session, which keeps all table state in
 * per-seat arrays indexed by seat. A turn runs BeginTurn → Roll → AfterRoll (optional port bonus)
 * → NextAfterPort (optional radio-tower reroll) → Income → build step (human keys or BotBuy) →
 * EndTurn, which passes the seat and calls BeginTurn again until Won leads to Finish. Human input
 * enters through Key, which routes by the current Stage. Speech goes through the host, to one
 * listener offline and to specific seats online, and the Ru helper spells numbers and coin phrases
 * in Russian.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ralterix.Shared;
namespace Ralterix.Games.MachiKoro; public sealed class MachiKoroGame : IGameModule { public const string GameId = "machikoro";
/// <summary>
/// Key put into each player's built set at Start when any expansion is on. It never appears in
/// Landmarks, so code that counts or lists built landmarks either filters it out or subtracts one.
/// </summary>
const string CityHall = "city";
/// <summary>
/// Static description handed to the host through Info; its player limits of two to four match the
/// clamp Start applies to the online player count.
/// </summary>
public static readonly GameInfo InfoCard = new()
{
Id = GameId,
Title = "Мачи Коро",
Author = "Игротека",
Summary = "Город из заведений и достопримечательностей: бросок кубика приносит доход с пекарен, кафе и шахт, а монеты уходят на вокзал, торговый центр и аэропорт. Кто отстроит город первым, тот и выиграл.",
MinPlayers = 2,
MaxPlayers = 4,
Genres = ["карты", "кубики", "экономика"],
HasBot = true,
HotSeatAllowed = false,
Online = true,
Version = "0.3",
Rules = "Мачи Коро — игра про город. У каждого игрока заведения и достопримечательности: вокзал, торговый центр, парк развлечений и радиовышка. В начале партии у вас пшеничное поле, пекарня и три монеты. Ход состоит из двух дел: бросок кубика и одна постройка. Бросили кубик — сработали все заведения, у которых выпало их число. Синие заведения приносят монеты из банка в любой ход, зелёные — только в свой, красные забирают монеты у того, кто бросил кубики, а фиолетовые обирают сразу всех. Потом можно построить одну постройку — заведение с рынка или достопримечательность. Достопримечательности дают новые возможности: вокзал разрешает бросать два кубика, торговый центр добавляет монету к каждой выплате ваших заведений с кофе и хлебом, парк развлечений даёт лишний ход за дубль, а радиовышка — перебросить кубики. Побеждает тот, кто первым построит все свои достопримечательности. В наборе «база и Порт» достопримечательностей больше — добавляются ратуша, порт и аэропорт, — и на рынке появляются новые заведения: цветник, склад продовольствия, суши-бар и налоговая инспекция. Набор «база и Миллионерский квартал» добавляет ратушу, биржу (заведения стоят на монету дешевле) и стражу (чужое заведение берёт у вас на монету меньше), а на рынке — ресторан, гостиницу, кинотеатр и винный погреб. Можно взять оба дополнения сразу: тогда строить восемь достопримечательностей. Третий набор — «база и Праздник»: к ратуше добавляются ярмарка (если в этот ход вы что-то построили, банк даёт две монеты) и праздничная площадь (выпал дубль — банк платит три монеты), а на рынке — карусель, тир, блинная и фейерверк. В наборе «весь стол» играют все три дополнения, и достопримечательностей тогда десять. Рынок бывает двух видов: весь рынок — на столе лежат все заведения набора, и витрина — десять ячеек, разложенных из перемешанной колоды.",
RulesForSighted = "МАЧИ КОРО\n\nЧто в игре\nУ каждого игрока город: заведения на четыре цвета и четыре достопримечательности. В начале партии у всех пшеничное поле, пекарня и три монеты. Заведения покупаются с рынка, достопримечательности лежат у игрока непостроенными до тех пор, пока за них не заплатят.\n\nХод\nАктивный игрок бросает кубик. Дальше срабатывают все заведения, у которых выпало их число: синие приносят монеты из банка в любой ход, зелёные — только в свой, красные забирают монеты у бросившего, фиолетовые обирают всех остальных. Затем игрок может построить одну постройку — заведение с рынка или достопримечательность.\n\nЦвета заведений\nСиние — доход из банка в любой ход, в том числе в чужой. Зелёные — доход только в свой ход. Красные — берут монеты у того, кто бросил кубики, то есть работают в чужой ход. Фиолетовые — крупные предприятия, работают только в свой ход и забирают монеты у других игроков.\n\nДостопримечательности\nВокзал разрешает бросать два кубика вместо одного. Торговый центр добавляет монету к каждой выплате ваших заведений с кофе и хлебом. Парк развлечений даёт лишний ход, если выпал дубль. Радиовышка позволяет один раз за ход перебросить кубики. В наборе с дополнением добавляются ратуша (стоит с самого начала и даёт монету, если перед стройкой у вас пусто), порт (прибавляет два к результату, если выпало десять или больше) и аэропорт (десять монет, если в этот ход вы ничего не построили).\n\nНабор «Миллионерский квартал»\nВторое дополнение: к ратуше добавляются биржа и стража. Биржа удешевляет постройки на монету, стража уменьшает на монету любой грабёж у вас. На рынке четыре новых заведения: ресторан (красный, на пятёрке берёт три монеты), гостиница (зелёная, на восьмёрке платит по две монеты за каждую вашу построенную достопримечательность), кинотеатр (фиолетовый, на одиннадцати собирает по три монеты со всех) и винный погреб (синий, на двенадцати даёт пятнадцать монет из банка). Оба дополнения можно включить вместе.\n\nНабор «Праздник»\nТретье дополнение: к ратуше добавляются ярмарка (если в этот ход вы что-то построили, банк даёт две монеты) и праздничная площадь (выпал дубль — банк платит три монеты). На рынке четыре новых заведения: карусель (синяя, на семёрке приносит две монеты), тир (зелёный, на пятёрке и шестёрке платит по монете за каждое выпавшее очко), блинная (красная, на четвёрке забирает две монеты у того, кто бросил) и фейерверк (фиолетовый, на девятке собирает по две монеты со всех). Любые дополнения можно включать вместе — всего восемь сочетаний.\n\nРынок\nРынок бывает двух видов. «Весь рынок» — на столе лежат все заведения набора, каждого вида по шесть штук. «Витрина» — заведения перемешиваются в колоду и раскладываются в десять ячеек: первая карта занимает ячейку, карта того же вида ложится в стопку к ней, а новый вид занимает следующую свободную ячейку. Как только ячейка освободилась, из колоды тянется новая карта — повтор ложится в стопку к таким же, новый вид занимает пустую ячейку. Пока колода не опустеет, ячеек всегда десять, а какие заведения в них попали — дело случая: чего-то окажется много, а чего-то не будет вовсе.\n\nКонец партии\nПобеждает тот, кто первым построит все свои достопримечательности: четыре в базовом наборе, шесть в каждом дополнении, восемь из двух дополнений и десять, если взяты все три.\n\nУправление\nЭнтер — бросить кубик или построить выбранное. Клавиша Тэ — бросок двумя кубиками (нужен вокзал), она же прибавляет два по порту. Стрелки влево и вправо листают рынок, клавиша Кэ переводит к рынку, Дэ — к достопримечательностям, Пэ заканчивает ход. Эф2 повторяет бросок, Эф3 читает ваш город, Эф4 — весь рынок, Эф5 — счёт партии, Эф7 — подсказка."
};
 public string Id => GameId;
 public GameInfo Info => InfoCard;
 /// <summary>
 /// Each call creates an independent Session bound to the given host; only the static tables (Deck,
 /// Landmarks, CardWords) are shared between sessions.
 /// </summary>
 public IGameSession CreateSession(IGameHost host) => new Session(host);
 /// <summary>
 /// Start reads the set option's index as a bit mask: bit 1 turns on the harbor expansion, bit 2
 /// the millionaire quarter, bit 4 the festival, so index 5 means harbor plus festival. The order
 /// of the Values list must stay aligned with that mask. The players index 0–2 becomes two to four
 /// seats offline.
 /// </summary>
 public IReadOnlyList<GameOption> Options { get; } =
 [
 new GameOption { Key = "set", Title = "Набор",
 Values = ["базовая", "база и Порт", "база и Миллионерский квартал",
 "база, Порт и Квартал", "база и Праздник", "база, Порт и Праздник",
 "база, Квартал и Праздник", "весь стол: Порт, Квартал и Праздник"], Default = 0,
 Note = "Базовый набор — четыре достопримечательности. " +
 "Набор «база и Порт» добавляет ратушу, порт и аэропорт " +
 "и четыре новых заведения: цветник, склад продовольствия, суши-бар и " +
 "налоговую инспекцию. Набор «база и Миллионерский квартал» добавляет " +
 "ратушу, биржу и стражу и четыре дорогих заведения: ресторан, гостиницу, " +
 "кинотеатр и винный погреб. Набор «база и Праздник» добавляет ратушу, " +
 "ярмарку и праздничную площадь и четыре заведения праздника: карусель, тир, " +
 "блинную и фейерверк. Дополнения включаются в любых сочетаниях — всего " +
 "восемь наборов. Победа в одном дополнении — шесть построенных " +
 "достопримечательностей, в двух — восемь, в трёх — десять."},
 new GameOption { Key = "market", Title = "Рынок",
 Values = ["весь рынок", "витрина из десяти"], Default = 0,
 Note = "Весь рынок — на столе лежат все заведения набора, каждого вида по шесть " +
 "штук: чего захотел, то и построил, было бы на что. Витрина — заведения " +
 "перемешиваются в колоду и раскладываются в десять ячеек. Одинаковые карты " +
 "ложатся в стопку к таким же, новый вид занимает свободную ячейку. Стопку " +
 "разобрали — на освободившуюся ячейку тянется новая карта из колоды. Так ячеек " +
 "всегда десять, но какие заведения в них попали — дело случая: чего-то окажется " +
 "вдоволь, а чего-то на столе не будет вовсе."},
 new GameOption { Key = "players", Title = "Сколько играют",
 Values = ["вдвоём", "втроём", "вчетвером"], Default = 0,
 Note = "Свободные места занимают компьютеры. Чем больше игроков, тем чаще " +
 "срабатывают чужие кафе и закусочные."}
 ];
/// <summary>
/// Letter actions list the Latin key; the stage handlers also accept the Cyrillic letter on the
/// same physical key of the Russian layout (t/е, r/к, k/л, d/в, p/з). The F-key actions are
/// answered by Key in any stage.
/// </summary>
public IReadOnlyList<GameAction> Actions { get; } =
 [
GameAction.Letter("market", "Рынок", 'k',
    "Переводит курсор на рынок: стрелки листают заведения, Энтер строит выбранное."),
GameAction.Letter("landmarks", "Достопримечательности", 'd',
    "Переводит курсор на достопримечательности: видно, какие уже построены, а какие ещё ждут своей очереди."),
GameAction.Letter("skip", "Закончить ход", 'p',
    "Отказывается от постройки и передаёт ход следующему игроку."),
GameAction.Letter("reroll", "Перебросить кубики", 'r',
    "Работает с построенной радиовышкой: кубики бросаются заново, но только раз за ход."),
GameAction.Letter("twodice", "Бросок двумя кубиками", 't',
    "Бросает два кубика — для этого нужен вокзал. По порту эта же клавиша прибавляет два к уже выпавшему."),
GameAction.Special("roll", "Что выпало", KeyCode.F2),
GameAction.Special("city", "Мой город", KeyCode.F3),
GameAction.Special("list", "Весь рынок", KeyCode.F4),
GameAction.Special("score", "Счёт партии", KeyCode.F5),
GameAction.Special("hint", "Подсказка", KeyCode.F7)
];
 /// <summary>
 /// Color decides when a card fires during Income: blue for any seat, green for the roller only,
 /// red for others against the roller, purple for the roller against others. Effect decides how
 /// AmountOf or Big turns the card's Amount into coins.
 /// </summary>
 enum Color { Blue, Green, Red, Purple }; enum Effect { Income, PerCard, PerDice, PerLandmark, Steal, StealAll, StealOne, TaxHalf }
 /// <summary>
 /// Tags say what a card is and PerTags what a PerCard effect counts: such a card pays Amount for
 /// each card in its owner's city whose Tags share any of its PerTags. Set 0 is base, 1 harbor, 2
 /// quarter, 3 festival, as InSet reads it. The tags стол and хлеб also drive the mall bonus, so
 /// the cheese dairy, tagged хлеб, gets it too.
 /// </summary>
 sealed record CardDef(string Key, string Title, Color Color, int[] Rolls, int Cost, Effect Effect, int Amount,
 string[]? Tags = null, string[]? PerTags = null, string PerPhrase = "", int Set = 0)
 { public string[] Has => Tags ?? []; public string[] Counts => PerTags ?? []; public string EffectText => Effect switch
 { Effect.Income => $"приносит {Ru.AccCoins(Amount)} из банка",
   Effect.PerDice => "приносит по монете за каждое выпавшее очко",
   Effect.PerCard => $"приносит {Ru.AccCoins(Amount)} {PerPhrase}",
   Effect.PerLandmark => $"приносит {Ru.AccCoins(Amount)} {PerPhrase}",
   Effect.Steal => $"забирает {Ru.AccCoins(Amount)} у того, кто бросил кубики",
   Effect.StealAll => $"забирает {Ru.AccCoins(Amount)} у каждого игрока",
   Effect.StealOne => $"забирает {Ru.AccCoins(Amount)} у самого богатого игрока",
   _ => "забирает половину монет у каждого игрока, у кого их десять или больше"}; }
 /// <summary>
 /// Set uses the same numbering as CardDef; landmarks are bought from the player's own list and are
 /// not part of the market stock.
 /// </summary>
 sealed record LandDef(string Key, string Title, int Cost, string Text, int Set = 0);
 /// <summary>
 /// Cards are referred to everywhere by their index in this array: cities store indices, _stock and
 /// _pile are indexed by it, and lists sort by it. Start hands every player indices 0 and 2, so the
 /// wheat field and bakery must stay in those positions; reordering or inserting entries shifts
 /// every stored index.
 /// </summary>
 static readonly CardDef[] Deck =
 [
 new("wheat", "Пшеничное поле", Color.Blue, [1], 1, Effect.Income, 1, ["поле"]),
 new("ranch", "Ферма", Color.Blue, [2], 1, Effect.Income, 1, ["скот"]),
 new("bakery", "Пекарня", Color.Green, [2, 3], 1, Effect.Income, 1, ["хлеб"]),
 new("cafe", "Кафе", Color.Red, [3], 2, Effect.Steal, 1, ["стол", "красное"]),
 new("store", "Универсам", Color.Green, [4], 2, Effect.Income, 3, []),
 new("flower", "Цветник", Color.Blue, [4], 2, Effect.Income, 1, ["цветник"], Set: 1),
 new("pancake", "Блинная", Color.Red, [4], 4, Effect.Steal, 2, ["стол", "красное"], Set: 3),
 new("forest", "Лес", Color.Blue, [5], 3, Effect.Income, 1, ["дерево"]),
 new("restaurant", "Ресторан", Color.Red, [5], 5, Effect.Steal, 3, ["стол", "красное"], Set: 2),
 new("shooting", "Тир", Color.Green, [5, 6], 7, Effect.PerDice, 1, [], Set: 3),
 new("stadium", "Стадион", Color.Purple, [6], 6, Effect.StealAll, 2),
 new("tv", "Телестудия", Color.Purple, [6], 7, Effect.StealOne, 5),
 new("cheese", "Сыроварня", Color.Green, [7], 5, Effect.PerCard, 3, ["хлеб"], ["скот"], "за каждую свою ферму"),
 new("warehouse", "Склад продовольствия", Color.Green, [7], 5, Effect.PerCard, 2, [], ["красное"], "за каждое своё заведение с кофе", Set: 1),
 new("carousel", "Карусель", Color.Blue, [7], 4, Effect.Income, 2, [], Set: 3),
 new("furniture", "Мебельная фабрика", Color.Green, [8], 3, Effect.PerCard, 3, [], ["дерево"], "за каждый свой лес и шахту"),
 new("hotel", "Гостиница", Color.Green, [8], 9, Effect.PerLandmark, 2, [], [], "за каждую свою достопримечательность", Set: 2),
 new("mine", "Шахта", Color.Blue, [9], 6, Effect.Income, 5, ["дерево"]),
 new("diner", "Закусочная", Color.Red, [9, 10], 3, Effect.Steal, 2, ["стол", "красное"]),
 new("fireworks", "Фейерверк", Color.Purple, [9], 7, Effect.StealAll, 2, [], Set: 3),
 new("orchard", "Яблоневый сад", Color.Blue, [10], 3, Effect.Income, 3, ["сад"]),
 new("tax", "Налоговая инспекция", Color.Purple, [10], 4, Effect.TaxHalf, 0, Set: 1),
 new("market", "Рынок", Color.Green, [11, 12], 2, Effect.PerCard, 2, [], ["сад", "поле"],
 "за каждый свой яблоневый сад и пшеничное поле"),
 new("cinema", "Кинотеатр", Color.Purple, [11], 9, Effect.StealAll, 3, Set: 2),
 new("wine", "Винный погреб", Color.Blue, [12], 7, Effect.Income, 15, ["вино"], Set: 2),
 new("sushi", "Суши-бар", Color.Red, [1], 2, Effect.Steal, 3, ["стол", "красное"], Set: 1)
 ];
 /// <summary>
 /// SetOf keeps this array's order, and BotBuy takes the first affordable unbuilt entry in that
 /// order rather than the cheapest. SetOf keeps four base landmarks plus two per expansion, so 4,
 /// 6, 8 or 10 must be built.
 /// </summary>
 static readonly LandDef[] Landmarks =
 [
 new("station", "Вокзал", 4, "можно бросать два кубика вместо одного"),
 new("mall", "Торговый центр", 10, "каждое ваше заведение с кофе или хлебом приносит на монету больше"),
 new("park", "Парк развлечений", 16, "выпал дубль — играете ещё раз"),
 new("tower", "Радиовышка", 22, "один раз за ход можно перебросить кубики"),
 new("harbor", "Порт", 2, "если на кубиках десять или больше, можно прибавить два к результату", 1),
 new("airport", "Аэропорт", 30, "если в этот ход вы ничего не построили, возьмите десять монет", 1),
 new("exchange", "Биржа", 14, "каждое заведение обходится вам на монету дешевле, но не меньше одной", 2),
 new("watch", "Стража", 18, "чужое заведение забирает у вас на монету меньше, но не меньше нуля", 2),
 new("fair", "Ярмарка", 12, "если в этот ход вы что-то построили, банк даёт две монеты", 3),
 new("square", "Праздничная площадь", 20, "выпал дубль — банк платит три монеты", 3)
 ];
 /// <summary>
 /// Holds one match. Per-seat arrays (_coins, _city, _built) are sized to _n in Start and indexed
 /// by seat, with _turn the seat to move. The _harbor, _million and _fest flags gate expansion
 /// cards and landmarks, and _stage selects the handler Key routes to.
 /// </summary>
 sealed class Session : IGameSession, ITurnGame
 { IGameHost _host; int[] _coins; List<int>[] _city; HashSet<string>[] _built; int _set; bool _harbor; bool _million;
 bool _fest; bool _vitrine; int _n; int _turn; Stage _stage; bool _over;
 /// <summary>
 /// Last roll: _die2 is zero for a single die and _total is the sum, plus two after a port bonus.
 /// _diceCount is 0 until the turn's first roll, which SayRoll and Render use to tell that nothing
 /// has been rolled yet.
 /// </summary>
 int _die1; int _die2; int _total; int _diceCount; bool _doubles;
 /// <summary>
 /// Per-turn flags reset by BeginTurn. _extraTurns counts consecutive park bonus turns and is
 /// cleared by Income once a roll grants none; _bonusTurn tells EndTurn to keep the same seat.
 /// </summary>
 bool _usedPort; bool _usedTower; bool _builtThisTurn; int _extraTurns; bool _bonusTurn;
 /// <summary>
 /// True with any expansion on; in that case every player starts with CityHall already in _built.
 /// </summary>
 bool HasCityHall => _harbor || _million || _fest;
 /// <summary>
 /// _cursor is the position inside the current build section and _section the section number (see
 /// SectionCount). _stock holds remaining copies per Deck index for the full market, starting at
 /// CopiesInStack each.
 /// </summary>
 int _cursor; int _section; int[] _stock;
 const int CopiesInStack = 6;
 /// <summary>
 /// _pile counts, per Deck index, cards lying face up in the showcase; a kind with a nonzero count
 /// takes one slot however many copies it holds. _draw is the shuffled remaining deck, consumed
 /// from the front by Deal.
 /// </summary>
 int[] _pile; readonly List<int> _draw;
 /// <summary>
 /// Number of showcase slots. The same constant of ten also serves as the port threshold, the
 /// tax-office threshold and the airport payout.
 /// </summary>
 const int Slots = 10;
 /// <summary>
 /// When non-empty, Die returns these values in turn instead of random ones.
 /// </summary>
 int[] _forced;
readonly Random _rng;
/// <summary>
/// _starts counts online restarts so NewGame can rotate the first player; _rollsUsed is the running
/// position in _forced.
/// </summary>
bool _online; int _starts; int _rollsUsed;
const int MyCity = 0; const int LandSection = 1; const int MarketSection = 2; const int FirstRival = 3;
 /// <summary>
 /// Arrays start empty so Key can tell from _coins.Length that Start has not run yet.
 /// </summary>
 public Session(IGameHost host) { _host = host; _coins = []; _city = []; _built = []; _stock = []; _pile = []; _draw = []; _forced = []; _rng = new Random(); }
/// <summary>
/// Reports -1 once the match is over, so the host sees no seat to move.
/// </summary>
public int TurnSeat => _over ? -1 : _turn;
/// <summary>
/// Online every seat is human and no bot plays; offline only seat 0 is human, and the other seats
/// run BotTurn.
/// </summary>
bool Human(int seat) => _online || seat == 0;
/// <summary>
/// Seat whose key press or query is being handled: online the host's current seat clamped into
/// 0.._n-1, offline always 0. Queries answer to this seat, while turn prompts go to _turn.
/// </summary>
int AskSeat => _online ? Math.Clamp(_host.Seat, 0, Math.Max(0, _n - 1)) : 0;
/// <summary>
/// Online the text goes only to the seat on turn; offline the single listener hears it. ToAsk does
/// the same for AskSeat.
/// </summary>
void ToTurn(string text) { if (_online) _host.SayTo(_turn, text, true); else _host.Say(text); }
void ToAsk(string text) { if (_online) _host.SayTo(AskSeat, text, true); else _host.Say(text); }
 /// <summary>
 /// Reads options, builds per-seat state and the market, announces the match and starts the first
 /// turn. It does not reset _turn, _over or the bonus counters; NewGame resets those before calling
 /// it again.
 /// </summary>
 public void Start()
 { var s = _host.Setup; _set = Math.Clamp(s.Get("set", 0), 0, 7);
  // Set index as bit mask: index 3 has bits 1 and 2, giving harbor and quarter, and every index
  // from 4 up carries the festival bit.
  _harbor = _set is 1 or 3 or 5 or 7; _million = _set is 2 or 3 or 6 or 7;
  _fest = _set >= 4; _vitrine = s.Get("market", 0) == 1;
    // Online the seat count follows the host's player list, clamped to 2–4; offline the players
    // option 0–2 gives two to four seats.
    _online = s.IsOnline; _n = _online ? Math.Clamp(_host.Players.Count, 2, 4) : 2 + Math.Clamp(s.Get("players", 0), 0, 2);
     // Each city starts with Deck indices 0 and 2 (wheat field and bakery) and three coins.
     _coins = new int[_n]; _city = new List<int>[_n]; for (int p = 0; p < _n; p++) { _city[p] = new List<int> { 0, 2 }; _coins[p] = 3; }
     _built = new HashSet<string>[_n];
     for (int p = 0; p < _n; p++) { _built[p] = [];
       if (HasCityHall) _built[p].Add(CityHall); }
    // Every Deck index gets six copies, including cards outside the set; MarketList hides those
    // through InSet. Clearing _marketCache makes the list rebuild for the new state.
    _stock = new int[Deck.Length]; for (int i = 0; i < _stock.Length; i++) _stock[i] = CopiesInStack; _marketCache = null;
    _pile = new int[Deck.Length]; _draw.Clear();
    // Showcase mode builds a draw pile of six copies of each in-set card, shuffles it and deals
    // the first slots; _pile was just reset to zeros, so all slots start empty.
    if (_vitrine)
    { for (int c = 0; c < Deck.Length; c++)
        {
             if (!InSet(Deck[c])) continue;
              for (int copy = 0; copy < CopiesInStack; copy++) _draw.Add(c);
               }
         // Fisher–Yates shuffle: each position i, walking from the end, swaps with a random j in
         // 0..i.
         for (int i = _draw.Count - 1; i > 0; i--) { int j = _rng.Next(i + 1); (_draw[i], _draw[j]) = (_draw[j], _draw[i]); }
         Deal(); }
    _host.Say("Мачи Коро. Играют " + Ru.Count(_n) + ". У каждого пшеничное поле, "
             + "пекарня и три монеты. Ход: бросок кубика, доход с заведений и одна "
              + "постройка. Побеждает тот, кто первым построит все свои "
+ "достопримечательности — их " + Ru.Num(LandCount) + ".");
     var extras = new List<string>();
     if (_harbor) extras.Add("Порт");
     if (_million) extras.Add("Миллионерский квартал");
     if (_fest) extras.Add("Праздник");
     if (extras.Count > 0) _host.Say("В наборе: база, " + string.Join(", ", extras) + ".");
     if (_vitrine) _host.Say("Рынок витриной: заведения перемешаны и разложены в десять ячеек. "
         + "Дубли легли в стопку к таким же, а чего не досталось — того на витрине и нет: смотрите, "
         + "что выпало. Стопку разобрали — на её место придёт новая карта из колоды.");
        if (_online) _host.Say("Партия по сети. За столом: " + string.Join(", ", _host.Players)
              + ". Города лежат открыто: чужой город можно прослушать, а монеты "
 + "считаются вслух.");
     _host.Log("Новая партия в Мачи Коро.");
     BeginTurn(); }
/// <summary>
/// Online the first player rotates each new match: with three seats, _starts going 1, 2, 3 gives
/// first seats 1, 2, 0. Offline seat 0 always starts. Clearing _extraTurns and _bonusTurn keeps a
/// park bonus from carrying into the new match.
/// </summary>
void NewGame() { _over = false; _turn = _online && _n > 0 ? ++_starts % _n : 0; _extraTurns = 0; _bonusTurn = false; Start(); }
 /// <summary>
 /// Number of landmarks needed to win; city hall is not in Landmarks and so is not counted.
 /// </summary>
 int LandCount => SetOf().Count();
 IEnumerable<LandDef> SetOf() => Landmarks.Where(l =>
    l.Set == 0 || (l.Set == 1 && _harbor) || (l.Set == 2 && _million) || (l.Set == 3 && _fest));
 bool InSet(CardDef c) => c.Set == 0 || (c.Set == 1 && _harbor) || (c.Set == 2 && _million) || (c.Set == 3 && _fest);
             /// <summary>
             /// Starts a turn for _turn: resets the dice and once-per-turn flags, then either lets
             /// a bot play the whole turn at once through BotTurn, or sets the Roll stage and
             /// prompts the human. Returns at once if the match is over.
             /// </summary>
             void BeginTurn() { if (_over) return; _stage = Stage.Roll;
             _builtThisTurn = false; _usedPort = false; _usedTower = false;
             _doubles = false; _total = _die1 = _die2 = _diceCount = 0; _cursor = 0;
              if (!Human(_turn)) { BotTurn(); return; }
              if (_online) { _host.CueTo(_turn, GameCue.CorrectStep); _host.Say("Ходит " + Name(_turn) + ".", true); }
               else _host.Cue(GameCue.CorrectStep);
              ToTurn("Ваш ход. У вас " + Ru.Coins(_coins[_turn]) + ". "
                  + (Has(_turn, "station") ? "Бросить один кубик — Энтер, два кубика — Тэ."
                  : "Бросить кубик — Энтер."));
               _host.Status(Status); }
 /// <summary>
 /// Rolls one or two dice and hands the result to AfterRoll. Doubles need two dice, so a single die
 /// never triggers park or square. Example: 4 and 4 gives total 8 and doubles.
 /// </summary>
 void Roll(bool two) { _diceCount = two ? 2 : 1; _die1 = Die(); _die2 = two ? Die() : 0;
          _total = _die1 + _die2; _doubles = two && _die1 == _die2; _host.Cue(GameCue.OpenList);
          _host.Say(two ? $"{Rolls(_turn)} два кубика: {Ru.Num(_die1)} и {Ru.Num(_die2)} — "
          + $"всего {Ru.Num(_total)}." + (_doubles ? " Дубль!" : "")
           : Rolls(_turn) + " кубик: " + Ru.Num(_total) + ".");
            AfterRoll(); }
  /// <summary>
  /// Without forced values, Random.Next(1, 7) yields 1 to 6. Forced values cycle by _rollsUsed and
  /// are clamped to 1..6, so a forced 9 reads as 6.
  /// </summary>
  int Die() { if (_forced.Length == 0) return _rng.Next(1, 7);
    int value = _forced[_rollsUsed % _forced.Length]; _rollsUsed++;
    return Math.Clamp(value, 1, 6); }
/// <summary>
/// The port check comes before the tower check and needs a total of ten or more, which only two
/// dice reach. _usedPort is set only when the port is offered, so a reroll can still get it if the
/// first roll did not. Bots always take the +2; a human is asked in the Port stage and answers
/// through PortKey.
/// </summary>
void AfterRoll() { if (_harbor && Has(_turn, "harbor") && !_usedPort && _total >= Slots) { _usedPort = true;
          if (!Human(_turn)) AddPort(_turn);
          else { _stage = Stage.Port; ToTurn($"Порт: на кубиках {Ru.Num(_total)}. Энтер — оставить как есть, "
              + $"Тэ — прибавить два и получить {Ru.Num(_total + 2)}."); _host.Status(Status); } }
          else NextAfterPort(); }
/// <summary>
/// Radio-tower offer, once per turn. A bot rerolls only on a total of 5 or less and otherwise keeps
/// the roll; a human gets the Reroll stage, and RerollKey continues with Reroll or Income. Without
/// a tower, or once it is used, income is paid at once.
/// </summary>
void NextAfterPort() { if (Has(_turn, "tower") && !_usedTower)
         { if (!Human(_turn) && _total <= 5) { _usedTower = true; Reroll(); return; }
         if (!Human(_turn)) _usedTower = true; else { _usedTower = true; _stage = Stage.Reroll;
         ToTurn("Радиовышка: можно перебросить кубики один раз. Перебросить — Эр, оставить — Энтер.");
         _host.Status(Status); return; } }
         Income(); }
/// <summary>
/// Adds two to the current total, so a 10 becomes 12; the tower check still follows.
/// </summary>
void AddPort(int seat) { _total += 2; _host.Say(Adds(seat) + " по порту два — получается " + Ru.Num(_total) + ".");
          NextAfterPort(); }
/// <summary>
/// Rolls again with the same number of dice. Because _usedTower is set, the new roll goes through
/// AfterRoll to Income without another tower offer; the port is offered only if it was not already
/// used this turn.
/// </summary>
void Reroll() { _usedTower = true; _host.Say(Rerolls(_turn) + " кубики."); Roll(_diceCount == 2); }
 /// <summary>
 /// Pays out in fixed order: first the red cards of the other seats, in seat order from the one
 /// after the roller, so the roller pays them before earning anything; then blue and green income
 /// for every seat starting with the roller; then the roller's purple cards; then the square and
 /// park bonuses. The build step follows: BeginBuild for a human, BotBuy and EndTurn for a bot.
 /// </summary>
 void Income() { if (_n == 0) return;
           for (int k = 1; k < _n; k++) { int seat = (_turn + k) % _n; foreach (CardDef c in CardsOf(seat))
                if (c.Color == Color.Red && Fires(c) && Works(seat, c)) Steal(seat, c); }
           for (int i = 0; i < _n; i++) EarnAll((_turn + i) % _n);
           foreach (CardDef c in CardsOf(_turn)) if (c.Color == Color.Purple && Fires(c) && Works(_turn, c)) Big(_turn, c);
           if (_fest && _doubles && Has(_turn, "square")) { _coins[_turn] += 3;
             _host.Say($"{Doubles(_turn)} — праздничная площадь платит три монеты. "
             + $"Теперь у {Gen(_turn)} {Ru.Coins(_coins[_turn])}."); }
         // Park doubles grant at most three extra turns in a row: _extraTurns rises with each one,
         // and any roll that grants none, including a fourth double, resets it to zero.
         if (_doubles && Has(_turn, "park") && _extraTurns < 3)
           { _host.Say(Doubles(_turn) + " — парк развлечений даёт ещё один ход."); _extraTurns++;
              _bonusTurn = true;
              if (Human(_turn)) BeginBuild(); else { BotBuy(); EndTurn(); } }
          else { _extraTurns = 0; if (Human(_turn)) BeginBuild(); else { BotBuy(); EndTurn(); } } }
 /// <summary>
 /// A card fires when the final total, after any port bonus, is one of its Rolls.
 /// </summary>
 bool Fires(CardDef c) => c.Rolls.Contains(_total);
 /// <summary>
 /// The sushi bar earns only for an owner who has built the harbor; every other card works without
 /// that condition.
 /// </summary>
 bool Works(int seat, CardDef c) => c.Key != "sushi" || Has(seat, "harbor");
 /// <summary>
 /// Coins one copy of a card pays its owner. PerCard multiplies by matching cards in the city: a
 /// cheese dairy with two farms gives 3×2=6. PerDice multiplies by the total, so the shooting
 /// gallery on a 6 gives 6. PerLandmark counts built landmarks without city hall. The mall then
 /// adds one when it covers the card, so a bakery pays 2.
 /// </summary>
 int AmountOf(int seat, CardDef c) { int amount = c.Effect switch
         { Effect.PerCard => c.Amount * _city[seat].Count(i => CountsFor(Deck[i], c)),
           Effect.PerDice => c.Amount * _total,
           Effect.PerLandmark => c.Amount * BuiltLandmarks(seat),
           Effect.StealAll => c.Amount * (_n - 1),
           _ => c.Amount };
          return amount + (MallCovers(seat, c) ? 1 : 0); }
 int BuiltLandmarks(int seat) => _built[seat].Count(k => k != CityHall);
 /// <summary>
 /// The exchange lowers a price by one but never below one: a cost-1 card stays 1, the cost-4
 /// station becomes 3.
 /// </summary>
 int PriceFor(int seat, int cost) => Math.Max(1, cost - (Has(seat, "exchange") ? 1 : 0));
 /// <summary>
 /// The watch cuts each amount taken from its owner by one, never below zero; Steal and Big apply
 /// it before limiting by the victim's coins.
 /// </summary>
 int TakeFrom(int victim, int amount) => Math.Max(0, amount - (Has(victim, "watch") ? 1 : 0));
 bool MallCovers(int seat, CardDef c) => Has(seat, "mall") && (c.Has.Contains("стол") || c.Has.Contains("хлеб"));
 /// <summary>
 /// True when the card carries any tag the owner card counts; a farm, tagged скот, counts for the
 /// cheese dairy.
 /// </summary>
 static bool CountsFor(CardDef card, CardDef owner) => owner.Counts.Any(t => card.Has.Contains(t));
 string CardsWord(int n) => Ru.NumNeut(n) + " " + Cards.Plural(n, "заведение", "заведения", "заведений");
         /// <summary>
         /// Pays one seat its blue cards on any turn and its green cards only when that seat is
         /// rolling. Copies of one card are grouped so they are announced once: two bakeries with
         /// the mall earn (1+1)×2=4. If nothing fires the seat is skipped without speech; otherwise
         /// coins are added and one line lists each group, the counted cards, the landmark count
         /// and a mall note as they apply.
         /// </summary>
         void EarnAll(int seat) {
            var showings = CardsOf(seat).Where(c => Fires(c) && Works(seat, c) && (c.Color == Color.Blue || (c.Color == Color.Green && seat == _turn)))
                 .GroupBy(c => c.Key).Select(g => (card: g.First(), howMany: g.Count())).ToList();
              if (showings.Count == 0) return;
              int total = 0; var items = new List<string>();
              foreach (var (c, how) in showings) { int earned = AmountOf(seat, c) * how; total += earned; items.Add(HowMany(c, how) + " — " + Ru.Coins(earned)); }
              _coins[seat] += total;
               string lead = seat == 0 && !_online ? "Ваш доход" : "У " + Gen(seat) + " доход";
              var notes = new List<string>();
                if (showings.Any(g => g.card.Effect == Effect.PerCard)) notes.Add("Считаем заведения: "
                + string.Join(", ", showings.Where(g => g.card.Effect == Effect.PerCard).Select(g => CardsWord(_city[seat].Count(i => CountsFor(Deck[i], g.card))))) + ".");
              if (showings.Any(g => g.card.Effect == Effect.PerLandmark)) notes.Add("Построено достопримечательностей: " + Ru.Num(BuiltLandmarks(seat)) + ".");
              if (showings.Any(g => MallCovers(seat, g.card))) notes.Add("Торговый центр добавил по монете за такое заведение.");
              string note = notes.Count == 0 ? "" : " " + string.Join(" ", notes);
              _host.Say($"{lead}: {string.Join(", ", items)}.{note} "
              + $"Теперь у {Gen(seat)} {Ru.Coins(_coins[seat])}."); }
 /// <summary>
 /// Number plus noun in the right form from CardWords: the One form for 1, Few for 2–4, Many for 5;
 /// a key missing from CardWords falls back to the lowercased title as a masculine noun. The number
 /// word follows the noun's gender, e.g. feminine одна for 1.
 /// </summary>
 string HowMany(CardDef c, int n) { var w = CardWords.TryGetValue(c.Key, out var k) ? k : new CardWord(c.Title.ToLowerInvariant(), c.Title.ToLowerInvariant(), c.Title.ToLowerInvariant(), Gram.M);
           string num = w.Gender switch { Gram.J => Ru.NumFem(n), Gram.S => Ru.NumNeut(n), _ => Ru.Num(n) };
            return num + " " + Cards.Plural(n, w.One, w.Few, w.Many); }
 /// <summary>
 /// Red card: the owner takes its amount, mall included, cut by the roller's watch and never more
 /// than the roller holds. Example: a diner pays 2, the mall makes 3, the watch makes 2, and a
 /// roller holding 1 coin loses 1. The mall and watch notes are spoken whenever the owner or the
 /// roller has those buildings.
 /// </summary>
 void Steal(int seat, CardDef c) { int taken = Math.Min(TakeFrom(_turn, AmountOf(seat, c)), _coins[_turn]);
          _coins[seat] += taken; _coins[_turn] -= taken;
          _host.Say(taken > 0 ? Fired(seat, c) + ": забирает " + Ru.AccCoins(taken) + " у того, кто бросил кубики."
          + (MallCovers(seat, c) ? " Торговый центр добавил монету." : "")
          + (Has(_turn, "watch") ? " Стража отбила монету." : "")
          + $" Теперь у {Gen(seat)} {Ru.Coins(_coins[seat])}, "
          + $"у {Gen(_turn)} {Ru.Coins(_coins[_turn])}." : Fired(seat, c) + ", но у бросившего кубики пусто — брать нечего."); }
 /// <summary>
 /// Resolves a purple card for the roller, once per owned copy, since Income calls it for each
 /// card. These amounts come straight from Amount, so the mall adds nothing here.
 /// </summary>
 void Big(int seat, CardDef c)
 { switch (c.Effect)
   {
 // Stadium, fireworks and cinema take Amount from each other seat, each take reduced by that
 // seat's watch and capped by its coins.
 case Effect.StealAll: { int got = 0;
        for (int p = 0; p < _n; p++)
        if (p != seat) { int taken = Math.Min(TakeFrom(p, c.Amount), _coins[p]);
             _coins[p] -= taken; got += taken; }
        _coins[seat] += got;
             bool wasWatched = Enumerable.Range(0, _n).Any(p => p != seat && Has(p, "watch"));
             _host.Say(got > 0 ? Fired(seat, c) + ": собирает со всех " + Ru.AccCoins(got) + "."
             + (wasWatched ? " Стража отбила монету." : "")
             + $" Теперь у {Gen(seat)} {Ru.Coins(_coins[seat])}."
             : Fired(seat, c) + ", но у остальных пусто — брать нечего."); break; }
 // Picks the other seat with the most coins; on a tie the lower seat index found first keeps it
 // because the comparison is strict. Then takes up to Amount, reduced by the watch and capped by
 // that seat's coins.
 case Effect.StealOne: { int victim = -1;
             for (int p = 0; p < _n; p++) if (p != seat && (victim < 0 || _coins[p] > _coins[victim])) victim = p;
             int taken = victim < 0 ? 0 : Math.Min(TakeFrom(victim, c.Amount), _coins[victim]);
             if (victim >= 0 && taken > 0) { _coins[victim] -= taken; _coins[seat] += taken; }
             _host.Say(victim >= 0 && taken > 0 ? $"{Fired(seat, c)}: забирает {Ru.AccCoins(taken)} "
             + $"у {Gen(victim)}. Теперь у {Gen(seat)} {Ru.Coins(_coins[seat])}."
             : Fired(seat, c) + ", но брать не у кого."); break; }
         // Tax office: every other seat holding ten or more loses half its coins, rounded down,
         // less one for the watch. Example: 15 coins lose 7, or 6 with the watch; 9 coins lose
         // nothing.
         default: { int total = 0;
              for (int p = 0; p < _n; p++) if (p != seat && _coins[p] >= Slots)
                { int taken = TakeFrom(p, _coins[p] / 2); _coins[p] -= taken; total += taken; }
              _coins[seat] += total;
              _host.Say(total > 0 ? $"{Fired(seat, c)}: забирает половину у богатых — "
              + $"всего {Ru.AccCoins(total)}. "
              + $"Теперь у {Gen(seat)} {Ru.Coins(_coins[seat])}."
              : Fired(seat, c) + ", но ни у кого нет десяти монет."); break; } } }
  /// <summary>
  /// Opens the Build stage with the cursor on the market, section 2. City hall grants one coin only
  /// when the seat has exactly zero after income.
  /// </summary>
  void BeginBuild() { _stage = Stage.Build; _section = 2; _cursor = 0; if (_online) _host.CueTo(_turn, GameCue.PageChanged); else _host.Cue(GameCue.PageChanged);
               if (Has(_turn, CityHall) && _coins[_turn] == 0)
                  { _coins[_turn] = 1;
                       _host.Say(_online ? $"Пусто, а ратуша стоит — банк даёт монету. "
                       + $"Теперь у {Gen(_turn)} {Ru.Coins(_coins[_turn])}."
                       : "Пусто, а ратуша стоит — банк даёт одну монету."); }
               ToTurn("Строительство. У вас " + Ru.Coins(_coins[_turn])
                 + ". Вверх и вниз — разделы: свой город, достопримечательности, "
                  + "рынок и города соперников; влево и вправо — заведения внутри "
                  + "раздела. Энтер — построить, Пэ — закончить ход. " + SectionSpeech());
              _host.Status(Status); }
/// <summary>
/// Deck indices currently buyable, in Deck order: in the showcase each kind with a nonzero pile,
/// otherwise each in-set card with copies left. The cached array must be set to null after any
/// change to _stock, _pile or the set, as Start, Deal and TakeFromMarket do, or stale entries would
/// stay listed.
/// </summary>
int[]? _marketCache; int[] MarketList => _marketCache ??= Deck
 .Select((c, i) => (card: c, index: i))
  .Where(t => _vitrine ? _pile[t.index] > 0 : InSet(t.card) && _stock[t.index] > 0)
   .Select(t => t.index).ToArray();
 static int Number(CardDef c) => Array.IndexOf(Deck, c);
         int Stock(CardDef c) => _vitrine ? (_pile.Length == 0 ? 0 : _pile[Number(c)]) : (_stock.Length == 0 ? 0 : _stock[Number(c)]);
         int Filled() => _pile.Count(n => n > 0);
         /// <summary>
         /// Draws from the front of the shuffled pile until ten kinds are face up or the pile runs
         /// out. A copy of a kind already showing stacks onto its pile without using a slot, so one
         /// Deal can draw many cards: drawing cafe, cafe, mine fills two slots with three cards.
         /// </summary>
         void Deal() { while (_draw.Count > 0 && Filled() < Slots)
                { int c = _draw[0]; _draw.RemoveAt(0); _pile[c]++;
                   if (_pile[c] == 1) _host.Log("На витрину легло: " + Deck[c].Title + "."); }
                 _marketCache = null; }
         /// <summary>
         /// Removes one bought copy. In the showcase, emptying a pile frees its slot, so Deal
         /// refills it from the deck right away.
         /// </summary>
         void TakeFromMarket(int number)
              { if (_vitrine) { _pile[number]--; if (_pile[number] == 0) Deal(); _marketCache = null; }
                else { _stock[number]--; _marketCache = null; } }
              string StockWord(CardDef c) { int left = Stock(c); if (left == 0) return "В стопке таких больше нет.";
                if (!_vitrine) return "В стопке — " + HowMany(c, left) + ".";
                return left == 1 ? "На витрине последняя такая карта." : "На витрине — " + HowMany(c, left) + "."; }
       List<LandDef> LandList => SetOf().ToList();
        bool MarketEmpty => MarketList.Length == 0;
        /// <summary>
        /// Returns Deck[0] when the market is empty, so callers check MarketEmpty first. The clamp
        /// writes back to _cursor, so a cursor past the end of a shrunken list moves to its last
        /// entry.
        /// </summary>
        CardDef CurMarket() { int[] list = MarketList;
                if (list.Length == 0) return Deck[0];
                _cursor = Math.Clamp(_cursor, 0, list.Length - 1);
                return Deck[list[_cursor]]; }
       LandDef CurLand() { List<LandDef> list = LandList; _cursor = Math.Clamp(_cursor, 0, list.Count - 1); return list[_cursor]; }
      /// <summary>
      /// Sections: 0 own city, 1 landmarks, 2 market, then one per rival, so four seats give six
      /// sections.
      /// </summary>
      int SectionCount => 3 + (_n - 1);
      bool OnLandmarks => _section == 1;
       bool OnMarket => _section == 2;
       bool OnCity => _section == 0 || _section >= 3;
      /// <summary>
      /// Rival sections count from the seat after the roller: with four seats and seat 2 on turn,
      /// section 3 shows seat 3 and section 4 shows seat 0.
      /// </summary>
      int CitySeat => _section == 0 ? _turn : (_turn + 1 + _section - 3) % _n;
      List<CardDef> Cities(int seat) => CardsOf(seat).OrderBy(c => Array.IndexOf(Deck, c)).ToList();
      int SectionSize() => OnCity ? Cities(CitySeat).Count : OnLandmarks ? LandList.Count : MarketList.Length;
      string SectionSpeech()
       { if (OnCity) { int seat = CitySeat;
                string lead = seat == _turn ? (_online ? "Город игрока " + Name(seat) : "Ваш город") : "Город игрока " + Name(seat);
                var mine = Cities(seat);
                string whose = lead + ". Монет: " + Ru.Coins(_coins[seat]) + ". ";
                return whose + (mine.Count == 0 ? "Заведений нет." : CityItem(seat, 0)); }
           return OnLandmarks ? "Достопримечательности. " + DescribeLand(CurLand()) : MarketEmpty ? "Рынок пуст: всё разобрали." : "Рынок. " + Describe(CurMarket()); }
       string ItemSpeech() { if (OnCity) return CityItem(CitySeat, _cursor);
          return OnLandmarks ? DescribeLand(CurLand()) : MarketEmpty ? "Рынок пуст: всё разобрали." : Describe(CurMarket()); }
       /// <summary>
       /// Cities lists copies one by one, so each owned copy is its own cursor stop, while the
       /// speech reports how many copies of that card the seat has. The clamped index is stored
       /// back in _cursor.
       /// </summary>
       string CityItem(int seat, int index) { var mine = Cities(seat);
                if (mine.Count == 0) return "Заведений нет.";
                index = Math.Clamp(index, 0, mine.Count - 1);
                _cursor = index;
                CardDef c = mine[index];
                int copies = mine.Count(x => x.Key == c.Key);
                string from = "У " + Gen(seat);
                return $"{from} {HowMany(c, copies)}: {ColorWord(c)}, срабатывает на "
                  + $"{RollsWord(c)}, {WhenWord(c)}, {c.EffectText}."
                  + (MallCovers(seat, c) ? " Торговый центр прибавляет монету." : ""); }
       /// <summary>
       /// Wraps both ways: adding SectionCount after the remainder keeps the value non-negative, so
       /// moving up from section 0 with five sections lands on section 4. The cursor returns to the
       /// start of the new section.
       /// </summary>
       void SectionMove(int delta) { _section = (_section + delta % SectionCount + SectionCount) % SectionCount; _cursor = 0; if (_online) _host.CueTo(_turn, GameCue.PageMoved); else _host.Cue(GameCue.PageMoved); ToTurn(SectionSpeech()); }
              /// <summary>
              /// Same wrapping inside the section; an empty section gives a boundary cue and
              /// repeats the section speech instead.
              /// </summary>
              void MoveCursor(int delta) { int size = SectionSize();
                          if (size == 0) { CueTurn(GameCue.Boundary); ToTurn(SectionSpeech()); return; }
                          _cursor = (_cursor + delta % size + size) % size;
                          if (_online) _host.CueTo(_turn, GameCue.PageMoved); else _host.Cue(GameCue.PageMoved);
                          ToTurn(ItemSpeech()); }
           static string ColorWord(CardDef c) => c.Color switch { Color.Blue => "синее", Color.Green => "зелёное", Color.Red => "красное",
          _ => "фиолетовое" };
            static string WhenWord(CardDef c) => c.Color switch { Color.Blue => "в любой ход", Color.Green => "в свой ход", Color.Red => "в чужой ход",
          _ => "в свой ход" };
            /// <summary>
            /// The price shown is for the asking seat, which may differ from the seat on turn
            /// because SayMarket reuses this text for any listener online; an exchange discount is
            /// noted when it applies.
            /// </summary>
            string Describe(CardDef c) { int price = PriceFor(AskSeat, c.Cost);
          return $"{c.Title}, {ColorWord(c)} заведение, срабатывает на {RollsWord(c)}, {WhenWord(c)}, цена — {Ru.Coins(price)}"
          + (price < c.Cost ? " (биржа скинула монету)" : "") + ": " + c.EffectText + ". " + StockWord(c); }
       /// <summary>
       /// Landmark state and price are read for the seat on turn.
       /// </summary>
       string DescribeLand(LandDef l) { bool have = _built[_turn].Contains(l.Key);
                int price = PriceFor(_turn, l.Cost);
                return $"{l.Title}, цена — {Ru.Coins(price)}" + (price < l.Cost ? " (биржа скинула монету)" : "") + ": " + l.Text + ". "
               + (have ? "Уже построена." : "Ещё не построена."); }
       /// <summary>
       /// Performs the turn's single construction. Rival cities are read-only. A landmark or card
       /// is refused with a boundary cue when already built, unaffordable or when the market is
       /// empty, and the stage stays open. A successful purchase ends the turn at once, so a player
       /// builds at most one thing per turn; a winning landmark calls Finish instead of EndTurn.
       /// </summary>
       void Build() { if (!OnLandmarks && !OnMarket)
                 { CueTurn(GameCue.Boundary);
                    ToTurn("Это чужой город: тут только читают. Строят на рынке и на "
                    + "достопримечательностях. " + ItemSpeech());
                    return; }
                 if (OnLandmarks) { LandDef landmark = CurLand();
                      int price = PriceFor(_turn, landmark.Cost);
                      if (_built[_turn].Contains(landmark.Key))
                        { CueTurn(GameCue.Boundary); ToTurn($"{landmark.Title} уже построена.");
                          return; }
                      if (_coins[_turn] < price)
                        { CueTurn(GameCue.Boundary);
                          ToTurn($"{landmark.Title} стоит {Ru.AccCoins(price)}, а у вас {Ru.Coins(_coins[_turn])}."
                          + (price < landmark.Cost ? " Биржа уже скинула монету." : ""));
                          return; }
                      // _builtThisTurn feeds the fair and airport bonuses in EndTurn.
                      _coins[_turn] -= price; _built[_turn].Add(landmark.Key); _builtThisTurn = true;
                      CueTurn(GameCue.Correct);
                      _host.Say($"{Builds(_turn)} {landmark.Title.ToLowerInvariant()}. "
                      + $"Осталось {Ru.Coins(_coins[_turn])}.");
                      if (Won(_turn)) { Finish(_turn); return; }
                      EndTurn(); return; }
                  if (MarketEmpty) { CueTurn(GameCue.Boundary);
                     ToTurn("На рынке пусто — все заведения разобрали. Строить можно только достопримечательности."); return; }
                 CardDef card = CurMarket();
                 int cost = PriceFor(_turn, card.Cost);
                 if (_coins[_turn] < cost)
                   { CueTurn(GameCue.Boundary);
                     ToTurn($"{card.Title} стоит {Ru.AccCoins(cost)}, а у вас {Ru.Coins(_coins[_turn])}."
                     + (cost < card.Cost ? " Биржа уже скинула монету." : "")); return; }
                  // The card moves into the city as its Deck index; TakeFromMarket runs before
                  // StockWord so the spoken stock already counts this purchase.
                  _coins[_turn] -= cost; int number = Number(card); _city[_turn].Add(number); TakeFromMarket(number);
                  _builtThisTurn = true; CueTurn(GameCue.Correct);
                   _host.Say($"{Builds(_turn)} {card.Title.ToLowerInvariant()}. "
                    + $"Осталось {Ru.Coins(_coins[_turn])}. {StockWord(card)}");
                   _cursor = Math.Clamp(_cursor, 0, Math.Max(0, MarketList.Length - 1));
                   EndTurn(); }
      void CueTurn(GameCue cue) { if (_online) _host.CueTo(_turn, cue); else _host.Cue(cue); }
     /// <summary>
     /// Applies end-of-turn landmark bonuses and passes the turn: the fair pays two when something
     /// was built this turn, the airport pays ten when nothing was. The early return on _over
     /// matters because a bot's winning build calls Finish inside BotBuy, and Income still calls
     /// EndTurn afterwards.
     /// </summary>
     void EndTurn() { if (_over) return;
                  if (_fest && Has(_turn, "fair") && _builtThisTurn)
                    { _coins[_turn] += 2;
                     _host.Say($"Ярмарка платит две монеты за постройку. "
                     + $"Теперь у {Gen(_turn)} {Ru.Coins(_coins[_turn])}."); }
                  if (_harbor && Has(_turn, "airport") && !_builtThisTurn)
                   { _coins[_turn] += Slots;
                   _host.Say($"{Nothing(_turn)}, аэропорт приносит десять монет. "
                    + $"Теперь у {Gen(_turn)} {Ru.Coins(_coins[_turn])}."); }
                  // A park bonus keeps _turn for one more turn; the flag is cleared either way
                  // before the next turn starts.
                  if (!_bonusTurn) _turn = (_turn + 1) % _n; _bonusTurn = false; BeginTurn(); }
/// <summary>
/// A seat wins once every landmark of the chosen set is built; city hall does not count.
/// </summary>
bool Won(int seat) => SetOf().Where(l => l.Key != CityHall).All(l => _built[seat].Contains(l.Key));
 /// <summary>
 /// Ends the match: the winner gets 12 points and 15 coins, others 2 and 2. Online each seat gets
 /// its own cue and award, with trailing numbers 1, 0, 0 for the winner and 0, 0, 1 for the rest;
 /// offline only seat 0's result is awarded, as the other seats are bots. Both branches ask to
 /// continue and then start NewGame or exit.
 /// </summary>
 void Finish(int winner) { _over = true; bool you = winner == 0; int points = you ? 12 : 2; int coins = you ? 15 : 2;
           _host.Log($"Мачи Коро: победил игрок {winner}.");
          if (_online) { _host.Say("Партия окончена: " + Name(winner) + " отстраивает город первым.", true);
          for (int seat = 0; seat < _n; seat++)
             { bool won = seat == winner;
              _host.CueTo(seat, won ? GameCue.Victory : GameCue.Failure);
              _host.AwardTo(seat, GameId, won ? 12 : 2, won ? 15 : 2,
                              won ? "выигранная партия в Мачи Коро" : "проигранная партия в Мачи Коро", won ? 1 : 0, 0, won ? 0 : 1); }
                _host.Say($"Победителю очков {Ru.Num(12)}, монет {Ru.Num(15)}.", true);
               _host.Status(Status); _host.AskContinue("Сыграть ещё партию в Мачи Коро?", ok =>
             { if (ok) NewGame(); else { _host.Say("Выходим из Мачи Коро.", true); _host.Exit(); } }); }
              else { _host.Cue(you ? GameCue.Victory : GameCue.Failure);
                 _host.Say(you ? "Партия окончена: вы отстроили весь город и победили."
                 : $"Партия окончена: {Name(winner)} отстраивает город первым. "
                 + $"У вас построено {Ru.Land(_built[0].Count - (HasCityHall ? 1 : 0))}.");
                 _host.Say($"Очков {Ru.Num(points)}, монет {Ru.Num(coins)}.");
                  _host.AwardPoints(GameId, points, coins,
              you ? "выигранная партия в Мачи Коро" : "проигранная партия в Мачи Коро", you ? 1 : 0, 0, you ? 0 : 1);
                 _host.Status(Status); _host.AskContinue("Сыграть ещё партию в Мачи Коро?", ok =>
             { if (ok) NewGame(); else { _host.Say("Выходим из Мачи Коро.", true); _host.Exit(); } }); } }
/// <summary>
/// A bot throws two dice only with a station and at least one card that fires on 7 or more;
/// otherwise one die.
/// </summary>
void BotTurn() { bool two = Has(_turn, "station") && _city[_turn].Any(i => Deck[i].Rolls.Any(r => r >= 7));
             BotRoll(two); }
void BotRoll(bool two) => Roll(two);
         /// <summary>
         /// Bot build step: first the city hall coin, then the first unbuilt landmark it can afford
         /// in SetOf order. Only when no landmark is affordable does it buy the market card with
         /// the highest base cost it can pay, ties going to the lowest Deck index. It builds at
         /// most one thing, and a winning landmark calls Finish.
         /// </summary>
         void BotBuy() {
                if (Has(_turn, CityHall) && _coins[_turn] == 0) { _coins[_turn] = 1;
               _host.Say(Name(_turn) + " берёт монету из банка по ратуше."); }
              foreach (LandDef l in SetOf().Where(l => l.Key != CityHall)) { int price = PriceFor(_turn, l.Cost);
                 if (_built[_turn].Contains(l.Key) || _coins[_turn] < price) continue;
                   _coins[_turn] -= price; _built[_turn].Add(l.Key); _builtThisTurn = true;
                  _host.Say(Builds(_turn) + " " + l.Title.ToLowerInvariant() + ".");
                  if (Won(_turn)) Finish(_turn);
                  return; }
                  int best = -1; foreach (int n in MarketList)
                { CardDef c = Deck[n]; if (PriceFor(_turn, c.Cost) > _coins[_turn]) continue;
                   if (best < 0 || c.Cost > Deck[best].Cost) best = n; }
                   if (best < 0) { _host.Say(Nothing(_turn) + " — монет мало."); return; }
                    CardDef pick = Deck[best];
                 _coins[_turn] -= PriceFor(_turn, pick.Cost); _city[_turn].Add(best); TakeFromMarket(best);
                  _builtThisTurn = true; _host.Say(Builds(_turn) + " " + pick.Title.ToLowerInvariant() + "."); }
 void SayRoll() { if (_diceCount == 0) { ToAsk("Кубики ещё не брошены."); return; }
          ToAsk(_diceCount == 2 ? $"Выпало {Ru.Num(_die1)} и {Ru.Num(_die2)}, всего {Ru.Num(_total)}"
          + (_doubles ? ", дубль." : ".") : "Выпало " + Ru.Num(_total) + "."); }
          void SayCity() { int seat = AskSeat;
              var mine = Cities(seat).GroupBy(c => c.Key).Select(g => g.Count() > 1
                 ? HowMany(g.First(), g.Count())
                   : g.First().Title).ToList();
              ToAsk((_online ? $"Город игрока {Name(seat)}. Монет: {Ru.Coins(_coins[seat])}. " : "Ваш город. У вас " + Ru.Coins(_coins[seat]) + ". ")
              + (mine.Count == 0 ? "Заведений пока нет. "
              : "Заведения: " + string.Join(", ", mine) + ". ") + LandSpeech(seat)); }
              /// <summary>
              /// Splits the set's landmarks into built and remaining for the spoken city report;
              /// city hall gets its own sentence.
              /// </summary>
              string LandSpeech(int seat) { var done = SetOf().Where(l => l.Key != CityHall && _built[seat].Contains(l.Key)).Select(l => l.Title).ToList();
                 var left = SetOf().Where(l => l.Key != CityHall && !_built[seat].Contains(l.Key)).Select(l => l.Title).ToList();
                string city = HasCityHall && _built[seat].Contains(CityHall) ? "Ратуша стоит с начала партии. " : "";
                return city + (done.Count > 0 ? "Построено: " + string.Join(", ", done) + ". " : "")
                + (left.Count > 0 ? "Осталось построить: " + string.Join(", ", left) + "."
                : "Все достопримечательности построены!"); }
 void SayMarket() { var lines = new List<string> { "Рынок." };
          foreach (int n in MarketList) lines.Add(Describe(Deck[n]));
              ToAsk(string.Join(" ", lines)); }
         /// <summary>
         /// Spoken scoreboard for every seat plus the market size; in showcase mode also the number
         /// of cards left in the draw pile.
         /// </summary>
         void SayScore() { var lines = new List<string> { "Счёт партии." };
                 for (int p = 0; p < _n; p++) { int done = SetOf().Count(l => l.Key != CityHall && _built[p].Contains(l.Key));
                     lines.Add($"{Name(p)}: {Ru.Coins(_coins[p])}, {CardsWord(_city[p].Count)}, построено {Ru.Of(done)} из {Ru.Of(LandCount)} достопримечательностей."); }
               lines.Add(_vitrine ? $"На витрине {CardsWord(MarketList.Length)}, в колоде ещё {CardsWord(_draw.Count)}."
              : "На рынке " + CardsWord(MarketList.Length) + ".");
               ToAsk(string.Join(" ", lines)); }
 /// <summary>
 /// Hint text follows the current stage; the station advice checks the asking seat.
 /// </summary>
 void Hint() { string text = _stage switch {
               Stage.Roll => (Has(AskSeat, "station") ? "Бросьте кубик: Энтер — один, Тэ — два. Два кубика дают большие числа, но дубль ещё и лишний ход с парком развлечений."
               : "Бросьте кубик по Энтеру. Пока кубик один: два кубика разрешает вокзал."),
                       Stage.Port => "На кубиках десять или больше, и порт разрешает прибавить два. Прибавляйте, если от этого сработает ваше заведение.",
                      Stage.Reroll => "Радиовышка перебрасывает кубики один раз за ход. Если выпало мало — перебрасывайте по Эр.",
               _ => "Стройте то, что сработает на ваши числа. " + (Has(AskSeat, "station")
               ? "Денег на достопримечательность не хватает? Возьмите заведение подешевле."
               : "Вокзал за четыре монеты открывает второй кубик — с него числа больше.") }; ToAsk(text); }
 public string Help => "Мачи Коро. Ход: Энтер бросает кубик, Тэ бросает два кубика (нужен вокзал). "
          + "После дохода наступает стройка: стрелки вверх и вниз ходят по разделам — свой город, "
           + "достопримечательности, рынок и города соперников, а влево и вправо листают заведения "
           + "внутри раздела. Энтер строит выбранное на рынке или на достопримечательностях, Кэ "
           + "сразу переводит на рынок, Дэ — на достопримечательности, Пэ заканчивает ход без постройки. "
           + "Рынок бывает весь или витриной из десяти ячеек — это настройка партии; на витрине лежит то, "
           + "что выпало из перемешанной колоды, и разобранную ячейку занимает новая карта. "
           + "Эф2 повторяет бросок, Эф3 читает ваш город, Эф4 — весь рынок, Эф5 — счёт партии, "
           + "Эф7 — подсказку. Эф1 — эта справка. Эскейп — выход с подтверждением.";
 /// <summary>
 /// One-line state for the host. The built count subtracts one for city hall when expansions are
 /// on, since it sits in _built from the start. Offline, when a bot is on turn, only its name is
 /// shown.
 /// </summary>
 public string Status { get { if (_over) return "Партия закончена — открыто окно продолжения";
           string stage = _stage switch { Stage.Roll => "ваш бросок", Stage.Port => "порт: прибавить два?", Stage.Reroll => "радиовышка: перебросить?",
                                _ => "стройка" }; string dice = _diceCount == 0 ? "" : $", выпало {_total}";
                           if (_online) return $"Ходит {Name(_turn)}{dice}, {stage}. Монет {_coins[_turn]}, построено {_built[_turn].Count - (HasCityHall ? 1 : 0)} из {LandCount}.";
                       return Human(_turn) ? $"Ваш ход{dice}, {stage}. Монет {_coins[_turn]}, построено {_built[_turn].Count - (HasCityHall ? 1 : 0)} из {LandCount}."
                                 : "Ходит " + Name(_turn).ToLowerInvariant() + "."; } }
 /// <summary>
 /// Entry point for every key press. Before Start input is ignored, and after the match a reminder
 /// is spoken. F2–F5 and F7 work for anyone at any moment. Other keys act only for the human on
 /// turn: offline a bot's turn is refused, online a seat other than _turn is told to wait. The rest
 /// go to the handler for the current stage.
 /// </summary>
 public void Key(GameKey k)
 {
 if (_coins.Length == 0) return;
 if (_over) { _host.Say("Партия закончена. Сыграть ещё — в окне продолжения: Энтер, отказ — Эскейп."); return; }
 switch (k.Code) {
 case KeyCode.F2: SayRoll(); return;
 case KeyCode.F3: SayCity(); return;
 case KeyCode.F4: SayMarket(); return;
 case KeyCode.F5: SayScore(); return;
 case KeyCode.F7: Hint(); return; }
    if (!Human(_turn)) { _host.Say("Сейчас ходит " + Name(_turn).ToLowerInvariant() + "."); return; }
     if (_online && AskSeat != _turn) { _host.SayTo(AskSeat, "Сейчас ходит " + Name(_turn) + " — дождитесь своего хода."); return; }
      switch (_stage)
      {
 case Stage.Roll: RollKey(k); break;
 case Stage.Port: PortKey(k); break;
 case Stage.Reroll: RerollKey(k); break;
 default: BuildKey(k); break; }
 }
 void RollKey(GameKey k)
 {
 switch (k.Code)
 {
 case KeyCode.Enter:
 case KeyCode.Space: Roll(false); break;
 // Both the Latin letter and the Cyrillic letter on the same key of the Russian layout are
 // accepted; the other stage handlers use the same pairs.
 case KeyCode.Char when k.Ch is 't' or 'е':
  if (!Has(_turn, "station")) { CueTurn(GameCue.Boundary);
    ToTurn("Два кубика можно бросать только с вокзалом. Вокзал стоит четыре монеты."); }
   else Roll(true); break;
 default: CueTurn(GameCue.Boundary);
                 ToTurn("Сейчас бросок: Энтер — кубик" + (Has(_turn, "station") ? ", Тэ — два кубика." : ".")); break;
  } } void PortKey(GameKey k) { switch (k.Code)
 {
 // Port stage: Enter keeps the total and goes on to the tower check; T adds two first.
 case KeyCode.Enter:
 case KeyCode.Space: CueTurn(GameCue.PageChanged);
                _host.Say("Порт оставляем: на кубиках " + Ru.Num(_total) + "."); NextAfterPort(); break;
      case KeyCode.Char when k.Ch is 't' or 'е': CueTurn(GameCue.Correct);
               AddPort(_turn); break; default: ToTurn("Порт: Энтер — оставить, Тэ — прибавить два."); break; } }
 /// <summary>
 /// Reroll stage: R rolls again without a second tower offer; Enter keeps the dice and pays income.
 /// </summary>
 void RerollKey(GameKey k)
 {
 switch (k.Code)
 {
 case KeyCode.Char when k.Ch is 'r' or 'к': CueTurn(GameCue.Correct);
                 Reroll(); break;
 case KeyCode.Enter:
 case KeyCode.Space: CueTurn(GameCue.PageChanged);
 _host.Say(_online ? Name(_turn) + " оставляет кубики: на них " + Ru.Num(_total) + "." : "Оставляем: на кубиках " + Ru.Num(_total) + "."); Income(); break;
 default: ToTurn("Радиовышка: Эр — перебросить, Энтер — оставить."); break; } }
 /// <summary>
 /// Build stage: arrows move through items and sections, K and D jump to the market and landmarks,
 /// Enter builds, and P passes without building, which lets the airport pay in EndTurn.
 /// </summary>
 void BuildKey(GameKey k)
 { switch (k.Code) { case KeyCode.Left: MoveCursor(-1); break; case KeyCode.Right: MoveCursor(1); break;
                   case KeyCode.Up: SectionMove(-1); break; case KeyCode.Down: SectionMove(1); break;
                   case KeyCode.Enter: case KeyCode.Space: Build(); break;
                case KeyCode.Char when k.Ch is 'k' or 'л':
                   if (OnMarket) { ToTurn("Курсор уже на рынке. " + Describe(CurMarket())); break; }
                   _section = 2; _cursor = 0; CueTurn(GameCue.PageMoved); ToTurn(SectionSpeech()); break;
               case KeyCode.Char when k.Ch is 'd' or 'в':
                   if (OnLandmarks) { ToTurn("Курсор уже на достопримечательностях. " + DescribeLand(CurLand())); break; }
                     _section = 1; _cursor = 0; CueTurn(GameCue.PageMoved); ToTurn(SectionSpeech()); break;
                case KeyCode.Char when k.Ch is 'p' or 'з': CueTurn(GameCue.PageChanged);
                 _host.Say(Nothing(_turn) + "."); EndTurn(); break;
                case KeyCode.Char when k.Ch is 'r' or 'к':
                    ToTurn(Has(_turn, "tower") ? "Радиовышка работает во время броска, а сейчас стройка." : "Радиовышки у вас нет. Можно построить её за двадцать две монеты."); break;
                case KeyCode.Char when k.Ch is 't' or 'е': ToTurn("Два кубика бросают во время хода, а сейчас стройка."); break;
                 case KeyCode.Char: CueTurn(GameCue.Boundary); ToTurn("Стройка: вверх и вниз — разделы, влево и вправо — заведения внутри раздела, Энтер — построить, Кэ — рынок, Дэ — достопримечательности, Пэ — закончить ход."); break; } }
      public void Dispose() { }
      public void Tick(double dt) { }
 /// <summary>
 /// Draws the status, dice, seat 0's city and landmarks, then the market as circles, highlighting
 /// the current one while the cursor is on the market. Rows wrap when the next item would cross the
 /// right margin. In the showcase, piles of two or more show their count.
 /// </summary>
 public void Render(IVisualSurface s, double time)
 {
 s.Clear(0xFF161A22);
 s.Text(s.Width / 2, 12, "Мачи Коро", 0xFFE9EEF6, 20, true, true);
 s.Text(s.Width / 2, 38, Status, 0xFFB6C2D2, 13, true); double diceX = s.Width / 2 - 34;
 // Before any roll one empty die frame is drawn; a second frame appears only after a two-dice
 // roll.
 for (int i = 0; i < Math.Max(1, _diceCount); i++)
 { int value = i == 0 ? _die1 : _die2;
   s.Rect(diceX + i * 40, 62, 32, 32, 0xFFF2F5FA, 0xFF7E8AA0, 2); if (value > 0) s.Text(diceX + i * 40 + 16, 70, value.ToString(), 0xFF20242C, 18, true, true); }
           if (_diceCount > 0) s.Text(s.Width / 2, 98, $"всего {_total}", 0xFFE8B33A, 14, true);
           s.Text(16, 122, "Ваш город", 0xFF9BA8BC, 13); const double cw = 46, ch = 34, gap = 6;
           double x = 16, y = 142; foreach (CardDef c in CardsOf(0))
           { if (x + cw > s.Width - 16) { x = 16; y += ch + gap; } s.Rect(x, y, cw, ch, Fill(c.Color), Stroke(c.Color), 2);
              s.Text(x + cw / 2, y + 4, RollsText(c), 0xFFE9EEF6, 12, true, true); s.Text(x + cw / 2, y + 19, Price(c.Cost), 0xFFB6C2D2, 10, true);
              x += cw + gap; }
              y += ch + 14; s.Text(16, y, "Достопримечательности", 0xFF9BA8BC, 13); y += 20; x = 16;
              foreach (LandDef l in SetOf().Where(l => l.Key != CityHall))
              { bool built = _built[0].Contains(l.Key); s.Rect(x, y, 92, 30, built ? 0xFF2F5A3A : 0xFF20242C, built ? 0xFF7FD79B : 0xFF7E8AA0, 2);
                   s.Text(x + 46, y + 3, l.Title, built ? 0xFF9BE3B0 : 0xFFB6C2D2, 11, true); s.Text(x + 46, y + 17, built ? "построена" : Price(l.Cost), 0xFF8C98AC, 10, true);
                   x += 98; if (x + 92 > s.Width - 16) { x = 16; y += 36; } }
                y += 44; s.Text(16, y, OnLandmarks ? "Вверх-вниз — разделы, влево-вправо — по списку" : OnMarket ? "Рынок: влево-вправо листают, Энтер строит" : "Город игрока: только чтение", 0xFF9BA8BC, 13); y += 20;
                    x = 16; foreach (int i in MarketList)
                    { CardDef c = Deck[i]; bool current = OnMarket && MarketList.Length > 0 && Deck[MarketList[Math.Clamp(_cursor, 0, MarketList.Length - 1)]] == c; if (x + 30 > s.Width - 16) { x = 16; y += 34; }
                     s.Circle(x + 13, y + 13, 12, Fill(c.Color), current ? 0xFFFFE082 : Stroke(c.Color), current ? 3 : 1);
                     if (_vitrine && _pile[i] > 1) s.Text(x + 24, y - 2, "×" + _pile[i], 0xFFE8B33A, 10, true);
                     s.Text(x + 13, y + 4, RollsText(c), 0xFF20242C, 11, true, true); s.Text(x + 30, y + 6, Price(c.Cost), 0xFFB6C2D2, 11); x += 62; } }
 static uint Fill(Color c) => c switch { Color.Blue => 0xFF2A4A6Eu, Color.Green => 0xFF2F5A3Au, Color.Red => 0xFF6E2A2Au, _ => 0xFF4A2F6Eu };
 static uint Stroke(Color c) => c switch { Color.Blue => 0xFF6FA8DCu, Color.Green => 0xFF7FD79Bu, Color.Red => 0xFFE08888u, _ => 0xFFB39DDBu };
 string RollsText(CardDef c) => string.Join("/", c.Rolls);
 static string Price(int cost) => cost.ToString() + " м";
 /// <summary>
 /// Maps a seat's stored Deck indices to card definitions, duplicates kept.
 /// </summary>
 IEnumerable<CardDef> CardsOf(int seat) => _city[seat].Select(i => Deck[i]);
 bool Has(int seat, string key) => _built[seat].Contains(key);
 /// <summary>
 /// Online names come from the host's player list; offline seat 0 is the player and seats 1–3 are
 /// numbered computers. Gen gives the genitive form used after у.
 /// </summary>
 string Name(int seat) { if (_online && seat >= 0 && seat < _host.Players.Count) return _host.Players[seat];
     return seat switch { 0 => "Вы", 1 => "Первый компьютер", 2 => "Второй компьютер", _ => "Третий компьютер" }; }
  string Gen(int seat) { if (_online) return "игрока " + Name(seat);
    return seat switch { 0 => "вас", 1 => "первого компьютера", 2 => "второго компьютера", _ => "третьего компьютера" }; }
   /// <summary>
   /// Fired, Rolls, Rerolls, Adds, Doubles, Builds and Nothing word an event in second person for
   /// the offline human at seat 0 and in third person otherwise.
   /// </summary>
   string Fired(int seat, CardDef c) => seat == 0 && !_online ? "Срабатывает ваше заведение «" + c.Title + "»" : $"У {Gen(seat)} срабатывает «{c.Title}»";
    static string RollsWord(CardDef c) => string.Join(" и ", c.Rolls.Select(r => r == 1 ? "единицу" : Ru.Num(r)));
     string Rolls(int seat) => seat == 0 && !_online ? "Вы бросаете" : Name(seat) + " бросает"; string Rerolls(int seat) => seat == 0 && !_online ? "Вы перебрасываете" : Name(seat) + " перебрасывает"; string Adds(int seat) => seat == 0 && !_online ? "Вы прибавляете" : Name(seat) + " прибавляет";
      string Doubles(int seat) => seat == 0 && !_online ? "У вас дубль" : "У " + Gen(seat) + " дубль"; string Builds(int seat) => seat == 0 && !_online ? "Вы строите" : Name(seat) + " строит";
       string Nothing(int seat) => seat == 0 && !_online ? "Вы ничего не строите" : Name(seat) + " ничего не строит";
      /// <summary>
      /// Per-card forms for one, few and many plus grammatical gender, read by HowMany; the keys
      /// must match CardDef.Key.
      /// </summary>
      static readonly Dictionary<string, CardWord> CardWords = new()
       {
           ["wheat"] = new("пшеничное поле", "пшеничных поля", "пшеничных полей", Gram.S),
 ["ranch"] = new("ферма", "фермы", "ферм", Gram.J), ["bakery"] = new("пекарня", "пекарни", "пекарен", Gram.J),
 ["cafe"] = new("кафе", "кафе", "кафе", Gram.S), ["store"] = new("универсам", "универсама", "универсамов", Gram.M),
 ["flower"] = new("цветник", "цветника", "цветников", Gram.M), ["forest"] = new("лес", "леса", "лесов", Gram.M),
 ["stadium"] = new("стадион", "стадиона", "стадионов", Gram.M), ["tv"] = new("телестудия", "телестудии", "телестудий", Gram.J),
 ["cheese"] = new("сыроварня", "сыроварни", "сыроварен", Gram.J), ["warehouse"] = new("склад", "склада", "складов", Gram.M),
 ["furniture"] = new("мебельная фабрика", "мебельные фабрики", "мебельных фабрик", Gram.J), ["mine"] = new("шахта", "шахты", "шахт", Gram.J),
 ["diner"] = new("закусочная", "закусочные", "закусочных", Gram.J), ["orchard"] = new("яблоневый сад", "яблоневых сада", "яблоневых садов", Gram.M),
 ["tax"] = new("налоговая инспекция", "налоговые инспекции", "налоговых инспекций", Gram.J), ["market"] = new("рынок", "рынка", "рынков", Gram.M),
 ["restaurant"] = new("ресторан", "ресторана", "ресторанов", Gram.M), ["hotel"] = new("гостиница", "гостиницы", "гостиниц", Gram.J),
 ["cinema"] = new("кинотеатр", "кинотеатра", "кинотеатров", Gram.M), ["wine"] = new("винный погреб", "винных погреба", "винных погребов", Gram.M),
 ["sushi"] = new("суши-бар", "суши-бара", "суши-баров", Gram.M), ["carousel"] = new("карусель", "карусели", "каруселей", Gram.J),
 ["shooting"] = new("тир", "тира", "тиров", Gram.M), ["pancake"] = new("блинная", "блинные", "блинных", Gram.J),
 ["fireworks"] = new("фейерверк", "фейерверка", "фейерверков", Gram.M)
  };
  enum Gram { M, J, S }
    sealed record CardWord(string One, string Few, string Many, Gram Gender);
       /// <summary>
       /// Roll waits for a throw, Port and Reroll wait for a keep-or-change answer, Build for a
       /// construction or a pass.
       /// </summary>
       enum Stage { Roll, Port, Reroll, Build } }
/// <summary>
/// Spells non-negative integers below one thousand in Russian and builds coin and landmark phrases
/// whose words agree with the number.
/// </summary>
static class Ru
 { static readonly string[] Ones = { "ноль", "один", "два", "три", "четыре", "пять", "шесть", "семь", "восемь", "девять", "десять", "одиннадцать", "двенадцать", "тринадцать", "четырнадцать", "пятнадцать", "шестнадцать", "семнадцать", "восемнадцать", "девятнадцать" };
 static readonly string[] Tens = { "", "", "двадцать", "тридцать", "сорок", "пятьдесят", "шестьдесят", "семьдесят", "восемьдесят", "девяносто" };
 static readonly string[] Hundreds = { "", "сто", "двести", "триста", "четыреста", "пятьсот", "шестьсот", "семьсот", "восемьсот", "девятьсот" };
  /// <summary>
  /// Negative input reads as zero. Below 20 a direct lookup; below 100 tens plus units, so 42 gives
  /// сорок два; above that hundreds plus the spelled remainder, so 115 gives сто пятнадцать. The
  /// hundreds index is capped at 9, so 1000 and more reuse the nine-hundreds word.
  /// </summary>
  public static string Num(int n) { if (n < 0) return "ноль";
       if (n < 100) { if (n < Ones.Length) return Ones[n]; int t = n / 10, u = n % 10; return u == 0 ? Tens[t] : Tens[t] + " " + Ones[u]; }
       int rest = n % 100; string hundred = Hundreds[Math.Min(n / 100, 9)]; return rest == 0 ? hundred : hundred + " " + Num(rest); }
 public static string Coins(int n) => FemNom(Num(n)) + " " + Cards.Plural(n, "монета", "монеты", "монет");
 /// <summary>
 /// Accusative coin phrase: 11–14 take монет; otherwise a final 1 gives одну монету (21 gives
 /// двадцать одну монету), a final 2–4 gives монеты with два turned into две, anything else монет.
 /// </summary>
 public static string AccCoins(int n) { int teens = n % 100, one = n % 10;
              if (teens is >= 11 and <= 14) return Num(n) + " монет";
               if (one == 1) return Fem(Num(n), "одну") + " монету";
              if (one is >= 2 and <= 4) return Fem(Num(n), "две") + " монеты";
               return Num(n) + " монет"; }
 public static string NumFem(int n) => FemNom(Num(n));
 /// <summary>
 /// The suffix check touches only the last word, so одиннадцать is left alone while двадцать один
 /// becomes двадцать одно.
 /// </summary>
 public static string NumNeut(int n) { string s = Num(n); return s.EndsWith("один") ? s[..^4] + "одно" : s; }
/// <summary>
/// FemNom turns a final один into одна and два into две for feminine nouns; Fem does the same but
/// lets the caller choose the word for one.
/// </summary>
static string FemNom(string s) { return s.EndsWith("один") ? s[..^4] + "одна" : s.EndsWith("два") ? s[..^3] + "две" : s; }
static string Fem(string s, string one) { return s.EndsWith("один") ? s[..^4] + one : s.EndsWith("два") ? s[..^3] + "две" : s; }
 public static string Land(int n) => FemNom(Num(n)) + " " + Cards.Plural(n, "достопримечательность", "достопримечательности", "достопримечательностей");
 /// <summary>
 /// Genitive number words for phrases like из N; anything above nine reads as десяти, which covers
 /// the largest landmark count of ten.
 /// </summary>
 public static string Of(int n) => n switch { 0 => "ноль", 1 => "одной", 2 => "двух", 3 => "трёх", 4 => "четырёх", 5 => "пяти",
                                     6 => "шести", 7 => "семи", 8 => "восьми", 9 => "девяти", _ => "десяти" };
 /// <summary>
 /// Collective word for two to four players; other counts are spelled with игроков.
 /// </summary>
 public static string Count(int n) => n switch { 2 => "двое", 3 => "трое", 4 => "четверо", _ => Num(n) + " игроков" };
 } }
