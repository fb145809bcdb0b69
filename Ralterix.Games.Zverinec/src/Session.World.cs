/*
 * Handles what the current animal does outside the arena: walks, fights, catching, the collection,
 * towers and the tower wheel. Walks and spar fights both go through StartBattle, which builds a
 * Battle and sends keys to BattleKey; a battle ends in EndBattle or in a successful catch, and
 * both paths reset through Done and save. The collection menus move animals between the
 * collection, the released list and the centre, and a released animal kept in _releasedFoe may
 * come back in a later walk meeting. Towers are taken by beating a keeper in battle, then pay
 * income once a day and allow a wheel spin, which Tick animates.
 */
namespace Ralterix.Games.Zverinec;

using Ralterix.Shared;

/// <summary>Прогулки, бои, поимка, коллекция, башни и колесо.</summary>
internal sealed partial class ZverinecSession
{
    // ---- прогулка

    /// <summary>
    /// Порядок случайных чисел: первое решает исход (ниже 0.40 — встреча, до 0.55 — яйцо, до 0.85 —
    /// находка, выше — тишина); при встрече, если кто-то отпущен, второе решает, не он ли это.
    /// </summary>
    private void Walk()
    {
        if (Unfit()) return;
        var now = _clock();
        Hatch(now);
        // Each search window restarts the free-search counter once World.SearchWindow has passed
        // since SearchAt.
        if (now - _save.SearchAt >= World.SearchWindow)
        {
            _save.SearchAt = now;
            _save.Searches = 0;
        }
        // After the free searches run out, every walk costs SearchCost; if Pay fails, the walk
        // stops without counting a search or saving.
        if (_save.Searches >= World.FreeSearches
            && !Pay(World.SearchCost, "поиск на прогулке", "Поиск: три бесплатных в час кончились, и этот")) return;
        _save.Searches++;
        // The bands are cumulative: below MeetChance is a meeting, the next EggChance is an egg,
        // everything up to a fixed 0.85 is a find, and the rest is a quiet walk.
        var r = _rng.NextDouble();
        if (r < World.MeetChance) Meet();
        else if (r < World.MeetChance + World.EggChance)
        {
            _save.Eggs.Add(new Egg { At = now });
            _host.Say("На прогулке нашлось яйцо! Через сутки из него вылупится зверь.", true);
        }
        else if (r < .85)
        {
            var item = Items.Roll(_rng);
            Put(item.Id);
            _host.Cue(GameCue.Positive);
            _host.Say($"Находка: {item.Name} — {item.Note}. Лежит в мешке.", true);
        }
        else _host.Say("Прогулка вышла тихой: ни находок, ни встреч.", true);
        Save();
    }

    /// <summary>Созревшие яйца вылупляются, если есть свободная ячейка.</summary>
    private void Hatch(DateTime now)
    {
        // Iterates over a copy because hatched eggs are removed from the same list.
        foreach (var egg in _save.Eggs.Where(e => e.Ready(now)).ToList())
        {
            // Stops at the first ready egg that has no free cell, so later eggs keep waiting and
            // the final Save is skipped.
            if (!_save.HasCell)
            {
                _host.Say($"Яйцо готово вылупиться, но все ячейки заняты: {_save.Zveri.Count} из {_save.CellCount}. Освободи ячейку — яйцо подождёт.");
                return;
            }
            _save.Eggs.Remove(egg);
            var z = World.FromCentre(_rng, World.EggLevel);
            z.At = DateTime.UtcNow;
            _save.Zveri.Add(z);
            _host.Cue(GameCue.Positive);
            _host.Say($"Яйцо вылупилось: {z.Name}, зверь {Species.OfWord(z.Element)}, {z.Level} уровня! Кличку даёт карточка клички. Ячеек занято {_save.Zveri.Count} из {_save.CellCount}.");
        }
        // Saves even when no egg hatched.
        Save();
    }

