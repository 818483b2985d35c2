using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using Citrix.Diagnostics.Tracing;
using Citrix.Diagnostics.Tracing.Collector;
using Citrix.Diagnostics.Tracing.LowLevel;
using Citrix.Diagnostics.Tracing.RealTime;
using Citrix.Networking.WebSocket;
using Google.Protobuf;
using Yove.Proxy;
using SessionRecording;
using System.Reflection.Metadata;
using SessionRecording.Messages;
using Citrix.Networking.WebSocket.Core;
using static SRSerivceAgentDaemon.LastSendDataInfo;
using Newtonsoft.Json.Linq;
using SRSerivceAgentDaemon.Logging;

using System.Net.Http.Headers;
using System.Threading.Tasks.Dataflow;
using System.Reflection.PortableExecutable;
using SRSerivceAgentDaemon.ServiceRunner;
using SRSerivceAgentDaemon.SRMetaData;
using System.Runtime.CompilerServices;

using SessionRecording.StaTicket;
using SRSerivceAgentDaemon.PortableThread;
using Microsoft.Extensions.Hosting;
using System.ServiceProcess;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting.WindowsServices;
using Microsoft.Win32;

namespace SRSerivceAgentDaemon
{
}
