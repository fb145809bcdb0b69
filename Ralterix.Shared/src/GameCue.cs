/*
 * Names the short sound signals a game requests through IGameHost.Cue and CueTo.
 */
namespace Ralterix.Shared;

/// <summary>Короткий звуковой сигнал, который игра просит проиграть.</summary>
public enum GameCue
{
    /// <summary>
    /// Members have no explicit values, so each number is its position from zero; they are kept in
    /// ordinal alphabetical order (GameWon before Gameover), and inserting one shifts the numbers
    /// of all that follow. Near-synonyms such as Deny and Denied or Win and Won are separate
    /// members.
    /// </summary>
    Action, ActivateItem, Alarm, Attack, Attention, Bad, Beep, Begin, BigWin, Blocked, Bound,
    Boundary, Bump, Busy, Buy, Cancel, Captured, Cast, Celebrate, Chime, Choice, Click, Close,
    Combo, Correct, CorrectStep, Cursor, Deal, Defeat, Denied, Deny, Draw, Edge, Equip, Error,
    Failed, Failure, Fanfare, Finish, FirePrepare, FireResolved, Flourish, Focus, Found, GameStart,
    GameWon, Gameover, GetCard, Good, High, Hint, Hit, Info, Invalid, Jab, Left, ListFocusChanged,
    Locked, Lose, Lost, Low, Mark, Menu, MenuClick, MenuDeny, MenuEdge, MenuMove, MenuOpen,
    Message, Miss, Move, Nav, Negative, New, Online, Open, OpenList, Opponent, OpponentTurn,
    PageChanged, PageMoved, Pick, Pickup, Place, PlaceCard, Positive, Question, Refuse, Repair,
    ResultDraw, ResultLose, ResultWin, Reveal, RoundWin, Save, Score, Select, Selected, Setting,
    Slam, Special, Start, Step, Stop, Success, Take, Toggle, Transfer, Turn, TurnStart, UiConfirm,
    UiMove, UiOpen, Update, Victory, Wait, Wall, WaveStart, Welcome, Win, Won, Wrong, YourTurn,
    Yours
}