    private void Meet()
    {
        var z = _zver!;
        // A second random number decides whether a released animal returns; it is taken out of the
        // released list and held in _releasedFoe so EndBattle can put it back if it is not caught.
        if (_save.Released.Count > 0 && _rng.NextDouble() < World.ReleasedChance)
        {
            var back = _save.Released[_rng.Next(_save.Released.Count)];
            _save.Released.Remove(back);
            _releasedFoe = back;
            StartBattle(Fight.Hunt, back, 2,
                $"Навстречу вышел {back.Name}, {back.Level} уровня — тот самый, кого ты отпустил! Он вернулся в свои края. Ослабь его и брось покебол — нажми девятку.");
            return;
        }
        // A wild animal's level is the current level plus a value from -2 to +1, with a floor of
        // 1.
        var wild = Zver.WildAt(_rng, Math.Max(1, z.Level + _rng.Next(-2, 2)));
        StartBattle(Fight.Hunt, wild, 2,
            $"Навстречу вышел {wild.Name}, {wild.Level} уровня, стихия {Species.Word(wild.Element)}. Ослабь его и брось покебол — нажми девятку.");
    }

    // ---- бои

    private void OpenFights()
    {
        if (Unfit()) return;
        Open(Menu.Fights,
        [
            "Лёгкий соперник: дикий зверь на два уровня ниже.",
            "Равный соперник: дикий зверь твоего уровня.",
            "Сильный соперник: на два уровня выше и хитрее.",
        ], "С кем биться?");
    }

    private void StartSpar(int i)
    {
        // Choices 0, 1 and 2 give level offsets of -2, 0 and +2 and difficulties 1 to 3; a level-1
        // animal picking the easy foe still meets level 1.
        var foe = Zver.WildAt(_rng, Math.Max(1, _zver!.Level + (i - 1) * 2));
        StartBattle(Fight.Spar, foe, i + 1, $"Навстречу вышел {foe.Name}, {foe.Level} уровня, стихия {Species.Word(foe.Element)}.");
    }

    private void StartBattle(Fight fight, Zver foe, int difficulty, string intro)
    {
        _fight = fight;
        // The battle gets its own seed drawn from the session random generator.
        _battle = new Battle(new Fighter(_zver!), new Fighter(foe, true), difficulty, _rng.Next());
        _pane = Pane.Battle;
        _host.Cue(GameCue.New);
        _host.Say($"{intro} {Moves()}", true);
    }

    private string Moves()
    {
        var me = _battle!.Me;
        // Moves are numbered from 1 so the spoken numbers match keys 1–4.
        var names = me.Moves.Select((m, i) => $"{i + 1} — {m.Name}");
        return $"Твои приёмы: {string.Join(", ", names)}. Пятёрка — предмет, девятка — покебол, Num7 — уйти. {me.State()}";
    }

    private void BattleKey(GameKey key)
    {
        var b = _battle!;
        // Characters '0'–'9' and Num0–Num9 both map to 0–9; any other key gives -1.
        var digit = key.Code == KeyCode.Char && key.Ch is >= '0' and <= '9' ? key.Ch - '0'
            : key.Code is >= KeyCode.Num0 and <= KeyCode.Num9 ? key.Code - KeyCode.Num0 : -1;
        // Escape and Num7 are checked first, so Num7 means flee rather than digit 7.
        if (key.Code is KeyCode.Escape or KeyCode.Num7) Tell(b.PlayerFlee());
        else if (digit is >= 1 and <= 4) Tell(b.PlayerMove(digit - 1));
        else if (digit == 5) BattleItem();
        else if (digit == 9) { Ball(); return; }
        else if (key.Code == KeyCode.F6) { _host.Say($"{b.Me.State()} {b.Foe.State()}", true); return; }
        else return;
        if (b.Over) EndBattle();
    }

    private void Tell(List<string> lines)
    {
        if (lines.Count > 0) _host.Say(string.Join(" ", lines), true);
    }

    private void BattleItem()
    {
        // Uses the first item in this fixed order that the bag holds, so healing comes before food
        // and energy.
        var id = new[] { "лекарь", "сочный плод", "корм", "лакомство", "бодрость" }.FirstOrDefault(Has);
        if (id is null) { _host.Say("В мешке нечем подкрепиться.", true); return; }
        var item = Items.ById(id)!;
        Take(id);
        // The battle receives the item's heal value if it has one, otherwise its food value,
        // together with its energy.
        Tell(_battle!.PlayerItem(item.Name, item.Heal > 0 ? item.Heal : item.Food, item.Energy));
    }

