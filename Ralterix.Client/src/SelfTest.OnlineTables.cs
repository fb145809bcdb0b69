/*
 * Plays whole networked tables through the recording host and checks who hears what. The tables
 * are two-seat battleship, two-seat durak and three-seat transfer durak. Each scenario starts a
 * session on an online host, overwrites the dealt position by reflection so the rest of the game
 * is fixed, and then presses keys as a chosen seat. Before a step whose output matters, the
 * lengths of Said, SaidTo or Cues are noted, so Skip only looks at what that step produced. The
 * expectations live in the Checks.Instance predicates, and each failure text lists the relevant
 * lines so a mismatch shows what was actually said.
 */
using Ralterix.Shared;

namespace Ralterix.Client;

/// <summary>Сетевые партии: морской бой вдвоём, дурак вдвоём и переводной втроём.</summary>
internal static partial class SelfTest
{
    /// <summary>Хост сетевого стола с местами по именам; ходит хозяин стола, место 0.</summary>
    private static FakeHost OnlineHost(params string[] seats)
    {
        // Setting Online in the initializer writes "online" into Setup.Mode; the first name
        // becomes both seat 0 and the player.
        var host = new FakeHost { Player = seats[0], Online = true };
        host.Seats.AddRange(seats);
        return host;
    }

    /// <summary>
    /// Renders seat-addressed lines for a failure message, one description per line, joined with
    /// bars.
    /// </summary>
    private static string SeatLines(IEnumerable<(int Seat, string Text)> lines, Func<(int Seat, string Text), string> describe) =>
        string.Join(" | ", lines.Select(describe));

    /// <summary>Флот места в морском бою: корабли лежат горизонтально от головы.</summary>
    private static void PlaceFleet(object session, int seat, params (int Head, int Size)[] ships)
    {
        // Reads the session's private _boards array and takes the board for the seat. The ship
        // element type comes from that board's Ships field, so no game type has to be referenced
        // here.
        var board = ((Array)FieldValue(session, "_boards")).GetValue(seat)!;
        var shipType = board.GetType().GetField("Ships")!.FieldType.GetElementType()!;
        var fleet = Array.CreateInstance(shipType, ships.Length);
        for (int i = 0; i < ships.Length; i++)
        {
            // Each ship is built through its non-public constructor and gets consecutive cells
            // from its head: head 30 with size 2 gives cells 30 and 31.
            var ship = Activator.CreateInstance(shipType, nonPublic: true)!;
            SetField(ship, "Size", ships[i].Size);
            SetField(ship, "Cells", Enumerable.Range(ships[i].Head, ships[i].Size).ToList());
            SetField(ship, "Horizontal", true);
            fleet.SetValue(ship, i);
        }
        // The whole Ships array is replaced, so any ships the game placed at Start are dropped.
        SetField(board, "Ships", fleet);
    }

