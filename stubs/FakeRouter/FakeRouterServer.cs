// Stand-in for a DSL router (a device), for trying and testing the agent without one. It serves
// telnet on 127.0.0.1: opens with a telnet option request, asks for the login and the password,
// gives a "> " prompt and, after the configured shell command, a "# " prompt. Each command is
// answered with the text of the file named after it in the outputs folder (spaces become '_',
// then ".txt": "xdslcmd info --stats" reads "xdslcmd_info_--stats.txt"), read anew each time.
//
//   dotnet run --project stubs/FakeRouter -- --folder DIR [--port 2323] [--user admin]
//       [--password admin] [--shell sh]
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace FakeRouter;

public sealed class FakeRouterServer : IDisposable
{
    private const byte Sb = 250, Do = 253, Iac = 255, TerminalType = 24;

    private readonly string _folder, _user, _password;
    private readonly string? _shell;
    private readonly TcpListener _listener;

    public FakeRouterServer(string folder, string user, string password, string? shell, int port = 0)
    {
        (_folder, _user, _password, _shell) = (folder, user, password, shell);
        _listener = new TcpListener(IPAddress.Loopback, port);
    }

    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

    public static async Task Main(string[] args)
    {
        string? Option(string name, string? fallback) =>
            Array.IndexOf(args, name) is var i and >= 0 && i + 1 < args.Length ? args[i + 1] : fallback;

        var folder = Option("--folder", null);
        if (folder is null)
        {
            Console.Error.WriteLine("usage: FakeRouter --folder DIR [--port 2323] [--user admin] [--password admin] [--shell CMD]");
            Environment.Exit(2);
        }

        using var server = new FakeRouterServer(Path.GetFullPath(folder), Option("--user", "admin")!,
            Option("--password", "admin")!, Option("--shell", null), int.Parse(Option("--port", "2323")!));
        server.Start();
        Console.WriteLine($"Fake router on 127.0.0.1:{server.Port}, outputs from {folder}. Ctrl+C stops it.");
        await Task.Delay(Timeout.Infinite);
    }

    public void Start()
    {
        _listener.Start();
        _ = AcceptAsync();
    }

    public void Dispose() => _listener.Stop();

    private async Task AcceptAsync()
    {
        while (true)
        {
            TcpClient client;
            try
            {
                client = await _listener.AcceptTcpClientAsync();
            }
            catch (Exception ex) when (ex is SocketException or ObjectDisposedException)
            {
                return;
            }

            _ = ServeAsync(client);
        }
    }

    private async Task ServeAsync(TcpClient client)
    {
        using var _ = client;
        var stream = client.GetStream();
        Task Write(string text) => stream.WriteAsync(Encoding.ASCII.GetBytes(text)).AsTask();
        try
        {
            await stream.WriteAsync(new byte[] { Iac, Do, TerminalType });
            await Write("Welcome\r\nLogin: ");
            while (true)
            {
                var user = await ReadLineAsync(stream);
                await Write("Password: ");
                var password = await ReadLineAsync(stream);
                if (user is null || password is null) return;
                if (user == _user && password == _password) break;
                await Write("\r\nLogin incorrect\r\nLogin: ");
            }

            // Without a shell command the router answers at the "> " prompt.
            var inShell = false;
            await Write("\r\n> ");
            while (await ReadLineAsync(stream) is { } command)
            {
                command = command.Trim();
                if (command == "exit") return;
                var reply = !inShell && command == _shell ? "" : Answer(command, inShell || _shell is null);
                inShell |= command == _shell;
                await Write($"{command}\r\n{reply}{(inShell ? "# " : "> ")}");
            }
        }
        catch (IOException)
        {
        }
    }

    private string Answer(string command, bool allowed)
    {
        if (command.Length == 0) return "";
        var file = Path.Combine(_folder, command.Replace(' ', '_') + ".txt");
        if (!allowed || command.Contains('/') || !File.Exists(file)) return $"{command.Split(' ')[0]}: command not found\r\n";
        var text = File.ReadAllText(file).Replace("\r\n", "\n").TrimEnd('\n');
        return text.Replace("\n", "\r\n") + "\r\n";
    }

    /// <summary>
    /// One line from the client, without the telnet commands it holds; null when it hangs up.
    /// </summary>
    private static async Task<string?> ReadLineAsync(NetworkStream stream)
    {
        var line = new StringBuilder();
        var one = new byte[1];
        while (await stream.ReadAsync(one) == 1)
        {
            if (one[0] == Iac)
            {
                if (await stream.ReadAsync(one) != 1) return null;
                if (one[0] == Sb)
                {
                    while (await stream.ReadAsync(one) == 1 && one[0] != Iac) { }
                    _ = await stream.ReadAsync(one);
                }
                else if (one[0] != Iac)
                {
                    _ = await stream.ReadAsync(one);
                }

                continue;
            }

            if (one[0] == '\n') return line.ToString();
            if (one[0] is not (byte)'\r' and not 0) line.Append((char)one[0]);
        }

        return null;
    }
}
