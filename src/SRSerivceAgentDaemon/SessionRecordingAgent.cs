using Citrix.Diagnostics.Tracing;
using Citrix.Networking.WebSocket;
using SessionRecordingAgent;
using SessionRecording;
using SessionRecording.Messages;
using System.Net.Security;
using Newtonsoft.Json.Linq;

namespace SRSerivceAgentDaemon
{
}