    private void Ball()
    {
        var b = _battle!;
        if (_fight != Fight.Hunt) { _host.Say("Покебол бросают только в диких зверей.", true); return; }
        // The best ball in the bag is used first.
        var ball = new[] { "отличный покебол", "хороший покебол", "покебол" }.FirstOrDefault(Has);
        if (ball is null) { _host.Say("В мешке нет покебола: их находят на прогулках и в добыче.", true); return; }
        // The cell check and the health check come before Take, so a refused throw does not use up
        // the ball.
        if (!_save.HasCell)
        {
            _host.Say($"Все ячейки заняты: {_save.Zveri.Count} из {_save.CellCount}. Покебол остался целый — освободи ячейку: сдай зверя в центр или отпусти.", true);
            return;
        }
        // Throws are allowed only at half health or less: with MaxHp 40, Hp 20 is allowed and 20.5
        // is refused.
        if (b.Foe.Hp > b.Foe.MaxHp / 2)
        {
            _host.Say($"{b.Foe.Name} ещё крепок: {Math.Round(b.Foe.Hp)} из {b.Foe.MaxHp}. Покебол остался целый — ослабь его хотя бы до половины здоровья.", true);
            return;
        }
        Take(ball);
        // The catch chance depends on the foe's remaining health share and the quality of the ball
        // used.
        if (_rng.NextDouble() < World.CatchChance(b.Foe.Hp, b.Foe.MaxHp, World.BallQuality(ball)))
        {
            b.Caught();
            var z = b.Foe.Z;
            // A caught animal takes its kind as its name until a name card renames it.
            z.Name = z.Kind;
            z.At = DateTime.UtcNow;
            _save.Zveri.Add(z);
            // A caught released animal is not returned to the released list.
            _releasedFoe = null;
            const int xp = 15;
            Grow(xp);
            _host.AwardPoints(GameId, xp, 0, "зверь пойман в «Зверинце»");
            Done();
            _host.Cue(GameCue.Positive);
            _host.Say($"Пойман! {z.Name} теперь в коллекции: ячеек занято {_save.Zveri.Count} из {_save.CellCount}. Кличку даёт карточка клички. Опыта +{xp}.");
            return;
        }
        // A missed throw can end the battle, so the end check runs again here.
        Tell(b.BallMissed(ball));
        if (b.Over) EndBattle();
    }

    private void EndBattle()
    {
        var b = _battle!;
        var z = _zver!;
        // A released animal that escaped or fled goes back to the released list; this runs before
        // the flee branch so fleeing does not lose it.
        if (_releasedFoe is { } back && !b.CaughtFoe) _save.Released.Add(back);
        // Fleeing gives no experience, coins or loot.
        if (b.Fled) { Done(); return; }
        if (_fight == Fight.Keeper && b.Won)
        {
            var tower = _keeperOf!;
            _save.Towers.Add(tower.Id);
            Grow(World.TourneyWin);
            _host.AwardPoints(GameId, World.TourneyWin, 0, "башня взята", wins: 1);
            Done();
            _host.Say($"Смотритель сдался: башня {tower.Name} твоя. {tower.Note} Доход раз в сутки — первый можно забрать сейчас: Т, затем Num5 на башне.");
            return;
        }
        // A win gives 25 experience and 2 plus twice the difficulty in coins, so a hunt at
        // difficulty 2 pays 6; a loss gives 8 experience and 1 coin.
        var xp = b.Won ? 25 : 8;
        var coins = b.Won ? 2 + b.Difficulty * 2 : 1;
        var drops = Items.Drop(_rng, b.Won, b.Difficulty);
        foreach (var item in drops) Put(item.Id);
        Grow(xp);
        _host.AwardPoints(GameId, xp, coins, b.Won ? "победа в бою" : "бой в «Зверинце»", wins: b.Won ? 1 : 0, losses: b.Won ? 0 : 1);
        Done();
        var loot = drops.Count > 0 ? $", добыча: {string.Join(", ", drops.Select(d => d.Name))}" : "";
        _host.Say($"{(b.Won ? "" : "Бой за противником. ")}Награда: опыта +{xp}, {Coins(coins)}{loot}.");
    }

    /// <summary>Бой кончен: назад к зверю, и всё в профиль.</summary>
    private void Done()
    {
        // Clears every battle field before saving, so the next key goes to the pet pane.
        _battle = null;
        _fight = Fight.None;
        _releasedFoe = null;
        _pane = Pane.Pet;
        Save();
    }

