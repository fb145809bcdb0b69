/*
 * Runs one session of the game: it loads the save, keeps the current animal and sends every key to
 * the handler for the current pane. Modal panes (battle, wheel, amusement, duel) take keys first;
 * list menus share Open, ListKey and Pick, and _menuKind decides what a pick means. Care actions,
 * bag use and payments go through the host, and Save writes the whole save back after each change.
 * Tick drives only the wheel, and Render draws the title, the status line and any open list. The
 * partial class shares these fields with the arena and world code.
 */
namespace Ralterix.Games.Zverinec;

using Ralterix.Shared;

/// <summary>
/// Партия «Зверинца»: свой зверь из профиля, уход, прогулки, бои, башни и арена. Всё, что
/// меняет зверя или мешок, сразу пишется в профиль — закрыть игру можно в любой момент.
/// </summary>
internal sealed partial class ZverinecSession : IGameSession, ITurnGame, IPocketGame
{
    /// <summary>
    /// The pane decides which handler Key sends input to; List means a menu is open.
    /// </summary>
    private enum Pane { Pet, List, Battle, Wheel, Amuse, Duel }
    private enum Fight { None, Spar, Hunt, Keeper }
    private enum Menu { First, Book, Bag, Fights, Amuse, Herd, Deeds, Sure, Towers, Arena }

    private const string GameId = ZverinecGame.GameId;
    /// <summary>
    /// Prices in coins; CentrePerLevel is paid for each level when an animal is surrendered to the
    /// centre.
    /// </summary>
    private const int FeedCost = 5, TreatCost = 8, CellCost = 100, CentrePerLevel = 25;

    private readonly IGameHost _host;
    private Random _rng = new();
    /// <summary>
    /// Every cooldown and timer compares against this clock.
    /// </summary>
    private Func<DateTime> _clock = () => DateTime.UtcNow;
    private ZverinecSave _save = new();
    private Zver? _zver;
    private Pane _pane = Pane.Pet;
    private Fight _fight = Fight.None;
    /// <summary>
    /// Chooses what Pick does with the cursor position.
    /// </summary>
    private Menu _menuKind;
    private List<string> _menu = [];
    /// <summary>
    /// The cursor in the open list.
    /// </summary>
    private int _cur;
    private Amusement? _amuse;
    private Battle? _battle;
    private Wheel? _wheel;
    private Zver? _releasedFoe;
    private Duel? _duel;
    private Tournament? _arena;
    /// <summary>Выбор первого зверя.</summary>
    private List<Zver> _first = [];
    /// <summary>Зверь коллекции, с которым что-то делают, и что именно (1 — отпустить, 2 — сдать).</summary>
    private Zver? _picked;
    /// <summary>
    /// Set by DeedPick and read by SurePick.
    /// </summary>
    private int _deed;
    /// <summary>Вызов по сети ждёт зверя друга.</summary>
    private bool _challenge;
    /// <summary>
    /// Tells TourneyOver whether to start the weekly cooldown and give extra cells.
    /// </summary>
    private bool _weekly;
    /// <summary>Башня, за которую бьются со смотрителем.</summary>
    private Tower? _keeperOf;

    public ZverinecSession(IGameHost host) => _host = host;

    public void Start()
    {
        // Missing or unreadable data starts a fresh save.
        _save = ZverinecSave.FromJson(_host.LoadData(GameId)) ?? new ZverinecSave();
        var ease = World.Ease(_save.Towers.Count);
        // Each animal is brought up to date with the time that has passed, using an ease level
        // based on the number of towers owned.
        foreach (var z in _save.Zveri) z.Catch(ease);
        // The first animal in the collection is the current one at the start.
        _zver = _save.Zveri.FirstOrDefault();
        if (_zver is null)
        {
            OfferFirst();
            return;
        }
        _host.Say($"«Зверинец». {_zver.Name} встречает тебя! {_zver.Report()} Эф6 — состояние, И — поиграть, Г — прогулка, Д — арена.", true);
    }

