/*
 * Runs a game table on this machine over TCP. A background accept loop gives each connection its
 * own thread, which waits up to ten seconds for a join line and then posts Seat through the post
 * delegate. Seat checks the request, gives the guest the lowest free seat from 1, and starts the
 * link's listener; that listener's messages and disconnects are posted to From and Gone. _links,
 * _names and _pockets are indexed by seat, and index 0 stands for the local player and never holds
 * a link. Attach wires a GameHost's speech, sound, status and award events to the guests, Begin
 * starts the session and hands over their saved data, and Dispose tells each guest the table is
 * closed.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Ralterix.Shared;

namespace Ralterix.Client.Network;

/// <summary>
/// Стол на этом компьютере: слушает порт, сажает гостей на места 1, 2, …, а когда партия
/// началась — шлёт каждому его строки и принимает его клавиши. Партия идёт только здесь.
/// Всё, что приходит из сети, идёт в партию через post (в окне — поток интерфейса).
/// </summary>
public sealed class NetTable : IDisposable
{
    /// <summary>
    /// Only a starting point: if this port can't be opened, Open falls back to a port the system
    /// picks, so read Port for the real value.
    /// </summary>
    public const int DefaultPort = 5125;
    private readonly IGameModule _module;
    private readonly string _password;
    private readonly Action<Action> _post;
    private readonly TcpListener _listener;
    /// <summary>
    /// The length equals the seats argument, seat 0 included, and slot 0 stays null, so seats = 3
    /// means two guest places.
    /// </summary>
    private readonly NetLink?[] _links;
    private readonly string[] _names;
    private readonly string[] _pockets;
    private bool _closed;

    public NetTable(IGameModule module, int seats, string password, Action<Action> post, int port = DefaultPort)
    {
        _module = module;
        _password = password;
        _post = post;
        _links = new NetLink?[seats];
        _names = new string[seats];
        _pockets = new string[seats];
        _listener = Open(port);
        Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
        new Thread(Accept) { IsBackground = true }.Start();
    }

    public int Port { get; }
    public GameHost? Host { get; private set; }
    /// <summary>Все места гостей заняты.</summary>
    public bool Full => _links.Skip(1).All(l => l != null);
    public int Free => _links.Skip(1).Count(l => l == null);
    public IEnumerable<string> Guests => _names.Where((n, i) => i > 0 && _links[i] != null);
    /// <summary>Гость сел: место и имя.</summary>
    public event Action<int, string>? Joined;
    /// <summary>Гость ушёл или пропала связь: место и имя.</summary>
    public event Action<int, string>? Left;

    /// <summary>Адрес этого компьютера в сети; без сети — 127.0.0.1.</summary>
    public static string LocalAddress() =>
        NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
            .SelectMany(n => n.GetIPProperties().UnicastAddresses).Select(a => a.Address)
            .FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork)?.ToString() ?? "127.0.0.1";

    private static TcpListener Open(int port)
    {
        try
        {
            var listener = new TcpListener(IPAddress.Any, port);
            listener.Start();
            return listener;
        }
        catch (SocketException) when (port != 0)
        {
            // Port 0 asks the system for any free port. The when filter stops a second retry, so a
            // failure on port 0 leaves the constructor with the exception.
            return Open(0);
        }
    }

    private void Accept()
    {
        while (!_closed)
        {
            TcpClient tcp;
            // Dispose stops the listener, which makes the blocking accept throw and ends this
            // loop.
            try { tcp = _listener.AcceptTcpClient(); }
            catch (Exception) { return; }
            new Thread(() =>
            {
                // Bounds the wait for the join line: on timeout Read returns null and Seat refuses
                // the caller. Listen later sets the timeout back to 0, meaning no limit.
                tcp.ReceiveTimeout = 10000;
                var link = new NetLink(tcp);
                var join = link.Read();
                _post(() => Seat(link, join));
            }) { IsBackground = true }.Start();
        }
    }

    private void Seat(NetLink link, NetMessage? join)
    {
        // The checks run in order and the first failing one gives the text. A null password counts
        // as empty, and a closed table or one whose game has started (Host set) refuses like a
        // full one.
        string? refusal = join is not { T: "join" } ? "Это не гость игротеки."
            : join.Game != _module.Info.Id ? $"За этим столом другая игра: «{_module.Info.Title}»."
            : (join.Password ?? "") != _password ? "Неверный пароль стола."
            : _closed || Host != null || Full ? "Все места за столом заняты."
            : null;
        if (refusal != null)
        {
            link.Send(new NetMessage { T = "refused", Text = refusal });
            link.Dispose();
            return;
        }
        // Takes the lowest null slot from 1, and the Full check above guarantees one exists: for
        // links [null, A, null] this gives 2.
        int seat = Array.IndexOf(_links, null, 1);
        var name = string.IsNullOrWhiteSpace(join!.Name) ? "Гость" : join.Name.Trim();
        // A clash gets the seat number counted from 1 with the owner, so a second «Гость» on seat
        // 2 becomes «Гость 3».
        if (_names.Contains(name)) name += " " + (seat + 1);
        _links[seat] = link;
        _names[seat] = name;
        _pockets[seat] = join.Pocket ?? "";
        link.Send(new NetMessage { T = "welcome", Seat = seat, Text = _module.Info.Title });
        // Both callbacks capture seat and link, and From and Gone compare them with _links[seat],
        // so late calls from a link that has since left do nothing.
        link.Listen(m => _post(() => From(seat, link, m)), () => _post(() => Gone(seat, link)));
        Joined?.Invoke(seat, name);
    }

    private void From(int seat, NetLink link, NetMessage m)
    {
        if (_links[seat] != link || m.T != "key") return;
        var key = new GameKey(m.Code, m.Ch, m.Shift);
        // Set to the sender's seat while the key is handled, and put back to 0 after it.
        if (Host != null) Host.Seat = seat;
        // Эскейп, что игре не нужен этому месту, спрашивает гостя, выйти ли из-за стола.
        if (key.Code == KeyCode.Escape && Host?.Session is not IGameInlineEscape { HandlesEscape: true })
        {
            if (Host != null) Host.Seat = 0;
            link.Send(new NetMessage { T = "leave" });
            return;
        }
        if (Host?.Session is not { } session) return;
        // F1 answers only the pressing guest, with the session's help, and the key is not passed
        // on.
        if (key.Code == KeyCode.F1) Host.SayTo(seat, session.Help);
        else Host.Key(key, seat);
        // Щелчок мышью по полю — всегда от места стола.
        Host.Seat = 0;
    }

    private void Gone(int seat, NetLink link)
    {
        // After Dispose the slots are already cleared, and a mismatched link means the seat was
        // freed or reused, so a departure is never reported twice.
        if (_closed || _links[seat] != link) return;
        var name = _names[seat];
        _links[seat] = null;
        _names[seat] = "";
        link.Dispose();
        Left?.Invoke(seat, name);
    }

    /// <summary>
    /// Партия этого стола: имена мест, чьи места в сети, и куда уходят речь, звуки, строка
    /// состояния и награды гостей.
    /// </summary>
    public void Attach(GameHost host)
    {
        Host = host;
        _names[0] = host.PlayerName;
        for (int i = 1; i < _names.Length; i++)
            if (_names[i] == _names[0]) _names[i] += " " + (i + 1);
        // Players gets a copy, so guests seated after Attach don't appear in it.
        host.Players = [.. _names];
        // Counts every guest seat as remote, whether or not someone sits there.
        host.IsRemote = seat => seat > 0 && seat < _links.Length;
        host.Spoken += (seat, text, interrupt) => To(seat, new NetMessage { T = "say", Text = text, Interrupt = interrupt });
        host.Sounded += (seat, line) => To(seat, new NetMessage { T = "sound", Text = line });
        host.StatusChanged += text => To(-1, new NetMessage { T = "status", Text = text });
        host.RemoteAward += (seat, game, points, coins, reason, wins, draws, losses) =>
            To(seat, new NetMessage { T = "award", Game = game, Text = reason, Award = [points, coins, wins, draws, losses] });
    }

    /// <summary>Запускает партию и отдаёт ей сохранённые данные гостей.</summary>
    public IGameSession Begin(GameHost host)
    {
        var session = host.Begin();
        // Hands each guest seat from 1 its saved string; seat 0, the local player, gets nothing
        // here.
        if (session is IPocketGame pocket)
            for (int seat = 1; seat < _pockets.Length; seat++)
                pocket.Pocket(seat, _pockets[seat]);
        return session;
    }

    /// <summary>Строка месту seat; −1 — всем гостям.</summary>
    private void To(int seat, NetMessage m)
    {
        // The loop starts at 1, so seat 0 and out-of-range seats send nothing, while −1 reaches
        // every linked guest.
        for (int i = 1; i < _links.Length; i++)
            if (seat == -1 || seat == i) _links[i]?.Send(m);
    }

    /// <summary>Закрывает стол: гости слышат, что игра окончена.</summary>
    public void Dispose()
    {
        // A second call does nothing.
        if (_closed) return;
        _closed = true;
        _listener.Stop();
        for (int i = 1; i < _links.Length; i++)
        {
            _links[i]?.Send(new NetMessage { T = "end", Text = "Стол закрыт." });
            _links[i]?.Dispose();
            _links[i] = null;
        }
    }
}