    // ---- коллекция

    private void OpenHerd() => Open(Menu.Herd, HerdLines(),
        $"Коллекция: ячеек занято {_save.Zveri.Count} из {_save.CellCount}. Num5 — взять зверя с собой, У — что сделать со зверем.");

    private List<string> HerdLines()
    {
        // Marks the animal that is currently with the player.
        var lines = _save.Zveri.Select((z, i) =>
            $"{i + 1}. {z.Name}, {z.Kind.ToLowerInvariant()}, {z.Level} уровня{(z == _zver ? ", с тобой" : "")}.").ToList();
        // The extra last line lets the player buy a cell, so HerdPick treats any index past the
        // animals as a purchase.
        lines.Add($"Купить ячейку за {Coins(CellCost)}. Ячеек {_save.CellCount}.");
        return lines;
    }

    private void HerdPick(int i)
    {
        if (i >= _save.Zveri.Count) { BuyCell(); return; }
        _zver = _save.Zveri[i];
        _pane = Pane.Pet;
        _host.Say($"С тобой теперь {_zver.Name}.", true);
    }

    private void BuyCell()
    {
        if (!Pay(CellCost, "ячейка коллекции", "Ячейка")) return;
        _save.Cells++;
        Save();
        // The list is rebuilt so the cell count is current, and the cursor stays where it was.
        _menu = HerdLines();
        _host.Say($"Ячейка куплена: теперь их {_save.CellCount}.", true);
    }

    private void OpenDeeds()
    {
        // On the purchase line there is no animal to act on, so the key does nothing.
        if (_cur >= _save.Zveri.Count) return;
        _picked = _save.Zveri[_cur];
        Open(Menu.Deeds,
        [
            $"Взять {_picked.Name} с собой.",
            $"Отпустить {_picked.Name} в мир.",
            $"Сдать {_picked.Name} в центр за {Coins(_picked.Level * CentrePerLevel)}.",
        ], $"Что сделать с {_picked.Name}?");
    }

    private void DeedPick(int i)
    {
        var z = _picked!;
        if (i == 0) { _zver = z; _pane = Pane.Pet; _host.Say($"С тобой теперь {z.Name}.", true); return; }
        // _deed records 1 for release or 2 for surrender; SurePick uses it after confirmation.
        _deed = i;
        Open(Menu.Sure, [i == 1 ? $"Да, отпустить {z.Name}." : $"Да, сдать {z.Name} в центр.", "Нет."], "Точно?");
    }

    /// <summary>
    /// Отпущенный или сданный зверь уходит из коллекции. Если ушёл последний, тот, с кем
    /// сейчас играют, остаётся до конца партии, а в следующий раз игра предложит выбрать нового.
    /// </summary>
    private void SurePick(int i)
    {
        _pane = Pane.Pet;
        var z = _picked!;
        // Index 0 is "yes"; any other choice keeps the animal.
        if (i != 0) { _host.Say($"{z.Name} остаётся.", true); return; }
        _save.Zveri.Remove(z);
        // If the removed animal was the current one, the first remaining animal takes its place;
        // if none remain, the removed animal stays current.
        if (z == _zver) _zver = _save.Zveri.FirstOrDefault() ?? z;
        if (_deed == 1)
        {
            _save.Released.Add(z);
            Save();
            _host.Say($"{z.Name} ушёл в мир — на прогулке его можно встретить снова.", true);
            return;
        }
        _save.Centre.Add(z);
        // The price is level times CentrePerLevel, so a level-4 animal brings 100 coins; centre
        // animals later fill tournament brackets.
        var price = z.Level * CentrePerLevel;
        _host.AwardPoints(GameId, 0, price, "зверь сдан в центр");
        Save();
        _host.Say($"{z.Name} сдан в центр за {Coins(price)}. Он вернётся соперником на турнирах.");
    }

    // ---- башни и колесо

    private void OpenTowers() => Open(Menu.Towers, TowerLines(), "В округе три башни.");

    private List<string> TowerLines() => World.Towers.Select(t => _save.Towers.Contains(t.Id)
        ? $"{t.Name}: твоя. Num5 — доход и колесо, К — крутить колесо."
        : $"{t.Name}: держит смотритель. Num5 — бой со смотрителем, К — крутить колесо.").ToList();

