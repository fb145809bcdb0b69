/*
 * Holds one player's persistent state and round-trips it through System.Text.Json. ToJson writes
 * compact output and omits null values. FromJson returns null for blank text or any failed read
 * instead of throwing, so callers must handle a missing save. Cell capacity is derived from bought
 * and won cells through World.Cells.
 */
namespace Ralterix.Games.Zverinec;
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

/// <summary>
/// Сохранение игрока: деньги, мешок, зверь и запасы городской траты.
/// </summary>
public sealed class ZverinecSave
{
    public int Version { get; set; } = 1;

    /// <summary>Мешок: id предмета — сколько штук.</summary>
    public Dictionary<string, int> Bag { get; set; } = new();

    /// <summary>Свои звери.</summary>
    public List<Zver> Zveri { get; set; } = new();

    public List<Zver> Centre { get; set; } = new();


    public List<Zver> Released { get; set; } = new();

    public List<Egg> Eggs { get; set; } = new();

    public int Searches { get; set; }

    public DateTime SearchAt { get; set; }

    /// <summary>
    /// This is the base six plus bought and won cells, each floored at zero: Cells=2 and WonCells=1
    /// give 9. Being get-only, it is written to JSON but skipped on read.
    /// </summary>
    public int CellCount => World.Cells(Cells, WonCells);

    /// <summary>
    /// Stays false while the count of owned zveri equals or exceeds capacity.
    /// </summary>
    public bool HasCell => Zveri.Count < CellCount;

    public int Cells { get; set; }

    public int WonCells { get; set; }

    public DateTime WeeklyAt { get; set; }

    /// <summary>Победы в поединках.</summary>
    public int DuelWins { get; set; }

    public int TourneyWins { get; set; }

    /// <summary>Башни, которыми владеет игрок.</summary>
    public List<string> Towers { get; set; } = new();

    public Dictionary<string, DateTime> TowerPaid { get; set; } = new();


    /// <summary>Когда в последний раз крутили рулётку.</summary>
    public Dictionary<string, DateTime> WheelAt { get; set; } = new();

    static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = false,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    public string ToJson() => JsonSerializer.Serialize(this, Json);

    public static ZverinecSave? FromJson(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        // Malformed JSON or any other exception yields null, as does the literal null.
        try { return JsonSerializer.Deserialize<ZverinecSave>(text, Json); }
        catch { return null; }
    }
}