    private static void CheckBattleshipOnline(Action<string, bool, string> check, PluginLoader.Loaded loaded)
    {
        var c = Checks.Instance;
        var module = loaded.Modules.FirstOrDefault(c.IsBattleship);
        check("морской бой есть в каталоге", module != null, "нет модуля battleship");
        // Every later step needs the module, so the scenario stops right after reporting that it
        // is absent.
        if (module == null) return;
        check("у каждой настройки морского боя есть название и хотя бы два значения", module.Options.All(c.BattleshipOptionIsValid),
            string.Join(", ", module.Options.Where(o => !c.BattleshipOptionIsValid(o)).Select(o => o.Key)));

        var host = OnlineHost("Evredex", "Гость");
        var session = module.CreateSession(host);
        session.Start();
        check("морской бой по сети: за столом Evredex и Гость, чужое поле скрыто, свой флот вслух не называется",
            host.Said.Any(c.BattleshipIntroIsPrivate), string.Join(" | ", host.Said));
        check("в сетевом морском бою нет компьютера", !host.Said.Any(c.MentionsComputer) && !host.SaidTo.Any(x => c.MentionsComputer(x.Item2)),
            string.Join(" | ", host.Said));
        // Fleet reports are found by their text. Each check then requires exactly one line naming
        // that player, so a report copied to both seats would count twice and fail.
        var fleets = host.SaidTo.Where(x => x.Item2.Contains(", ваш флот")).ToList();
        check("флот хозяина слышит только хозяин", fleets.Any(c.IsHostFleetReport) && fleets.Count(x => x.Item2.Contains("Evredex, ваш флот")) == 1,
            SeatLines(fleets, c.DescribeFleetLine));
        check("флот гостя слышит только гость", fleets.Any(c.IsGuestFleetReport) && fleets.Count(x => x.Item2.Contains("Гость, ваш флот")) == 1,
            SeatLines(fleets, c.DescribeFleetLine));
        check("в отчёте о флоте хозяина названы палубы", fleets.Where(c.IsHostFleetReport).Any(x => c.MentionsDeckCount(x.Item2)), SeatLines(fleets, c.DescribeFleetLine));
        check("в отчёте о флоте гостя названы палубы", fleets.Where(c.IsGuestFleetReport).Any(x => c.MentionsDeckCountForGuest(x.Item2)), SeatLines(fleets, c.DescribeFleetLine));
        check("гость слышит начало партии", host.Cues.Any(c.GuestGetsStartCue), string.Join(", ", host.Cues.Select(c.DescribeBattleshipCue)));

        // У гостя двухпалубный а 4 – бэ 4 и однопалубный дэ 4, у хозяина — однопалубный в дальнем углу.
        PlaceFleet(session, 1, (30, 2), (34, 1));
        // Cells are numbered row times ten plus column, so the guest's heads 30 and 34 are а 4 and
        // дэ 4 from the comment above. The host's single deck at 99 is the far corner, where no
        // shot in this scenario lands.
        PlaceFleet(session, 0, (99, 1));

        // Seat 1 presses Enter while it is still the host's turn.
        PressAs(session, host, 1, GameKey.Of(KeyCode.Enter));
        check("гость, стреляя не в свой ход, слышит, что стреляет Evredex и надо дождаться хода", host.SaidTo.Any(c.GuestWaitsForHostShot),
            SeatLines(host.SaidTo.Where(x => x.Item1 == 1), c.DescribeWaitingLine));

        // Right moves the host's aim from а 1 to бэ 1.
        PressAs(session, host, 0, GameKey.Of(KeyCode.Right));
        check("хозяин наводит прицел на бэ 1 и слышит, что там ещё не проверяли", host.SaidTo.Any(c.HostHearsUncheckedCell),
            SeatLines(host.SaidTo, c.DescribeCellReportLine));
        check("прицел хозяина не слышит никто, кроме него", !host.Said.Any(c.MentionsUncheckedCell) && !host.SaidTo.Any(x => x.Item1 != 0 && c.MentionsUncheckedCell(x.Item2)),
            SeatLines(host.SaidTo, c.DescribeCellReportLine) + " / " + string.Join(" | ", host.Said));
        // The counts are taken before the shot so the checks below see only what this Enter
        // produced.
        int cues = host.Cues.Count, said = host.SaidTo.Count;
        PressAs(session, host, 0, GameKey.Of(KeyCode.Enter));
        check("хозяин слышит, что выстрел разыгран", host.Cues.Skip(cues).Any(c.HostGetsResolvedCue), string.Join(", ", host.Cues.Skip(cues).Select(c.DescribeBattleshipCue)));
        check("промах по бэ 1 и переход хода к гостю объявляются обоим", host.Said.Any(c.AnnouncesMissAndGuestTurn), string.Join(" | ", host.Said));
        check("гость слышит свой ход с прицелом на а 1, а чужих выстрелов в нём нет", host.SaidTo.Skip(said).Any(c.GuestTurnHidesHostShots),
            SeatLines(host.SaidTo.Skip(said), c.DescribeGuestTurnLine));
        check("гостю звучит сигнал его хода", host.Cues.Skip(cues).Any(c.GuestGetsTurnCue), string.Join(", ", host.Cues.Skip(cues).Select(c.DescribeBattleshipCue)));

        // The guest's shot at а 1 misses the host's corner ship and the turn returns. Home then
        // puts the host's aim on а 1, and three Downs move it to а 4, the head of the guest's
        // two-decker.
        PressAs(session, host, 1, GameKey.Of(KeyCode.Enter));
        PressAs(session, host, 0, GameKey.Of(KeyCode.Home), GameKey.Of(KeyCode.Down), GameKey.Of(KeyCode.Down), GameKey.Of(KeyCode.Down));
        int publicSaid = host.Said.Count;
        cues = host.Cues.Count;
        said = host.SaidTo.Count;
        // A hit keeps the turn, so the host hears the result and then gets its turn cue again.
        PressAs(session, host, 0, GameKey.Of(KeyCode.Enter));
        check("попадание хозяина в а 4 объявляется обоим", host.Said.Skip(publicSaid).Any(c.AnnouncesHostHit), string.Join(" | ", host.Said.Skip(publicSaid)));
        check("гостю звучит попадание по его кораблю", host.Cues.Skip(cues).Any(c.GuestGetsHitCue), string.Join(", ", host.Cues.Skip(cues).Select(c.DescribeBattleshipCue)));
        check("после попадания хозяину говорят «стреляйте ещё»", host.SaidTo.Skip(said).Any(c.HostIsToldToShootAgain), SeatLines(host.SaidTo.Skip(said), c.DescribeShootAgainLine));
        check("после попадания сигнал хода снова звучит хозяину", host.Cues.Skip(cues).Any(c.HostGetsTurnCue), string.Join(", ", host.Cues.Skip(cues).Select(c.DescribeBattleshipCue)));
        check("«стреляйте ещё» не слышит никто, кроме стреляющего",
            !host.SaidTo.Skip(said).Any(x => x.Item1 != 0 && c.MentionsShootAgain(x.Item2)) && !host.Said.Any(c.MentionsShootAgain),
            SeatLines(host.SaidTo.Skip(said), c.DescribeShootAgainLine) + " / " + string.Join(" | ", host.Said.Skip(publicSaid)));

        said = host.SaidTo.Count;
        // F2 asks for a fleet report from the guest's seat. It must stay private to that seat and
        // name the hit on а 4.
        PressAs(session, host, 1, GameKey.Of(KeyCode.F2));
        check("гость по Эф2 слышит раненый двухпалубный в а 4 и два целых корабля", host.SaidTo.Skip(said).Any(c.GuestHearsHitOnOwnShip),
            SeatLines(host.SaidTo.Skip(said), c.DescribeHitReportLine));
        check("сколько кораблей цело у гостя, не звучит вслух для всех", !host.Said.Any(c.MentionsShipsLeft), string.Join(" | ", host.Said));
        check("сколько кораблей цело у гостя, не слышит хозяин", !host.SaidTo.Where(c.IsNotGuestSeat).Any(x => c.MentionsShipsLeftForHost(x.Item2)),
            SeatLines(host.SaidTo.Where(c.IsNotGuestSeat), c.DescribeHitReportLine));

        said = host.SaidTo.Count;
        // Enter on а 4, which is already hit, must be refused rather than counted as a new shot.
        PressAs(session, host, 0, GameKey.Of(KeyCode.Enter));
        check("повторный выстрел в а 4: стрелять незачем, корабль уже ранен", host.SaidTo.Skip(said).Any(c.HostIsToldShipAlreadyHit),
            SeatLines(host.SaidTo.Skip(said), c.DescribeAlreadyHitLine));
        // One step right reaches бэ 4, the second deck, which sinks the two-decker.
        PressAs(session, host, 0, GameKey.Of(KeyCode.Right), GameKey.Of(KeyCode.Enter));
        check("выстрел в бэ 4 топит двухпалубный", host.Said.Any(c.AnnouncesSunkTwoDecker), string.Join(" | ", host.Said.Skip(publicSaid)));

        // Three more steps right go from бэ 4 to дэ 4, the last single-deck ship. Sinking it ends
        // the game, and AskContinue sets Done.
        PressAs(session, host, 0, GameKey.Of(KeyCode.Right), GameKey.Of(KeyCode.Right), GameKey.Of(KeyCode.Right), GameKey.Of(KeyCode.Enter));
        check("последний корабль гостя потоплен: Evredex побеждает", host.Done && host.Said.Any(c.AnnouncesHostFleetVictory),
            string.Join(" | ", host.Said.Skip(publicSaid)));
        check("хозяин слышит свою победу и счёт", host.SaidTo.Any(c.HostHearsBattleshipVictory), SeatLines(host.SaidTo.Skip(said), c.DescribeBattleshipResultLine));
        check("гость слышит своё поражение и счёт", host.SaidTo.Any(c.GuestHearsBattleshipDefeat), SeatLines(host.SaidTo.Skip(said), c.DescribeBattleshipResultLine));
        // AwardTo records every seat in one Awards list, so both results are checked from the same
        // place.
        check("хозяину за победу 4 очка и победа", host.Awards.Any(c.HostBattleshipAwardIsRight), string.Join(" | ", host.Awards.Select(c.DescribeBattleshipAward)));
        check("гостю за поражение 0 очков и поражение", host.Awards.Any(c.GuestBattleshipAwardIsRight), string.Join(" | ", host.Awards.Select(c.DescribeBattleshipAward)));
        check("хозяину звучит победа", host.Cues.Any(c.HostGetsBattleshipVictoryCue), string.Join(", ", host.Cues.Select(c.DescribeBattleshipCue)));
        check("гостю звучит поражение", host.Cues.Any(c.GuestGetsBattleshipDefeatCue), string.Join(", ", host.Cues.Select(c.DescribeBattleshipCue)));
    }

