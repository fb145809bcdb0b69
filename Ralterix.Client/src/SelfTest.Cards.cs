/*
 * Scripted rule checks for blackjack and poker: a three-player online blackjack game over several
 * deals, a local dealer-draw case, poker against the bot, and two-player online draw poker. Each
 * scenario sets cards, stacks and bets straight into the session with BlackjackPosition and
 * PokerPosition. It then sends keys, through PressAs as a chosen seat at online tables. Counts of
 * Said, SaidTo, Awards and Cues taken before a step make the later checks look only at what that
 * step produced. That is how the privacy checks tell table speech in Said apart from lines sent to
 * one seat in SaidTo.
 */
using Ralterix.Shared;

namespace Ralterix.Client;

/// <summary>Сценарии правил: очко на троих по сети, покер против компьютера и дро-покер по сети.</summary>
internal static partial class SelfTest
{
    private static void CheckBlackjack(Action<string, bool, string> check, PluginLoader.Loaded loaded)
    {
        var c = Checks.Instance;
        var module = loaded.Modules.FirstOrDefault(c.IsBlackjack);
        if (module is null) { check("очко загружается", false, string.Join(", ", loaded.Modules.Select(m => m.Id))); return; }
        check("очко: у каждой настройки есть название и выбор", module.Options.All(c.BlackjackOptionIsValid),
            string.Join(", ", module.Options.Select(o => $"{o.Key}: {o.Values.Length}")));

        // The three names give seats 0, 1 and 2: the table owner, the guest and the third player.
        var (s, host) = StartScenario(loaded, "blackjack", "online", new() { ["deck"] = 1 }, "Evredex", "Гость", "Третий");
        check("очко по сети: вступление называет троих и говорит, что своя рука — только хозяину",
            host.Said.Any(c.BlackjackIntroIsPrivate), host.Said.FirstOrDefault() ?? "");

        // Раздача 1: у хозяина туз червей и семёрка (18), у гостя король червей и четвёрка (14),
        // у третьего десятка и пятёрка (15); у дилера 15, в колоде шестёрка, шестёрка, двойка.
        BlackjackPosition(s, [[141, 70], [131, 40], [100, 50]], [100, 50], deck: [60, 61, 20, 30, 31]);
        // said marks table speech and whispered marks lines sent to single seats; both are moved
        // forward later so that each check sees one step.
        int said = host.Said.Count, whispered = host.SaidTo.Count;
        // After F2 the check expects the host's hand among the lines for seats.
        PressAs(s, host, 0, GameKey.Of(KeyCode.F2));
        check("очко по сети: хозяин слышит свой туз червей", host.SaidTo.Skip(whispered).Any(c.HostHearsAceOfHearts),
            string.Join("; ", host.SaidTo.Skip(whispered).Select(c.DescribeBlackjackHandLine)));
        // This is Enter from seat 1 while seat 0 is to move, so the guest's hand must stay at two
        // cards.
        PressAs(s, host, 1, GameKey.Of(KeyCode.Enter));
        check("очко по сети: гость не берёт карту в чужой ход", host.SaidTo.Skip(whispered).Any(c.GuestWaitsInBlackjack)
            && ((List<List<PlayingCard>>)CardRaw(s, "_hands"))[1].Count == 2,
            string.Join("; ", host.SaidTo.Skip(whispered).Select(c.DescribeBlackjackHandLine)));
        // Space from the host stands on 18 and passes the turn to the guest.
        PressAs(s, host, 0, GameKey.Of(KeyCode.Space));
        check("очко по сети: хозяин говорит «хватит» на 18 — вслух", host.Said.Skip(said).Any(c.AnnouncesHostStandsAt18), SaidSince(host, said));
        check("очко по сети: ход переходит к гостю", host.SaidTo.Skip(whispered).Any(c.GuestHearsBlackjackTurn),
            string.Join("; ", host.SaidTo.Skip(whispered).Select(c.DescribeBlackjackHandLine)));
        // For privacy, no table line may name those cards, and lines for seats other than 0 are
        // tested with the for-others predicate.
        check("очко по сети: карт хозяина не слышат ни стол, ни другие места",
            !host.Said.Skip(said).Any(c.MentionsAceOrKingOfHearts)
            && !host.SaidTo.Skip(whispered).Where(c.IsNotHostSeat).Select(c.GetText).Any(c.MentionsAceOrKingOfHeartsForOthers),
            SaidSince(host, said) + " / " + string.Join("; ", host.SaidTo.Skip(whispered).Where(c.IsNotHostSeat).Select(c.DescribeBlackjackHandLine)));
        // Reset so the next checks see only lines sent after the guest's hit.
        whispered = host.SaidTo.Count;
        // The guest draws a six, making 14 + 6 = 20; the table hears only that a card was taken,
        // and the 20 goes to the guest alone.
        PressAs(s, host, 1, GameKey.Of(KeyCode.Enter));
        check("очко по сети: гость взял шестёрку — вслух только, что он взял карту", host.Said.Skip(said).Any(c.AnnouncesGuestTakesCard)
            && !host.Said.Skip(said).Any(c.AnnouncesGuestAt20), SaidSince(host, said));
        check("очко по сети: гость лично слышит свои 20", host.SaidTo.Skip(whispered).Any(c.GuestIsAskedForCard),
            string.Join("; ", host.SaidTo.Skip(whispered).Select(c.DescribeBlackjackHandLine)));
        PressAs(s, host, 1, GameKey.Of(KeyCode.Space));
        // Counted before the deal ends, so won holds only this deal's results.
        int awards = host.Awards.Count;
        // The third draws the other six, making 15 + 6 = 21, and stops without a further key. The
        // dealer then reveals and draws the two, making 15 + 2 = 17.
        PressAs(s, host, 2, GameKey.Of(KeyCode.Enter));
        string round = SaidSince(host, said);
        check("очко по сети: у третьего двадцать одно — он останавливается сам", host.Said.Skip(said).Any(c.AnnouncesThirdTwentyOne), round);
        check("очко по сети: дилер открывает карты и добирает до 17",
            host.Said.Skip(said).Any(c.AnnouncesDealerReveal) && host.Said.Skip(said).Any(c.AnnouncesDealer17), round);
        check("очко по сети: гость выигрывает с королём червей", host.Said.Skip(said).Any(c.AnnouncesGuestWinsWithKing), round);
        var won = host.Awards.Skip(awards).ToList();
        // 18, 20 and 21 all beat 17, so there must be three awards, each a win scoring 3.
        check("очко по сети: все трое против 17 выиграли — по победе и 3 очка каждому",
            won.Count == 3 && won.All(c.BlackjackAwardIsWin) && won.All(c.BlackjackAwardScoresThree),
            string.Join("; ", won.Select(c.DescribeBlackjackAward)));
        check("очко по сети: хозяину звук победы",
            host.Cues.Any(c.HostGetsBlackjackVictoryCue),
            string.Join("; ", host.Cues.Where(x => x.Seat >= 0).Select(c.DescribeBlackjackCue)));
        check("очко по сети: третьему звук победы",
            host.Cues.Any(c.ThirdGetsBlackjackVictoryCue),
            string.Join("; ", host.Cues.Where(x => x.Seat >= 0).Select(c.DescribeBlackjackCue)));

        // Раздача 2: хозяин берёт к 16 шестёрку — перебор; гость стоит на 18, третий на 19, у дилера 17.
        host.Answer!(true);
        // Deal 2: the first deck card, a six, takes the host's 16 to 22, and the dealer's two
        // again makes 17.
        BlackjackPosition(s, [[100, 60], [100, 80], [100, 90]], [100, 50], deck: [61, 20, 30, 31]);
        said = host.Said.Count;
        awards = host.Awards.Count;
        // The sound list is marked too, since this deal's sound checks skip earlier cues.
        int cues = host.Cues.Count;
        PressAs(s, host, 0, GameKey.Of(KeyCode.Enter));
        // The table hears the bust but neither the six nor the total of 22.
        check("очко по сети: у хозяина перебор — вслух, без его карты и суммы", host.Said.Skip(said).Any(c.AnnouncesHostBust)
            && !host.Said.Skip(said).Any(c.MentionsTwentyTwo), SaidSince(host, said));
        PressAs(s, host, 1, GameKey.Of(KeyCode.Space));
        PressAs(s, host, 2, GameKey.Of(KeyCode.Space));
        round = SaidSince(host, said);
        check("очко по сети: перебор проигрывает, даже если дилер ещё не играл", host.Said.Skip(said).Any(c.AnnouncesHostLosesOnBust), round);
        check("очко по сети: гость выигрывает 18 против 17", host.Said.Skip(said).Any(c.AnnouncesGuestWins18To17), round);
        var bust = host.Awards.Skip(awards).ToList();
        // The third player's 19 also beats 17, so every award for seats above 0 must be a win.
        check("очко по сети: хозяину поражение без очков, гостю победа на 3, третьему победа",
            bust.Any(c.HostBustAwardIsLoss) && bust.Any(c.GuestAwardIsWinWithThree) && bust.Where(a => a.Seat > 0).All(c.BustRoundAwardIsWin),
            string.Join("; ", bust.Select(c.DescribeBustRoundAward)));
        check("очко по сети: перебравшему хозяину звук поражения",
            host.Cues.Skip(cues).Any(c.HostGetsBustDefeatCue),
            string.Join("; ", host.Cues.Skip(cues).Where(x => x.Seat >= 0).Select(c.DescribeBustRoundCue)));
        check("очко по сети: гостю звук победы",
            host.Cues.Skip(cues).Any(c.GuestGetsBustVictoryCue),
            string.Join("; ", host.Cues.Skip(cues).Where(x => x.Seat >= 0).Select(c.DescribeBustRoundCue)));

        // Раздача 3: у хозяина двойка и тройка, он берёт три мелкие карты — пять карт без перебора.
        host.Answer!(true);
        BlackjackPosition(s, [[20, 30], [100, 80], [100, 90]], [100, 50], deck: [40, 21, 31, 20, 30]);
        said = host.Said.Count;
        awards = host.Awards.Count;
        // Three hits bring the host's hand to five cards, and the five-card rule decides it before
        // the guest and the third player stand.
        for (int i = 0; i < 3; i++) PressAs(s, host, 0, GameKey.Of(KeyCode.Enter));
        check("очко по сети: пять карт без перебора объявлены победой", host.Said.Skip(said).Any(c.AnnouncesFiveCardWin), SaidSince(host, said));
        PressAs(s, host, 1, GameKey.Of(KeyCode.Space));
        PressAs(s, host, 2, GameKey.Of(KeyCode.Space));
        check("очко по сети: хозяин выигрывает по правилу пяти карт", host.Said.Skip(said).Any(c.AnnouncesHostWinsWithFiveCards), SaidSince(host, said));
        check("очко по сети: за пять карт хозяину засчитана победа", host.Awards.Skip(awards).Any(c.HostFiveCardAwardIsWin),
            string.Join("; ", host.Awards.Skip(awards).Select(c.DescribeBlackjackAward)));

        // Дилер добирает по позиции: у дилера 12, в колоде пятёрка — дилер берёт её и встаёт на 17.
        var (local, localHost) = StartScenario(loaded, "blackjack");
        // One seat only: the dealer's 12 takes the first deck card, a five, and stands on 17, so
        // the next card must stay in the deck.
        BlackjackPosition(local, [[100, 80]], [100, 20], deck: [50, 60]);
        PressAs(local, localHost, 0, GameKey.Of(KeyCode.Space));
        var dealer = (List<PlayingCard>)CardRaw(local, "_dealer");
        // The dealer's cards must be exactly the two dealt plus that five, with a single award
        // holding one win.
        check("очко: дилер добирает карту до своей границы и останавливается",
            dealer.SequenceEqual(CardList([100, 20, 50])) && localHost.Awards.Count == 1 && localHost.Awards[0].Wins == 1,
            $"у дилера {Cards.List(dealer)}; {localHost.Said[^1]}");
    }

