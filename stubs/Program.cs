/*
 * Runs one stand-in for a server LiteShot calls, on 127.0.0.1 only, until the process is stopped
 * (Ctrl+C):
 *   mono LiteShot.Stubs.exe syncnode --port 8701 [--accounts <file>]   (SyncNode; or env SYNCNODE_ACCOUNTS)
 *   mono LiteShot.Stubs.exe fortefile --port 8702 [--data <dir>]        (fortefile.com)
 *   mono LiteShot.Stubs.exe update --port 8703 --version 9.0.0 --file <release> [--notes <text>] [--channel <name>]
 */
namespace LiteShot.Stubs;

internal static class Program
{
    const string Usage = """
        usage: LiteShot.Stubs.exe syncnode --port 8701 [--accounts <file>]
               LiteShot.Stubs.exe fortefile --port 8702 [--data <dir>]
               LiteShot.Stubs.exe update --port 8703 --version 9.0.0 --file <release> [--notes <text>] [--channel <name>]
        """;

    static int Main(string[] args)
    {
        var options = new Dictionary<string, string>();
        for (var i = 1; i + 1 < args.Length; i += 2)
            options[args[i].TrimStart('-').ToLowerInvariant()] = args[i + 1];
        string? Option(string name) => options.TryGetValue(name, out var value) ? value : null;

        if (args.Length == 0 || args.Length % 2 == 0 || !int.TryParse(Option("port"), out var port) || port is <= 0 or > 65535)
        {
            Console.Error.WriteLine(Usage);
            return 2;
        }

        StandIn stub;
        switch (args[0].ToLowerInvariant())
        {
            case "syncnode":
                stub = SyncNodeStub.Start(port, Option("accounts"));
                break;
            case "fortefile":
                stub = FortefileStub.Start(port, Option("data"));
                break;
            case "update" when Option("version") is { } version && Option("file") is { } file:
                if (!Version.TryParse(version, out _) || !File.Exists(file))
                {
                    Console.Error.WriteLine("--version needs a version such as 9.0.0 and --file an existing release file.");
                    return 2;
                }
                stub = UpdateStub.Start(port, version, file, Option("notes"), Option("channel"));
                break;
            default:
                Console.Error.WriteLine(Usage);
                return 2;
        }

        StandIn.Log = Console.Out;
        Console.WriteLine($"{args[0]} stand-in listening on {stub.BaseUrl}/ (Ctrl+C stops it)");
        using var stop = new ManualResetEventSlim();
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Set(); };
        stop.Wait();
        stub.Dispose();
        return 0;
    }
}