    private static void CheckDurakTwoOnline(Action<string, bool, string> check, PluginLoader.Loaded loaded)
    {
        var c = Checks.Instance;
        // Durak is looked up through the same predicate object; this is the only durak scenario
        // that reports an absent module.
        var module = loaded.Modules.FirstOrDefault(c.IsDurak);
        check("дурак есть в каталоге", module != null, "нет модуля durak");
        if (module == null) return;
        check("у каждой настройки дурака есть название и хотя бы два значения", module.Options.All(c.DurakOptionIsValid),
            string.Join(", ", module.Options.Where(o => !c.DurakOptionIsValid(o)).Select(o => o.Key)));

        var host = OnlineHost("Evredex", "Гость");
        var session = module.CreateSession(host);
        session.Start();
        check("дурак по сети: за столом Evredex и Гость, свою руку слышит только хозяин", host.Said.Any(c.DurakIntroIsPrivate), string.Join(" | ", host.Said));

        // Козырь трефы. У хозяина семёрка червей и шестёрка пик, у гостя восьмёрка и десятка червей,
        // в колоде король и пятёрка червей; ходит хозяин.
        DurakPosition(session, [[71, 60], [81, 101]], [131, 51], trump: 3, attacker: 0, defender: 1);
        // Output from Start is cleared after the forced position, so the checks match only what
        // follows it. Per the comment above, a card is rank times ten plus suit: 71 is the seven
        // of hearts, 60 the six of spades, and trump 3 is clubs.
        host.Said.Clear();
        host.SaidTo.Clear();
        host.Cues.Clear();
        // The guest opens its hand with F3 and presses Enter on the host's turn.
        PressAs(session, host, 1, GameKey.Of(KeyCode.F3), GameKey.Of(KeyCode.Enter));
        check("гость, нажав ход не в свою очередь, слышит «дождитесь своего хода»", host.SaidTo.Any(c.GuestWaitsInDurak),
            SeatLines(host.SaidTo, c.DescribeDurakHandLine));
        // Two Up presses move the host through the opponents' summaries. None of these lines may
        // mention hearts, because every guest card is a heart.
        PressAs(session, host, 0, GameKey.Of(KeyCode.Up), GameKey.Of(KeyCode.Up));
        check("хозяин у противников слышит только число их карт", host.SaidTo.Any(x => x.Item1 == 0) && !host.SaidTo.Where(x => x.Item1 == 0).Any(x => c.MentionsHearts(x.Item2)),
            SeatLines(host.SaidTo.Where(x => x.Item1 == 0), c.DescribeDurakHandLine));

        int cues = host.Cues.Count;
        // Enter plays the host's selected card, the seven of hearts, which both players must hear.
        PressAs(session, host, 0, GameKey.Of(KeyCode.Enter));
        check("хозяин ходит семёркой червей, это слышат оба", host.Said.Any(c.AnnouncesHostLeadsSevenOfHearts), string.Join(" | ", host.Said));
        check("гость слышит, что защищается и бить нужно семёрку червей", host.SaidTo.Any(c.GuestIsToldToDefend),
            SeatLines(host.SaidTo, c.DescribeDefenceLine));
        check("гостю звучит сигнал защиты", host.Cues.Skip(cues).Any(c.GuestGetsDefenceCue), string.Join(", ", host.Cues.Skip(cues).Select(c.DescribeDefenceCue)));
        check("гость слышит свою руку с восьмёркой червей", host.SaidTo.Any(c.GuestHearsEightOfHearts), SeatLines(host.SaidTo, c.DescribeDurakHandLine));
        check("карты гостя не доходят до других мест", !host.SaidTo.Where(c.IsNotGuestSeatInDurak).Any(x => c.MentionsEightOrQueenOfHearts(x.Item2)),
            SeatLines(host.SaidTo, c.DescribeDurakHandLine));

        int said = host.SaidTo.Count;
        // The guest's Enter beats with the eight of hearts, leaving the host holding only the six
        // of spades.
        PressAs(session, host, 1, GameKey.Of(KeyCode.Enter));
        check("гость отбивает семёрку восьмёркой червей", host.Said.Any(c.AnnouncesGuestBeatsSeven), string.Join(" | ", host.Said));
        check("ход возвращается хозяину с одной картой на руке", host.SaidTo.Skip(said).Any(c.HostHearsOwnTurnWithOneCard),
            SeatLines(host.SaidTo.Skip(said), c.DescribeHostTurnLine));

        said = host.SaidTo.Count;
        // Space ends the trick. Both cards go to the discard and the successful defender leads
        // next.
        PressAs(session, host, 0, GameKey.Of(KeyCode.Space));
        check("«бито»: обе карты уходят в отбой", host.Said.Any(c.AnnouncesDiscard), string.Join(" | ", host.Said));
        check("после отбоя ходит гость, защищается хозяин", host.Said.Any(c.AnnouncesGuestLeads), string.Join(" | ", host.Said));
        check("гость ходит последней картой — десяткой червей", host.SaidTo.Skip(said).Any(c.GuestHearsLastTenOfHearts),
            SeatLines(host.SaidTo.Skip(said), c.DescribeGuestLeadLine));
        said = host.SaidTo.Count;
        // F3 reads the host's hand after the draw: the one card kept plus the king and five from
        // the stock gives three.
        PressAs(session, host, 0, GameKey.Of(KeyCode.F3));
        check("хозяин добрал из колоды и слышит три карты: с королём и пятёркой червей", host.SaidTo.Skip(said).Any(c.HostHearsThreeCards),
            SeatLines(host.SaidTo.Skip(said), c.DescribeHostHandLine));
    }

