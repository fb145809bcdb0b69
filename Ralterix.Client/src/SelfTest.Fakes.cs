/*
 * Stands in for the game host during self-tests. A session created on it speaks, cues, plays tones
 * and awards into public lists that the checks read back, while the test sets coins, seats, online
 * mode and saved data directly. Lines meant for one seat go to SaidTo, and in offline games they
 * are also copied into Said, so offline checks can read everything from one list. Online has no
 * storage of its own: it reads and writes Setup.Mode, so setting it and configuring Setup change
 * the same value.
 */
using Ralterix.Shared;

namespace Ralterix.Client;

internal static partial class SelfTest
{
    /// <summary>
    /// Хост самопроверки: записывает всё, что игра говорит и награждает, по местам; монеты,
    /// сеть, места и сохранения задаются проверкой.
    /// </summary>
    private sealed class FakeHost : IGameHost
    {
        public string Player { get; set; } = "Игрок";
        public int Coins { get; set; }
        /// <summary>
        /// Setting true writes "online" and false writes "bot", overwriting any mode chosen earlier
        /// for Setup.
        /// </summary>
        public bool Online { get => Setup.IsOnline; set => Setup.Mode = value ? "online" : "bot"; }
        public List<string> Seats { get; } = [];
        public int Seat { get; set; }
        /// <summary>Сохранённые данные игр по их id.</summary>
        public Dictionary<string, string> Pocket { get; } = [];
        public AccessibilitySettings Access { get; } = new();

        public List<string> Said { get; } = [];
        public List<(int, string)> SaidTo { get; } = [];
        public List<(int Seat, GameCue Cue)> Cues { get; } = [];
        public List<(int Seat, int Score, int Wins, int Losses)> Awards { get; } = [];
        public List<(double, int, double)> TonesHeard { get; } = [];
        public string Reason { get; private set; } = "";
        public string LastStatus { get; private set; } = "";
        /// <summary>Игра спросила «ещё раз?» — партия кончилась.</summary>
        public bool Done { get; private set; }
        public bool Exited { get; private set; }
        public Action<bool>? Answer { get; private set; }

        public GameSetup Setup { get; } = new();
        public string PlayerName => Player;
        /// <summary>
        /// With no seats listed, the player's own name becomes the only entry, so offline sessions
        /// still see one participant.
        /// </summary>
        public IReadOnlyList<string> Players => Seats.Count > 0 ? Seats : [Player];

        public void Say(string text, bool interrupt = false) => Said.Add(text);
        public void SayTo(int seat, string text, bool interrupt = false)
        {
            SaidTo.Add((seat, text));
            if (!Online) Said.Add(text);
        }
        public void Cue(GameCue cue) => Cues.Add((-1, cue));
        public void CueTo(int seat, GameCue cue) => Cues.Add((seat, cue));
        public void Tone(double frequency, int milliseconds, double pan)
        {
            // With Access.Sounds off, nothing is recorded and TonesHeard stays empty.
            if (Access.Sounds) TonesHeard.Add((frequency, milliseconds, pan));
        }
        public void Status(string text) => LastStatus = text;
        public void Log(string text) { }

        public void AwardPoints(string gameId, int points, int coins, string reason, int wins = 0, int draws = 0, int losses = 0) =>
            AwardTo(Seat, gameId, points, coins, reason, wins, draws, losses);

        public void AwardTo(int seat, string gameId, int points, int coins, string reason, int wins = 0, int draws = 0, int losses = 0)
        {
            Awards.Add((seat, points, wins, losses));
            Reason = reason;
            // In an online game only seat 0 changes the coin balance, and the result never drops
            // below zero: 3 coins plus an award of -5 leaves 0.
            if (!Online || seat == 0) Coins = Math.Max(0, Coins + coins);
        }

        public void AskContinue(string question, Action<bool> answer)
        {
            // The callback is kept so a test can answer the replay question later; until then the
            // session waits with Done set.
            Done = true;
            Answer = answer;
        }

        public void Exit() => Exited = true;
        /// <summary>
        /// An unknown id yields an empty string rather than throwing.
        /// </summary>
        public string LoadData(string gameId) => Pocket.TryGetValue(gameId, out var data) ? data : "";
        public void SaveData(string gameId, string data) => Pocket[gameId] = data;
        public bool TrySaveData(string gameId, string data)
        {
            SaveData(gameId, data);
            // Saving never fails here.
            return true;
        }
    }
}
