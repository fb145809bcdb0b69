using Ralterix.Shared;

namespace Ralterix.Client;

/// <summary>Сетевые партии первой части: морской бой вдвоём, дурак вдвоём и переводной втроём.</summary>
internal static partial class SelfTest
{
    /// <summary>Хост сетевого стола с местами по именам; ходит хозяин стола, место 0.</summary>
    private static FakeHost OnlineTable(params string[] seats)
    {
        var host = new FakeHost { Player = seats[0], Online = true };
        host.Seats.AddRange(seats);
        return host;
    }

    private static string Lines(IEnumerable<(int Seat, string Text)> lines, Func<(int Seat, string Text), string> describe) =>
        string.Join(" | ", lines.Select(describe));

    /// <summary>Флот места в морском бою: корабли лежат горизонтально от головы.</summary>
    private static void BattleshipFleet(object session, int seat, params (int Head, int Size)[] ships)
    {
        var board = ((Array)LotoRaw(session, "_boards")).GetValue(seat)!;
        var shipType = board.GetType().GetField("Ships")!.FieldType.GetElementType()!;
        var fleet = Array.CreateInstance(shipType, ships.Length);
        for (int i = 0; i < ships.Length; i++)
        {
            var ship = Activator.CreateInstance(shipType, nonPublic: true)!;
            LotoField(ship, "Size", ships[i].Size);
            LotoField(ship, "Cells", Enumerable.Range(ships[i].Head, ships[i].Size).ToList());
            LotoField(ship, "Horizontal", true);
            fleet.SetValue(ship, i);
        }
        LotoField(board, "Ships", fleet);
    }

