/*
 * Serves the client side of a named pipe: BindServer attaches the connect, message and disconnect
 * handlers to a PipeServer and then starts it. Each incoming message is first deserialized as a
 * base message to read its Id. The raw text and the client id then go to the handler for that Id,
 * which deserializes the text again with its own type. Store messages create or reuse a store in
 * SRAgentService.StoreHolder and record it per client in ClientStores, while disconnects and exit
 * messages remove it; the session kept from each client's connect event is copied onto its store.
 * Outgoing requests and replies go back through the bound PipeServer.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Newtonsoft.Json;
using SessionRecording.Messages;
using SessionRecording.NamedPipe.Interfaces;
using SessionRecording.NamedPipe.Server;
using SessionRecordingAgent.Models;
using SessionRecordingAgent.Utils;
using Citrix.Diagnostics.Tracing;

namespace SessionRecording
{
    /// <summary>
    /// Communicator assume every message contains STORE information
    /// </summary>
    public class CWACommunicator
    {
        /// <summary>
        /// Taken from the last client that connected; a store takes the session of the client that
        /// reported it, and this one only when that client's session is not known.
        /// </summary>
        public int SessionID { get; set; }
        /// <summary>
        /// Put in front of every trace line written by this class.
        /// </summary>
        private string tracePrefix = "CWA:";

        /// <summary>
        /// Stays null until BindServer runs; before that, HandleExit_CWA2SR and
        /// SendGetStoreInformation_SR2CWA throw NullReferenceException on send, which their catch
        /// blocks trace.
        /// </summary>
        PipeServer _pipeServer = null!;

        /// <summary>
        /// The store each client named in its last valid store message, by client id; a client's
        /// entry is replaced on switch and dropped on its disconnect and exit.
        /// </summary>
        public readonly ConcurrentDictionary<string, CitrixStore> ClientStores = new ConcurrentDictionary<string, CitrixStore>();

        /// <summary>
        /// The session of each connected client, by client id.
        /// </summary>
        private readonly ConcurrentDictionary<string, int> _clientSessionIds = new ConcurrentDictionary<string, int>();

        /// <summary>
        /// Static, so one map serves all instances; each constructor replaces it, and its delegates
        /// are bound to the instance that built it, so messages reaching any instance go to the
        /// handlers of the most recently constructed one.
        /// </summary>
        private static Dictionary<C2S_Messages, Action<string, string>>? messageHandler;

        /// <summary>
        /// Maps each of the four exit types to a readable activity text.
        /// </summary>
        public static readonly Dictionary<C2S_ExitType, string> CWA_ActivityDic = new Dictionary<C2S_ExitType, string>
        {
            {C2S_ExitType.Logoff, "User logged off from store" },
            {C2S_ExitType.StoreRemoval, "User removed the store" },
            {C2S_ExitType.Exit, "User exited CWA from systray" },
            {C2S_ExitType.ResetOrUninstall, "User reset or uninstalled CWA" },
        };


        public CWACommunicator()
        {
            // Must run before the first message arrives, since ClientMessageHandler dereferences
            // messageHandler with the null-forgiving operator.
            BuildMessageHandlerMap();
        }

        public void BindServer(PipeServer pipeServer)
        {
            _pipeServer = pipeServer;
            // All three handlers are attached before Start, so events the server raises once
            // started find them in place.
            _pipeServer.ClientConnectedEvent += ClientConnectedHandler;
            _pipeServer.MessageReceivedEvent += ClientMessageHandler;
            _pipeServer.ClientDisconnectedEvent += ClientDisconnectedHandler;
            _pipeServer.Start();
        }

        private void BuildMessageHandlerMap()
        {
            // Only these two Ids are dispatched; any other Id is traced and dropped in
            // ClientMessageHandler.
            messageHandler =
                new Dictionary<C2S_Messages, Action<string, string>>
                {
                    {C2S_Messages.C2S_StoreInformation, HandleStoreInformation_CWA2SR},

                    {C2S_Messages.C2S_StartExit, HandleExit_CWA2SR},
                };
        }

        /// <summary>
        /// A later connection overwrites SessionID; each client's own session is kept by its id.
        /// </summary>
        public void ClientConnectedHandler(object sender, ClientConnectedEventArgs args)
        {
            SessionID = args.ClientSessionID;
            // The indexer adds or overwrites, so a client reconnecting under the same id just gets
            // its new session.
            _clientSessionIds[args.ClientId] = args.ClientSessionID;

            // The as-cast with ?. traces an empty server id instead of throwing when the sender is
            // not a PipeServer.
            Log.TraceInformation($"{tracePrefix} {args.ClientId} connected to {(sender as PipeServer)?.ServerId}");
        }

        public void ClientDisconnectedHandler(object sender, ClientDisconnectedEventArgs args)
        {
            Log.TraceInformation(tracePrefix +  " " + args.ClientId + " disconnect");

            // Both per-client entries are dropped; the store is also removed from the holder, but
            // only if this client had recorded one.
            _clientSessionIds.TryRemove(args.ClientId, out _);
            if (ClientStores.TryRemove(args.ClientId, out var CurrentStore))
            {
                SRAgentService.StoreHolder.TryRemoveStore(CurrentStore, true);
            }
        }

        public void ClientMessageHandler(object sender, MessageReceivedEventArgs args)
        {
            string message = args.Message;

            // The message carries the client's tokens and cookie, so only its length is traced.
            Log.TraceInformation($"{tracePrefix} message of {message.Length} characters from {args.ClientId}");

            try
            {
                // This pass only reads Id. A body of JSON null yields null here, and the Id access
                // throws NullReferenceException, which the catch below traces like any malformed
                // input.
                var assemble = JsonConvert.DeserializeObject<C2S_MessageBase>(message);

                if (messageHandler!.ContainsKey(assemble.Id))
                {
                    // The raw text is passed rather than the parsed object, since each handler
                    // reparses it into its own generic payload type.
                    messageHandler[assemble.Id](message, args.ClientId);
                }
                else
                {
                    Log.TraceInformation($"{tracePrefix} OnMessageReceived. Received unknown message ID {assemble.Id}, ignore it");
                }

            }
            catch (Exception ex)
            {
                Log.TraceInformation(tracePrefix + " OnMessageReceived Exception occurred : " + ex.ToString());
            }
        }

        /// <summary>
        /// Updates or creates the store named by a store message. Worked flow: client c1 holding
        /// store A sends URL B. A is removed from the holder, then B is looked up; a B already
        /// registered by another client is reused and overwritten, otherwise a new store is filled
        /// and added with notFound true. Finally ClientStores[c1] points to B. Any exception is
        /// traced and leaves ClientStores unchanged.
        /// </summary>
        public void HandleStoreInformation_CWA2SR(string message, string clientId)
        {
            try
            {
                Log.TraceInformation(tracePrefix + " Enter HandleStoreInformation_CWA2SR");
                AOTSupport.TraceInformation(tracePrefix + " Enter HandleStoreInformation_CWA2SR");

                var assemble = JsonConvert.DeserializeObject<C2S_ClientMessage<C2S_StoreInformationMessageBasePayload>>(message);
                // Read before validation; CurrentStore stays null when this client has not yet
                // registered a store.
                ClientStores.TryGetValue(clientId, out CitrixStore? CurrentStore);

                if (assemble == null)
                {
                    // Thrown for a body of JSON null; the catch at the end of the method traces
                    // it.
                    throw new InvalidOperationException("Invalid message: null deserialized result.");
                }

                // Validate the assemble object has all necessary data;
                if (string.IsNullOrEmpty(assemble.StoreUrl))
                {
                    // A message without a store URL is dropped before any store is touched.
                    Log.TraceInformation(tracePrefix + " Invalid C2S_StoreInformation message!");
                    return;
                }

                C2S_StoreInformationMessageBasePayload storePayload;
                // The payload was read through its base type only to learn StoreType; the message
                // is then parsed a third time into the concrete payload class, so the type switch
                // below can read its specific fields. A missing payload gives null, which matches
                // no case and reaches default.
                switch (assemble.payload?.StoreType!)
                {
                    case C2S_StoreType.OnPremise:
                        // ?.payload! can still yield null; the StoreType copy inside the lock then
                        // throws before TryAddStore, so nothing is added or recorded.
                        storePayload = JsonConvert.DeserializeObject<C2S_ClientMessage<C2S_StoreInformationMessagePayload>>(message)?.payload!;
                        break;
                    case C2S_StoreType.Cloud:
                        storePayload = JsonConvert.DeserializeObject<C2S_ClientMessage<C2S_CloudStoreInformationMessagePayload>>(message)?.payload!;
                        break;
                    default:
                        throw new InvalidOperationException($"Unknown store type: {assemble.payload?.StoreType}");
                }

                // Only a change of URL for the same client removes its old store; resending the
                // same URL removes nothing, and the lookup below finds the store again if the
                // holder still has it.
                if (CurrentStore != null && CurrentStore.StoreUrl != assemble.StoreUrl)
                {
                    Log.TraceInformation($"{tracePrefix} Start to switch store from {CurrentStore.StoreUrl} to {assemble.StoreUrl}");
                    AOTSupport.TraceInformation($"{tracePrefix} Start to switch store from {CurrentStore.StoreUrl} to {assemble.StoreUrl}");

                    SRAgentService.StoreHolder.TryRemoveStore(CurrentStore, true);
                    CurrentStore = null;
                }

                // Lookup, field updates and TryAddStore share StoreHolder._storeLock, so two store
                // messages for one URL handled here cannot both miss the lookup and both create a
                // store.
                lock (SRAgentService.StoreHolder._storeLock)
                {
                    // Becomes the third TryAddStore argument: true only when this call created the
                    // store.
                    bool notFound = true;
                    CitrixStore? existingStore = SRAgentService.StoreHolder.TryGetStore(assemble.StoreUrl);

                    if (existingStore != null)
                    {
                        // A store already registered, possibly by another client, is reused, and
                        // the fields set below overwrite what that client sent.
                        CurrentStore = existingStore;
                        notFound = false;
                    }
                    else
                    {
                        CurrentStore = new CitrixStore();
                    }

                    CurrentStore.StoreUrl = assemble.StoreUrl;
                    CurrentStore.StoreType = storePayload.StoreType;

                    switch (storePayload)
                    {
                        case C2S_StoreInformationMessagePayload onPremisePayload:
                            CurrentStore.NetworkType = onPremisePayload.ReachabilityMode;
                            CurrentStore.GatewayUrl = onPremisePayload.GatewayUrl;
                            // A missing or empty gateway gives an empty host and port 443.
                            // Otherwise both come from the URL, where Uri.Port falls back to the
                            // scheme default: an https URL with no port gives 443, one ending in
                            // :8443 gives 8443. A malformed URL throws UriFormatException, which
                            // ends the handler before TryAddStore.
                            if (CurrentStore.GatewayUrl != null && CurrentStore.GatewayUrl.Length > 0)
                            {
                                CurrentStore.NgsHost = new Uri(onPremisePayload.GatewayUrl).DnsSafeHost;
                                CurrentStore.NgsPort = new Uri(onPremisePayload.GatewayUrl).Port;
                            }
                            else
                            {
                                CurrentStore.NgsHost = "";
                                CurrentStore.NgsPort = 443;
                            }

                            CurrentStore.SRWSServerAddress = UriHelper.ConvertHttpToWebSocket(onPremisePayload.SrServerUrl);  //format with port=3, because graphics action data,audio visual are the same port.
                            // The character 3 is appended to the end of whatever string
                            // ConvertHttpToWebSocket returned.
                            CurrentStore.SRWSServerAddress += "3";

                            CurrentStore.CWA_NSC_AAAC = onPremisePayload.NgsCookie;
                            CurrentStore.SRPolicyAddress = onPremisePayload.SrPolicyUrl;
                            CurrentStore.SRServerAddress = onPremisePayload.SrServerUrl;
                            break;
                        case C2S_CloudStoreInformationMessagePayload cloudPayload:
                            // Cloud stores always get the External mode; gateway, cookie and
                            // server fields keep whatever an earlier message left on a reused
                            // store.
                            CurrentStore.NetworkType = C2S_StoreReachabilityMode.External;

                            CurrentStore.SrCloudEndpoints = cloudPayload.SrCloudEndpoints;
                            CurrentStore.CustomerId = cloudPayload.CustomerId;
                            break;
                    }

                    CurrentStore.CWA_DSAuth_2ndToken = storePayload.SrSecondaryDSAuthToken;
                    CurrentStore.SessionID = _clientSessionIds.TryGetValue(clientId, out int clientSessionId) ? clientSessionId : SessionID;
                    // Username comes from the first, base-typed parse, not from storePayload; the
                    // payload cannot be null here, since a null payload already failed the store
                    // type switch.
                    CurrentStore.UserName = assemble.payload.Username;

                    // A reused store is passed too, with notFound false; ClientStores is updated
                    // only after this call returns.
                    SRAgentService.StoreHolder.TryAddStore(CurrentStore, true, notFound);
                    ClientStores[clientId] = CurrentStore;
                }
            }
            catch (Exception ex)
            {
                Log.TraceInformation(tracePrefix + " Exception occurred in HandleStoreInformation : " + ex.ToString());
            }
        }

        /// <summary>
        /// Removes the stores named by the exit type, replies ReadyForExit to the same client, and
        /// always drops the client's store entry.
        /// </summary>
        public void HandleExit_CWA2SR(string message, string clientId)
        {
            try
            {
                Log.TraceInformation(tracePrefix + " Enter HandleExit_CWA2SR");
                AOTSupport.TraceInformation(tracePrefix + " Enter HandleExit_CWA2SR");

                // A body of JSON null yields null, so the payload access below throws; the catch
                // traces it, nothing is removed or sent, and finally still drops the client's
                // entry.
                C2S_ClientMessage<C2S_StartExitMessagePayload>? assemble = JsonConvert.DeserializeObject<C2S_ClientMessage<C2S_StartExitMessagePayload>>(message);

                Log.TraceInformation(tracePrefix + " Client exit type is " + assemble.payload.type + ", try to remove all cwa related store");

                // Exit and ResetOrUninstall remove all CWA stores, including those of other
                // clients. Logoff, StoreRemoval and any other type remove only this client's
                // store, which is passed as null when the client has none.
                if ((assemble.payload.type == C2S_ExitType.Exit)
                    || (assemble.payload.type == C2S_ExitType.ResetOrUninstall)
                    )
                {
                    SRAgentService.StoreHolder.TryRemoveAllCWAStore();
                }
                else
                {
                    ClientStores.TryGetValue(clientId, out var CurrentStore);
                    SRAgentService.StoreHolder.TryRemoveStore(CurrentStore, true);
                }

                // send S2C_ReadyForExit
                S2C_ServerMessage<S2C_ReadyForExitMessagePayload> exitReply = new S2C_ServerMessage<S2C_ReadyForExitMessagePayload>(S2C_Messages.S2C_ReadyForExit);
                // The request's correlation id and store URL are echoed into the reply.
                exitReply.correlationId = assemble.correlationId;
                exitReply.StoreUrl = assemble.StoreUrl;
                S2C_ReadyForExitMessagePayload Detail = new S2C_ReadyForExitMessagePayload();
                Detail.Detail = "Everything is done.";
                exitReply.payload = Detail;
                // Addressed to the requesting client by its id.
                _pipeServer.SendMessage(JsonConvert.SerializeObject(exitReply), clientId);
            }
            catch (Exception ex)
            {
                Log.TraceInformation(tracePrefix + " Exception occurred in HandleExit_CWA2SR : " + ex.ToString());
            }
            finally
            {
                // Runs even when the reply could not be sent, so a later store message from this
                // client always starts with no current store.
                ClientStores.TryRemove(clientId, out _);
            }
        }


        /// <summary>
        /// Asks over the pipe for the store details of one URL, giving each request a fresh GUID
        /// correlation id; a null or empty URL sends nothing and is only traced.
        /// </summary>
        public void SendGetStoreInformation_SR2CWA(String storeUrl)
        {
            try
            {
                Log.TraceInformation(tracePrefix + " Enter SendGetStoreInformation_SR2CWA");
                AOTSupport.TraceInformation(tracePrefix + " Enter SendGetStoreInformation_SR2CWA");

                // Assemble GetStoreInformation command and send to client
                S2C_ServerMessage<S2C_GetStoreInformationRequestPayload> assemble = new S2C_ServerMessage<S2C_GetStoreInformationRequestPayload>(S2C_Messages.S2C_GetStoreInformation);
                assemble.correlationId = Guid.NewGuid().ToString();
                S2C_GetStoreInformationRequestPayload Detail = new S2C_GetStoreInformationRequestPayload();
               
                if (!String.IsNullOrEmpty(storeUrl))
                {
                    assemble.StoreUrl = storeUrl;
                    assemble.payload = Detail;
                    // No client id is passed here, unlike the exit reply.
                    _pipeServer.SendMessage(JsonConvert.SerializeObject(assemble));
                }
                else
                {
                    Log.TraceInformation(tracePrefix + " Can not find citrix store");
                }
            }
            catch (Exception ex)
            {
                Log.TraceInformation(tracePrefix + " Exception occurred in SendGetStoreInformation_SR2CWA : " + ex.ToString());
            }
        }
    }

    [Serializable]
    public struct staTickets
    {
        public string gatewaySTATickets { get; set; }

        public string srserverSTATickets { get; set; }

        public string srserverSTATicketsTimeStamp { get; set; }

        public string STAServerAddress { get; set; }

        public int staTicketstLifetime { get; set; }
    }
}
