/*
 * Holds the predicates and formatters that self-test scenarios use to inspect what game modules
 * produce: announcement strings, per-seat lines as (Seat, Text), per-seat sound cues as (Seat,
 * GameCue), and per-seat results as (Seat, Score, Wins, Losses). Every member reads only its
 * argument, except HasKnownGroup, which also reads Achievements.Groups. So the one shared Instance
 * can be used by any scenario in any order. Text tests are plain substring or prefix matches. Seat
 * 0 is the seat the names call host, seat 1 the guest and seat 2 the third player, matching the
 * names the expected texts contain. The Describe methods render the same tuples as "место N: …"
 * lines.
 */
using System;
using System.Collections.Generic;
using Ralterix.Client.Ui;
using Ralterix.Shared;

namespace Ralterix.Client;

internal static partial class SelfTest
{
    private sealed partial class Checks
    {
        /// <summary>
        /// The single shared instance. Nothing in this part keeps state, so repeated calls on it
        /// always give the same answers.
        /// </summary>
        public static readonly Checks Instance = new Checks();
        /// <summary>
        /// string.Contains(string) is an ordinal, case-sensitive substring test. A null text throws
        /// NullReferenceException rather than returning false, and this holds for every text
        /// predicate below.
        /// </summary>
        internal bool SpeaksCellA1(string t)
        {
            return t.Contains("а 1");
        }

        /// <summary>
        /// String == compares ordinally and exactly, so an Id of "TicTacToe" or one with a trailing
        /// space does not match.
        /// </summary>
        internal bool IsTicTacToe(IGameModule m)
        {
            return m.Id == "tictactoe";
        }

        /// <summary>
        /// True when the two-player phrase appears anywhere in the text, whatever surrounds it.
        /// </summary>
        internal bool MentionsTwoPlayers(string t)
        {
            return t.Contains("вдвоём");
        }

        /// <summary>
        /// Matches the action by Id alone; no other field of the GameAction is read.
        /// </summary>
        internal bool IsFreeAction(GameAction action)
        {
            return action.Id == "free";
        }

        /// <summary>
        /// An option passes when it offers at least one value and has a non-empty title. This
        /// tic-tac-toe check needs only one value, whereas the other option checks here need two. A
        /// null Values or Title throws.
        /// </summary>
        internal bool TicTacToeOptionIsValid(GameOption o)
        {
            // The value count is tested first, so an option with an empty array fails without its
            // title being read.
            if (o.Values.Length >= 1)
            {
                return o.Title.Length > 0;
            }

            return false;
        }

        /// <summary>
        /// Passes every key other than "row", a null key included.
        /// </summary>
        internal bool IsNotRowOption(GameOption o)
        {
            return o.Key != "row";
        }

        internal bool MentionsForbiddenRow(string t)
        {
            return t.Contains("Запретный ряд");
        }

        /// <summary>
        /// Exact Id match, as in IsTicTacToe, for the battleship module.
        /// </summary>
        internal bool IsBattleship(IGameModule m)
        {
            return m.Id == "battleship";
        }

        /// <summary>
        /// Needs at least two values and a non-empty title. For example, Values {"a"} with title
        /// "Size" fails, while Values {"a","b"} passes.
        /// </summary>
        internal bool BattleshipOptionIsValid(GameOption o)
        {
            if (o.Values.Length >= 2)
            {
                return o.Title.Length > 0;
            }

            return false;
        }

        /// <summary>
        /// Contains is case-sensitive, so only the capitalised form of the word matches.
        /// </summary>
        internal bool MentionsComputer(string t)
        {
            return t.Contains("Компьютер");
        }

        /// <summary>
        /// All three phrases must be present, in any order. Each nested if returns false as soon as
        /// one phrase is missing.
        /// </summary>
        internal bool BattleshipIntroIsPrivate(string t)
        {
            if (t.Contains("За столом: Evredex, Гость"))
            {
                if (t.Contains("чужое скрыто"))
                {
                    return t.Contains("вслух не называется");
                }

                return false;
            }

            return false;
        }

        /// <summary>
        /// The seat is checked before the text, so a report addressed to the host by name but
        /// delivered to another seat fails.
        /// </summary>
        internal bool IsHostFleetReport((int Seat, string Text) x)
        {
            if (x.Seat == 0)
            {
                return x.Text.Contains("Evredex, ваш флот");
            }

            return false;
        }

        /// <summary>
        /// The mirror of IsHostFleetReport, for seat 1 and the guest's name.
        /// </summary>
        internal bool IsGuestFleetReport((int Seat, string Text) x)
        {
            if (x.Seat == 1)
            {
                return x.Text.Contains("Гость, ваш флот");
            }

            return false;
        }

        /// <summary>
        /// Renders a seat line for failure output; for example, (1, "ход") becomes "место 1: ход".
        /// Every Describe…Line method below uses this same pattern.
        /// </summary>
        internal string DescribeFleetLine((int Seat, string Text) x)
        {
            return $"место {x.Seat}: {x.Text}";
        }

        /// <summary>
        /// Tests a word stem rather than a whole word, so every inflected form beginning with it
        /// matches.
        /// </summary>
        internal bool MentionsDeckCount(string t)
        {
            return t.Contains("палубн");
        }

        /// <summary>
        /// Applies the same stem test as MentionsDeckCount.
        /// </summary>
        internal bool MentionsDeckCountForGuest(string t)
        {
            return t.Contains("палубн");
        }

        /// <summary>
        /// The &amp;&amp; chain requires seat 1 first, then the sentence naming the host as
        /// shooter, and finally the wait instruction.
        /// </summary>
        internal bool GuestWaitsForHostShot((int Seat, string Text) x)
        {
            if (x.Seat == 1 && x.Text.Contains("Сейчас стреляет Evredex"))
            {
                return x.Text.Contains("дождитесь своего хода");
            }

            return false;
        }

        /// <summary>
        /// True only when seat 1 received GameCue.Start. Any other cue at seat 1, or Start at
        /// another seat, gives false.
        /// </summary>
        internal bool GuestGetsStartCue((int Seat, GameCue Cue) c)
        {
            if (c.Seat == 1)
            {
                return c.Cue == GameCue.Start;
            }

            return false;
        }

        internal string DescribeWaitingLine((int Seat, string Text) x)
        {
            return $"место {x.Seat}: {x.Text}";
        }

        /// <summary>
        /// Seat 1's line must name the ship type, the cell and a remaining-ship count of 2. A hit
        /// report that lacks the count fails.
        /// </summary>
        internal bool GuestHearsHitOnOwnShip((int Seat, string Text) x)
        {
            if (x.Seat == 1 && x.Text.Contains("двухпалубный") && x.Text.Contains("а 4"))
            {
                return x.Text.Contains("Кораблей цело: 2");
            }

            return false;
        }

        /// <summary>
        /// Keeps lines for every seat except 1, including seat 2 or any other number.
        /// </summary>
        internal bool IsNotGuestSeat((int Seat, string Text) x)
        {
            return x.Seat != 1;
        }