    private static void CheckBattleshipOnline(Action<string, bool, string> check, PluginLoader.Loaded loaded)
    {
        var c = Checks.Instance;
        var module = loaded.Modules.FirstOrDefault(c.IsBattleship);
        check("морской бой есть в каталоге", module != null, "нет модуля battleship");
        if (module == null) return;
        check("у каждой настройки морского боя есть название и хотя бы два значения", module.Options.All(c.BattleshipOptionIsValid),
            string.Join(", ", module.Options.Where(o => !c.BattleshipOptionIsValid(o)).Select(o => o.Key)));

        var host = OnlineTable("Evredex", "Гость");
        var session = module.CreateSession(host);
        session.Start();
        check("морской бой по сети: за столом Evredex и Гость, чужое поле скрыто, свой флот вслух не называется",
            host.Said.Any(c.BattleshipIntroIsPrivate), string.Join(" | ", host.Said));
        check("в сетевом морском бою нет компьютера", !host.Said.Any(c.MentionsComputer) && !host.SaidTo.Any(x => c.MentionsComputer(x.Item2)),
            string.Join(" | ", host.Said));
        var fleets = host.SaidTo.Where(x => x.Item2.Contains(", ваш флот")).ToList();
        check("свой флот слышит только его хозяин", fleets.Any(c.IsHostFleetReport) && fleets.Any(c.IsGuestFleetReport)
            && fleets.All(x => c.IsHostFleetReport(x) || c.IsGuestFleetReport(x)), Lines(fleets, c.DescribeFleetLine));
        check("в отчёте о флоте названы палубы", fleets.Where(c.IsHostFleetReport).Any(x => c.MentionsDeckCount(x.Item2))
            && fleets.Where(c.IsGuestFleetReport).Any(x => c.MentionsDeckCountForGuest(x.Item2)), Lines(fleets, c.DescribeFleetLine));
        check("гость слышит начало партии", host.Cues.Any(c.GuestGetsStartCue), string.Join(", ", host.Cues.Select(c.DescribeBattleshipCue)));

        // У гостя двухпалубный а 4 – бэ 4 и однопалубный дэ 4, у хозяина — однопалубный в дальнем углу.
        BattleshipFleet(session, 1, (30, 2), (34, 1));
        BattleshipFleet(session, 0, (99, 1));

        Press(session, host, 1, K(KeyCode.Enter));
        check("гость, стреляя не в свой ход, слышит, что стреляет Evredex и надо дождаться хода", host.SaidTo.Any(c.GuestWaitsForHostShot),
            Lines(host.SaidTo.Where(x => x.Item1 == 1), c.DescribeWaitingLine));

        Press(session, host, 0, K(KeyCode.Right));
        check("хозяин наводит прицел на бэ 1 и слышит, что там ещё не проверяли, а гость этого не слышит",
            host.SaidTo.Any(c.HostHearsUncheckedCell) && !host.Said.Any(c.MentionsUncheckedCell) && !host.SaidTo.Any(x => x.Item1 != 0 && c.MentionsUncheckedCell(x.Item2)),
            Lines(host.SaidTo, c.DescribeCellReportLine));
        int cues = host.Cues.Count, said = host.SaidTo.Count;
        Press(session, host, 0, K(KeyCode.Enter));
        check("хозяин слышит, что выстрел разыгран", host.Cues.Skip(cues).Any(c.HostGetsResolvedCue), string.Join(", ", host.Cues.Skip(cues).Select(c.DescribeBattleshipCue)));
        check("промах по бэ 1 и переход хода к гостю объявляются обоим", host.Said.Any(c.AnnouncesMissAndGuestTurn), string.Join(" | ", host.Said));
        check("гость слышит свой ход с прицелом на а 1, а чужих выстрелов в нём нет", host.SaidTo.Skip(said).Any(c.GuestTurnHidesHostShots)
            && host.Cues.Skip(cues).Any(c.GuestGetsTurnCue), Lines(host.SaidTo.Skip(said), c.DescribeGuestTurnLine)
                + " / " + string.Join(", ", host.Cues.Skip(cues).Select(c.DescribeBattleshipCue)));

        Press(session, host, 1, K(KeyCode.Enter));
        Press(session, host, 0, K(KeyCode.Home), K(KeyCode.Down), K(KeyCode.Down), K(KeyCode.Down));
        int publicSaid = host.Said.Count;
        cues = host.Cues.Count;
        said = host.SaidTo.Count;
        Press(session, host, 0, K(KeyCode.Enter));
        check("попадание хозяина в а 4 объявляется обоим, гость слышит его звуком", host.Said.Skip(publicSaid).Any(c.AnnouncesHostHit)
            && host.Cues.Skip(cues).Any(c.GuestGetsHitCue), string.Join(" | ", host.Said.Skip(publicSaid))
                + " / " + string.Join(", ", host.Cues.Skip(cues).Select(c.DescribeBattleshipCue)));
        check("после попадания «стреляйте ещё» и сигнал хода слышит только хозяин",
            host.SaidTo.Skip(said).Any(c.HostIsToldToShootAgain) && host.Cues.Skip(cues).Any(c.HostGetsTurnCue)
                && !host.SaidTo.Skip(said).Any(x => x.Item1 != 0 && c.MentionsShootAgain(x.Item2)) && !host.Said.Any(c.MentionsShootAgain),
            Lines(host.SaidTo.Skip(said), c.DescribeShootAgainLine));

        said = host.SaidTo.Count;
        Press(session, host, 1, K(KeyCode.F2));
        check("гость по Эф2 слышит раненый двухпалубный в а 4 и два целых корабля", host.SaidTo.Skip(said).Any(c.GuestHearsHitOnOwnShip),
            Lines(host.SaidTo.Skip(said), c.DescribeHitReportLine));
        check("чтение своего флота гостя не доходит до хозяина",
            !host.SaidTo.Where(c.IsNotGuestSeat).Any(x => c.MentionsShipsLeftForHost(x.Item2)) && !host.Said.Any(c.MentionsShipsLeft),
            Lines(host.SaidTo.Where(c.IsNotGuestSeat), c.DescribeHitReportLine));

        said = host.SaidTo.Count;
        Press(session, host, 0, K(KeyCode.Enter));
        check("повторный выстрел в а 4: стрелять незачем, корабль уже ранен", host.SaidTo.Skip(said).Any(c.HostIsToldShipAlreadyHit),
            Lines(host.SaidTo.Skip(said), c.DescribeAlreadyHitLine));
        Press(session, host, 0, K(KeyCode.Right), K(KeyCode.Enter));
        check("выстрел в бэ 4 топит двухпалубный", host.Said.Any(c.AnnouncesSunkTwoDecker), string.Join(" | ", host.Said.Skip(publicSaid)));

        Press(session, host, 0, K(KeyCode.Right), K(KeyCode.Right), K(KeyCode.Right), K(KeyCode.Enter));
        check("последний корабль гостя потоплен: Evredex побеждает", host.Done && host.Said.Any(c.AnnouncesHostFleetVictory),
            string.Join(" | ", host.Said.Skip(publicSaid)));
        check("итог у каждого свой: хозяину победа, гостю поражение, со счётом побед",
            host.SaidTo.Any(c.HostHearsBattleshipVictory) && host.SaidTo.Any(c.GuestHearsBattleshipDefeat),
            Lines(host.SaidTo.Skip(said), c.DescribeBattleshipResultLine));
        check("награды по местам: хозяину 4 очка и победа, гостю 0 очков и поражение",
            host.Awards.Count == 2 && host.Awards.Any(c.HostBattleshipAwardIsRight) && host.Awards.Any(c.GuestBattleshipAwardIsRight),
            string.Join(" | ", host.Awards.Select(c.DescribeBattleshipAward)));
        check("звук победы у хозяина, поражения у гостя", host.Cues.Any(c.HostGetsBattleshipVictoryCue) && host.Cues.Any(c.GuestGetsBattleshipDefeatCue),
            string.Join(", ", host.Cues.Select(c.DescribeBattleshipCue)));
    }

