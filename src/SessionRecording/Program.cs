using System;
using System.Collections.Concurrent;
using System.Threading;
using System.ServiceProcess;
using System.Net.Sockets;
using System.IO.Pipes;
using System.Security.Principal;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Microsoft.Win32;
using Citrix.Diagnostics.Tracing;
using System.Text.Json;
using System.Management;
using static SessionRecording.CitrixStore;
using Timer = System.Timers.Timer;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.DependencyInjection;


namespace SessionRecording
{
#pragma warning disable CA1416 // Disable WINDOWS Platform compatibility warning

    public class Program : ServiceBase
    {
        static async Task Main(string[] args)
        {
            using var host = Host.CreateDefaultBuilder(args)
                .UseWindowsService()   // Enables proper SCM stop/shutdown handling
                .ConfigureServices((hostContext, services) =>
                {
                    // SRAgentService is the real hosted worker; this class only starts the host.
                    services.AddHostedService<SRAgentService>();
                })
                .Build();

            // Returns only when the host stops, for example on a service stop request or Ctrl+C in
            // console mode.
            await host.RunAsync();      // Runs the service (Windows service or console/debug mode)
        }
    }
}
#pragma warning restore CA1416 // Disable WINDOWS Platform compatibility warning