        internal string DescribeHitReportLine((int Seat, string Text) x)
        {
            return $"место {x.Seat}: {x.Text}";
        }

        /// <summary>
        /// The same substring is also tested by MentionsShipsLeftForHost.
        /// </summary>
        internal bool MentionsShipsLeft(string t)
        {
            return t.Contains("Кораблей цело");
        }

        internal bool MentionsShipsLeftForHost(string t)
        {
            return t.Contains("Кораблей цело");
        }

        /// <summary>
        /// Seat 0 only; the cell name and the "not yet checked" phrase must both appear in the
        /// line.
        /// </summary>
        internal bool HostHearsUncheckedCell((int Seat, string Text) x)
        {
            if (x.Seat == 0 && x.Text.Contains("бэ 1"))
            {
                return x.Text.Contains("ещё не проверяли");
            }

            return false;
        }

        /// <summary>
        /// True only for GameCue.FireResolved at seat 0.
        /// </summary>
        internal bool HostGetsResolvedCue((int Seat, GameCue Cue) c)
        {
            if (c.Seat == 0)
            {
                return c.Cue == GameCue.FireResolved;
            }

            return false;
        }

        /// <summary>
        /// Looks for the "not yet checked" phrase in any text, with no seat involved.
        /// </summary>
        internal bool MentionsUncheckedCell(string t)
        {
            return t.Contains("ещё не проверяли");
        }

        internal string DescribeCellReportLine((int Seat, string Text) x)
        {
            return $"место {x.Seat}: {x.Text}";
        }

        /// <summary>
        /// The miss sentence is matched word for word, final period included, and the turn-change
        /// sentence must be in the same string.
        /// </summary>
        internal bool AnnouncesMissAndGuestTurn(string t)
        {
            if (t.Contains("Evredex: мимо, бэ 1 — там пусто."))
            {
                return t.Contains("Теперь стреляет Гость.");
            }

            return false;
        }

        /// <summary>
        /// Seat 1's turn line must name the turn and the aiming cell, and it must not contain the
        /// host's earlier target cell anywhere. A single extra mention of that cell fails the
        /// check.
        /// </summary>
        internal bool GuestTurnHidesHostShots((int Seat, string Text) x)
        {
            if (x.Seat == 1 && x.Text.Contains("Гость, ваш ход") && x.Text.Contains("Прицел а 1"))
            {
                return !x.Text.Contains("бэ 1");
            }

            return false;
        }

        /// <summary>
        /// Seat 1 with GameCue.FirePrepare. GuestGetsDefenceCue expects the same cue at the same
        /// seat.
        /// </summary>
        internal bool GuestGetsTurnCue((int Seat, GameCue Cue) c)
        {
            if (c.Seat == 1)
            {
                return c.Cue == GameCue.FirePrepare;
            }

            return false;
        }

        internal string DescribeGuestTurnLine((int Seat, string Text) x)
        {
            return $"место {x.Seat}: {x.Text}";
        }

        /// <summary>
        /// One exact phrase, trailing period included, so the name, the result and the cell must
        /// appear in that order.
        /// </summary>
        internal bool AnnouncesHostHit(string t)
        {
            return t.Contains("Evredex: ранил, а 4.");
        }

        /// <summary>
        /// Seat 1 with GameCue.Hit; a Hit cue at any other seat fails.
        /// </summary>
        internal bool GuestGetsHitCue((int Seat, GameCue Cue) c)
        {
            if (c.Seat == 1)
            {
                return c.Cue == GameCue.Hit;
            }

            return false;
        }