    private void OfferFirst()
    {
        // Shuffles the common names by random sort keys and takes the first three.
        var names = NameCards.Common.OrderBy(_ => _rng.Next()).ToList();
        _first =
        [
            Zver.New(Element.Water, School.Mixed, Bend.Even, names[0]),
            Zver.New(Element.Fire, School.Fizik, Bend.Fighter, names[1]),
            Zver.New(Element.Grass, School.Mental, Bend.Tank, names[2]),
        ];
        Open(Menu.First, _first.Select(Describe).ToList(),
            "Добро пожаловать в «Зверинец»! Зверя у тебя пока нет — надо выбрать одного из трёх. Num8 и Num2 — листать, Num5 — взять.");
    }

    private static string Describe(Zver z) =>
        $"{z.Name}, {z.Kind.ToLowerInvariant()}: стихия {Species.Word(z.Element)}, {Species.Word(z.School)}, {Species.Word(z.Bend)}, {z.Level} уровня.";

    /// <summary>
    /// -1 when no duel is running.
    /// </summary>
    public int TurnSeat => _duel?.Turn ?? -1;

    public string Status => _zver is null
        ? "Зверинец: выбор первого зверя"
        : $"{_zver.Name}, {_zver.Level} уровня: сытость {Math.Round(_zver.Sytost)}, настроение {Math.Round(_zver.Mood)}, энергия {Math.Round(_zver.Energy)}. Монет {_host.Coins}.";

    public string Help => "Зверинец. К — покормить, Л — лакомство, И — поиграть, С — сон, Эф6 — состояние. " +
        "П — книга приёмов, В — мешок, З — коллекция (У — что сделать со зверем), Б — бой, Г — прогулка, Т — башни, Д — арена. " +
        "Списки: Num8 и Num2 — листать, Num5 — выбрать, Num7 — назад. В бою: 1–4 — приёмы, 5 — предмет, 9 — покебол, Num7 — уйти.";

    public void Key(GameKey key)
    {
        // A guest seat can act only when it holds a seat in the current duel; every other key from
        // a guest is refused.
        if (_host.Seat > 0 && _duel?.At(_host.Seat) is null) { _host.SayTo(_host.Seat, "Ты в гостях: ходишь только в дуэли."); return; }
        switch (_pane)
        {
            case Pane.Amuse: AmuseKey(key); return;
            case Pane.Battle: BattleKey(key); return;
            case Pane.Wheel: WheelKey(key); return;
            case Pane.Duel: DuelKey(key); return;
        }
        // Keys a list does not handle fall through to pet keys, so letters still work while a menu
        // is open, except in the first-animal choice.
        if (_pane == Pane.List && ListKey(key)) return;
        // Without an animal, only the first-animal list reacts.
        if (_zver is null) return;
        PetKey(key);
    }

    private void PetKey(GameKey key)
    {
        // Outside a list, Num5 repeats the state just as F6 does.
        if (key.Code == KeyCode.F6 || key.Code == KeyCode.Num5) { State(); return; }
        if (key.Code != KeyCode.Char) return;
        switch (key.Ch)
        {
            case 'к': Feed(); break;
            case 'л': Treat(); break;
            case 'и': OpenAmuse(); break;
            case 'с': Sleep(); break;
            case 'д': OpenArena(); break;
            case 'п': OpenBook(); break;
            case 'в': OpenBag(); break;
            case 'б': OpenFights(); break;
            case 'г': Walk(); break;
            case 'з': OpenHerd(); break;
            case 'т': OpenTowers(); break;
        }
    }

    // ---- списки

    private void Open(Menu kind, List<string> lines, string head)
    {
        _menuKind = kind;
        _menu = lines;
        _cur = 0;
        _pane = Pane.List;
        // Opening a list resets the cursor and reads the header together with the first line.
        _host.Say($"{head} {Line(0)}", true);
    }

    /// <summary>Строка списка; вне списка — пусто.</summary>
    private string Line(int i) => i >= 0 && i < _menu.Count ? _menu[i] : "";

