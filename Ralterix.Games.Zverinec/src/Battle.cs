/*
 * Runs a turn-based fight between the player's creature and an opponent. Fighter wraps a creature
 * with derived stats, health, energy, cooldowns and temporary effects. Battle resolves each round
 * by speed, the faster fighter acting first, with the player going first on a tie; it then ticks
 * poison, cooldowns and energy recovery in EndRound. Act checks stun, wildness and readiness
 * before Strike. Strike spends cost, rolls dodge and either applies a support effect or deals
 * Damage. Choose picks the opponent's move by difficulty, using Estimate to rank attacks. Finish
 * ends the fight as soon as either side is down and leaves the loser on 1 health.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ralterix.Shared;

namespace Ralterix.Games.Zverinec;

/// <summary>Боец в бою: сам зверь, его текущее здоровье и наличие энергии.</summary>
public sealed class Fighter
{
    public Fighter(Zver zver, bool foe = false)
    {
        Z = zver;
        IsFoe = foe;
        // Health is scaled by Ail and never below 1; for example, 100 health on an ill and hungry
        // creature gives 100 × 0.75 × 0.85 = 63.75, rounded to 64.
        MaxHp = Math.Max(1, Math.Round(zver.Full(Stat.Health) * Ail));
        Hp = MaxHp;
    }

    public Zver Z { get; }
    public bool IsFoe { get; }

    /// <summary>
    /// The two penalties multiply: ill alone gives 0.75, hungry alone 0.85, and both give 0.6375.
    /// </summary>
    public double Ail => (Z.Ill ? 0.75 : 1) * (Z.Hungry ? 0.85 : 1);
    public double MaxHp { get; }
    public double Hp { get; set; }
    public double Energy { get; set; } = 100;
    public double Shield { get; set; }
    /// <summary>
    /// Break and Haste are percentages: Break lowers Armor and Will, and Haste raises Speed, by
    /// that share.
    /// </summary>
    public double Break { get; set; }
    public double Haste { get; set; }
    /// <summary>
    /// Poison is the damage per round end and PoisonLeft the rounds remaining; both must be
    /// positive for a tick.
    /// </summary>
    public int Poison { get; set; }
    public int PoisonLeft { get; set; }
    public int Stunned { get; set; }

    public string Name => Z.Name;
    /// <summary>
    /// A small tolerance so fractional leftovers near zero count as beaten.
    /// </summary>
    public bool Down => Hp <= 0.01;

    public double Power => Z.Full(Stat.Power) * Ail;
    /// <summary>
    /// Break lowers both defences but not Power; a Break of 30 leaves 70% of Armor and Will.
    /// </summary>
    public double Armor => Z.Full(Stat.Armor) * (1 - Break / 100) * Ail;
    public double Will => Z.Full(Stat.Will) * (1 - Break / 100) * Ail;
    public double Speed => Z.Full(Stat.Speed) * (1 + Haste / 100);

    /// <summary>Приёмы бойца.</summary>
    public List<Move> Moves { get; set; } = new();

    /// <summary>Счётчики перезарядки приёмов: сколько ходов ещё ждать.</summary>
    public Dictionary<string, int> Ready { get; } = new();

    /// <summary>Можно ли применить приём сейчас.</summary>
    public bool Can(Move m) => Energy >= m.Cost && (!Ready.TryGetValue(m.Id, out var left) || left <= 0);

    /// <summary>Подлечивает, но не выше максимума здоровья.</summary>
    public void Heal(double amount) => Hp = Math.Min(MaxHp, Hp + amount);

    /// <summary>Короткое состояние для ответа.</summary>
    public string State()
    {
        var parts = new List<string>();
        if (Shield > 0) parts.Add("под щитом");
        if (Poison > 0) parts.Add($"отравлен ещё {PoisonLeft} хода");
        if (Stunned > 0) parts.Add("оглушён");
        if (Break > 0) parts.Add("защита сломана");
        if (Haste > 0) parts.Add("разогнан");
        var extra = parts.Count > 0 ? ", " + string.Join(", ", parts) : "";
        return $"{Name}: {Math.Max(0, Math.Round(Hp))} из {MaxHp} здоровья, {Math.Round(Energy)} энергии{extra}.";
    }
}

/// <summary>Пошаговый бой двух зверей.</summary>
public sealed class Battle
{
    /// <summary>
    /// Regen is the energy each standing fighter recovers at the end of every round, up to 100;
    /// WildChance is both the chance a wild creature loses its turn and the cap on dodge chance.
    /// </summary>
    public const double Regen = 8;
    public const double WildChance = 0.3;
    private readonly Random _rng;

    public Fighter Me { get; }
    public Fighter Foe { get; }
    public int Difficulty { get; }
    public int Round { get; private set; }
    public bool Over { get; private set; }
    public bool Won { get; private set; }
    public bool Fled { get; private set; }
    public bool CaughtFoe { get; private set; }
    public List<string> Log { get; } = new();

    public Battle(Fighter me, Fighter foe, int difficulty, int? seed = null)
    {
        Me = me;
        Foe = foe;
        // Difficulty is kept within 1 to 3; Choose reads it to decide how cleverly moves are
        // picked.
        Difficulty = Math.Clamp(difficulty, 1, 3);
        // A given seed makes dodges, crits, damage spread and move picks repeatable.
        _rng = seed is { } s ? new Random(s) : new Random();
        Me.Moves = MoveBook.Equipped(me.Z);
        Foe.Moves = MoveBook.Fill(foe.Z, foe.Z.Equipped);
    }

    /// <summary>Ход игрока указанным приёмом (0…4). Соперник ходит сам.</summary>
    public List<string> PlayerMove(int index)
    {
        var lines = new List<string>();
        if (Over)
        {
            return lines;
        }

        // An out-of-range index falls back to the first move rather than failing.
        if (index < 0 || index >= Me.Moves.Count)
        {
            index = 0;
        }

        Round++;
        // Only a strictly faster opponent goes first, and the second actor is skipped when the
        // first one ended the fight.
        if (Foe.Speed > Me.Speed)
        {
            FoeAct(lines);
            if (!Me.Down && !Over)
            {
                MyAct(Me.Moves[index], lines);
            }
        }
        else
        {
            MyAct(Me.Moves[index], lines);
            if (!Foe.Down && !Over)
            {
                FoeAct(lines);
            }
        }

        EndRound(lines);
        return lines;
    }

    /// <summary>Ход едой: здоровье и силы; соперник ходит до или после, смотря по скорости.</summary>
    public List<string> PlayerItem(string name, double heal, double energy)
    {
        var lines = new List<string>();
        if (Over)
        {
            return lines;
        }

        Round++;
        // Eating costs the turn: a faster opponent strikes before the food and may end the fight
        // first; otherwise it strikes after.
        if (Foe.Speed > Me.Speed)
        {
            FoeAct(lines);
            if (Me.Down || Over)
            {
                EndRound(lines);
                return lines;
            }
        }

        if (heal > 0)
        {
            Me.Heal(heal);
            lines.Add($"{Me.Name} съел {name} и вернул {Math.Round(heal)} здоровья.");
        }

        if (energy > 0)
        {
            // Energy is capped at 100 like every other energy gain in the fight.
            Me.Energy = Math.Min(100, Me.Energy + energy);
            lines.Add($"Силы прибавились: {Math.Round(Me.Energy)} энергии.");
        }

        if (Foe.Speed <= Me.Speed && !Foe.Down)
        {
            FoeAct(lines);
        }

        EndRound(lines);
        return lines;
    }

    /// <summary>Дуэль: оба выбирают приём явно (0…4), быстрый начинает.</summary>
    public List<string> Duel(int mine, int theirs)
    {
        var lines = new List<string>();
        if (Over)
        {
            return lines;
        }

        // Unlike PlayerMove, both indices are clamped to the nearest valid move, so a large index
        // picks the last move.
        var myMove = At(Me, mine);
        var foeMove = At(Foe, theirs);
        Round++;
        if (Foe.Speed > Me.Speed)
        {
            Act(Foe, Me, foeMove, lines);
            if (!Me.Down && !Over)
            {
                Act(Me, Foe, myMove, lines);
            }
        }
        else
        {
            Act(Me, Foe, myMove, lines);
            if (!Foe.Down && !Over)
            {
                Act(Foe, Me, foeMove, lines);
            }
        }

        EndRound(lines);
        return lines;
    }

    /// <summary>Раунд, в котором приёмы обоих бойцов выбираются автоматически.</summary>
    public List<string> AutoRound() => Duel(IndexOf(Me, Choose(Me, Foe)), IndexOf(Foe, Choose(Foe, Me)));

    private static Move At(Fighter f, int index) => f.Moves[Math.Clamp(index, 0, f.Moves.Count - 1)];

    private static int IndexOf(Fighter f, Move m)
    {
        var i = f.Moves.IndexOf(m);
        return i < 0 ? 0 : i;
    }

    /// <summary>Индекс хода для автоматической логики: mine=true — свой боец.</summary>
    public int Pick(bool mine) => mine ? IndexOf(Me, Choose(Me, Foe)) : IndexOf(Foe, Choose(Foe, Me));

    /// <summary>Покинуть бой.</summary>
    public List<string> PlayerFlee()
    {
        var lines = new List<string>();
        if (Over)
        {
            return lines;
        }

        // Fleeing ends the fight with Won left false and Fled set, so callers can tell it apart
        // from a defeat.
        Over = true;
        Fled = true;
        lines.Add($"Вы уходите из боя. {Foe.Name} остаётся с {Math.Max(0, Math.Round(Foe.Hp))} здоровья.");
        Log.AddRange(lines);
        return lines;
    }

    /// <summary>Бросок покебола не удался: соперник не пойман и бьёт сразу.</summary>
    public List<string> BallMissed(string ball)
    {
        var lines = new List<string>();
        if (Over)
        {
            return lines;
        }

        lines.Add($"{ball} качнулся и раскрылся — {Foe.Name} вырвался.");
        // A failed catch uses up a round: only the opponent acts, then poison, cooldowns and
        // recovery tick as usual.
        Round++;
        FoeAct(lines);
        EndRound(lines);
        return lines;
    }

    /// <summary>Соперник пойман покеболом: бой сразу выигран, зверь идёт в команду.</summary>
    public List<string> Caught()
    {
        var lines = new List<string>();
        if (Over)
        {
            return lines;
        }

        // Catching counts as a win without any damage, and CaughtFoe marks how it was won.
        Over = true;
        Won = true;
        CaughtFoe = true;
        lines.Add($"{Foe.Name} остался в покеболе!");
        Log.AddRange(lines);
        return lines;
    }

    private void MyAct(Move move, List<string> lines) => Act(Me, Foe, move, lines);

    /// <summary>Ход одного бойца по другому.</summary>
    private void Act(Fighter a, Fighter b, Move move, List<string> lines)
    {
        // A stunned fighter loses this turn and the stun counts down by one, so a stun of 1 costs
        // exactly one turn.
        if (a.Stunned > 0)
        {
            a.Stunned--;
            lines.Add($"{a.Name} ещё не пришёл в себя и пропускает ход.");
            return;
        }

        // A wild creature loses its turn 30% of the time before readiness is even checked, so
        // nothing is spent.
        if (a.Z.Wild && _rng.NextDouble() < WildChance)
        {
            lines.Add($"{a.Name} одичал и не слушается: ход потерян. Его надо чаще гладить и играть с ним.");
            return;
        }

        if (!a.Can(move))
        {
            // If energy is enough, the failure must be a pending cooldown, so the Ready entry
            // exists when it is read.
            lines.Add(a.Energy < move.Cost
                ? $"На {move.Name} не хватает сил: нужно {move.Cost}, а есть {Math.Round(a.Energy)}."
                : $"{move.Name} ещё не готов: осталось ходов — {a.Ready[move.Id]}.");
            return;
        }

        Strike(a, b, move, lines);
    }

    private void Strike(Fighter a, Fighter b, Move m, List<string> lines)
    {
        // Energy and cooldown are spent before the dodge roll, so a dodged attack still costs
        // both. The round's end takes one off at once, so the count starts one higher.
        a.Energy -= m.Cost;
        if (m.Cooldown > 0)
        {
            a.Ready[m.Id] = m.Cooldown + 1;
        }

        // Support moves can't be dodged; they go straight to their effect.
        if (m.School == MoveSchool.Support)
        {
            Support(a, b, m, lines);
            return;
        }

        // Dodge chance grows with the target's speed but is capped at 0.3: speed 40 gives 40/160 =
        // 0.25, and speed 120 would give 0.5 but is held at 0.3.
        var chance = Math.Min(WildChance, b.Speed / (b.Speed + 120));
        if (_rng.NextDouble() < chance)
        {
            lines.Add($"{b.Name} увернулся от приёма «{m.Name}».");
            return;
        }

        var dmg = Damage(a, b, m, out var crit);
        if (b.Shield > 0)
        {
            // A shield cuts its percentage off one hit and then is gone; for example, 30 damage
            // into a shield of 50 becomes 15, and the result is never below 1.
            dmg = Math.Max(1, (int)Math.Round(dmg * (1 - b.Shield / 100)));
            b.Shield = 0;
            lines.Add($"Щит {b.Name} принял удар на себя.");
        }

        b.Hp -= dmg;
        var school = m.School == MoveSchool.Physical ? "броне" : "воле";
        lines.Add($"{a.Name}: «{m.Name}» — {dmg} урона по {school}{(crit ? ", точный удар!" : ".")} У {b.Name} осталось {Math.Max(0, Math.Round(b.Hp))}.");
        // A knockout ends the fight at once, before the other fighter can act.
        if (b.Down)
        {
            Finish(lines);
        }
    }

    private void Support(Fighter a, Fighter b, Move m, List<string> lines)
    {
        switch (m.Effect)
        {
            case Effect.Heal:
                // Healing is a percentage of maximum health: MaxHp 80 with power 25 returns 20.
                var healed = Math.Round(a.MaxHp * m.EffectPower / 100);
                a.Heal(healed);
                lines.Add($"{a.Name} применил «{m.Name}» и вернул {healed} здоровья — теперь {Math.Round(a.Hp)}.");
                break;
            case Effect.Shield:
                a.Shield = m.EffectPower;
                lines.Add($"{a.Name} применил «{m.Name}»: следующий удар придётся вполсилы.");
                break;
            case Effect.Poison:
                // Poison strength grows with the user's power and shrinks with the target's will;
                // for power 0.5, Power 20 and Will 40 it is 0.5 × 20 / 40 × 10 = 2.5, which
                // Math.Round makes 2.
                b.Poison = Math.Max(1, (int)Math.Round(m.EffectPower * a.Power / Math.Max(1, b.Will) * 10));
                b.PoisonLeft = 3;
                lines.Add($"{a.Name} применил «{m.Name}»: {b.Name} отравлен на три хода.");
                break;
            case Effect.Stun:
                b.Stunned = 1;
                lines.Add($"{a.Name} применил «{m.Name}»: {b.Name} пропустит ход.");
                break;
            case Effect.Break:
                // Break and Haste replace any earlier value rather than adding to it.
                b.Break = m.EffectPower;
                lines.Add($"{a.Name} применил «{m.Name}»: защита {b.Name} сломана до конца боя.");
                break;
            case Effect.Haste:
                a.Haste = m.EffectPower;
                lines.Add($"{a.Name} применил «{m.Name}»: скорость выросла до конца боя.");
                break;
            case Effect.Drain:
                // Drain can't take more energy than the target has; the user's gain is then capped
                // at 100.
                var took = Math.Min(m.EffectPower, b.Energy);
                b.Energy -= took;
                a.Energy = Math.Min(100, a.Energy + took);
                lines.Add($"{a.Name} применил «{m.Name}» и отнял {Math.Round(took)} энергии у {b.Name}.");
                break;
        }
    }

    /// <summary>Урон: сила × сила приёма × стихия × школа × разброс, минус защитная школа.</summary>
    private int Damage(Fighter a, Fighter b, Move m, out bool crit)
    {
        // Physical moves are met by armor and mental moves by will.
        var defence = m.School == MoveSchool.Physical ? b.Armor : b.Will;
        var element = m.Neutral ? 1 : Species.Vs(m.Element, b.Z.Element);
        var school = a.Z.School switch
        {
            School.Fizik => m.School == MoveSchool.Physical ? 1.1 : 1.0,
            School.Mental => m.School == MoveSchool.Mental ? 1.1 : 1.0,
            _ => 1.0,
        };
        var spread = 0.9 + _rng.NextDouble() * 0.2;
        // Defence reduces damage by 100 / (100 + defence). Example: Power 50, move power 1.2,
        // neutral element, a school bonus of 1.1 and defence 50 give 50 × 1.2 × 1.1 × 100 / 150 =
        // 44 before spread.
        var raw = a.Power * m.Power * element * school * 100 / (100 + Math.Max(1, defence)) * spread;
        // Crit chance is 8% plus friendship / 2000, so a friendship of 100 gives 13%.
        crit = _rng.NextDouble() < 0.08 + a.Z.Friendship / 20.0 / 100;
        if (crit)
        {
            raw *= 1.5;
        }

        // Every hit deals at least 1 damage.
        return Math.Max(1, (int)Math.Round(raw));
    }

    /// <summary>Конец раунда: яд, перезарядка, отдых сил.</summary>
    private void EndRound(List<string> lines)
    {
        // Once the fight is over, no poison, cooldown or recovery is applied.
        if (Over)
        {
            return;
        }

        foreach (var f in new[] { Me, Foe })
        {
            if (f.Down)
            {
                continue;
            }

            // Poison can knock a fighter out here, which the check after the loop turns into a
            // Finish.
            if (f.Poison > 0 && f.PoisonLeft > 0)
            {
                f.Hp -= f.Poison;
                f.PoisonLeft--;
                lines.Add($"Яд отнимает у {f.Name} {f.Poison} здоровья — осталось {Math.Max(0, Math.Round(f.Hp))}.");
                if (f.PoisonLeft <= 0)
                {
                    f.Poison = 0;
                    lines.Add($"Яд больше не держится в {f.Name}.");
                }
            }

            // Keys are copied first because changing dictionary values while looping over its keys
            // would throw.
            foreach (var key in f.Ready.Keys.ToList())
            {
                if (f.Ready[key] > 0)
                {
                    f.Ready[key]--;
                }
            }

            f.Energy = Math.Min(100, f.Energy + Regen);
        }

        if (Me.Down || Foe.Down)
        {
            Finish(lines);
        }
    }

    private void Finish(List<string> lines)
    {
        if (Over)
        {
            return;
        }

        Over = true;
        // Won is read from the opponent being down, so if both fall at the same round end the
        // player wins.
        Won = Foe.Down;
        if (Won)
        {
            // The loser is set back to 1 health so nobody dies; after this Down is false, and Won
            // is what keeps the result.
            Foe.Hp = 1;
            lines.Add($"{Foe.Name} выдохся и сдаётся. Бой за вами!");
        }
        else
        {
            Me.Hp = 1;
            lines.Add($"{Me.Name} выдохся и не может больше драться. Бой за {Foe.Name} — но никто не погиб: зверю надо отдохнуть, покормить его и поиграть.");
        }
    }

    /// <summary>Ход соперника: приём выбирается по уровню сложности.</summary>
    private void FoeAct(List<string> lines)
    {
        if (Foe.Stunned > 0)
        {
            Foe.Stunned--;
            lines.Add($"{Foe.Name} пропускает ход.");
            return;
        }

        // The opponent skips the wild check that Act makes; Choose returns only ready moves, or
        // MoveBook.Tolkok when none are ready.
        var move = Choose(Foe, Me);
        Strike(Foe, Me, move, lines);
    }

    /// <summary>Выбор приёма соперником: простой — случайный, средний — советник, сложный — предсказатель.</summary>
    private Move Choose(Fighter a, Fighter b)
    {
        var ready = a.Moves.Where(a.Can).ToList();
        if (ready.Count == 0)
        {
            return MoveBook.Tolkok;
        }

        if (Difficulty == 1)
        {
            var pool = ready.Where(m => m.School != MoveSchool.Support).ToList();
            // On the easiest level, 85% of the time a random attack is taken, otherwise any ready
            // move, support included.
            return pool.Count > 0 && _rng.NextDouble() < 0.85 ? pool[_rng.Next(pool.Count)] : ready[_rng.Next(ready.Count)];
        }

        // The low-health threshold is half of maximum on difficulty 3 and 35% on difficulty 2.
        var low = a.Hp < a.MaxHp * (Difficulty >= 3 ? 0.50 : 0.35);
        if (low)
        {
            var heal = ready.FirstOrDefault(m => m.Effect == Effect.Heal);
            if (heal != null)
            {
                return heal;
            }

            var shield = ready.FirstOrDefault(m => m.Effect == Effect.Shield);
            if (shield != null && _rng.NextDouble() < 0.6)
            {
                return shield;
            }
        }

        var attacks = ready.Where(m => m.School != MoveSchool.Support).ToList();
        if (attacks.Count == 0)
        {
            return ready[0];
        }

        if (Difficulty >= 3)
        {
            // On difficulty 3 the cheapest attack expected to finish the target wins; with under
            // 14 energy the cheapest attack is used to save energy.
            var kill = attacks.Where(m => Estimate(a, b, m) >= b.Hp).OrderBy(m => m.Cost).FirstOrDefault();
            if (kill != null)
            {
                return kill;
            }

            if (a.Energy < 14)
            {
                return attacks.OrderBy(m => m.Cost).First();
            }
        }

        if (Difficulty >= 2 && !b.Down && b.Hp > 1)
        {
            var stun = ready.FirstOrDefault(m => m.Effect == Effect.Stun);
            // A stun is tried half the time, but only while the target is above half health.
            if (stun != null && b.Hp > b.MaxHp * 0.5 && _rng.NextDouble() < 0.5)
            {
                return stun;
            }

            var crack = ready.FirstOrDefault(m => m.Effect == Effect.Break);
            // Round is raised before anyone acts, so Round < 3 means a Break is tried only in the
            // first two rounds.
            if (crack != null && a.Moves.IndexOf(crack) >= 0 && Round < 3)
            {
                return crack;
            }
        }

        // The default is the attack with the highest expected damage.
        return attacks.OrderByDescending(m => Estimate(a, b, m)).First();
    }

    /// <summary>Ожидаемый урон приёма без разброса.</summary>
    private double Estimate(Fighter a, Fighter b, Move m)
    {
        var defence = m.School == MoveSchool.Physical ? b.Armor : b.Will;
        var element = m.Neutral ? 1 : Species.Vs(m.Element, b.Z.Element);
        var school = a.Z.School switch
        {
            School.Fizik => m.School == MoveSchool.Physical ? 1.1 : 1.0,
            School.Mental => m.School == MoveSchool.Mental ? 1.1 : 1.0,
            _ => 1.0,
        };
        return a.Power * m.Power * element * school * 100 / (100 + Math.Max(1, defence));
    }
}
