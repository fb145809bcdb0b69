/*
 * Holds one player's persistent state keyed by game id: points, best scores, win/draw/loss
 * records, play counts, key bindings, per-game saved text, favorites and awards. Helpers remove
 * entries that become empty, so lookups fall back to 0, "" or null. The aggregate properties sum
 * across all games. A game's play count comes from Plays when that key exists, otherwise from the
 * sum of its Record triple.
 */
using System;
using System.Collections.Generic;

namespace Ralterix.Shared;

/// <summary>Профиль игрока: опыт, монеты, очки и статистика по играм.</summary>
public sealed class PlayerProfile
{
    public string Id { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public int Xp { get; set; }
    public int Coins { get; set; }
    public Dictionary<string, int> GamePoints { get; set; } = new();
    public Dictionary<string, string> OwnedGames { get; set; } = new();
    /// <summary>
    /// Each array is [wins, draws, losses], created with length 3 by AddRecord; Total skips any
    /// index beyond an array's length.
    /// </summary>
    public Dictionary<string, int[]> Record { get; set; } = new();
    public Dictionary<string, int> Plays { get; set; } = new();
    public Dictionary<string, int> Best { get; set; } = new();
    public Dictionary<string, string> About { get; set; } = new();
    public List<string> Favorites { get; set; } = new();
    /// <summary>
    /// Maps game id to action id to key text; Unbind drops a game's inner map once it is empty.
    /// </summary>
    public Dictionary<string, Dictionary<string, string>> Bindings { get; set; } = new();
    public Dictionary<string, string> GameData { get; set; } = new();

    public List<string> Awards { get; set; } = new();

    public int BestOf(string gameId) => Best.TryGetValue(gameId, out var v) ? v : 0;

    /// <summary>Запоминает лучший счёт; true — если побит прежний рекорд.</summary>
    public bool NoteBest(string gameId, int points)
    {
        // Returns true only when a positive earlier best is beaten. Example: with no best, 50 is
        // stored and returns false; then 70 returns true; 70 again returns false.
        if (points <= BestOf(gameId)) return false;
        var beaten = BestOf(gameId) > 0;
        Best[gameId] = points;
        return beaten;
    }

    public string AboutField(string key) => About.TryGetValue(key, out var v) ? v : "";

    public void SetAbout(string key, string text)
    {
        text = text.Trim();
        // Whitespace-only text removes the field, so AboutField then returns "".
        if (text.Length == 0) About.Remove(key);
        else About[key] = text;
    }

    public bool HasAward(string id) => Awards.Contains(id);

    public bool GrantAward(string id)
    {
        if (Awards.Contains(id)) return false;
        Awards.Add(id);
        return true;
    }

    public int TotalPlays
    {
        get { var total = 0; foreach (var value in Plays.Values) total += value; return total; }
    }

    public int Wins => Total(0);
    public int Draws => Total(1);
    public int Losses => Total(2);
    int Total(int index)
    {
        var total = 0;
        foreach (var pair in Record) if (index < pair.Value.Length) total += pair.Value[index];
        return total;
    }
    public int TotalPoints
    {
        get
        {
            var total = 0;
            foreach (var value in GamePoints.Values) total += value;
            return total;
        }
    }

    /// <summary>Сколько разных игр сыграно хотя бы раз.</summary>
    public int GamesPlayed
    {
        get
        {
            var games = new HashSet<string>();
            // The set counts a game once even if it appears in both Plays and Record; games with a
            // count of zero are left out.
            foreach (var gameId in Plays.Keys) if (Played(gameId) > 0) games.Add(gameId);
            foreach (var gameId in Record.Keys) if (Played(gameId) > 0) games.Add(gameId);
            return games.Count;
        }
    }

    /// <summary>Сохранённые данные игры строкой: у каждой игры свои.</summary>
    public string DataGet(string gameId) => GameData.TryGetValue(gameId, out var data) ? data : "";
    public bool HasData(string gameId) => DataGet(gameId).Length > 0;
    public void DataSet(string gameId, string text)
    {
        // Null or empty text deletes the entry, so HasData becomes false.
        if (string.IsNullOrEmpty(text)) GameData.Remove(gameId);
        else GameData[gameId] = text;
    }

    /// <summary>Уровень считается по опыту.</summary>
    public int Level => PlayerLevel.FromXp(Xp);

    public int Points(string gameId) => GamePoints.TryGetValue(gameId, out var v) ? v : 0;

    /// <summary>Сколько раз сыграна игра.</summary>
    public int Played(string gameId)
    {
        // Plays takes precedence: once a game has a Plays entry, its Record is ignored; otherwise
        // the count is wins + draws + losses.
        if (Plays.TryGetValue(gameId, out var v)) return v;
        if (!Record.TryGetValue(gameId, out var r)) return 0;
        var total = 0;
        foreach (var count in r) total += count;
        return total;
    }

    /// <summary>
    /// The rating is simply the play count from Played.
    /// </summary>
    public int Rating(string gameId) => Played(gameId);

    public string RatingLine(string gameId) => $"рейтинг {Rating(gameId)}";

    public void AddPlay(string gameId)
    {
        Plays[gameId] = Plays.TryGetValue(gameId, out var v) ? v + 1 : 1;
    }

    public bool IsFavorite(string gameId) => Favorites.Contains(gameId);

    /// <summary>Клавиша, назначенная игроком действию игры; null — своей нет.</summary>
    public string Binding(string gameId, string actionId) =>
        Bindings.TryGetValue(gameId, out var map) && map.TryGetValue(actionId, out var key) ? key : null;

    public void Bind(string gameId, string actionId, string key)
    {
        if (!Bindings.TryGetValue(gameId, out var map))
        {
            map = new Dictionary<string, string>();
            Bindings[gameId] = map;
        }
        // The inner map is created on the first binding for a game; a second Bind for the same
        // action overwrites the key.
        map[actionId] = key;
    }

    public bool Unbind(string gameId, string actionId)
    {
        if (!Bindings.TryGetValue(gameId, out var map)) return false;
        if (!map.Remove(actionId)) return false;
        // Removing a game's last action also removes its map, so HasBindings and UnbindAll see no
        // leftover empty entry.
        if (map.Count == 0) Bindings.Remove(gameId);
        return true;
    }

    public bool UnbindAll(string gameId) => Bindings.Remove(gameId);

    public bool HasBindings(string gameId) => Bindings.TryGetValue(gameId, out var map) && map.Count > 0;

    /// <summary>Добавляет игру в избранное или убирает; true — теперь в избранном.</summary>
    public bool ToggleFavorite(string gameId)
    {
        // List.Remove returns true when the id was present, so a favorite is removed and reported
        // as false; otherwise it is appended.
        if (Favorites.Remove(gameId)) return false;
        Favorites.Add(gameId);
        return true;
    }

    public void AddRecord(string gameId, int win, int draw, int loss)
    {
        if (!Record.TryGetValue(gameId, out var rec))
        {
            rec = new int[3];
            Record[gameId] = rec;
        }
        // The counts are added as given into the shared array stored in Record, so later calls
        // accumulate.
        rec[0] += win;
        rec[1] += draw;
        rec[2] += loss;
    }
}
