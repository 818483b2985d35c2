/*
 * Looks up facts about the process at the other end of a named pipe. It gets the process ID from
 * the pipe handle through a native call, then the Windows session ID and the executable path, and
 * checks whether that executable carries an embedded signature from one of a configured list of
 * signer subjects. The pipe server asks for the process ID first, since every other lookup takes
 * that ID. Each method traces any exception, swallows it and returns a fallback instead: 0, an
 * empty string or false.
 */
using Citrix.Diagnostics.Tracing;
using System;
using System.Diagnostics;
using System.Runtime.Versioning;
using System.Security.Cryptography.X509Certificates;

namespace SessionRecording.NamedPipe
{
    [SupportedOSPlatform("windows")]
    public class ClientInfo : IClientInfo
    {
        /// <summary>
        /// The native call fills processId from the pipe handle, and its boolean result is only
        /// written to the trace. If the call throws, the initial 0 is returned.
        /// </summary>
        public int GetClientProcessId(IntPtr clientHandle)
        {
            int processId = 0;

            try
            {
                bool result = SessionRecording.Utils.NativeApis.GetNamedPipeClientProcessId(clientHandle, out processId);
                TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation(new TC(), $"Client process id retrieval successful: {result}, client process id: {processId}");
            }
            catch (Exception e)
            {
                TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation(new TC(), "Error occurred while retrieving client process id.");
                TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation(new TC(), e.ToString());
            }

            return processId;
        }

        /// <summary>
        /// Reads SessionId from the live process. Any failure, such as the process having already
        /// exited, returns 0, which is also the number Windows gives the services session.
        /// </summary>
        public int GetClientSessionId(int processId)
        {
            int sessionId = 0;

            try
            {
                sessionId = Process.GetProcessById(processId).SessionId;
                TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation(new TC(), $"Client session id: {sessionId}");
            }
            catch (Exception e)
            {
                TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation(new TC(), $"Error occurred while getting session id for process id: {processId}");
                TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation(new TC(), e.ToString());
            }

            return sessionId;
        }

        /// <summary>
        /// Reading MainModule can throw when this process lacks access to the target process; that
        /// and any other failure yield an empty string.
        /// </summary>
        public string GetProcessFilePath(int processId)
        {
            try
            {
                string filePath = Process.GetProcessById(processId).MainModule.FileName;
                TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation(new TC(), $"Process with process id {processId} is having file path: {filePath}");

                return filePath;
            }
            catch (Exception e)
            {
                TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation(new TC(), $"Error occurred while getting process file path for process id: {processId}.");
                TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation(new TC(), e.ToString());
                return string.Empty;
            }
        }

        public bool ValidateSignature(int processId)
        {
            try
            {
                string clientFilePath = Process.GetProcessById(processId).MainModule.FileName;
                TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation(new TC(), "Client file path: " + clientFilePath);
                bool matchResult = false;
                // Signers are tried in list order, and the loop stops at the first one that
                // VerifyEmbeddedSignature accepts. With an empty list, or when no signer matches,
                // matchResult stays false. A failure to open the process or its main module also
                // gives false.
                foreach (string signer in GlobalDefine.CitrixSigSubjects)
                {
                    matchResult = SessionRecording.Utils.NativeApis.VerifyEmbeddedSignature(clientFilePath, signer);
                    if (matchResult)
                    {
                        TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation(new TC(), "Match the signer : " + signer);
                        break;
                    }
                }

                return matchResult;
            }
            catch (Exception e)
            {
                TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation(new TC(), "Error occurred while validating client.");
                TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation(new TC(), e.ToString());
                return false;
            }
        }
    }
}
