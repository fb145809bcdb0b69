using System.Reflection;
using System.Runtime.Loader;

namespace Ralterix.Shared;

/// <summary>
/// Подхватывает игровые модули из папки через «рефлексию».
///
/// Менеджер компилируется один раз и подсоединяет игры, каждая в своей библиотеке — в папке
/// рядом с собой. Так в нём нет ни одного имени конкретной игры (насколько он вообще знает, их
/// может быть хоть четыре, хоть четыреста).
/// Если нет папки, файла или типа — есть понятный ответ, а не падение.
/// </summary>
public static class PluginLoader
{
    /// <summary>
    /// Result of one scan. Modules and Problems both fill in file order. A failure goes into
    /// Problems and never stops the scan.
    /// </summary>
    public sealed class Loaded
    {
        public List<IGameModule> Modules { get; } = [];
        public List<string> Problems { get; } = [];
    }

    /// <param name="dir">папка с игровыми библиотеками</param>
    public static Loaded Load(string dir)
    {
        var result = new Loaded();
        if (!Directory.Exists(dir))
        {
            result.Problems.Add("Папка игр не найдена: " + dir);
            return result;
        }
        // Sorting makes the order of modules and messages the same on every run, whatever order
        // the file system lists files in.
        foreach (string file in Directory.GetFiles(dir, "*.dll").OrderBy(x => x, StringComparer.OrdinalIgnoreCase))
        {
            string name = Path.GetFileNameWithoutExtension(file);
            // The shared library sits in the same folder but is not a game. It is skipped so it is
            // not loaded or scanned as a module.
            if (name.StartsWith("Ralterix.Shared", StringComparison.OrdinalIgnoreCase))
                continue;
            Assembly assembly;
            Type[] types;
            try
            {
                // The assembly loads into the default context, so it shares IGameModule with the
                // manager. Without that, the IsAssignableFrom check below would not match.
                assembly = AssemblyLoadContext.Default.LoadFromAssemblyPath(Path.GetFullPath(file));
            }
            catch (Exception e)
            {
                result.Problems.Add($"{name}: не загрузилась ({e.GetType().Name}: {e.Message})");
                continue;
            }
            try
            {
                types = assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException ex)
            {
                // берём те типы, что всё же прочитались
                types = ex.Types.Where(t => t != null).Cast<Type>().ToArray();
                // The file is still scanned with the types that did load, and the partial failure
                // is reported.
                result.Problems.Add(name + ": часть типов не прочиталась");
            }
            catch (Exception e)
            {
                result.Problems.Add(name + ": не читаются типы (" + e.GetType().Name + ")");
                continue;
            }
            foreach (Type t in types)
            {
                // Only concrete implementations can be created with Activator.
                if (t.IsAbstract || t.IsInterface || !typeof(IGameModule).IsAssignableFrom(t)) continue;
                try
                {
                    // A module without a readable Title is rejected, since the manager has nothing
                    // to show for it.
                    if (Activator.CreateInstance(t) is IGameModule module && !string.IsNullOrWhiteSpace(module.Info?.Title))
                        result.Modules.Add(module);
                    else result.Problems.Add(t.Name + ": не создался модуль игры");
                }
                catch (Exception e)
                {
                    // One broken constructor is reported and the remaining types are still tried.
                    result.Problems.Add($"{t.Name}: ошибка создания ({e.GetType().Name}: {e.Message})");
                }
            }
        }
        return result;
    }
}
