/*
 * Runs the endpoint recording agent as a hosted service. StartAsync creates the CWA named-pipe
 * server and hands it to the shared CWACommunicator, whose BindServer attaches handlers and starts
 * it; StopAsync disposes the shared StoreMaintainer. The communicator, the store holder and the
 * local socket server are static, so every part of the process, CWACommunicator included, reaches
 * the same instances through SRAgentService. The installer classes register the trace module that
 * Log writes to.
 */
using System.ComponentModel;
using System.Runtime;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Hosting.WindowsServices;
using Newtonsoft.Json;
using SessionRecording.Messages;
using SessionRecording.NamedPipe.Interfaces;
using SessionRecording.NamedPipe.Server;
using SessionRecording.Utils;
using SessionRecordingAgent.Utils;
using SessionRecordingAgent.Models;
using System.Configuration.Install;
using Citrix.Diagnostics.Tracing;
using System.Threading;
using System.Threading.Tasks;

namespace SessionRecording
{
    [TraceModule("MF_Service_EpAudAgent", null)]
    internal class SREndPointTraceModuleInstaller : TraceModuleInstaller
    {
    }

    /// <summary>
    /// Used by installutil.exe to install the trace module
    /// </summary>
    [RunInstaller(true)]
    public class CdfTraceInstaller : Installer
    {
        public CdfTraceInstaller()
        {
            Installers.Add(new SREndPointTraceModuleInstaller());
        }
    }

    /// <summary>
    /// Convenience class for Tracing
    /// </summary>
    internal class Log : TraceModuleEx<SREndPointTraceModuleInstaller>
    {
    }

    public class SRAgentService : IHostedService
    {
        // Message handler to handle the message from CWA
        public static CWACommunicator CWA_Communicator { get; set; } = new CWACommunicator();

        public static StoreMaintainer StoreHolder { get; set; } = new StoreMaintainer();

        // local socket server to handle connection from Graphics capturer
        public static ConcurrentSocketServer LocalSocketServer = new ConcurrentSocketServer(System.Net.IPAddress.Loopback, Utils.RegistryConfiguration.EpAgent.SRGraphicsPort);
        // Store CWA pipe server to handle connect, disconnect and communicate
        private PipeServer _cwaPipeServer = null!;

        public Task StartAsync(CancellationToken cancellationToken)
        {
            Log.TraceInformation("Start Citrix Endpoint Recording Service");
            AOTSupport.TraceInformation("Start Citrix Endpoint Recording Service");

            _cwaPipeServer = new PipeServer(GlobalDefine.SR2CWANamedPipeName);
            // BindServer starts the server, so it is already started when its name is traced
            // below.
            CWA_Communicator.BindServer(_cwaPipeServer);

            Log.TraceInformation("CWA pipeServer name is " + _cwaPipeServer.ServerId);

            return Task.CompletedTask;
        }

        public Task StopAsync(CancellationToken cancellationToken)
        {
            Log.TraceInformation("Stopping Citrix Endpoint Recording Service");
            AOTSupport.TraceInformation("Stopping Citrix Endpoint Recording Service");

            // Only the store holder is disposed here.
            StoreHolder.Dispose();

            return Task.CompletedTask;
        }
    }
}
