// Stand-in for LandaNex's Supabase backend: runs BackendServer on 127.0.0.1 until stopped.
// Usage: mono BackendStandIn.exe PORT DATA_FOLDER [REGISTRY_FILE] [MAX_OBJECT_BYTES]
using System.IO;

namespace BackendStandIn;

internal static class Program
{
    private static int Main(string[] args)
    {
        if (args.Length < 2 || !int.TryParse(args[0], out int port))
        {
            Console.Error.WriteLine("usage: BackendStandIn PORT DATA_FOLDER [REGISTRY_FILE] [MAX_OBJECT_BYTES]");
            return 2;
        }
        string registry = args.Length > 2 ? args[2]
            : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "registry.json");
        long maxObjectBytes = args.Length > 3 ? long.Parse(args[3]) : 0;

        using var server = new BackendServer(port, args[1], registry, maxObjectBytes);
        server.Start();
        Console.WriteLine($"Backend stand-in listening on {server.Url}, data in {Path.GetFullPath(args[1])}");
        Thread.Sleep(Timeout.Infinite);
        return 0;
    }
}