    private void TowerPick(int i)
    {
        // The tower list and the menu lines come from the same World.Towers order, so the index
        // lines up.
        var tower = World.Towers[i];
        var now = _clock();
        if (!_save.Towers.Contains(tower.Id))
        {
            if (Unfit()) return;
            var z = _zver!;
            _keeperOf = tower;
            // The keeper's element is the current element's index plus 5, modulo 6: index 0 gives
            // 5, and index 3 gives 2.
            var element = (Element)(((int)z.Element + 5) % 6);
            var keeper = Zver.New(element, (School)_rng.Next(3), (Bend)_rng.Next(4), $"смотритель {tower.Name}", z.Level + World.KeeperLevels);
            StartBattle(Fight.Keeper, keeper, 3,
                $"Башню {tower.Name} держит смотритель, {keeper.Level} уровня. Его стихия — {Species.Word(element)}: он подобрал её против твоего зверя.");
            return;
        }
        // Income is paid on the first visit or once a full World.TowerIncome period has passed
        // since the last payment.
        if (!_save.TowerPaid.TryGetValue(tower.Id, out var paid) || now - paid >= World.TowerIncome)
        {
            _save.TowerPaid[tower.Id] = now;
            var gift = _rng.NextDouble() < World.TowerItemChance ? Items.Roll(_rng) : null;
            if (gift is not null) Put(gift.Id);
            _host.AwardPoints(GameId, 0, World.TowerCoins, "доход башни");
            Save();
            _host.Say($"Доход: {Coins(World.TowerCoins)}{(gift is null ? "" : $" и {gift.Name}")}.");
        }
        else _host.Say($"Доход с башни {tower.Name} уже забран: следующий через {Hours(paid + World.TowerIncome - now)}.");
        // Both branches end in Spin, so choosing an owned tower also tries the wheel.
        Spin(tower.Id);
    }

    private static string Hours(TimeSpan left)
    {
        // Rounds up with a floor of one: 0.2 hours reads as 1 hour and 2.1 hours as 3 hours.
        var h = Math.Max(1, (int)Math.Ceiling(left.TotalHours));
        return $"{h} {Cards.Plural(h, "час", "часа", "часов")}";
    }

    private void Spin(string towerId)
    {
        var now = _clock();
        if (!_save.Towers.Contains(towerId)) { _host.Say("Колесо крутят только в своей башне: сначала победи смотрителя.", true); return; }
        if (_save.WheelAt.TryGetValue(towerId, out var at) && now - at < World.WheelEvery)
        {
            _host.Say($"Колесо уже крутили: снова можно через {Hours(at + World.WheelEvery - now)}.", true);
            return;
        }
        // The spin time is stored and saved before the wheel runs, so leaving mid-spin does not
        // give a free spin.
        _save.WheelAt[towerId] = now;
        Save();
        _wheel = new Wheel(_rng);
        _pane = Pane.Wheel;
        _host.Say("Колесо пошло! Оно встанет само, Энтер — остановить рукой.");
    }

    private void WheelKey(GameKey key)
    {
        // Enter, Num5 or Space stops the wheel by hand; other keys are ignored while it spins.
        if (key.Code is not (KeyCode.Enter or KeyCode.Num5 or KeyCode.Space)) return;
        _wheel!.Stop();
        WheelStop();
    }

    private void WheelStop()
    {
        var info = World.SectorAt(_wheel!.Sector);
        _wheel = null;
        _pane = Pane.Pet;
        // A prize is rolled for every sector, but the coin sector pays World.WheelCoins instead,
        // an egg prize adds an egg, and any other prize goes into the bag.
        var prize = World.Prize(info.Sector, _rng);
        if (info.Sector == Sector.Coin) _host.AwardPoints(GameId, 0, World.WheelCoins, "колесо башни");
        else if (prize?.Egg == true) _save.Eggs.Add(new Egg { At = _clock() });
        else if (prize is not null) Put(prize.Id);
        Save();
        _host.Cue(info.Sector == Sector.Wind ? GameCue.Negative : GameCue.Positive);
        _host.Say($"Стрелка встала на {info.Name}: {(prize is null ? info.Note : prize.Name)}.");
    }
}
