namespace Ralterix.Games.Bastion;

/// <summary>
/// Крепость: одиннадцать мест, их предел (стена — два отряда, башня и ворота — один, двор — четыре,
/// донжон — три), прочность (стена и ворота — два, башня и донжон — три) и подписи для голоса.
/// </summary>
public static class Fort
{
    /// <summary>Все одиннадцать мест: стены и башни от севера по кругу, затем ворота, двор и донжон.</summary>
    public static readonly Place[] All =
    {
        Place.NorthWall, Place.NorthTower, Place.EastWall, Place.EastTower,
        Place.SouthWall, Place.SouthTower, Place.WestWall, Place.WestTower,
        Place.Gate, Place.Yard, Place.Donjon,
    };

    /// <summary>Имя места: «северная стена», «ворота», «внутренний двор», «донжон».</summary>
    public static string Word(Place p) => p switch
    {
        Place.NorthWall => "северная стена",
        Place.NorthTower => "северная башня",
        Place.EastWall => "восточная стена",
        Place.EastTower => "восточная башня",
        Place.SouthWall => "южная стена",
        Place.SouthTower => "южная башня",
        Place.WestWall => "западная стена",
        Place.WestTower => "западная башня",
        Place.Gate => "ворота",
        Place.Yard => "внутренний двор",
        _ => "донжон",
    };

    /// <summary>Куда встал отряд: «на северную стену», «в ворота», «во внутренний двор», «в донжон».</summary>
    public static string To(Place p) => p switch
    {
        Place.Gate => "в ворота",
        Place.Yard => "во внутренний двор",
        Place.Donjon => "в донжон",
        Place.NorthWall => "на северную стену",
        Place.NorthTower => "на северную башню",
        Place.EastWall => "на восточную стену",
        Place.EastTower => "на восточную башню",
        Place.SouthWall => "на южную стену",
        Place.SouthTower => "на южную башню",
        Place.WestWall => "на западную стену",
        _ => "на западную башню",
    };

    /// <summary>Где стоит отряд: «на северной стене», «в воротах», «во внутреннем дворе», «в донжоне».</summary>
    public static string On(Place p) => p switch
    {
        Place.Gate => "в воротах",
        Place.Yard => "во внутреннем дворе",
        Place.Donjon => "в донжоне",
        Place.NorthWall => "на северной стене",
        Place.NorthTower => "на северной башне",
        Place.EastWall => "на восточной стене",
        Place.EastTower => "на восточной башне",
        Place.SouthWall => "на южной стене",
        Place.SouthTower => "на южной башне",
        Place.WestWall => "на западной стене",
        _ => "на западной башне",
    };

    /// <summary>Что рухнуло: «северная стена обрушена», «ворота обрушены».</summary>
    public static string Ruined(Place p) => p == Place.Gate ? "ворота обрушены" : Word(p) + " обрушена";

    /// <summary>Имя стороны для объявления штурма: «север», «ворота», «восток», «запад», «юг».</summary>
    public static string SideName(Side s) => s switch
    {
        Side.North => "север",
        Side.East => "восток",
        Side.South => "юг",
        Side.West => "запад",
        _ => "ворота",
    };

    /// <summary>Откуда идёт штурм: «с севера», «с юга», «на ворота».</summary>
    public static string SideFrom(Side s) => s switch
    {
        Side.North => "с севера",
        Side.East => "с востока",
        Side.South => "с юга",
        Side.West => "с запада",
        _ => "на ворота",
    };

    /// <summary>Прилагательное стороны в винительном падеже: «северную», «восточную»; для ворот — «ворота».</summary>
    public static string SideAcc(Side s) => s switch
    {
        Side.North => "северную",
        Side.East => "восточную",
        Side.South => "южную",
        Side.West => "западную",
        _ => "ворота",
    };

    /// <summary>Предел числа отрядов: стена — два, башня и ворота — один, двор — четыре, донжон — три.</summary>
    public static int Capacity(Place p) => p switch
    {
        Place.Gate => 1,
        Place.NorthTower or Place.EastTower or Place.SouthTower or Place.WestTower => 1,
        Place.Yard => 4,
        Place.Donjon => 3,
        _ => 2,
    };