    private static void CheckDurakTwoOnline(Action<string, bool, string> check, PluginLoader.Loaded loaded)
    {
        var c = Checks.Instance;
        var module = loaded.Modules.FirstOrDefault(c.IsDurak);
        check("дурак есть в каталоге", module != null, "нет модуля durak");
        if (module == null) return;
        check("у каждой настройки дурака есть название и хотя бы два значения", module.Options.All(c.DurakOptionIsValid),
            string.Join(", ", module.Options.Where(o => !c.DurakOptionIsValid(o)).Select(o => o.Key)));

        var host = OnlineTable("Evredex", "Гость");
        var session = module.CreateSession(host);
        session.Start();
        check("дурак по сети: за столом Evredex и Гость, свою руку слышит только хозяин", host.Said.Any(c.DurakIntroIsPrivate), string.Join(" | ", host.Said));

        // Козырь трефы. У хозяина семёрка червей и шестёрка пик, у гостя восьмёрка и десятка червей,
        // в колоде король и пятёрка червей; ходит хозяин.
        DurakPosition(session, [[71, 60], [81, 101]], [131, 51], trump: 3, attacker: 0, defender: 1);
        host.Said.Clear();
        host.SaidTo.Clear();
        host.Cues.Clear();
        Press(session, host, 1, K(KeyCode.F3), K(KeyCode.Enter));
        check("гость, нажав ход не в свою очередь, слышит «дождитесь своего хода»", host.SaidTo.Any(c.GuestWaitsInDurak),
            Lines(host.SaidTo, c.DescribeDurakHandLine));
        Press(session, host, 0, K(KeyCode.Up), K(KeyCode.Up));
        check("хозяин у противников слышит только число их карт", host.SaidTo.Any(x => x.Item1 == 0) && !host.SaidTo.Where(x => x.Item1 == 0).Any(x => c.MentionsHearts(x.Item2)),
            Lines(host.SaidTo.Where(x => x.Item1 == 0), c.DescribeDurakHandLine));

        int cues = host.Cues.Count;
        Press(session, host, 0, K(KeyCode.Enter));
        check("хозяин ходит семёркой червей, это слышат оба", host.Said.Any(c.AnnouncesHostLeadsSevenOfHearts), string.Join(" | ", host.Said));
        check("гость слышит, что защищается и бить нужно семёрку червей", host.SaidTo.Any(c.GuestIsToldToDefend),
            Lines(host.SaidTo, c.DescribeDefenceLine));
        check("гостю звучит сигнал защиты", host.Cues.Skip(cues).Any(c.GuestGetsDefenceCue), string.Join(", ", host.Cues.Skip(cues).Select(c.DescribeDefenceCue)));
        check("свою руку гость слышит сам, и его карты не доходят до других мест",
            host.SaidTo.Any(c.GuestHearsEightOfHearts) && !host.SaidTo.Where(c.IsNotGuestSeatInDurak).Any(x => c.MentionsEightOrQueenOfHearts(x.Item2)),
            Lines(host.SaidTo, c.DescribeDurakHandLine));

        int said = host.SaidTo.Count;
        Press(session, host, 1, K(KeyCode.Enter));
        check("гость отбивает семёрку восьмёркой червей", host.Said.Any(c.AnnouncesGuestBeatsSeven), string.Join(" | ", host.Said));
        check("ход возвращается хозяину с одной картой на руке", host.SaidTo.Skip(said).Any(c.HostHearsOwnTurnWithOneCard),
            Lines(host.SaidTo.Skip(said), c.DescribeHostTurnLine));

        said = host.SaidTo.Count;
        Press(session, host, 0, K(KeyCode.Space));
        check("«бито»: одна карта уходит в отбой, дальше ходит гость", host.Said.Any(c.AnnouncesDiscard) && host.Said.Any(c.AnnouncesGuestLeads),
            string.Join(" | ", host.Said));
        check("гость ходит последней картой — десяткой червей", host.SaidTo.Skip(said).Any(c.GuestHearsLastTenOfHearts),
            Lines(host.SaidTo.Skip(said), c.DescribeGuestLeadLine));
        said = host.SaidTo.Count;
        Press(session, host, 0, K(KeyCode.F3));
        check("хозяин добрал из колоды и слышит три карты: с королём и пятёркой червей", host.SaidTo.Skip(said).Any(c.HostHearsThreeCards),
            Lines(host.SaidTo.Skip(said), c.DescribeHostHandLine));
    }