    private bool ListKey(GameKey key)
    {
        switch (key.Code)
        {
            case KeyCode.Num8 or KeyCode.Up:
                if (_menu.Count > 0) _cur = (_cur - 1 + _menu.Count) % _menu.Count;
                _host.Say(Line(_cur), true);
                return true;
            case KeyCode.Num2 or KeyCode.Down:
                if (_menu.Count > 0) _cur = (_cur + 1) % _menu.Count;
                _host.Say(Line(_cur), true);
                return true;
            case KeyCode.Num5 or KeyCode.Enter:
                Pick(_cur);
                return true;
            case KeyCode.Num7 or KeyCode.Escape:
                // The first-animal choice cannot be cancelled.
                if (_menuKind == Menu.First) return true;
                _pane = Pane.Pet;
                _host.Say(_zver is null ? "" : $"{_zver.Name} рядом.", true);
                return true;
            case KeyCode.Char when _menuKind == Menu.Towers && key.Ch == 'к':
                Spin(World.Towers[_cur].Id);
                return true;
            case KeyCode.Char when _menuKind == Menu.Herd && key.Ch == 'у':
                OpenDeeds();
                return true;
        }
        // Returns true only for the first-animal list, so no key leaks out of it to PetKey.
        return _menuKind == Menu.First;
    }

    private void Pick(int i)
    {
        switch (_menuKind)
        {
            case Menu.First: TakeFirst(_first[i]); break;
            case Menu.Book: ToggleMove(i); break;
            case Menu.Bag: UseItem(i); break;
            case Menu.Fights: StartSpar(i); break;
            case Menu.Amuse: StartAmuse(i); break;
            case Menu.Herd: HerdPick(i); break;
            case Menu.Deeds: DeedPick(i); break;
            case Menu.Sure: SurePick(i); break;
            case Menu.Towers: TowerPick(i); break;
            case Menu.Arena: ArenaPick(i); break;
        }
    }

    private void TakeFirst(Zver z)
    {
        // The new animal is timestamped, added, made current and saved at once.
        z.At = DateTime.UtcNow;
        _save.Zveri.Add(z);
        _zver = z;
        _pane = Pane.Pet;
        Save();
        _host.Cue(GameCue.Positive);
        _host.Say($"{z.Name} теперь твой! Теперь его надо кормить, играть с ним и укладывать спать: К — корм, Л — лакомство, И — игра, С — сон, Эф6 — состояние. Г — прогулка, Б — бой, Д — арена.", true);
    }

    // ---- уход

    private void State()
    {
        var z = _zver!;
        // Brings the animal up to date before reporting so the numbers match the current time.
        z.Catch(World.Ease(_save.Towers.Count));
        _host.Say($"{z.Report()} Опыта {z.XpInLevel} из {Zver.XpToNext(z.Level)}. Ячеек занято {_save.Zveri.Count} из {_save.CellCount}. Монет {_host.Coins}.", true);
    }

    private void Feed()
    {
        var z = _zver!;
        z.Catch(World.Ease(_save.Towers.Count));
        // A value at 99.5 or above rounds to 100 and counts as full, so no food is spent.
        if (z.Sytost >= 99.5) { _host.Say($"{z.Name} сыт и от корма отворачивается.", true); return; }
        var own = Has("корм");
        // Food from the bag is used first; otherwise FeedCost is paid, and a failed payment stops
        // the feeding.
        if (!own && !Pay(FeedCost, "корм для зверя", "Корм")) return;
        if (own) Take("корм");
        z.Feed(Items.ById("корм")!.Food);
        Save();
        _host.Say($"{z.Name} поел{(own ? " корм из мешка" : "")}. Сытость {Math.Round(z.Sytost)}.", true);
    }

    private void Treat()
    {
        var z = _zver!;
        z.Catch(World.Ease(_save.Towers.Count));
        var own = Has("лакомство");
        if (!own && !Pay(TreatCost, "лакомство для зверя", "Лакомство")) return;
        if (own) Take("лакомство");
        var item = Items.ById("лакомство")!;
        z.Treat(item.Food, item.Joy);
        Save();
        _host.Say($"{z.Name} съел лакомство. Сытость {Math.Round(z.Sytost)}, настроение {Math.Round(z.Mood)}.", true);
    }