    /// <summary>Сколько отрядов вмещает вся крепость сразу: четыре стены по два, четыре башни по одному, ворота,
    /// внутренний двор и донжон.</summary>
    public static int Slots()
    {
        // Total capacity is the sum of Capacity over All. Four walls at 2 give 8, four towers at 1
        // give 4, the gate adds 1, the yard 4 and the donjon 3, for 20 units in all.
        var total = 0;
        // The sum counts only places listed in All. A Place value missing from that array adds
        // nothing, and one listed twice is counted twice. All must therefore name each place
        // exactly once. Capacity has a fallback branch that returns 2, so a place it does not name
        // explicitly is counted as if it were a wall.
        foreach (var p in All) total += Capacity(p);
        // The result is computed again on every call from the two tables above rather than stored.
        // A change to a place's capacity, or a place added to All, shows up here at once with no
        // separate total to keep in step. The 20 matches the limits given in RulesText: 2 per
        // wall, 1 per tower and for the gate, 4 for the yard, 3 for the donjon.
        return total;
    }

    /// <summary>Сила камня без защитников: стена держит удар силой два, башня — четыре, у остального своей обороны нет.</summary>
    public static int Stone(Place p) => p switch
    {
        Place.NorthWall or Place.EastWall or Place.SouthWall or Place.WestWall => 2,
        Place.NorthTower or Place.EastTower or Place.SouthTower or Place.WestTower => 4,
        _ => 0,
    };

    /// <summary>
    /// Прочность места: стены и ворот два, башни и донжона три, у двора прочности нет.
    /// </summary>
    public static int Durability(Place p) => p switch
    {
        Place.NorthWall or Place.EastWall or Place.SouthWall or Place.WestWall => 2,
        Place.NorthTower or Place.EastTower or Place.SouthTower or Place.WestTower => 3,
        Place.Gate => 2,
        Place.Donjon => 3,
        _ => 0,
    };

    /// <summary>Стена, башня, ворота и донжон — это укрепления с прочностью, двор — нет.</summary>
    public static bool IsStone(Place p) => Durability(p) > 0;

    /// <summary>
    /// Линия обороны стороны: стена, башня и двор; у ворот — ворота и двор. Донжон в линию обороны не входит.
    /// </summary>
    public static Place[] Line(Side s) => s switch
    {
        Side.North => new[] { Place.NorthWall, Place.NorthTower, Place.Yard },
        Side.East => new[] { Place.EastWall, Place.EastTower, Place.Yard },
        Side.South => new[] { Place.SouthWall, Place.SouthTower, Place.Yard },
        Side.West => new[] { Place.WestWall, Place.WestTower, Place.Yard },
        _ => new[] { Place.Gate, Place.Yard },
    };

    /// <summary>Башня ли это место.</summary>
    public static bool IsTower(Place p) => p == Place.NorthTower || p == Place.EastTower || p == Place.SouthTower || p == Place.WestTower;

    /// <summary>Стена ли это место.</summary>
    public static bool IsWall(Place p) => p == Place.NorthWall || p == Place.EastWall || p == Place.SouthWall || p == Place.WestWall;

    /// <summary>Башня своей стороны света; для ворот — сами ворота.</summary>
    public static Place TowerOf(Side s) => s switch
    {
        Side.North => Place.NorthTower,
        Side.East => Place.EastTower,
        Side.South => Place.SouthTower,
        Side.West => Place.WestTower,
        _ => Place.Gate,
    };

    /// <summary>К какой стороне относится место; ворота, двор и донжон — к воротам.</summary>
    public static Side SideOf(Place p) => p switch
    {
        Place.NorthWall or Place.NorthTower => Side.North,
        Place.EastWall or Place.EastTower => Side.East,
        Place.SouthWall or Place.SouthTower => Side.South,
        Place.WestWall or Place.WestTower => Side.West,
        _ => Side.Gate,
    };
}
