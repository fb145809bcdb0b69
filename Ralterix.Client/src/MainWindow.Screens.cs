/*
 * Builds the profile, achievements, settings and help screens as Menu objects whose item lists
 * come from lambdas, so each Refresh re-reads the profile and settings that _store holds. A
 * one-line text editor sits over whichever menu is showing. Edit puts the prompt, the text and a
 * completion callback into _edit, and Dispatch sends keys to EditKey while _edit is set. Enter in
 * the editor and the toggles both save through _store.Save, then refresh, re-render and speak the
 * current item.
 */
using Avalonia.Input;
using Ralterix.Client.Ui;
using Ralterix.Shared;

namespace Ralterix.Client;

/// <summary>Профиль с достижениями, настройки и помощь.</summary>
public sealed partial class MainWindow
{
    /// <summary>Поля «Личной информации» в профиле.</summary>
    internal static readonly string[] AboutFields = ["Город", "Любимые игры", "О себе"];

    private PlayerProfile Profile => _store.Profile;

    // ---------- профиль ----------

    private void ShowProfile()
    {
        Show(new Menu("Профиль", () =>
        {
            // p is taken once per rebuild, but each item's text lambda reads its fields again on
            // every Refresh, so edits show up at once. The name editor trims what was typed before
            // storing it.
            var p = Profile;
            var items = new List<MenuItem>
            {
                new(() => "Имя: " + (p.DisplayName.Length > 0 ? p.DisplayName : "не задано"), () => Edit("Имя", p.DisplayName, t => p.DisplayName = t.Trim())),
                new(() => PlayerLevel.Describe(p.Xp) + $" Пройдено {Math.Round(PlayerLevel.Progress(p.Xp) * 100)} процентов уровня."),
                new(() => "Монеты: " + p.Coins),
                new(() => $"Побед {p.Wins}, ничьих {p.Draws}, поражений {p.Losses}."),
                new(() => $"Сыграно партий: {p.TotalPlays}, разных игр: {p.GamesPlayed}."),
                new(() => "Очки: " + p.TotalPoints),
                new(() => "Достижения", ShowAchievements),
            };
            // Adds one item per AboutFields entry. A null or empty value fails the Length > 0
            // pattern and is spoken as "пусто". Enter edits that field and stores the result
            // through SetAbout.
            foreach (var field in AboutFields)
                items.Add(new(() => "Личная информация, " + field + ": " + (p.AboutField(field) is { Length: > 0 } v ? v : "пусто"),
                    () => Edit(field, p.AboutField(field), t => p.SetAbout(field, t))));
            return items;
        }, ShowMainMenu));
    }

    private void ShowAchievements()
    {
        // Earned achievements read "получено"; others give a rounded percentage. For example, Part
        // 0.456 becomes 45.6, which is spoken as 46. Escape returns to the profile.
        Show(new Menu("Достижения", () => Achievements.All(_loaded.Modules).Select(a => new MenuItem(() =>
            $"{a.Group}. {a.Title}: " + (a.Earned(Profile) ? "получено." : $"{Math.Round(a.Part(Profile) * 100)} процентов, осталось {a.LeftText(Profile, Cards.Plural)}. {a.How}"))).ToList(),
            ShowProfile));
    }

    /// <summary>Проверяет достижения после награды и говорит о новых.</summary>
    private void CheckAchievements()
    {
        // Only achievements returned by Grant are announced. The store is saved even when the list
        // is empty.
        foreach (var a in Achievements.Grant(Profile, _loaded.Modules))
            Speak("Новое достижение: " + a.Title + ".");
        _store.Save();
    }

    // ---------- строка ввода ----------

    private (string Prompt, string Text, Action<string> Done)? _edit;

    /// <summary>Строка ввода: буквы копятся, Бэкспейс стирает, Энтер — готово, Эскейп — отмена.</summary>
    private void Edit(string prompt, string text, Action<string> done)
    {
        // Opens the editor without changing _menu. From here until Enter or Escape clears _edit,
        // every key goes to EditKey instead of MenuKey.
        _edit = (prompt, text, done);
        Speak($"{prompt}: {(text.Length > 0 ? text : "пусто")}. Наберите текст, Энтер — сохранить, Эскейп — отменить.");
    }