    private void Sleep()
    {
        var z = _zver!;
        var was = z.Sleeping;
        // Выспавшийся зверь просыпается сам при пересчёте — тогда клавиша его не укладывает снова.
        z.Catch(World.Ease(_save.Towers.Count));
        // A fully rested animal that is awake is not put to sleep.
        if (!was && z.Energy >= 99.9) { _host.Say($"{z.Name} бодр и спать не хочет.", true); return; }
        // An animal that woke up during the catch-up is reported awake without toggling; otherwise
        // the key toggles sleep.
        var asleep = was && !z.Sleeping ? false : z.ToggleSleep();
        Save();
        _host.Say(asleep
            ? $"{z.Name} свернулся и уснул. Во сне энергия прибавляется, а есть хочется вдвое меньше. С — разбудить."
            : $"{z.Name} проснулся. Энергия {Math.Round(z.Energy)}.", true);
    }

    /// <summary>Спит или болен — ни гулять, ни драться.</summary>
    private bool Unfit()
    {
        var z = _zver!;
        if (z.Sleeping) { _host.Say($"{z.Name} спит. С — разбудить.", true); return true; }
        if (z.Ill) { _host.Say($"{z.Name} болен: бой ему сейчас не по силам. Покорми его или дай лекаря.", true); return true; }
        return false;
    }

    private void OpenAmuse() => Open(Menu.Amuse,
    [
        "Мячик: лови мяч в такт.",
        "Прятки: угадай на слух, за каким кустом зверь.",
        "Бег: шагай ровно раз в секунду.",
        "Просто поиграть.",
    ], "Как поиграем?");

    private void StartAmuse(int i)
    {
        var z = _zver!;
        z.Catch(World.Ease(_save.Towers.Count));
        if (i == 3)
        {
            _pane = Pane.Pet;
            // Play returns false during its cooldown, and then no experience is given.
            if (!z.Play(_clock(), out var xp)) { _host.Say($"{z.Name} уже наигрался: играть можно раз в два часа.", true); return; }
            Grow(xp);
            Save();
            _host.Say($"{z.Name} наигрался. Настроение {Math.Round(z.Mood)}, энергия {Math.Round(z.Energy)}. Опыта +{xp}.", true);
            return;
        }
        // The three sound games need sounds turned on; "Просто поиграть" does not.
        if (!_host.Access.Sounds)
        {
            _host.Say("Звуки выключены, а забава держится на звуке. Включите звуки или выберите «Просто поиграть».", true);
            return;
        }
        _amuse = new Amusement(_host, _clock);
        _pane = Pane.Amuse;
        // Menu indices 0–2 are cast straight to the game type.
        _amuse.Begin((Amusement.Game)i);
    }

    private void AmuseKey(GameKey key)
    {
        var amuse = _amuse!;
        if (key.Code is KeyCode.Num7 or KeyCode.Escape)
        {
            _amuse = null;
            _pane = Pane.Pet;
            _host.Say($"Забава «{amuse.Title}» брошена — доиграем в другой раз.", true);
            return;
        }
        // Num5 and Num6 reach the game as Space.
        amuse.Key(key.Code is KeyCode.Num5 or KeyCode.Num6 ? GameKey.Of(KeyCode.Space) : key);
        if (!amuse.Done) return;
        _amuse = null;
        _pane = Pane.Pet;
        var z = _zver!;
        // A finished game gives a reward only outside Play's cooldown.
        if (!z.Play(_clock(), 5, out var xp))
        {
            _host.Say($"Забава «{amuse.Title}» сыграна, но без награды: настроение прибавляют не чаще раза в два часа.");
            return;
        }
        Grow(xp);
        Save();
        _host.Say($"Забава «{amuse.Title}»: настроение {Math.Round(z.Mood)}, энергия {Math.Round(z.Energy)}. Опыта +{xp}.");
    }

