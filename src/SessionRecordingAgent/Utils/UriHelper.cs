/*
 * Converts HTTP or HTTPS URLs into WebSocket URLs and classifies hosts as local or
 * private-network. Both conversions keep host, non-default port and path, drop the query and
 * fragment, and map http to ws and https to wss; BuildWebSocketUrl also appends a fixed endpoint
 * path. On any error they return text starting with "Invalid URL: " rather than throwing, so
 * callers must check for that prefix. IsInternalAddress first checks loopback names and the
 * machine name, then resolves the host through DNS and tests each IPv4 result against private
 * ranges; failures count as not internal.
 */
using System;
using System.Net;
using System.Net.Sockets;
using Citrix.Diagnostics.Tracing;

namespace SessionRecordingAgent.Utils
{
    class UriHelper
    {
        public static string ConvertHttpToWebSocket(string httpUrl)
        {
            try
            {
                // 验证输入是否为有效的URI并且是http或https
                Uri uri = new Uri(httpUrl);
                // Other schemes throw here and land in the catch below, so they also produce the
                // error text.
                if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
                {
                    throw new ArgumentException("The provided URL must use http or https.");
                }
                
                // 根据原URI的scheme选择ws或wss
                string webSocketScheme = uri.Scheme == Uri.UriSchemeHttp ? "ws" : "wss";
                
                // 构建WebSocket URI
                UriBuilder wsUriBuilder = new UriBuilder(uri.GetLeftPart(UriPartial.Path))
                {
                    Scheme = webSocketScheme,
                    Port = uri.IsDefaultPort ? -1 : uri.Port // 如果默认端口则使用-1表示默认
                };
                
                return wsUriBuilder.ToString();
            }
            catch (Exception ex)
            {
                TraceModuleEx<SessionRecording.SREndPointTraceModuleInstaller>.TraceInformation(string.Format("Exception caught:{0}", ex.Message));
                // 处理解析异常等错误
                return "Invalid URL: " + ex.Message;
            }
        }
        
        /// <summary>
        /// 构建WebSocket URL，将http://转换为ws://或https://转换为wss://，并在末尾拼接SR agent路径
        /// </summary>
        /// <param name="httpUrl">原始HTTP/HTTPS URL</param>
        /// <returns>完整的WebSocket URL，如果出错则返回错误信息</returns>
        public static string BuildWebSocketUrl(string httpUrl)
        {
            try
            {
                // 验证输入是否为有效的URI并且是http或https
                Uri uri = new Uri(httpUrl);
                if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
                {
                    throw new ArgumentException("The provided URL must use http or https.");
                }
                
                // 根据原URI的scheme选择ws或wss
                string webSocketScheme = uri.Scheme == Uri.UriSchemeHttp ? "ws" : "wss";
                
                // 构建WebSocket URI
                UriBuilder wsUriBuilder = new UriBuilder(uri.GetLeftPart(UriPartial.Path))
                {
                    Scheme = webSocketScheme,
                    Port = uri.IsDefaultPort ? -1 : uri.Port // 如果默认端口则使用-1表示默认
                };
                
                // 拼接SR agent路径
                string websocketUrlStr = wsUriBuilder.ToString();
                
                return websocketUrlStr.TrimEnd('/') + @"/SREndpointDataApiServiceDsAuth/api/mqdata3";
            }
            catch (Exception ex)
            {
                TraceModuleEx<SessionRecording.SREndPointTraceModuleInstaller>.TraceInformation("Exception caught: " + ex.Message);
                // 处理解析异常等错误
                return "Invalid URL: " + ex.Message;
            }
        }

        public static bool IsInternalAddress(Uri uri)
        {
            try
            {
                // A null uri or a blank host counts as not internal.
                if (uri == null || string.IsNullOrWhiteSpace(uri.Host))
                    return false;

                string host = uri.Host;

                // These names return true without any DNS lookup; the IP check is a literal string
                // match, so other 127.x addresses go through DNS and IsPrivateIP instead.
                if (host.Equals("localhost", StringComparison.OrdinalIgnoreCase) ||
                    host.Equals("127.0.0.1") || 
                    host.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase))
                    return true;
                
                // A host that cannot be resolved throws here, and the catch turns that into false.
                // A single private address among the results is enough to return true.
                var ips = Dns.GetHostAddresses(host);
                foreach (var ip in ips)
                {
                    if (IsPrivateIP(ip))
                        return true;
                }

                return false;
            }
            catch (Exception ex)
            {
                TraceModuleEx<SessionRecording.SREndPointTraceModuleInstaller>.TraceInformation($"IsInternalAddress exception for {uri}: {ex.Message}");
                return false;
            }
        }
        /// <summary>
        /// Returns true if the IP is a private IPv4 address.
        /// </summary>
        private static bool IsPrivateIP(IPAddress ip)
        {
            // IPv6 results are never treated as private.
            if (ip.AddressFamily != AddressFamily.InterNetwork)
                return false; // only consider IPv4

            var bytes = ip.GetAddressBytes();

            // 10.0.0.0/8
            if (bytes[0] == 10) 
                return true;
            
            // 172.16.0.0/12
            if (bytes[0] == 172 && bytes[1] >= 16 && bytes[1] <= 31) 
                return true;
            
            // 192.168.0.0/16
            if (bytes[0] == 192 && bytes[1] == 168) 
                return true;

            // 169.254.0.0/16 (link-local)
            if (bytes[0] == 169 && bytes[1] == 254) 
                return true;

            // Any address outside the four ranges, including loopback 127.x, returns false.
            return false;
        }
    }
}
