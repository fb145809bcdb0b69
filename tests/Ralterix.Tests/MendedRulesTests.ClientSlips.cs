/*
 * Checks that a guessed bulls secret and a solved sudoku each count as one played game and one
 * win.
 */
using Ralterix.Shared;

namespace Ralterix.Tests;

public partial class MendedRulesTests
{
    [Fact]
    public void BullsGuessedAndSudokuSolvedCountAsWonGames()
    {
        var bulls = new Table("bulls", "solo");
        bulls.Press([.. bulls.Get<int[]>("_secret").Select(d => GameKey.Letter((char)('0' + d))), Enter]);
        Assert.Equal(1, bulls.Host.Profile.Played("bulls"));
        Assert.Equal(1, bulls.Host.Profile.Record["bulls"][0]);

        var sudoku = new Table("sudoku", "solo");
        // At most 81 presses of F5, stopping once a sudoku record appears.
        for (int i = 0; i < 81 && !sudoku.Host.Profile.Record.ContainsKey("sudoku"); i++) sudoku.Press(GameKey.Of(KeyCode.F5));
        Assert.Equal(1, sudoku.Host.Profile.Played("sudoku"));
        Assert.Equal(1, sudoku.Host.Profile.Record["sudoku"][0]);
    }
}
