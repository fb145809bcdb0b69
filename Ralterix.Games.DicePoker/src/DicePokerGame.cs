using Ralterix.Shared;

namespace Ralterix.Games.DicePoker;

/// <summary>
/// «Покер на костях» — пять брошенных кубиков против соперника, три броска на круг.
///
/// Между бросками отложенные кубики остаются на месте, остальные бросаются снова; после третьего
/// броска или досрочной остановки комбинации сравниваются по старшинству. Взявший раунд получает
/// две фишки, при ничьей каждому по одной, и партия из трёх или пяти раундов решает фишки.
/// </summary>
public sealed partial class DicePokerGame : IGameModule {
    const string GameId = "dicepoker";

    public string Id => GameId;
    public IGameSession CreateSession(IGameHost host) => new Session(host);
}
