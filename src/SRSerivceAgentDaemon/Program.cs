using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using Citrix.Diagnostics.Tracing;
using Citrix.Networking.WebSocket;
using Google.Protobuf;
using Yove.Proxy;
using SessionRecording;
using System.Reflection.Metadata;
using SessionRecording.Messages;
using Citrix.Networking.WebSocket.Core;
using Newtonsoft.Json.Linq;

using System.Net.Http.Headers;
using System.Threading.Tasks.Dataflow;
using System.Reflection.PortableExecutable;
using System.Runtime.CompilerServices;

using Microsoft.Extensions.Hosting;
using System.ServiceProcess;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting.WindowsServices;
using Microsoft.Win32;

namespace SRSerivceAgentDaemon
{
}