    private static void CheckPoker(Action<string, bool, string> check, PluginLoader.Loaded loaded)
    {
        var c = Checks.Instance;
        var module = loaded.Modules.FirstOrDefault(c.IsPoker);
        if (module is null) { check("покер загружается", false, string.Join(", ", loaded.Modules.Select(m => m.Id))); return; }
        check("покер: у каждой настройки есть название и выбор", module.Options.All(c.PokerOptionIsValid),
            string.Join(", ", module.Options.Select(o => $"{o.Key}: {o.Values.Length}")));

        // Против компьютера, холдем: ставки сравнялись — можно пропустить.
        var (s, host) = StartScenario(loaded, "poker");
        // Heads-up with no board, a pot of 20 and both bets at 10, so nothing is owed and seat 0
        // may check.
        PokerPosition(s, [141, 131], [20, 73], [], pot: 20, level: 10, toAct: 0, bet: [10, 10]);
        PokerPrompt(s);
        s.Key(GameKey.Of(KeyCode.F5));
        check("покер: подсказка называет буквы «пропустить» и «пас»", c.MentionsCheckAndFoldKeys(host.Said[^1]), host.Said[^1]);
        // Two Rights from the first card pass the second one and reach the edge of a two-card
        // hand.
        s.Key(GameKey.Of(KeyCode.Right));
        s.Key(GameKey.Of(KeyCode.Right));
        check("покер: за второй картой руки — край", c.MentionsLastCard(host.Said[^1]), host.Said[^1]);
        s.Key(GameKey.Letter('р'));
        check("покер: поднять можно на большой блайнд — до 20, Эскейп отменяет", c.MentionsRaiseTo20(host.Said[^1]), host.Said[^1]);
        // Escape leaves the raise without betting, so the check key that follows still applies.
        s.Key(GameKey.Of(KeyCode.Escape));
        int mark = host.Said.Count;
        s.Key(GameKey.Letter('п'));
        check("покер: «пропустить» говорит «Вы пропускаете»", host.Said.Skip(mark).Any(c.AnnouncesYouCheck), SaidSince(host, mark));

        // Надо уравнять 10.
        PokerPosition(s, [141, 131], [20, 73], [], pot: 10, level: 10, toAct: 0, bet: [0, 10]);
        PokerPrompt(s);
        mark = host.Said.Count;
        s.Key(GameKey.Of(KeyCode.Enter));
        check("покер: Энтер при ставке соперника уравнивает 10", host.Said.Skip(mark).Any(c.AnnouncesYouCall10), SaidSince(host, mark));

        // У компьютера жетоны кончились на 10: ва-банк на 310 возвращает лишние 300.
        PokerPosition(s, [141, 131], [20, 73], [], pot: 20, level: 10, toAct: 0, stack: [300, 0], bet: [10, 10]);
        PokerPrompt(s);
        mark = host.Said.Count;
        s.Key(GameKey.Letter('б'));
        check("покер: ва-банк ставит всё — 310", host.Said.Skip(mark).Any(c.AnnouncesAllIn310), SaidSince(host, mark));
        check("покер: сверх ставки, которую нечем уравнять, возвращается 300", host.Said.Skip(mark).Any(c.AnnouncesReturn300), SaidSince(host, mark));

        // Чтение цифрами выключено в настройке.
        var (off, offHost) = StartScenario(loaded, "poker", "bot", new() { ["read7"] = 1 });
        // With read7 set to 1, a digit key reports the reading as switched off.
        off.Key(GameKey.Letter('1'));
        check("покер: цифра при выключенном чтении говорит, что оно выключено", c.MentionsDisabledInSettings(offHost.Said[^1]), offHost.Said[^1]);

        // Вскрытие по позиции: флеш червей против пары — банк игрока.
        var (show, showHost) = StartScenario(loaded, "poker");
        // Five board cards, a pot of 40 and nothing bet. Marking seat 1 as having acted means seat
        // 0's check closes the round and goes to showdown.
        PokerPosition(show, [141, 131], [20, 73], [101, 91, 51, 32, 43], pot: 40, level: 0, toAct: 0, bet: [0, 0]);
        ((bool[])CardRaw(show, "_acted"))[1] = true;
        PokerPrompt(show);
        mark = showHost.Said.Count;
        show.Key(GameKey.Letter('п'));
        check("покер: на вскрытии флеш червей берёт банк 40",
            showHost.Said.Skip(mark).Any(c.MentionsShowdown) && showHost.Said.Skip(mark).Any(t => t.Contains("Банк 40 ваш")),
            SaidSince(showHost, mark));
    }

