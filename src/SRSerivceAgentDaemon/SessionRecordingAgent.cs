using Citrix.Diagnostics.Tracing;
using Citrix.Diagnostics.Tracing.Collector;
using Citrix.Networking.WebSocket;
using SessionRecordingAgent;
using SRSerivceAgentDaemon.Logging;
using SessionRecording;
using SessionRecording.Messages;
using System.Net.Security;
using Newtonsoft.Json.Linq;
using Citrix.Diagnostics.Tracing.LowLevel;

namespace SRSerivceAgentDaemon
{
}
