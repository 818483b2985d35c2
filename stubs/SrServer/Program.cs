// Stand-in for the recording server: command-line entry point.
namespace SrServer;

public static class Program
{
    public static int Main(string[] args)
    {
        if (args.Length != 4 || !int.TryParse(args[0], out int port) || port <= 0 || port > 65535)
        {
            Console.Error.WriteLine("usage: SrServer PORT POLICYFILE TOKEN OUTDIR");
            return 2;
        }

        using var server = new RecordingServer(port, args[1], args[2], args[3]);
        server.Start();
        Console.WriteLine($"listening on http://127.0.0.1:{port}/");

        using var stop = new ManualResetEventSlim();
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Set(); };
        stop.Wait();
        return 0;
    }
}