    private static void CheckDurakThreeOnline(Action<string, bool, string> check, PluginLoader.Loaded loaded)
    {
        var c = Checks.Instance;
        var module = loaded.Modules.FirstOrDefault(c.IsDurak);
        // An absent module is not reported again here; only the two-seat durak scenario reports
        // it.
        if (module == null) return;
        var host = OnlineHost("Evredex", "Гость", "Третий");
        // Option rules is set to 1 before the session exists; the intro check expects transfer
        // rules to be named.
        host.Setup.Set("rules", 1);
        var session = module.CreateSession(host);
        session.Start();
        check("переводной дурак по сети втроём: третий назван, правила переводные", host.Said.Any(c.ThreePlayerDurakIntroIsRight), string.Join(" | ", host.Said));

        // Козырь трефы, колода пуста. У хозяина семёрка и восьмёрка пик и девятка червей,
        // у гостя семёрка червей, у третьего семёрка бубён.
        DurakPosition(session, [[70, 80, 91], [71], [72]], [], trump: 3, attacker: 0, defender: 1);
        // The stock is empty, so nobody draws, and once the guest and the third seat hand over
        // their single sevens they are out of cards.
        host.Said.Clear();
        host.SaidTo.Clear();
        host.Cues.Clear();
        // The host leads with Enter, and the guest must now face the seven of spades.
        PressAs(session, host, 0, GameKey.Of(KeyCode.Enter));
        check("гость, защищаясь в переводном, слышит подсказку перевода", host.SaidTo.Any(c.GuestHearsTransferHint),
            SeatLines(host.SaidTo, c.DescribeTransferHintLine));
        // s transfers: the guest adds its seven of hearts and passes the defence to the third
        // seat.
        PressAs(session, host, 1, GameKey.Letter('s'));
        check("гость переводит семёркой червей на третьего", host.Said.Any(c.AnnouncesGuestTransfer), string.Join(" | ", host.Said));
        int said = host.SaidTo.Count;
        // The third seat adds the seven of diamonds and passes the defence back to the host, who
        // now faces three sevens.
        PressAs(session, host, 2, GameKey.Letter('s'));
        check("третий переводит семёркой бубён на хозяина", host.Said.Any(c.AnnouncesThirdTransfer), string.Join(" | ", host.Said));
        check("хозяин слышит, что защищается и бить нужно семёрку пик", host.SaidTo.Skip(said).Any(c.HostIsToldToBeatSevenOfSpades),
            SeatLines(host.SaidTo.Skip(said), c.DescribeDefenceLine));
        said = host.SaidTo.Count;
        // Two Enters beat the seven of spades with the eight and the seven of hearts with the
        // nine. The seven of diamonds stays unbeaten and the host's hand is empty.
        PressAs(session, host, 0, GameKey.Of(KeyCode.Enter), GameKey.Of(KeyCode.Enter));
        check("хозяин отбивает семёрку пик восьмёркой пик", host.Said.Any(c.AnnouncesHostBeatsSevenOfSpades), string.Join(" | ", host.Said));
        check("хозяин отбивает семёрку червей девяткой червей", host.Said.Any(c.AnnouncesHostBeatsSevenOfHearts), string.Join(" | ", host.Said));
        check("с пустой рукой хозяину подсказывают взять карты пробелом", host.SaidTo.Skip(said).Any(c.HostHearsEmptyTableHint),
            SeatLines(host.SaidTo.Skip(said), c.DescribeEmptyTableLine));
        said = host.SaidTo.Count;
        // Taking collects the three attack cards and the two beating cards, five in all. The
        // others are already out, so the host is left as the fool.
        PressAs(session, host, 0, GameKey.Of(KeyCode.Space));
        check("хозяин берёт пять карт со стола", host.Said.Any(c.AnnouncesHostTakesCards), string.Join(" | ", host.Said));
        check("хозяин остаётся дураком, остальные вышли без карт", host.Done && host.Said.Any(c.AnnouncesHostIsFool), string.Join(" | ", host.Said));
        // Exactly one award must go to the host and two to the others, so no seat can be awarded
        // twice.
        check("хозяину записано поражение", host.Awards.Count(c.IsHostAward) == 1 && host.Awards.Where(c.IsHostAward).All(c.HostDurakAwardIsLoss),
            string.Join(" | ", host.Awards.Select(c.DescribeDurakAward)));
        check("гостю и третьему записано по победе", host.Awards.Count(a => !c.IsHostAward(a)) == 2 && host.Awards.Where(a => !c.IsHostAward(a)).All(c.OthersDurakAwardIsWin),
            string.Join(" | ", host.Awards.Select(c.DescribeDurakAward)));
        check("хозяину звучит поражение", host.Cues.Any(c.HostGetsDurakDefeatCue), string.Join(", ", host.Cues.Select(c.DescribeDurakCue)));
        check("гостю звучит победа", host.Cues.Any(c.GuestGetsDurakVictoryCue), string.Join(", ", host.Cues.Select(c.DescribeDurakCue)));
        check("третьему звучит победа", host.Cues.Any(c.ThirdGetsDurakVictoryCue), string.Join(", ", host.Cues.Select(c.DescribeDurakCue)));
        check("хозяин слышит, что остался с картами", host.SaidTo.Skip(said).Any(c.HostHearsLeftWithCards),
            SeatLines(host.SaidTo.Skip(said), c.DescribeDurakResultLine));
    }
}