    /// <summary>Опыт зверю; вырос — сказать.</summary>
    private void Grow(int xp)
    {
        var z = _zver!;
        // AddXp returns a new form only when the animal changed, and only then is the change
        // announced.
        if (z.AddXp(xp) is { } form)
            _host.Say($"{z.Name} вырос: теперь он {Species.Word(form)}, {z.Kind.ToLowerInvariant()}!");
    }

    // ---- книга приёмов и мешок

    private void OpenBook()
    {
        var z = _zver!;
        var set = MoveBook.Equipped(z);
        Open(Menu.Book, BookLines(z),
            $"Книга приёмов: известно {MoveBook.Known(z).Count}, в бой годятся {MoveBook.Equippable(z).Count}. " +
            $"В наборе {set.Count} из 4: {string.Join(", ", set.Select(m => m.Name))}. Num5 — взять в набор или убрать.");
    }

    private static List<string> BookLines(Zver z)
    {
        var set = MoveBook.Equipped(z);
        return MoveBook.Equippable(z).Select(m => $"{m.Name}{(set.Contains(m) ? ", в наборе" : "")}: {MoveBook.Words(m)}.").ToList();
    }

    private void ToggleMove(int i)
    {
        var z = _zver!;
        var can = MoveBook.Equippable(z);
        if (i >= can.Count) return;
        var move = can[i];
        // Works on a copy of the equipped ids; nothing is stored unless a change is accepted.
        var set = MoveBook.Equipped(z).Select(m => m.Id).ToList();
        if (set.Remove(move.Id))
        {
            // Removing the last move is refused and the set stays as it was.
            if (set.Count == 0) { _host.Say("Последний приём из набора не убрать.", true); return; }
        }
        else if (set.Count >= 4) { _host.Say("Набор полон: сначала убери приём.", true); return; }
        else set.Add(move.Id);
        // A move is added only while the set has fewer than 4, so the limit holds.
        z.Equipped = set;
        Save();
        // The list is rebuilt so the "в наборе" marks are current.
        _menu = BookLines(z);
        _host.Say($"{Line(i)} В наборе {set.Count} из 4.", true);
    }

    private void OpenBag()
    {
        if (_save.Bag.Count == 0) { _host.Say("Мешок пуст: находки с прогулок и добыча с боёв лягут сюда.", true); return; }
        Open(Menu.Bag, BagLines(), $"Мешок: {_save.Bag.Count} строк. Num5 — дать зверю.");
    }

    private List<string> BagLines() => _save.Bag
        .Select(p => $"{p.Key}, {p.Value} шт.: {Items.ById(p.Key)?.Note ?? "непонятная вещь"}.").ToList();

    private void UseItem(int i)
    {
        if (i >= _save.Bag.Count) return;
        // The index follows the dictionary's key order, the same order BagLines used to build the
        // menu.
        var id = _save.Bag.Keys.ElementAt(i);
        var item = Items.ById(id);
        var z = _zver!;
        z.Catch(World.Ease(_save.Towers.Count));
        string said;
        // Balls and unknown items are refused and stay in the bag.
        if (item is null || World.BallQuality(id) > 0) { _host.Say($"{id}: пригодится в бою, не сейчас.", true); return; }
        if (item.Egg) { _save.Eggs.Add(new Egg { At = _clock() }); said = "Яйцо положено греться: через сутки вылупится зверь."; }
        else if (item.Card || item.RareCard)
        {
            var names = NameCards.List(item.RareCard);
            z.Name = names[_rng.Next(names.Count)];
            said = $"Карточка открыта: теперь зверя зовут {z.Name}.";
        }
        else if (item.Cure) { z.Cure(); said = $"{z.Name} здоров."; }
        else if (item.Train is { } stat)
        {
            z.Training[stat.ToString()] = z.Training.GetValueOrDefault(stat.ToString()) + item.TrainBy;
            if (item.Train2 is { } stat2) z.Training[stat2.ToString()] = z.Training.GetValueOrDefault(stat2.ToString()) + item.TrainBy;
            said = $"{z.Name} выпил {item.Name}: {item.Note}.";
        }
        else if (item.Slot != Slot.None)
        {
            // Anything already worn in the same slot goes back to the bag before it is removed.
            foreach (var w in z.Worn.Where(w => Items.ById(w)?.Slot == item.Slot)) Put(w);
            z.Worn.RemoveAll(w => Items.ById(w)?.Slot == item.Slot);
            z.Worn.Add(id);
            said = $"{z.Name} надел {item.Name}: {item.Gear.Text()}.";
        }
        else if (item.Food > 0 && item.Joy <= 0 && z.Sytost >= 99.5) { _host.Say($"{z.Name} сыт и от корма отворачивается.", true); return; }
        else if (item.Food > 0) { z.Treat(item.Food, item.Joy); said = $"{z.Name} съел {item.Name}. Сытость {Math.Round(z.Sytost)}."; }
        else if (item.Energy > 0) { z.Energy = Math.Min(100, z.Energy + item.Energy); said = $"Энергия {Math.Round(z.Energy)}."; }
        else { z.AddXp(Zver.XpToNext(z.Level) - z.XpInLevel); said = $"{z.Name} съел {item.Name} и сразу вырос до {z.Level} уровня!"; }
        // Every branch that reaches this line has set said, and the item is used up here.
        Take(id);
        Save();
        _pane = Pane.Pet;
        _host.Say(said, true);
    }

