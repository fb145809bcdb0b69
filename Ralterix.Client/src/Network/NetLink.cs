using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Ralterix.Shared;

namespace Ralterix.Client.Network;

/// <summary>
/// Строка JSON между столом и гостем. T — что это: join, welcome, refused (гость и стол
/// знакомятся), key (клавиша гостя), say, sound, status, award (столу гостю), leave (Эскейп гостя игре не нужен), end (стол закрыт).
/// </summary>
public sealed class NetMessage
{
    public string T { get; set; } = "";
    public string? Text { get; set; }
    public bool Interrupt { get; set; }
    public string? Game { get; set; }
    public string? Name { get; set; }
    public string? Password { get; set; }
    /// <summary>Сохранённые данные гостя для этой игры.</summary>
    public string? Pocket { get; set; }
    public int Seat { get; set; }
    public KeyCode Code { get; set; }
    public char Ch { get; set; }
    public bool Shift { get; set; }
    /// <summary>Награда: очки, монеты, победы, ничьи, поражения.</summary>
    public int[]? Award { get; set; }
}

/// <summary>Одно соединение: по строке JSON в каждую сторону.</summary>
public sealed class NetLink : IDisposable
{
    private static readonly JsonSerializerOptions Json = new() { DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingDefault };
    private readonly TcpClient _tcp;
    private readonly StreamReader _in;
    private readonly StreamWriter _out;
    private readonly object _gate = new();

    public NetLink(TcpClient tcp)
    {
        _tcp = tcp;
        tcp.NoDelay = true;
        var stream = tcp.GetStream();
        _in = new StreamReader(stream, new UTF8Encoding(false));
        _out = new StreamWriter(stream, new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" };
    }

    public void Send(NetMessage m)
    {
        try { lock (_gate) _out.WriteLine(JsonSerializer.Serialize(m, Json)); }
        catch (Exception) { Dispose(); }
    }

    /// <summary>Следующая строка; null — связь закрыта или пришло не то.</summary>
    public NetMessage? Read()
    {
        try { return _in.ReadLine() is { } line ? JsonSerializer.Deserialize<NetMessage>(line, Json) : null; }
        catch (Exception) { return null; }
    }

    /// <summary>Читает в своём потоке, пока связь жива; потом зовёт closed.</summary>
    public void Listen(Action<NetMessage> got, Action closed)
    {
        _tcp.ReceiveTimeout = 0;
        new Thread(() =>
        {
            while (Read() is { } m) got(m);
            closed();
        }) { IsBackground = true }.Start();
    }

    public void Dispose() => _tcp.Dispose();
}