    private static void CheckDurakThreeOnline(Action<string, bool, string> check, PluginLoader.Loaded loaded)
    {
        var c = Checks.Instance;
        var module = loaded.Modules.FirstOrDefault(c.IsDurak);
        if (module == null) return;
        var host = OnlineTable("Evredex", "Гость", "Третий");
        host.Setup.Set("rules", 1);
        var session = module.CreateSession(host);
        session.Start();
        check("переводной дурак по сети втроём: третий назван, правила переводные", host.Said.Any(c.ThreePlayerDurakIntroIsRight), string.Join(" | ", host.Said));

        // Козырь трефы, колода пуста. У хозяина семёрка и восьмёрка пик и девятка червей,
        // у гостя семёрка червей, у третьего семёрка бубён.
        DurakPosition(session, [[70, 80, 91], [71], [72]], [], trump: 3, attacker: 0, defender: 1);
        host.Said.Clear();
        host.SaidTo.Clear();
        host.Cues.Clear();
        Press(session, host, 0, K(KeyCode.Enter));
        check("гость, защищаясь в переводном, слышит подсказку перевода", host.SaidTo.Any(c.GuestHearsTransferHint),
            Lines(host.SaidTo, c.DescribeTransferHintLine));
        Press(session, host, 1, GameKey.Letter('s'));
        check("гость переводит семёркой червей на третьего", host.Said.Any(c.AnnouncesGuestTransfer), string.Join(" | ", host.Said));
        int said = host.SaidTo.Count;
        Press(session, host, 2, GameKey.Letter('s'));
        check("третий переводит семёркой бубён на хозяина", host.Said.Any(c.AnnouncesThirdTransfer), string.Join(" | ", host.Said));
        check("хозяин слышит, что защищается и бить нужно семёрку пик", host.SaidTo.Skip(said).Any(c.HostIsToldToBeatSevenOfSpades),
            Lines(host.SaidTo.Skip(said), c.DescribeDefenceLine));
        said = host.SaidTo.Count;
        Press(session, host, 0, K(KeyCode.Enter), K(KeyCode.Enter));
        check("хозяин отбивает семёрку пик восьмёркой и семёрку червей девяткой",
            host.Said.Any(c.AnnouncesHostBeatsSevenOfSpades) && host.Said.Any(c.AnnouncesHostBeatsSevenOfHearts), string.Join(" | ", host.Said));
        check("с пустой рукой хозяину подсказывают взять карты пробелом", host.SaidTo.Skip(said).Any(c.HostHearsEmptyTableHint),
            Lines(host.SaidTo.Skip(said), c.DescribeEmptyTableLine));
        said = host.SaidTo.Count;
        Press(session, host, 0, K(KeyCode.Space));
        check("хозяин берёт три карты и остаётся дураком", host.Done && host.Said.Any(c.AnnouncesHostTakesCards) && host.Said.Any(c.AnnouncesHostIsFool),
            string.Join(" | ", host.Said));
        check("награды по местам: хозяину поражение, гостю и третьему по победе",
            host.Awards.Count == 3 && host.Awards.Where(c.IsHostAward).All(c.HostDurakAwardIsLoss) && host.Awards.Any(c.IsHostAward)
                && host.Awards.Where(a => !c.IsHostAward(a)).All(c.OthersDurakAwardIsWin),
            string.Join(" | ", host.Awards.Select(c.DescribeDurakAward)));
        check("звук поражения у хозяина, победы у гостя и третьего",
            host.Cues.Any(c.HostGetsDurakDefeatCue) && host.Cues.Any(c.GuestGetsDurakVictoryCue) && host.Cues.Any(c.ThirdGetsDurakVictoryCue),
            string.Join(", ", host.Cues.Select(c.DescribeDurakCue)));
        check("хозяин слышит, что остался с картами", host.SaidTo.Skip(said).Any(c.HostHearsLeftWithCards),
            Lines(host.SaidTo.Skip(said), c.DescribeDurakResultLine));
    }
}