    // ---- монеты, мешок, сохранение

    private static string Coins(int n) => $"{n} {Cards.Plural(n, "монета", "монеты", "монет")}";

    /// <summary>Платит цену; не хватает — говорит цену и сколько есть.</summary>
    private bool Pay(int cost, string reason, string what)
    {
        // Payment is refused when the host's coins are below the cost, and the shortfall is
        // announced.
        if (_host.Coins < cost)
        {
            _host.Cue(GameCue.Negative);
            _host.Say($"{what} стоит {Coins(cost)}, а у тебя {Coins(_host.Coins)}.", true);
            return false;
        }
        // Coins are taken by awarding a negative amount.
        _host.AwardPoints(GameId, 0, -cost, reason);
        return true;
    }

    private bool Has(string id) => _save.Bag.GetValueOrDefault(id) > 0;

    /// <summary>Кладёт предмет в мешок.</summary>
    private void Put(string id) => _save.Bag[id] = _save.Bag.GetValueOrDefault(id) + 1;

    private void Take(string id)
    {
        // A count that reaches zero removes the key, so the bag list shows no empty rows.
        var left = _save.Bag.GetValueOrDefault(id) - 1;
        if (left > 0) _save.Bag[id] = left;
        else _save.Bag.Remove(id);
    }

    private void Save() => _host.SaveData(GameId, _save.ToJson());

    public void Tick(double dt)
    {
        // Only the spinning wheel uses time.
        if (_wheel is null) return;
        // For each sector the wheel passes in this step, a tone plays at the sector's pitch and
        // pan, and sectors marked as named are also spoken.
        foreach (var (sector, named) in _wheel.Step(dt))
        {
            var info = World.SectorAt(sector);
            _host.Tone(info.Hz, 120, info.Pan);
            if (named) _host.Say(info.Name + ".", true);
        }
        // When the wheel stops by itself, the prize is handled exactly as for a manual stop.
        if (_wheel.Over) WheelStop();
    }

    public void Render(IVisualSurface s, double time)
    {
        s.Clear(0xFF17201A);
        s.Text(s.Width / 2, 14, "Зверинец", 0xFFE8F2E9, 22, true, true);
        s.Text(s.Width / 2, 50, Status, 0xFFB9C9BB, 15, true);
        // The list is drawn only while a menu is open; other panes show just the title and status.
        if (_pane != Pane.List) return;
        for (var i = 0; i < _menu.Count; i++)
            s.Text(20, 90 + i * 24, (i == _cur ? "> " : "  ") + _menu[i], i == _cur ? 0xFFFFE082 : 0xFF9FB0A2, 15);
    }

    public void Dispose() { }
}
