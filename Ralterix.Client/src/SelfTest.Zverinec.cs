/*
 * Reflection helpers that build and probe Zverinec creatures, fighters, battles, world sectors and
 * egg machines through stored `Type` fields. Enum arguments are passed by name and parsed against
 * those types. Static fields hold the types, sector names, a nickname and two fixed clock times.
 * `ClockNow` and `EggClockNow` return those times, so a test sets `clockAt` or `eggAt` before the
 * code that reads them runs.
 */
using System.Reflection;

namespace Ralterix.Client;

/// <summary>Помощники проверки «Зверинца»: типы игры, звери, бои и часы по отражению.</summary>
internal static partial class SelfTest
{
    /// <summary>
    /// Covers instance and static, public and non-public members, so private fields and methods are
    /// found too.
    /// </summary>
    private const BindingFlags AnyMember = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

    /// <summary>
    /// These start as `null!`, so each must be assigned before any helper that uses it, or that
    /// helper throws.
    /// </summary>
    private static Type zverType = null!, speciesType = null!, saveType = null!, elementType = null!, schoolType = null!,
        bendType = null!, statType = null!, moveBook = null!, battleType = null!, fighterType = null!, worldType = null!, eggType = null!;
    private static string[] sectors = [];
    private static string nickname = "";
    /// <summary>
    /// Both stay at `DateTime.MinValue` until a test sets them.
    /// </summary>
    private static DateTime clockAt, eggAt;

    /// <summary>Метод объекта по имени; перегрузка — по числу аргументов.</summary>
    private static object? CallMethod(object target, string name, params object?[] args) =>
        target.GetType().GetMethods(AnyMember).First(m => m.Name == name && m.GetParameters().Length == args.Length).Invoke(target, args);

    /// <summary>Поле объекта, открытое или закрытое.</summary>
    private static object? FieldOrNull(object target, string name) =>
        target.GetType().GetField(name, AnyMember)!.GetValue(target);

    /// <summary>Статический метод типа по имени и числу аргументов.</summary>
    private static object? Invoke(Type type, string name, params object?[] args) =>
        type.GetMethods(AnyMember).First(m => m.Name == name && m.GetParameters().Length == args.Length).Invoke(null, args);

    /// <summary>Свойство, а если его нет — поле.</summary>
    private static void Set(object target, string name, object? value)
    {
        // The property wins when one exists under the name. Otherwise the name is treated as a
        // field.
        if (target.GetType().GetProperty(name, AnyMember) is { } prop) prop.SetValue(target, value);
        else SetField(target, name, value);
    }

    private static void SetProperty(object? target, string name, object? value) =>
        target!.GetType().GetProperty(name, AnyMember)!.SetValue(target, value);

    /// <summary>
    /// `Enum.Parse` is case-sensitive here and throws for a name the enum lacks.
    /// </summary>
    private static object ElementOf(string name) => Enum.Parse(elementType, name);

    private static string ElementTitle(object element) => (string)Invoke(speciesType, "Word", element)!;

    private static double ElementVs(string a, string b) => (double)Invoke(speciesType, "Vs", ElementOf(a), ElementOf(b))!;

    /// <summary>
    /// `New` is found by name and a five-argument count only. The arguments are element, school,
    /// bend, the name "Зверь" and level, in that order.
    /// </summary>
    private static object MakeZver(string bend, string school, string element, int level) =>
        Invoke(zverType, "New", ElementOf(element), Enum.Parse(schoolType, school), Enum.Parse(bendType, bend), "Зверь", level)!;

    private static double StatOf(object zver, string stat) => (double)CallMethod(zver, "StatValue", Enum.Parse(statType, stat))!;

    /// <summary>
    /// Builds a fresh Even/Mixed/Water creature at the given level and returns its `Form` as the
    /// enum member name.
    /// </summary>
    private static string FormAt(int level) => MemberValue(MakeZver("Even", "Mixed", "Water", level), "Form").ToString()!;

    /// <summary>Приёмы зверя из книги: Known или Equippable.</summary>
    private static System.Collections.IList MovesOf(object zver, string list) => (System.Collections.IList)Invoke(moveBook, list, zver)!;

    /// <summary>
    /// A move matches only when both its id and its school name agree.
    /// </summary>
    private static bool HasMove(object zver, string list, string id, string school) =>
        MovesOf(zver, list).Cast<object>().Any(m => (string)MemberValue(m, "Id") == id && MemberValue(m, "School").ToString() == school);

    private static object MakeFighter(object zver, bool foe) => Activator.CreateInstance(fighterType, zver, foe)!;

    /// <summary>Бой обычной сложности; seed делает случайности боя повторимыми.</summary>
    private static object MakeBattle(object me, object foe, int seed) => Activator.CreateInstance(battleType, me, foe, 2, (int?)seed)!;

    /// <summary>
    /// `SectorAt` is invoked anew on every lookup, and `SectorName` and `SectorVoice` each call it
    /// again.
    /// </summary>
    private static object SectorAt(int i) => Invoke(worldType, "SectorAt", i)!;

    private static string SectorName(int i) => (string)MemberValue(SectorAt(i), "Name");

    /// <summary>Голос сектора — его частота.</summary>
    private static int SectorVoice(int i) => (int)MemberValue(SectorAt(i), "Hz");

    /// <summary>
    /// Each of these helpers creates its own new `ZverinecScenario`, so no state carries between
    /// calls.
    /// </summary>
    private static object? MakeEgg(DateTime at) => new ZverinecScenario().CreateEggMachine(at);

    private static bool NamesSector(string line) => new ZverinecScenario().IsSector(line);

    private static object? LoadSave(string text) => new ZverinecScenario().LoadSave(text);

    private static object? SavedValue(string pocket, string field) => new ZverinecScenario().ReadPocket(pocket, field);

    /// <summary>
    /// Returns the stored `clockAt` rather than system time, which keeps time-dependent results
    /// repeatable.
    /// </summary>
    private static DateTime ClockNow() => clockAt;

    private static DateTime EggClockNow() => eggAt;
}