    private static void CheckDrawPoker(Action<string, bool, string> check, PluginLoader.Loaded loaded)
    {
        var c = Checks.Instance;
        // The two names give seat 0 to the owner and seat 1 to the guest.
        var (s, host) = StartScenario(loaded, "poker", "online", new() { ["variant"] = 1 }, "Evredex", "Гость");
        check("покер по сети: вступление называет обоих и говорит, что своя рука — только хозяину",
            host.Said.Any(c.PokerIntroIsPrivate) && host.Said.Any(c.MentionsDrawPoker), host.Said.FirstOrDefault() ?? "");

        // У хозяина пара тузов с тузом червей, у гостя пара дам с дамой червей; после блайндов по 10,
        // у гостя в запасе 30.
        PokerPosition(s, [141, 140, 92, 73, 53], [121, 120, 83, 64, 42], [], pot: 20, level: 10, toAct: 0,
            stack: [290, 30], bet: [10, 10], exchanged: false);
        PokerPrompt(s);
        int said = host.Said.Count, whispered = host.SaidTo.Count;
        // Both seats ask for their hands, and guest then collects the guest-seat lines for the
        // privacy checks below.
        PressAs(s, host, 0, GameKey.Of(KeyCode.F2));
        PressAs(s, host, 1, GameKey.Of(KeyCode.F2));
        var guest = host.SaidTo.Skip(whispered).Where(c.IsGuestSeat).Select(c.GetText).ToList();
        check("покер по сети: хозяин слышит свой туз червей", host.SaidTo.Skip(whispered).Any(c.HostHearsPokerAce),
            string.Join("; ", host.SaidTo.Skip(whispered).Select(c.DescribePokerHandLine)));
        check("покер по сети: гость слышит свою даму червей, но не туз хозяина",
            host.SaidTo.Skip(whispered).Any(c.GuestHearsQueenOfHearts) && !host.SaidTo.Skip(whispered).Any(c.GuestHearsAceOfHearts),
            string.Join(" | ", guest));
        check("покер по сети: ни стол, ни гость не слышат туза червей хозяина",
            !host.Said.Skip(said).Any(c.MentionsPokerAceOrKing) && !guest.Any(c.MentionsPokerAceOrKingForOthers),
            SaidSince(host, said) + " / " + string.Join(" | ", guest));
        whispered = host.SaidTo.Count;
        // Seat 0 must act first, so the guest's check is refused with a wait message.
        PressAs(s, host, 1, GameKey.Letter('п'));
        check("покер по сети: гость не ходит за хозяина", host.SaidTo.Skip(whispered).Any(c.GuestWaitsInPoker),
            string.Join("; ", host.SaidTo.Skip(whispered).Select(c.DescribePokerHandLine)));

        // Круг торговли: оба пропускают — начинается обмен.
        whispered = host.SaidTo.Count;
        // The host checks, then the guest; with both checked the betting round ends and the draw
        // starts with the host.
        PressAs(s, host, 0, GameKey.Letter('п'));
        check("покер по сети: хозяин пропускает — вслух", host.Said.Skip(said).Any(c.AnnouncesHostChecks), SaidSince(host, said));
        PressAs(s, host, 1, GameKey.Letter('п'));
        check("покер по сети: обмен начинается с хозяина, и приглашение слышит он",
            host.SaidTo.Skip(whispered).Any(c.HostHearsDrawPrompt),
            string.Join("; ", host.SaidTo.Skip(whispered).Select(c.DescribeDrawPromptLine)));

        // Хозяин меняет пятую карту (четвёрку) и получает из колоды двойку червей.
        whispered = host.SaidTo.Count;
        // Setting _handAt to 4 puts the host on the fifth card before Enter and Space.
        SetField(s, "_handAt", 4);
        PressAs(s, host, 0, GameKey.Of(KeyCode.Enter));
        PressAs(s, host, 0, GameKey.Of(KeyCode.Space));
        var fresh = host.SaidTo.Skip(whispered).Where(c.HostHearsNewHand).ToList();
        check("покер по сети: хозяин меняет одну карту — вслух", host.Said.Skip(said).Any(c.AnnouncesHostSwapsOneCard), SaidSince(host, said));
        // Exactly one new-hand line is expected, and it must still hold the ace of hearts.
        check("покер по сети: новую руку с тузом червей хозяин слышит сам",
            fresh.Count == 1 && c.MentionsAceOfHearts(fresh[0].Item2),
            string.Join("; ", host.SaidTo.Skip(whispered).Select(c.DescribeNewHandLine)));
        check("покер по сети: затем обмен у гостя", host.SaidTo.Skip(whispered).Any(c.GuestHearsDrawPrompt),
            string.Join("; ", host.SaidTo.Skip(whispered).Select(c.DescribeGuestDrawLine)));
        // The guest's Space with no card picked keeps all five cards.
        PressAs(s, host, 1, GameKey.Of(KeyCode.Space));
        check("покер по сети: гость оставляет все карты — вслух", host.Said.Skip(said).Any(c.AnnouncesGuestKeepsAll), SaidSince(host, said));

        // Второй круг: гость идёт в банк на 30, хозяин уравнивает — вскрытие, банк 80 у хозяина.
        said = host.Said.Count;
        // The guest's all-in of 30 and the host's call of 30 add 60 to the pot of 20, giving 80,
        // and the guest is then out of chips.
        PressAs(s, host, 1, GameKey.Letter('б'));
        PressAs(s, host, 0, GameKey.Letter('у'));
        string end = SaidSince(host, said);
        check("покер по сети: на вскрытии названы обе руки и туз червей",
            host.Said.Skip(said).Any(c.AnnouncesShowdownWithAce) && host.Said.Skip(said).Count(c.MentionsShowdown) == 1, end);
        check("покер по сети: банк 80 забирает хозяин", host.Said.Skip(said).Any(c.AnnouncesHostTakesPot80) && host.Said.Skip(said).Count(c.MentionsPot80) == 1, end);
        // Both counts matter: exactly two awards and exactly one win, with Done set because the
        // guest can't go on.
        check("покер по сети: у гостя кончились жетоны — хозяину победа на 5, гостю поражение",
            host.Awards.Count == 2 && host.Awards.Any(c.HostPokerAwardIsWin) && host.Awards.Any(c.GuestPokerAwardIsLoss)
            && host.Awards.Count(c.PokerAwardIsWin) == 1 && host.Done,
            string.Join("; ", host.Awards.Select(c.DescribePokerAward)));
        check("покер по сети: хозяину звук победы",
            host.Cues.Any(c.HostGetsPokerVictoryCue),
            string.Join("; ", host.Cues.Where(x => x.Seat >= 0).Select(c.DescribePokerCue)));
        check("покер по сети: гостю звук поражения",
            host.Cues.Any(c.GuestGetsPokerDefeatCue),
            string.Join("; ", host.Cues.Where(x => x.Seat >= 0).Select(c.DescribePokerCue)));
    }
}
