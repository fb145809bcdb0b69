namespace Ralterix.Games.Bastion;

/// <summary>Места на поле: стены и башни, ворота, двор, донжон.</summary>
public enum Place
{
    /// <summary>
    /// Each wall is followed by its tower, going north, east, south, west; Gate, Yard and Donjon
    /// come after.
    /// </summary>
    NorthWall, NorthTower,
    EastWall, EastTower,
    SouthWall, SouthTower,
    WestWall, WestTower,
    Gate, Yard, Donjon,
}

/// <summary>Откуда идёт враг: с одной из четырёх стен или к воротам.</summary>
public enum Side { North, East, South, West, Gate }