        /// <summary>
        /// For seat 0 only the shoot-again phrase is needed. Both conditions sit in a single if
        /// that returns true directly.
        /// </summary>
        internal bool HostIsToldToShootAgain((int Seat, string Text) x)
        {
            if (x.Seat == 0 && x.Text.Contains("Стреляйте ещё"))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Seat 0 with GameCue.FirePrepare, the cue that GuestGetsTurnCue expects at seat 1.
        /// </summary>
        internal bool HostGetsTurnCue((int Seat, GameCue Cue) c)
        {
            if (c.Seat == 0)
            {
                return c.Cue == GameCue.FirePrepare;
            }

            return false;
        }

        internal bool MentionsShootAgain(string t)
        {
            return t.Contains("Стреляйте ещё");
        }

        internal string DescribeShootAgainLine((int Seat, string Text) x)
        {
            return $"место {x.Seat}: {x.Text}";
        }

        /// <summary>
        /// Seat 0 must hear both phrases; either one alone is not enough.
        /// </summary>
        internal bool HostIsToldShipAlreadyHit((int Seat, string Text) x)
        {
            if (x.Seat == 0 && x.Text.Contains("стрелять незачем"))
            {
                return x.Text.Contains("корабль уже ранен");
            }

            return false;
        }

        internal string DescribeAlreadyHitLine((int Seat, string Text) x)
        {
            return $"место {x.Seat}: {x.Text}";
        }

        /// <summary>
        /// One exact phrase that covers the result, the cell and the sunk ship's type.
        /// </summary>
        internal bool AnnouncesSunkTwoDecker(string t)
        {
            return t.Contains("убил, бэ 4 — потоплен двухпалубный");
        }

        internal bool AnnouncesHostFleetVictory(string t)
        {
            return t.Contains("Evredex топит весь чужой флот и побеждает.");
        }

        /// <summary>
        /// "победа" is lowercase, so a capitalised form would not match. "Побед 1" is only a prefix
        /// test, so a line reading "Побед 12" passes too.
        /// </summary>
        internal bool HostHearsBattleshipVictory((int Seat, string Text) x)
        {
            if (x.Seat == 0 && x.Text.Contains("победа"))
            {
                return x.Text.Contains("Побед 1");
            }

            return false;
        }

        /// <summary>
        /// Seat 1 must hear the defeat word together with a win count whose text starts "Побед 0".
        /// </summary>
        internal bool GuestHearsBattleshipDefeat((int Seat, string Text) x)
        {
            if (x.Seat == 1 && x.Text.Contains("поражение"))
            {
                return x.Text.Contains("Побед 0");
            }

            return false;
        }

        internal string DescribeBattleshipResultLine((int Seat, string Text) x)
        {
            return $"место {x.Seat}: {x.Text}";
        }

        /// <summary>
        /// The host's award must be seat 0 with a score of 4 and exactly one win; losses are not
        /// checked.
        /// </summary>
        internal bool HostBattleshipAwardIsRight((int Seat, int Score, int Wins, int Losses) a)
        {
            if (a.Seat == 0 && a.Score == 4 && a.Wins == 1)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// The guest's award must be seat 1 with a score of 0 and exactly one loss; wins are not
        /// checked.
        /// </summary>
        internal bool GuestBattleshipAwardIsRight((int Seat, int Score, int Wins, int Losses) a)
        {
            if (a.Seat == 1 && a.Score == 0)
            {
                return a.Losses == 1;
            }

            return false;
        }

        /// <summary>
        /// The summary leaves out losses, so two awards that differ only in losses print alike.
        /// </summary>
        internal string DescribeBattleshipAward((int Seat, int Score, int Wins, int Losses) a)
        {
            return $"место {a.Seat}: очков {a.Score}, побед {a.Wins}";
        }

        internal bool HostGetsBattleshipVictoryCue((int Seat, GameCue Cue) c)
        {
            if (c.Seat == 0)
            {
                return c.Cue == GameCue.Victory;
            }

            return false;
        }

        internal bool GuestGetsBattleshipDefeatCue((int Seat, GameCue Cue) c)
        {
            if (c.Seat == 1)
            {
                return c.Cue == GameCue.Defeat;
            }

            return false;
        }

        /// <summary>
        /// The cue prints in the enum's default string form; for example, (0, GameCue.Victory)
        /// gives "место 0: Victory".
        /// </summary>
        internal string DescribeBattleshipCue((int Seat, GameCue Cue) c)
        {
            return $"место {c.Seat}: {c.Cue}";
        }

        internal bool IsDurak(IGameModule m)
        {
            return m.Id == "durak";
        }

        /// <summary>
        /// Applies the same two-value, non-empty-title rule as the other option checks.
        /// </summary>
        internal bool DurakOptionIsValid(GameOption o)
        {
            if (o.Values.Length >= 2)
            {
                return o.Title.Length > 0;
            }

            return false;
        }

        /// <summary>
        /// The title, both player names and the privacy sentence must all appear, each nested level
        /// returning false when its phrase is missing.
        /// </summary>
        internal bool DurakIntroIsPrivate(string t)
        {
            if (t.Contains("Дурак по сети"))
            {
                if (t.Contains("Evredex"))
                {
                    if (t.Contains("Гость"))
                    {
                        return t.Contains("Свою руку слышит только её хозяин");
                    }

                    return false;
                }

                return false;
            }

            return false;
        }

        /// <summary>
        /// Checks only that seat 1 is told to wait, not who is named as acting.
        /// </summary>
        internal bool GuestWaitsInDurak((int Seat, string Text) x)
        {
            if (x.Seat == 1)
            {
                return x.Text.Contains("дождитесь своего хода");
            }

            return false;
        }

        /// <summary>
        /// Passes when the card name appears anywhere in seat 1's line.
        /// </summary>
        internal bool GuestHearsEightOfHearts((int Seat, string Text) x)
        {
            if (x.Seat == 1)
            {
                return x.Text.Contains("восьмёрка червей");
            }

            return false;
        }

        /// <summary>
        /// Applies the same seat filter as IsNotGuestSeat, to durak lines.
        /// </summary>
        internal bool IsNotGuestSeatInDurak((int Seat, string Text) x)
        {
            return x.Seat != 1;
        }

        internal string DescribeDurakHandLine((int Seat, string Text) x)
        {
            return $"место {x.Seat}: {x.Text}";
        }

        /// <summary>
        /// Returns true at once when the eight is named; otherwise the queen decides. A text naming
        /// only the queen passes on the second test.
        /// </summary>
        internal bool MentionsEightOrQueenOfHearts(string t)
        {
            if (!t.Contains("восьмёрка червей"))
            {
                return t.Contains("дама червей");
            }

            return true;
        }

        /// <summary>
        /// Only the suit word is tested, so any card of hearts matches.
        /// </summary>
        internal bool MentionsHearts(string t)
        {
            return t.Contains("червей");
        }

        internal bool AnnouncesHostLeadsSevenOfHearts(string t)
        {
            return t.Contains("Evredex ходит — семёрка червей.");
        }

        /// <summary>
        /// Seat 1 must be told both that it defends and which card it has to beat.
        /// </summary>
        internal bool GuestIsToldToDefend((int Seat, string Text) x)
        {
            if (x.Seat == 1 && x.Text.Contains("Гость, вы защищаетесь") && x.Text.Contains("Бить нужно семёрка червей"))
            {
                return true;
            }

            return false;
        }

        internal string DescribeDefenceLine((int Seat, string Text) x)
        {
            return $"место {x.Seat}: {x.Text}";
        }

        /// <summary>
        /// Seat 1 with GameCue.FirePrepare, the same cue GuestGetsTurnCue expects in battleship.
        /// </summary>
        internal bool GuestGetsDefenceCue((int Seat, GameCue Cue) c)
        {
            if (c.Seat == 1)
            {
                return c.Cue == GameCue.FirePrepare;
            }

            return false;
        }

        /// <summary>
        /// Renders a seat and a cue as "место N: CueName".
        /// </summary>
        internal string DescribeDefenceCue((int Seat, GameCue Cue) c)
        {
            return $"место {c.Seat}: {c.Cue}";
        }

        /// <summary>
        /// The exact sentence, naming both the card led and the card used to beat it.
        /// </summary>
        internal bool AnnouncesGuestBeatsSeven(string t)
        {
            return t.Contains("Гость отбивает семёрка червей — восьмёрка червей.");
        }

        /// <summary>
        /// Seat 0 must hear its turn announced together with a hand of exactly the one-card
        /// wording.
        /// </summary>
        internal bool HostHearsOwnTurnWithOneCard((int Seat, string Text) x)
        {
            if (x.Seat == 0 && x.Text.Contains("Evredex, ваш ход"))
            {
                return x.Text.Contains("У вас 1 карта");
            }

            return false;
        }

        internal string DescribeHostTurnLine((int Seat, string Text) x)
        {
            return $"место {x.Seat}: {x.Text}";
        }

        /// <summary>
        /// The exact sentence, with two cards going to the discard.
        /// </summary>
        internal bool AnnouncesDiscard(string t)
        {
            return t.Contains("Бито. 2 карты уходят в отбой.");
        }

        /// <summary>
        /// Matches the sentence that names both the new attacker and the new defender.
        /// </summary>
        internal bool AnnouncesGuestLeads(string t)
        {
            return t.Contains("Ходит Гость, защищается Evredex.");
        }

        /// <summary>
        /// Seat 1's single remaining card must be named as the ten of hearts in this exact wording.
        /// </summary>
        internal bool GuestHearsLastTenOfHearts((int Seat, string Text) x)
        {
            if (x.Seat == 1 && x.Text.Contains("Гость, ваш ход"))
            {
                return x.Text.Contains("У вас 1 карта: десятка червей");
            }

            return false;
        }

        internal string DescribeGuestLeadLine((int Seat, string Text) x)
        {
            return $"место {x.Seat}: {x.Text}";
        }

        /// <summary>
        /// Seat 0 must be told it holds three cards and must hear both the king and the five of
        /// hearts. Any other card in the line is ignored.
        /// </summary>
        internal bool HostHearsThreeCards((int Seat, string Text) x)
        {
            if (x.Seat == 0 && x.Text.Contains("У вас 3 карты"))
            {
                if (x.Text.Contains("король червей"))
                {
                    return x.Text.Contains("пятёрка червей");
                }

                return false;
            }

            return false;
        }

        internal string DescribeHostHandLine((int Seat, string Text) x)
        {
            return $"место {x.Seat}: {x.Text}";
        }

        /// <summary>
        /// The title, the third player's name, the three-player phrase and a stem of the
        /// transfer-variant word must all appear.
        /// </summary>
        internal bool ThreePlayerDurakIntroIsRight(string t)
        {
            if (t.Contains("Дурак по сети"))
            {
                if (t.Contains("Третий"))
                {
                    if (t.Contains("Играем втроём"))
                    {
                        return t.Contains("переводн");
                    }

                    return false;
                }

                return false;
            }

            return false;
        }

        /// <summary>
        /// Seat 1 must hear the key hint for transferring the attack.
        /// </summary>
        internal bool GuestHearsTransferHint((int Seat, string Text) x)
        {
            if (x.Seat == 1)
            {
                return x.Text.Contains("Эс — перевести ход");
            }

            return false;
        }

        internal string DescribeTransferHintLine((int Seat, string Text) x)
        {
            return $"место {x.Seat}: {x.Text}";
        }

        /// <summary>
        /// The transfer sentence and the resulting attacker/defender pair must both be in one
        /// string.
        /// </summary>
        internal bool AnnouncesGuestTransfer(string t)
        {
            if (t.Contains("Гость переводит — семёрка червей."))
            {
                return t.Contains("Теперь атакует Гость, защищается Третий.");
            }

            return false;
        }

        /// <summary>
        /// The second transfer, made by the third player, passes the defence to the host.
        /// </summary>
        internal bool AnnouncesThirdTransfer(string t)
        {
            if (t.Contains("Третий переводит — семёрка бубён."))
            {
                return t.Contains("Теперь атакует Третий, защищается Evredex.");
            }

            return false;
        }

        /// <summary>
        /// Seat 0 must be told it defends and that the card to beat is the seven of spades.
        /// </summary>
        internal bool HostIsToldToBeatSevenOfSpades((int Seat, string Text) x)
        {
            if (x.Seat == 0 && x.Text.Contains("Evredex, вы защищаетесь"))
            {
                return x.Text.Contains("Бить нужно семёрка пик");
            }

            return false;
        }

        internal bool AnnouncesHostBeatsSevenOfSpades(string t)
        {
            return t.Contains("Evredex отбивает семёрка пик — восьмёрка пик.");
        }

        internal bool AnnouncesHostBeatsSevenOfHearts(string t)
        {
            return t.Contains("Evredex отбивает семёрка червей — девятка червей.");
        }

        /// <summary>
        /// Seat 0 needs the lowercase word for "empty" together with the key name.
        /// </summary>
        internal bool HostHearsEmptyTableHint((int Seat, string Text) x)
        {
            if (x.Seat == 0 && x.Text.Contains("пусто"))
            {
                return x.Text.Contains("Пробел");
            }

            return false;
        }

        internal string DescribeEmptyTableLine((int Seat, string Text) x)
        {
            return $"место {x.Seat}: {x.Text}";
        }

        /// <summary>
        /// Matches an exact count of five cards taken.
        /// </summary>
        internal bool AnnouncesHostTakesCards(string t)
        {
            return t.Contains("Evredex берёт 5 карт.");
        }

        /// <summary>
        /// Matches the whole closing sentence of the three-player game.
        /// </summary>
        internal bool AnnouncesHostIsFool(string t)
        {
            return t.Contains("Evredex остаётся дураком, остальные вышли из игры без карт.");
        }

        /// <summary>
        /// Picks out seat 0's award, whatever its numbers.
        /// </summary>
        internal bool IsHostAward((int Seat, int Score, int Wins, int Losses) a)
        {
            return a.Seat == 0;
        }

        /// <summary>
        /// Seat 0 with exactly one loss; score and wins are ignored.
        /// </summary>
        internal bool HostDurakAwardIsLoss((int Seat, int Score, int Wins, int Losses) a)
        {
            if (a.Seat == 0)
            {
                return a.Losses == 1;
            }

            return false;
        }

        /// <summary>
        /// The `is 1 or 2` pattern accepts either non-host seat, and each must show exactly one
        /// win.
        /// </summary>
        internal bool OthersDurakAwardIsWin((int Seat, int Score, int Wins, int Losses) a)
        {
            if (a.Seat is 1 or 2)
            {
                return a.Wins == 1;
            }

            return false;
        }

        internal string DescribeDurakAward((int Seat, int Score, int Wins, int Losses) a)
        {
            return $"место {a.Seat}: очков {a.Score}, побед {a.Wins}";
        }

        /// <summary>
        /// Seat 0 with GameCue.Defeat.
        /// </summary>
        internal bool HostGetsDurakDefeatCue((int Seat, GameCue Cue) c)
        {
            if (c.Seat == 0)
            {
                return c.Cue == GameCue.Defeat;
            }

            return false;
        }

        /// <summary>
        /// Seat 1 with GameCue.Victory.
        /// </summary>
        internal bool GuestGetsDurakVictoryCue((int Seat, GameCue Cue) c)
        {
            if (c.Seat == 1)
            {
                return c.Cue == GameCue.Victory;
            }

            return false;
        }

        /// <summary>
        /// Seat 2 with GameCue.Victory; it is the only cue check here that inspects seat 2.
        /// </summary>
        internal bool ThirdGetsDurakVictoryCue((int Seat, GameCue Cue) c)
        {
            if (c.Seat == 2)
            {
                return c.Cue == GameCue.Victory;
            }

            return false;
        }

        internal string DescribeDurakCue((int Seat, GameCue Cue) c)
        {
            return $"место {c.Seat}: {c.Cue}";
        }

        internal bool HostHearsLeftWithCards((int Seat, string Text) x)
        {
            if (x.Seat == 0)
            {
                return x.Text.Contains("вы остались с картами");
            }

            return false;
        }

        internal string DescribeDurakResultLine((int Seat, string Text) x)
        {
            return $"место {x.Seat}: {x.Text}";
        }

        internal bool IsCheckers(IGameModule m)
        {
            return m.Id == "checkers";
        }

        /// <summary>
        /// Applies the same two-value, non-empty-title rule as the other option checks.
        /// </summary>
        internal bool CheckersOptionIsValid(GameOption o)
        {
            if (o.Values.Length >= 2)
            {
                return o.Title.Length > 0;
            }

            return false;
        }

        internal bool IsChess(IGameModule m)
        {
            return m.Id == "chess";
        }

        internal bool ChessOptionIsValid(GameOption o)
        {
            if (o.Values.Length >= 2)
            {
                return o.Title.Length > 0;
            }

            return false;
        }

        /// <summary>
        /// The move text keeps spaces between the file letter and the rank.
        /// </summary>
        internal bool AnnouncesPawnE2E3(string t)
        {
            return t.Contains("пешка е 2 — е 3");
        }

        /// <summary>
        /// string.StartsWith(string) compares using the current culture, unlike the ordinal
        /// Contains used elsewhere. The prefix includes the colon.
        /// </summary>
        internal bool IsComputerMove(string t)
        {
            return t.StartsWith("Компьютер:");
        }

        internal bool AnnouncesEnPassant(string t)
        {
            return t.Contains("бьёт пешку на проходе");
        }

        /// <summary>
        /// Both the mate exclamation and the sentence naming White as winner must appear.
        /// </summary>
        internal bool AnnouncesWhiteCheckmate(string t)
        {
            if (t.Contains("Мат!"))
            {
                return t.Contains("Белые победили");
            }

            return false;
        }

        /// <summary>
        /// Only the win count is checked for seat 0; score and losses are ignored.
        /// </summary>
        internal bool HostChessAwardIsWin((int Seat, int Score, int Wins, int Losses) a)
        {
            if (a.Seat == 0)
            {
                return a.Wins == 1;
            }

            return false;
        }

        internal bool GuestChessAwardIsLoss((int Seat, int Score, int Wins, int Losses) a)
        {
            if (a.Seat == 1)
            {
                return a.Losses == 1;
            }

            return false;
        }

        /// <summary>
        /// Unlike the battleship and durak summaries, this one also prints losses.
        /// </summary>
        internal string DescribeChessAward((int Seat, int Score, int Wins, int Losses) a)
        {
            return $"место {a.Seat}: очков {a.Score}, побед {a.Wins}, поражений {a.Losses}";
        }

        /// <summary>
        /// Seat 0 with the win phrase returns true directly.
        /// </summary>
        internal bool HostHearsChessWin((int Seat, string Text) x)
        {
            if (x.Seat == 0 && x.Text.Contains("Вы выиграли"))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Seat 1 with the loss phrase returns true directly.
        /// </summary>
        internal bool GuestHearsChessLoss((int Seat, string Text) x)
        {
            if (x.Seat == 1 && x.Text.Contains("Вы проиграли"))
            {
                return true;
            }

            return false;
        }

        internal string DescribeChessResultLine((int Seat, string Text) x)
        {
            return $"место {x.Seat}: {x.Text}";
        }

        internal bool HostGetsChessVictoryCue((int Seat, GameCue Cue) c)
        {
            if (c.Seat == 0)
            {
                return c.Cue == GameCue.Victory;
            }

            return false;
        }

        internal bool GuestGetsChessDefeatCue((int Seat, GameCue Cue) c)
        {
            if (c.Seat == 1)
            {
                return c.Cue == GameCue.Defeat;
            }

            return false;
        }

        internal string DescribeChessCue((int Seat, GameCue Cue) c)
        {
            return $"место {c.Seat}: {c.Cue}";
        }

        internal bool IsBackgammon(IGameModule m)
        {
            return m.Id == "backgammon";
        }

        internal bool BackgammonOptionIsValid(GameOption o)
        {
            if (o.Values.Length >= 2)
            {
                return o.Title.Length > 0;
            }

            return false;
        }

        internal bool AnnouncesDicePlayed(string t)
        {
            return t.Contains("Кости сыграны");
        }

        /// <summary>
        /// Matches the announcement that it is Black's turn.
        /// </summary>
        internal bool AnnouncesBlackTurn(string t)
        {
            return t.Contains("Ход чёрных");
        }

        /// <summary>
        /// A culture-sensitive prefix test, as in IsComputerMove; the colon is part of the prefix.
        /// </summary>
        internal bool IsBlackMove(string t)
        {
            return t.StartsWith("Чёрные:");
        }

        internal bool AnnouncesComputerRoll(string t)
        {
            return t.Contains("Компьютер бросает");
        }

        /// <summary>
        /// Both words must appear, in any order; "белые" is lowercase.
        /// </summary>
        internal bool AnnouncesWhiteMars(string t)
        {
            if (t.Contains("Марс"))
            {
                return t.Contains("белые");
            }

            return false;
        }

        internal bool HostBackgammonAwardIsWin((int Seat, int Score, int Wins, int Losses) a)
        {
            // The scenario's win is a mars, which counts as two games.
            if (a.Seat == 0)
            {
                return a.Wins == 2;
            }

            return false;
        }

        /// <summary>
        /// Requires exactly one loss for seat 1, even though the host check above requires two
        /// wins.
        /// </summary>
        internal bool GuestBackgammonAwardIsLoss((int Seat, int Score, int Wins, int Losses) a)
        {
            if (a.Seat == 1)
            {
                return a.Losses == 1;
            }

            return false;
        }

        /// <summary>
        /// This summary includes losses, so the two-win versus one-loss split shows up in failure
        /// output.
        /// </summary>
        internal string DescribeBackgammonAward((int Seat, int Score, int Wins, int Losses) a)
        {
            return $"место {a.Seat}: очков {a.Score}, побед {a.Wins}, поражений {a.Losses}";
        }

        internal bool HostHearsBackgammonWin((int Seat, string Text) x)
        {
            if (x.Seat == 0 && x.Text.Contains("Вы выиграли"))
            {
                return true;
            }

            return false;
        }

        internal bool GuestHearsBackgammonLoss((int Seat, string Text) x)
        {
            if (x.Seat == 1 && x.Text.Contains("Вы проиграли"))
            {
                return true;
            }

            return false;
        }

        internal string DescribeBackgammonResultLine((int Seat, string Text) x)
        {
            return $"место {x.Seat}: {x.Text}";
        }

        internal bool HostGetsBackgammonVictoryCue((int Seat, GameCue Cue) c)
        {
            if (c.Seat == 0)
            {
                return c.Cue == GameCue.Victory;
            }

            return false;
        }

        internal bool GuestGetsBackgammonDefeatCue((int Seat, GameCue Cue) c)
        {
            if (c.Seat == 1)
            {
                return c.Cue == GameCue.Defeat;
            }

            return false;
        }

        internal string DescribeBackgammonCue((int Seat, GameCue Cue) c)
        {
            return $"место {c.Seat}: {c.Cue}";
        }

        internal bool IsSolitaire(IGameModule m)
        {
            return m.Id == "solitaire";
        }

        internal bool SolitaireOptionIsValid(GameOption o)
        {
            if (o.Values.Length >= 2)
            {
                return o.Title.Length > 0;
            }

            return false;
        }

        /// <summary>
        /// A substring test, so "Пересдача 30" would also pass.
        /// </summary>
        internal bool MentionsThirdRedeal(string t)
        {
            return t.Contains("Пересдача 3");
        }

        /// <summary>
        /// Matches the refusal phrase wherever it appears.
        /// </summary>
        internal bool MentionsNoMoreAllowed(string t)
        {
            return t.Contains("больше нельзя");
        }

        internal bool IsBlackjack(IGameModule m)
        {
            return m.Id == "blackjack";
        }

        internal bool BlackjackOptionIsValid(GameOption o)
        {
            if (o.Values.Length >= 2)
            {
                return o.Title.Length > 0;
            }

            return false;
        }

        /// <summary>
        /// The title, all three player names and the privacy sentence must all be present.
        /// </summary>
        internal bool BlackjackIntroIsPrivate(string t)
        {
            if (t.Contains("Очко по сети"))
            {
                if (t.Contains("Evredex"))
                {
                    if (t.Contains("Гость"))
                    {
                        if (t.Contains("Третий"))
                        {
                            return t.Contains("Свою руку слышит только её хозяин");
                        }

                        return false;
                    }

                    return false;
                }

                return false;
            }

            return false;
        }

        /// <summary>
        /// Seat 0 must hear the ace of hearts somewhere in its line.
        /// </summary>
        internal bool HostHearsAceOfHearts((int Seat, string Text) x)
        {
            if (x.Seat == 0)
            {
                return x.Text.Contains("туз червей");
            }

            return false;
        }

        /// <summary>
        /// Keeps every seat except 0.
        /// </summary>
        internal bool IsNotHostSeat((int Seat, string Text) x)
        {
            return x.Seat != 0;
        }

        internal string DescribeBlackjackHandLine((int Seat, string Text) x)
        {
            return $"место {x.Seat}: {x.Text}";
        }

        /// <summary>
        /// Returns true when the ace is named; otherwise only the king decides.
        /// </summary>
        internal bool MentionsAceOrKingOfHearts(string t)
        {
            if (!t.Contains("туз червей"))
            {
                return t.Contains("король червей");
            }

            return true;
        }

        /// <summary>
        /// Applies the same ace-or-king logic as MentionsAceOrKingOfHearts.
        /// </summary>
        internal bool MentionsAceOrKingOfHeartsForOthers(string t)
        {
            if (!t.Contains("туз червей"))
            {
                return t.Contains("король червей");
            }

            return true;
        }

        internal bool GuestWaitsInBlackjack((int Seat, string Text) x)
        {
            if (x.Seat == 1)
            {
                return x.Text.Contains("дождитесь своего хода");
            }

            return false;
        }

        /// <summary>
        /// The exact sentence that ends the host's turn at a total of 18.
        /// </summary>
        internal bool AnnouncesHostStandsAt18(string t)
        {
            return t.Contains("Хватит. У игрока Evredex 18.");
        }

        internal bool GuestHearsBlackjackTurn((int Seat, string Text) x)
        {
            if (x.Seat == 1)
            {
                return x.Text.Contains("Гость, ваш ход");
            }

            return false;
        }

        internal bool AnnouncesGuestAt20(string t)
        {
            return t.Contains("У игрока Гость 20");
        }

        internal bool AnnouncesGuestTakesCard(string t)
        {
            return t.Contains("Игрок Гость берёт карту.");
        }

        /// <summary>
        /// Only seat 1's line is searched.
        /// </summary>
        internal bool GuestIsAskedForCard((int Seat, string Text) x)
        {
            if (x.Seat == 1)
            {
                // The drawn card's line is matched exactly, so it pins both the total of 20 and the
                // card count.
                return x.Text.Contains("У вас 20, 3 карты.");
            }

            return false;
        }

        /// <summary>
        /// Twenty-one is spelled out in words in the expected text.
        /// </summary>
        internal bool AnnouncesThirdTwentyOne(string t)
        {
            return t.Contains("У игрока Третий двадцать одно");
        }

        internal bool AnnouncesDealerReveal(string t)
        {
            return t.Contains("Дилер открывает карты");
        }

        internal bool AnnouncesDealer17(string t)
        {
            return t.Contains("У дилера 17");
        }

        /// <summary>
        /// The win sentence plus the king of hearts anywhere in the same string.
        /// </summary>
        internal bool AnnouncesGuestWinsWithKing(string t)
        {
            if (t.Contains("Игрок Гость выигрывает!"))
            {
                return t.Contains("король червей");
            }

            return false;
        }

        /// <summary>
        /// There is no seat check, so any award with exactly one win passes.
        /// </summary>
        internal bool BlackjackAwardIsWin((int Seat, int Score, int Wins, int Losses) a)
        {
            return a.Wins == 1;
        }

        /// <summary>
        /// Tests only the score, for any seat.
        /// </summary>
        internal bool BlackjackAwardScoresThree((int Seat, int Score, int Wins, int Losses) a)
        {
            return a.Score == 3;
        }

        internal string DescribeBlackjackAward((int Seat, int Score, int Wins, int Losses) a)
        {
            return $"место {a.Seat}: очков {a.Score}, побед {a.Wins}";
        }

        internal bool HostGetsBlackjackVictoryCue((int Seat, GameCue Cue) c)
        {
            if (c.Seat == 0)
            {
                return c.Cue == GameCue.Victory;
            }

            return false;
        }

        internal bool ThirdGetsBlackjackVictoryCue((int Seat, GameCue Cue) c)
        {
            if (c.Seat == 2)
            {
                return c.Cue == GameCue.Victory;
            }

            return false;
        }

        internal string DescribeBlackjackCue((int Seat, GameCue Cue) c)
        {
            return $"место {c.Seat}: {c.Cue}";
        }

        /// <summary>
        /// The exact sentence of the host drawing and going bust.
        /// </summary>
        internal bool AnnouncesHostBust(string t)
        {
            return t.Contains("Игрок Evredex берёт карту: перебор.");
        }

        /// <summary>
        /// Any occurrence of "22" passes, so a text containing 122 or 220 matches as well.
        /// </summary>
        internal bool MentionsTwentyTwo(string t)
        {
            return t.Contains("22");
        }

        /// <summary>
        /// Both the loss sentence and the bust result must appear.
        /// </summary>
        internal bool AnnouncesHostLosesOnBust(string t)
        {
            if (t.Contains("Игрок Evredex проигрывает."))
            {
                return t.Contains("Итог: перебор");
            }

            return false;
        }

        /// <summary>
        /// The win sentence and the 18-to-17 result must be in one string.
        /// </summary>
        internal bool AnnouncesGuestWins18To17(string t)
        {
            if (t.Contains("Игрок Гость выигрывает!"))
            {
                return t.Contains("Итог: 18 против 17");
            }

            return false;
        }

        /// <summary>
        /// Seat 0 needs one loss and a score of zero; the checks run in that order.
        /// </summary>
        internal bool HostBustAwardIsLoss((int Seat, int Score, int Wins, int Losses) a)
        {
            if (a.Seat == 0 && a.Losses == 1)
            {
                return a.Score == 0;
            }

            return false;
        }

        /// <summary>
        /// Seat 1 needs one win and a score of 3.
        /// </summary>
        internal bool GuestAwardIsWinWithThree((int Seat, int Score, int Wins, int Losses) a)
        {
            if (a.Seat == 1 && a.Wins == 1)
            {
                return a.Score == 3;
            }

            return false;
        }

        /// <summary>
        /// Seat-agnostic, like BlackjackAwardIsWin.
        /// </summary>
        internal bool BustRoundAwardIsWin((int Seat, int Score, int Wins, int Losses) a)
        {
            return a.Wins == 1;
        }

        internal string DescribeBustRoundAward((int Seat, int Score, int Wins, int Losses) a)
        {
            return $"место {a.Seat}: очков {a.Score}, побед {a.Wins}";
        }

        internal bool HostGetsBustDefeatCue((int Seat, GameCue Cue) c)
        {
            if (c.Seat == 0)
            {
                return c.Cue == GameCue.Defeat;
            }

            return false;
        }

        internal bool GuestGetsBustVictoryCue((int Seat, GameCue Cue) c)
        {
            if (c.Seat == 1)
            {
                return c.Cue == GameCue.Victory;
            }

            return false;
        }

        internal string DescribeBustRoundCue((int Seat, GameCue Cue) c)
        {
            return $"место {c.Seat}: {c.Cue}";
        }

        /// <summary>
        /// The exact sentence of the five-cards-without-bust rule.
        /// </summary>
        internal bool AnnouncesFiveCardWin(string t)
        {
            return t.Contains("У игрока Evredex пять карт без перебора — победа!");
        }

        /// <summary>
        /// The win sentence and the five-card result must both be present.
        /// </summary>
        internal bool AnnouncesHostWinsWithFiveCards(string t)
        {
            if (t.Contains("Игрок Evredex выигрывает!"))
            {
                return t.Contains("Итог: пять карт");
            }

            return false;
        }

        internal bool HostFiveCardAwardIsWin((int Seat, int Score, int Wins, int Losses) a)
        {
            if (a.Seat == 0)
            {
                return a.Wins == 1;
            }

            return false;
        }

        internal bool IsPoker(IGameModule m)
        {
            return m.Id == "poker";
        }

        internal bool PokerOptionIsValid(GameOption o)
        {
            if (o.Values.Length >= 2)
            {
                return o.Title.Length > 0;
            }

            return false;
        }

        /// <summary>
        /// Both key hints, check and fold, must appear in the one text.
        /// </summary>
        internal bool MentionsCheckAndFoldKeys(string t)
        {
            if (t.Contains("Пропустить — п"))
            {
                return t.Contains("Пас — ф");
            }

            return false;
        }

        internal bool MentionsLastCard(string t)
        {
            return t.Contains("Это последняя карта");
        }

        internal bool AnnouncesYouCheck(string t)
        {
            return t.Contains("Вы пропускаете");
        }

        /// <summary>
        /// The raise prompt must come with the hint that Escape cancels.
        /// </summary>
        internal bool MentionsRaiseTo20(string t)
        {
            if (t.Contains("Поднять до 20"))
            {
                return t.Contains("Эскейп отменяет");
            }

            return false;
        }

        internal bool AnnouncesYouCall10(string t)
        {
            return t.Contains("Вы уравниваете 10");
        }

        /// <summary>
        /// A substring test, so an amount of 3100 would also pass.
        /// </summary>
        internal bool AnnouncesAllIn310(string t)
        {
            return t.Contains("Вы идёте в банк: 310");
        }

        internal bool AnnouncesReturn300(string t)
        {
            return t.Contains("Вам возвращается 300");
        }

        internal bool MentionsDisabledInSettings(string t)
        {
            return t.Contains("выключено в настройках");
        }

        /// <summary>
        /// The title, both player names and the privacy sentence must all appear.
        /// </summary>
        internal bool PokerIntroIsPrivate(string t)
        {
            if (t.Contains("Покер по сети"))
            {
                if (t.Contains("Evredex"))
                {
                    if (t.Contains("Гость"))
                    {
                        return t.Contains("Свою руку слышит только её хозяин");
                    }

                    return false;
                }

                return false;
            }

            return false;
        }

        /// <summary>
        /// Seat 0 must hear the ace of hearts in its line.
        /// </summary>
        internal bool HostHearsPokerAce((int Seat, string Text) x)
        {
            if (x.Seat == 0)
            {
                return x.Text.Contains("туз червей");
            }

            return false;
        }

        internal string DescribePokerHandLine((int Seat, string Text) x)
        {
            return $"место {x.Seat}: {x.Text}";
        }

        /// <summary>
        /// Returns true when the ace is named; otherwise the king decides.
        /// </summary>
        internal bool MentionsPokerAceOrKing(string t)
        {
            if (!t.Contains("туз червей"))
            {
                return t.Contains("король червей");
            }

            return true;
        }

        internal bool MentionsPokerAceOrKingForOthers(string t)
        {
            if (!t.Contains("туз червей"))
            {
                return t.Contains("король червей");
            }

            return true;
        }

        /// <summary>
        /// Seat 1 must hear the queen of hearts anywhere in its line.
        /// </summary>
        internal bool GuestHearsQueenOfHearts((int Seat, string Text) x)
        {
            if (x.Seat == 1)
            {
                return x.Text.Contains("дама червей");
            }

            return false;
        }

        internal bool GuestHearsAceOfHearts((int Seat, string Text) x)
        {
            if (x.Seat == 1)
            {
                return x.Text.Contains("туз червей");
            }

            return false;
        }

        /// <summary>
        /// Selects seat 1 lines only. Together with GetText it can turn those lines into their bare
        /// strings.
        /// </summary>
        internal bool IsGuestSeat((int Seat, string Text) x)
        {
            return x.Seat == 1;
        }

        /// <summary>
        /// Drops the seat and returns the text unchanged.
        /// </summary>
        internal string GetText((int Seat, string Text) x)
        {
            return x.Text;
        }

        /// <summary>
        /// Seat 1 must be told to wait for its turn.
        /// </summary>
        internal bool GuestWaitsInPoker((int Seat, string Text) x)
        {
            if (x.Seat == 1)
            {
                return x.Text.Contains("дождитесь своего хода");
            }

            return false;
        }

        internal bool MentionsDrawPoker(string t)
        {
            return t.Contains("Дро-покер с обменом");
        }

        internal bool AnnouncesHostChecks(string t)
        {
            return t.Contains("Evredex пропускает");
        }

        /// <summary>
        /// Seat 0 must hear its own draw prompt, addressed by name.
        /// </summary>
        internal bool HostHearsDrawPrompt((int Seat, string Text) x)
        {
            if (x.Seat == 0)
            {
                return x.Text.Contains("Evredex, обмен карт");
            }

            return false;
        }

        internal string DescribeDrawPromptLine((int Seat, string Text) x)
        {
            return $"место {x.Seat}: {x.Text}";
        }

        /// <summary>
        /// Exactly one card swapped, in this wording.
        /// </summary>
        internal bool AnnouncesHostSwapsOneCard(string t)
        {
            return t.Contains("Evredex меняет 1 карту");
        }

        internal bool MentionsAceOfHearts(string t)
        {
            return t.Contains("туз червей");
        }

        /// <summary>
        /// Seat 0 must hear a line that begins its new hand with this phrase.
        /// </summary>
        internal bool HostHearsNewHand((int Seat, string Text) x)
        {
            if (x.Seat == 0)
            {
                return x.Text.Contains("Теперь у вас");
            }

            return false;
        }

        internal string DescribeNewHandLine((int Seat, string Text) x)
        {
            return $"место {x.Seat}: {x.Text}";
        }

        /// <summary>
        /// Seat 1 must hear its own draw prompt, addressed by name.
        /// </summary>
        internal bool GuestHearsDrawPrompt((int Seat, string Text) x)
        {
            if (x.Seat == 1)
            {
                return x.Text.Contains("Гость, обмен карт");
            }

            return false;
        }

        internal string DescribeGuestDrawLine((int Seat, string Text) x)
        {
            return $"место {x.Seat}: {x.Text}";
        }

        internal bool AnnouncesGuestKeepsAll(string t)
        {
            return t.Contains("Гость оставляет все карты");
        }

        /// <summary>
        /// The showdown heading, the guest's hand and the ace of hearts must all be in the same
        /// string.
        /// </summary>
        internal bool AnnouncesShowdownWithAce(string t)
        {
            if (t.Contains("Вскрытие. У игрока Evredex"))
            {
                if (t.Contains("У игрока Гость"))
                {
                    return t.Contains("туз червей");
                }

                return false;
            }

            return false;
        }

        internal bool MentionsShowdown(string t)
        {
            return t.Contains("Вскрытие");
        }

        /// <summary>
        /// Names both the pot size and the host as the one who takes it.
        /// </summary>
        internal bool AnnouncesHostTakesPot80(string t)
        {
            return t.Contains("Банк 80 забирает Evredex");
        }

        /// <summary>
        /// A substring test, so a pot of 800 would also match.
        /// </summary>
        internal bool MentionsPot80(string t)
        {
            return t.Contains("Банк 80");
        }

        /// <summary>
        /// Seat 0 needs one win and a score of 5, each tested in turn.
        /// </summary>
        internal bool HostPokerAwardIsWin((int Seat, int Score, int Wins, int Losses) a)
        {
            if (a.Seat == 0)
            {
                if (a.Wins == 1)
                {
                    return a.Score == 5;
                }

                return false;
            }

            return false;
        }

        /// <summary>
        /// Seat 1 with exactly one loss; score is ignored.
        /// </summary>
        internal bool GuestPokerAwardIsLoss((int Seat, int Score, int Wins, int Losses) a)
        {
            if (a.Seat == 1)
            {
                return a.Losses == 1;
            }

            return false;
        }

        /// <summary>
        /// Seat-agnostic win test.
        /// </summary>
        internal bool PokerAwardIsWin((int Seat, int Score, int Wins, int Losses) a)
        {
            return a.Wins == 1;
        }

        internal string DescribePokerAward((int Seat, int Score, int Wins, int Losses) a)
        {
            return $"место {a.Seat}: очков {a.Score}, побед {a.Wins}";
        }

        internal bool HostGetsPokerVictoryCue((int Seat, GameCue Cue) c)
        {
            if (c.Seat == 0)
            {
                return c.Cue == GameCue.Victory;
            }

            return false;
        }

        internal bool GuestGetsPokerDefeatCue((int Seat, GameCue Cue) c)
        {
            if (c.Seat == 1)
            {
                return c.Cue == GameCue.Defeat;
            }

            return false;
        }

        internal string DescribePokerCue((int Seat, GameCue Cue) c)
        {
            return $"место {c.Seat}: {c.Cue}";
        }

        /// <summary>
        /// Projects a module to its Id.
        /// </summary>
        internal string GetModuleId(IGameModule m)
        {
            return m.Id;
        }

        internal string GetModuleIdForNames(IGameModule m)
        {
            return m.Id;
        }

        internal string GetModuleIdForOrder(IGameModule m)
        {
            return m.Id;
        }

        /// <summary>
        /// Joins with "=" and no escaping; for example, ("mode", "2") gives "mode=2". A key that
        /// itself contains "=" cannot be told apart after joining.
        /// </summary>
        internal string FormatPair(KeyValuePair<string, string> kv)
        {
            return kv.Key + "=" + kv.Value;
        }

        internal GameInfo GetModuleInfo(IGameModule m)
        {
            return m.Info;
        }

        /// <summary>
        /// Projects a rating to its Id.
        /// </summary>
        internal string GetRatingId(GameRating r)
        {
            return r.Id;
        }

        /// <summary>
        /// Any Id other than "solo" counts as shared, a null Id included.
        /// </summary>
        internal bool IsSharedRating(GameRating r)
        {
            return r.Id != "solo";
        }

        internal bool IsFirstWin(Achievement a)
        {
            return a.Id == "first-win";
        }

        internal bool IsAllGames(Achievement a)
        {
            return a.Id == "games-all";
        }

        /// <summary>
        /// The only member here that reads anything beyond its argument: membership in
        /// Achievements.Groups.
        /// </summary>
        internal bool HasKnownGroup(Achievement a)
        {
            return Achievements.Groups.Contains(a.Group);
        }

        internal string GetGroup(Achievement a)
        {
            return a.Group;
        }

        internal bool IsFirstPlay(Achievement a)
        {
            return a.Id == "first-play";
        }

        internal bool IsFirstWinUnlocked(Achievement a)
        {
            return a.Id == "first-win";
        }

        internal string GetAchievementId(Achievement a)
        {
            return a.Id;
        }

        /// <summary>
        /// Returns true at once for "first-play"; otherwise it falls back to testing for
        /// "first-win".
        /// </summary>
        internal bool IsFirstPlayOrWin(Achievement a)
        {
            if (!(a.Id == "first-play"))
            {
                return a.Id == "first-win";
            }

            return true;
        }

        internal bool IsPetAchievement(Achievement a)
        {
            return a.Id == "zverinec-pet";
        }

        /// <summary>
        /// The exact complement of IsPetAchievement.
        /// </summary>
        internal bool IsNotPetAchievement(Achievement a)
        {
            return a.Id != "zverinec-pet";
        }

        internal bool IsPetUnlocked(Achievement a)
        {
            return a.Id == "zverinec-pet";
        }

        /// <summary>
        /// The Id carries the game Id after a colon.
        /// </summary>
        internal bool IsCheckersVeteran(Achievement a)
        {
            return a.Id == "game-veteran:checkers";
        }

        /// <summary>
        /// Passes every achievement except the uno veteran.
        /// </summary>
        internal bool IsNotUnoVeteran(Achievement a)
        {
            return a.Id != "game-veteran:uno";
        }

        internal bool IsLevel20(Achievement a)
        {
            return a.Id == "level-20";
        }

        internal bool IsCoins500(Achievement a)
        {
            return a.Id == "coins-500";
        }

        internal bool IsLevel20Unlocked(Achievement a)
        {
            return a.Id == "level-20";
        }

        internal string GetModuleIdForActions(IGameModule m)
        {
            return m.Id;
        }

        /// <summary>
        /// HasActions and HasNoActions are complementary, so exactly one is true for any module. A
        /// null Actions throws.
        /// </summary>
        internal bool HasActions(IGameModule m)
        {
            return m.Actions.Count > 0;
        }

        internal bool HasNoActions(IGameModule m)
        {
            return m.Actions.Count == 0;
        }

        internal string GetModuleIdForCheck(IGameModule m)
        {
            return m.Id;
        }
    }
}