    private void EditKey(Key raw, GameKey? key, string? typed)
    {
        // Precondition: _edit is set. Dispatch calls this only when _edit != null.
        var (prompt, text, done) = _edit!.Value;
        switch (raw)
        {
            case Key.Enter:
                // Clears the editor before running the callback. The order that follows matters:
                // the callback stores the text, Save persists it, and Refresh rebuilds the item
                // texts so the spoken line already shows the new value.
                _edit = null;
                done(text);
                _store.Save();
                _menu.Refresh();
                Render();
                Speak("Сохранено. " + _menu.Items[_menu.Index].Text);
                return;
            // Cancelling drops the typed text, and done is never called.
            case Key.Escape:
                _edit = null;
                Speak("Отменено.");
                return;
            // With empty text this case does not match, and the key falls through to the
            // single-character check below.
            case Key.Back when text.Length > 0:
                Speak("Стёрто: " + text[^1]);
                _edit = (prompt, text[..^1], done);
                return;
            case Key.Space:
                _edit = (prompt, text + " ", done);
                Speak("пробел");
                return;
            // Up re-reads the current text without changing it.
            case Key.Up:
                Speak(text.Length > 0 ? text : "пусто");
                return;
        }
        // Any other key adds text only when it was translated as a character and exactly one
        // character was typed. Everything else is ignored.
        if (key is { Code: KeyCode.Char } && typed is { Length: 1 })
        {
            _edit = (prompt, text + typed, done);
            Speak(typed);
        }
    }

    // ---------- настройки ----------

    private AccessibilitySettings Settings => _store.Settings;

    private static string OnOff(bool on) => on ? "включено" : "выключено";

    private void ShowSettings()
    {
        // Left and Right change values through Change without saving, so those changes are written
        // only by the Back action (Escape). Enter toggles save at once through Toggle. Ranges:
        // verbosity 0..3, speed -10..10, volume 0..100 in steps of 10. The filter index is clamped
        // first and then wraps: with two filters, value 1 plus Right gives (1+1+2)%2 = 0.
        Show(new Menu("Настройки", () =>
        [
            new(() => "Звуки: " + OnOff(Settings.Sounds), () => Toggle(() => Settings.Sounds = !Settings.Sounds), _ => Settings.Sounds = !Settings.Sounds),
            new(() => "Подробность речи: " + Settings.Verbosity, null, d => Settings.Verbosity = Math.Clamp(Settings.Verbosity + d, 0, 3)),
            new(() => "Скорость речи: " + Settings.SpeechSpeed, null, d => Settings.SpeechSpeed = Math.Clamp(Settings.SpeechSpeed + d, -10, 10)),
            new(() => "Громкость речи: " + Settings.SpeechVolume, null, d => Settings.SpeechVolume = Math.Clamp(Settings.SpeechVolume + d * 10, 0, 100)),
            new(() => "Порядок списка игр: " + GameOrder.Name(Settings.GamesSort), null, d => Settings.GamesSort = (Settings.GamesSort + d + GameOrder.Names.Length) % GameOrder.Names.Length),
            new(() => "Избранные игры наверху: " + OnOff(Settings.FavoritesFirst), () => Toggle(() => Settings.FavoritesFirst = !Settings.FavoritesFirst), _ => Settings.FavoritesFirst = !Settings.FavoritesFirst),
            new(() => "Отбор игр: " + Filters[Math.Clamp(Settings.GamesFilter, 0, Filters.Length - 1)], null, d => Settings.GamesFilter = (Math.Clamp(Settings.GamesFilter, 0, Filters.Length - 1) + d + Filters.Length) % Filters.Length),
            new(() => "Запись уведомлений игры в историю: " + OnOff(Settings.RecordGameNotifications), () => Toggle(() => Settings.RecordGameNotifications = !Settings.RecordGameNotifications), _ => Settings.RecordGameNotifications = !Settings.RecordGameNotifications),
            new(() => "Где хранятся настройки", () => Speak(_store.Folder)),
            new(() => HelpText.Section, ShowHelp),
        ], () => { _store.Save(); ShowMainMenu(); }, "Влево и вправо меняют значение."));
    }

    /// <summary>
    /// Enter handler for on/off items. It applies the change, saves, rebuilds the texts and speaks
    /// the item under the cursor.
    /// </summary>
    private void Toggle(Action change)
    {
        change();
        _store.Save();
        _menu.Refresh();
        Render();
        Speak(_menu.Items[_menu.Index].Text);
    }

    // ---------- помощь ----------

    private void ShowHelp()
    {
        // Each section's first line is its title. Enter opens a list of all its lines, title
        // included. Escape goes from a section back to help, and from help back to settings.
        string[][] sections = [HelpText.Behaviour, HelpText.Basics, HelpText.Trouble, HelpText.Faq, HelpText.FeedbackRules, HelpText.ChatRules];
        Show(new Menu(HelpText.Section, () => sections.Select(lines => new MenuItem(() => lines[0], () =>
            Show(new Menu(lines[0], () => lines.Select(line => new MenuItem(() => line)).ToList(), ShowHelp)))).ToList(),
            ShowSettings, HelpText.SectionHint));
    }
}
