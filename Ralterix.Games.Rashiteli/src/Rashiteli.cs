/*
 * Plain data for a room-based game: rooms hold arrays of cells with string fields, and passages
 * join rooms through integer From and To values.
 */
namespace Ralterix.Games.Rashiteli;

/// <summary>Какая клетка в комнате: обычная, обязательная, трудная или тайник.</summary>
public enum CellKind { Simple, Must, Hard, Secret }

public sealed class Cell
{
    public CellKind Kind;
    public string Name = "", Need = "", Tool = "";
    public string Item = "", Loot = "", Letter = "";
    public string Activator = "", ActNeed = "", LetterNeed = "";
    public string Treasure = "";
    /// <summary>
    /// True only when Tool, Item and Loot are all empty strings; Treasure, Letter and the other
    /// fields are ignored.
    /// </summary>
    public bool Empty => Tool.Length == 0 && Item.Length == 0 && Loot.Length == 0;
}

public sealed class Room
{
    public string Name = "", Short = "";
    public Cell[] Cells = [];
    public int PlanX, PlanY;
    public string Into = "", In = "";

    /// <summary>
    /// Recounts Must cells by scanning Cells on every read; an empty Cells array gives 0.
    /// </summary>
    public int MustCount
    {
        get
        {
            var n = 0;
            foreach (var c in Cells)
                if (c.Kind == CellKind.Must)
                    n++;
            return n;
        }
    }
}

public sealed class Passage
{
    public int From, To, Cell = -1;
    public bool Open;
    public string How = "", DoorName = "";
}
