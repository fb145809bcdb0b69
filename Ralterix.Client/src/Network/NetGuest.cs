using System.Net.Sockets;
using Ralterix.Shared;

namespace Ralterix.Client.Network;

/// <summary>
/// Гость за чужим столом: шлёт свои клавиши, слышит строки, что стол шлёт ему и всем,
/// и кладёт свои награды в свой профиль. Поля не рисует — партия идёт на столе.
/// </summary>
public sealed class NetGuest : IDisposable
{
    private readonly NetLink _link;
    private readonly ClientStore _store;
    private bool _done;

    private NetGuest(NetLink link, ClientStore store, int seat, string title)
    {
        _link = link;
        _store = store;
        Seat = seat;
        Title = title;
    }

    public int Seat { get; }
    /// <summary>Игра стола.</summary>
    public string Title { get; }
    public event Action<string, bool>? Spoken;
    public event Action<string>? Sounded;
    public event Action<string>? StatusChanged;
    /// <summary>Награда легла в профиль гостя.</summary>
    public event Action? Awarded;
    /// <summary>Эскейп гостя игре не нужен: спросить, выйти ли из-за стола.</summary>
    public event Action? Leaving;
    /// <summary>Стол закрылся или пропала связь: что сказать.</summary>
    public event Action<string>? Closed;

    /// <summary>
    /// Подключается к столу address:port и садится за него; при отказе или без связи бросает
    /// <see cref="IOException"/> с тем, что сказать игроку.
    /// </summary>
    public static NetGuest Join(string address, int port, string gameId, string name, string password, ClientStore store, Action<Action> post)
    {
        var tcp = new TcpClient();
        try
        {
            using var wait = new CancellationTokenSource(5000);
            tcp.ConnectAsync(address, port, wait.Token).AsTask().GetAwaiter().GetResult();
        }
        catch (Exception e)
        {
            tcp.Dispose();
            throw new IOException($"Не удалось подключиться к {address}, порт {port}: {(e is OperationCanceledException ? "стол не отвечает" : e.Message)}.");
        }
        tcp.ReceiveTimeout = 10000;
        var link = new NetLink(tcp);
        link.Send(new NetMessage { T = "join", Game = gameId, Name = name, Password = password, Pocket = store.Profile.DataGet(gameId) });
        var answer = link.Read();
        if (answer is not { T: "welcome" })
        {
            link.Dispose();
            throw new IOException(answer?.Text ?? "Стол не ответил.");
        }
        var guest = new NetGuest(link, store, answer.Seat, answer.Text ?? "");
        link.Listen(m => post(() => guest.Got(m)), () => post(() => guest.End("Связь со столом пропала.")));
        return guest;
    }

    private void Got(NetMessage m)
    {
        if (_done) return;
        switch (m.T)
        {
            case "say": Spoken?.Invoke(m.Text ?? "", m.Interrupt); break;
            case "sound": Sounded?.Invoke(m.Text ?? ""); break;
            case "status": StatusChanged?.Invoke(m.Text ?? ""); break;
            case "award" when m.Award is [var points, var coins, var wins, var draws, var losses]:
                var said = GameHost.Award(_store.Profile, m.Game ?? "", points, coins, m.Text ?? "", wins, draws, losses);
                _store.Save();
                Spoken?.Invoke(said, false);
                Awarded?.Invoke();
                break;
            case "leave": Leaving?.Invoke(); break;
            case "end": End(m.Text ?? "Стол закрыт."); break;
        }
    }

    private void End(string text)
    {
        if (_done) return;
        Dispose();
        Closed?.Invoke(text);
    }

    /// <summary>Клавиша гостя — на стол.</summary>
    public void Key(GameKey key) => _link.Send(new NetMessage { T = "key", Code = key.Code, Ch = key.Ch, Shift = key.Shift });

    public void Dispose()
    {
        _done = true;
        _link.Dispose();
    }
}
