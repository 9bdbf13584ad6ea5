// A stand-in for the game's gateway and hosts: start it with a port, point the game at http://127.0.0.1:PORT.
namespace ManKind.HostStandIn;

public static class Program
{
    public static int Main(string[] args)
    {
        int port = 8080;
        string planet = StandIn.DefaultPlanet;
        for (int i = 0; i < args.Length; i++)
        {
            var (key, value) = args[i].Contains('=') ? (args[i][..args[i].IndexOf('=')], args[i][(args[i].IndexOf('=') + 1)..])
                : (args[i], i + 1 < args.Length ? args[++i] : "");
            switch (key.TrimStart('-'))
            {
                case "port": port = int.Parse(value); break;
                case "planet": planet = value; break;
                default: Console.Error.WriteLine("usage: ManKind.HostStandIn --port 8080 [--planet haven.cradle]"); return 2;
            }
        }
        using var host = StandIn.Start(port, planet);
        Console.WriteLine($"gateway http://127.0.0.1:{host.Port}/ and planet host udp 127.0.0.1:{host.Port} ({host.PlanetId}), other environments on free ports; Ctrl+C stops");
        var stop = new ManualResetEventSlim();
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Set(); };
        stop.Wait();
        return 0;
    }
}
