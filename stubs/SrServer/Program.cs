// Stand-in for the recording server: command-line entry point.
namespace SrServer;

public static class Program
{
    public static int Main(string[] args)
    {
        int gatewayPort = 0;
        if ((args.Length != 4 && args.Length != 6) || !int.TryParse(args[0], out int port) || port <= 0 || port > 65535
            || (args.Length == 6 && (!int.TryParse(args[4], out gatewayPort) || gatewayPort <= 0 || gatewayPort > 65535)))
        {
            Console.Error.WriteLine("usage: SrServer PORT POLICYFILE TOKEN OUTDIR [GATEWAYPORT GATEWAYCOOKIE]");
            return 2;
        }

        using var server = new RecordingServer(port, args[1], args[2], args[3], gatewayPort, args.Length == 6 ? args[5] : "");
        server.Start();
        Console.WriteLine($"listening on http://127.0.0.1:{port}/");
        if (server.Gateway != null)
        {
            string certificateFile = Path.Combine(args[3], "gateway.cer");
            File.WriteAllBytes(certificateFile, server.Gateway.Certificate.RawData);
            Console.WriteLine($"gateway on https://127.0.0.1:{gatewayPort}/, certificate in {certificateFile}");
        }

        using var stop = new ManualResetEventSlim();
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Set(); };
        stop.Wait();
        return 0;
    }
}
