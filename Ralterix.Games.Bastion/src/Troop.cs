namespace Ralterix.Games.Bastion;

/// <summary>Виды отрядов, от слабого к сильному.</summary>
public enum Troop
{
    /// <summary>
    /// Declared weakest first, in the same order as Power's values from 1 to 16.
    /// </summary>
    Militia,
    Soldier,
    Archer,
    Knight,
    Mage,
}
