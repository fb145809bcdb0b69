/*
 * Maps experience to a player level capped at 99 through a quadratic threshold curve. Progress and
 * the Russian status line are both derived from the same thresholds.
 */
using System;

namespace Ralterix.Shared;

/// <summary>Уровень игрока по набранному опыту.</summary>
public static class PlayerLevel
{
    /// <summary>За первый уровень 100 очков, за каждый следующий на 40 больше.</summary>
    public static int XpForLevel(int level)
    {
        if (level <= 1) return 0;
        var n = level - 1;
        // Level 2 needs 100, level 3 needs 240 and level 4 needs 420, so each step costs 40 more
        // than the one before.
        return 100 * n + 20 * n * (n - 1);
    }

    public static int FromXp(int xp)
    {
        var level = 1;
        while (level < 99 && xp >= XpForLevel(level + 1)) level++;
        return level;
    }

    public static double Progress(int xp)
    {
        var level = FromXp(xp);
        var from = XpForLevel(level);
        var to = XpForLevel(level + 1);
        if (to <= from) return 1;
        // Fraction of the current level completed; for example, xp 170 at level 2 gives (170 −
        // 100) / 140 = 0.5.
        return Math.Clamp((double)(xp - from) / (to - from), 0, 1);
    }

    public static string Describe(int xp)
    {
        var level = FromXp(xp);
        var next = XpForLevel(level + 1);
        return $"Уровень {level}. Опыт {xp}. До следующего уровня {Math.Max(0, next - xp)}.";
    }
}
