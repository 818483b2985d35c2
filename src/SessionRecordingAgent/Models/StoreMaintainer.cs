/*
 * Keeps a registry of stores keyed by store URL, plus a second map from client process id to
 * store, both held in concurrent dictionaries shared by all callers. Adding a store marks it
 * active and may start a policy query. Removing a store clears its tokens, drops it from the URL
 * map and disposes it. The pid map is filled and emptied separately, so removing a store leaves
 * any pid entries that point to it. Dispose disposes every store still in the URL map but clears
 * neither map.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

using SessionRecording;
using SessionRecordingAgent.Utils;
using Citrix.Diagnostics.Tracing;


namespace SessionRecordingAgent.Models
{
    public class StoreMaintainer
    {

        public readonly object _storeLock = new object();
        public ConcurrentDictionary<string, CitrixStore> StoresDic { get; set; } = new ConcurrentDictionary<string, CitrixStore>();
        public ConcurrentDictionary<int, CitrixStore> ClientPidtoStoreDic { get; set; } = new ConcurrentDictionary<int, CitrixStore>();

        /// <summary>
        /// Returns null when the URL is not registered; a null storeUrl makes ConcurrentDictionary
        /// throw ArgumentNullException.
        /// </summary>
        public CitrixStore TryGetStore(string storeUrl)
        {
            if (StoresDic.ContainsKey(storeUrl))
            {
                return StoresDic[storeUrl];
            }
            return null;
        }
        /// <summary>
        /// If the URL is already registered, the passed store object is ignored and the existing
        /// instance is reactivated instead.
        /// </summary>
        public void TryAddStore(CitrixStore store, bool isCWA, bool isNeedQueryPolicy)
        {
            if (StoresDic.ContainsKey(store.StoreUrl))
            {
                StoresDic.TryGetValue(store.StoreUrl, out var _store);
                if (_store != null)
                {
                    _store.CWAActived = true;
                    // The policy is queried again only when the earlier result was not Success and
                    // the caller asked for a query, so a store that already has a valid policy is
                    // not queried twice.
                    if (_store.EndPointPolicy.returnCode != SessionRecording.ReturnCode.Success && isNeedQueryPolicy)
                    {
                        _store.QueryPolicy();
                    }
                }
            }
            else
            {
                // The new store is marked active before it becomes visible in the dictionary.
                store.CWAActived = true;
                TraceModuleEx<SessionRecording.SREndPointTraceModuleInstaller>.TraceInformation("Add store " + store.StoreUrl + " for CWA");
                AOTSupport.TraceInformation("Add store " + store.StoreUrl + " for CWA");
                StoresDic.TryAdd(store.StoreUrl, store);
                if (isNeedQueryPolicy)
                {
                    store.QueryPolicy();
                }
            }
        }

        /// <summary>
        /// Matching is by URL, so the registered instance, not necessarily the argument, is the one
        /// that gets cleared and disposed. A null store or empty URL is only traced and ignored.
        /// </summary>
        public void TryRemoveStore(CitrixStore store, bool isCWA)
        {
            if (store == null || string.IsNullOrEmpty(store.StoreUrl))
	        {
                TraceModuleEx<SessionRecording.SREndPointTraceModuleInstaller>.TraceInformation("TryRemoveStore called with null store or empty StoreUrl");
                return;
	        }

            if (StoresDic.TryGetValue(store.StoreUrl, out var _store) && _store != null)
            {

                // Both token strings are wiped on the stored instance before it leaves the map.
                _store.CWAActived = false;
                _store.CWA_NSC_AAAC = "";
                _store.CWA_DSAuth_2ndToken = "";

                if (!_store.CWAActived)
                {
                    try
                    {
                        // Only the caller whose TryRemove succeeds disposes the store, so
                        // concurrent removals of the same URL dispose it once.
                        if (StoresDic.TryRemove(store.StoreUrl, out _))
                        {
                            // store 发送 end meta
                            _store.Dispose();

                            TraceModuleEx<SessionRecording.SREndPointTraceModuleInstaller>.TraceInformation("Remove store " + store.StoreUrl + " from storeDic");
                            AOTSupport.TraceInformation("Remove store " + store.StoreUrl + " from storeDic");
                        }
                    }
                    catch (Exception ex)
                    {
                        TraceModuleEx<SessionRecording.SREndPointTraceModuleInstaller>.TraceInformation("send end-metadata TryRemoveStore: " + ex.Message);
                        // The store is already out of the map when Dispose fails; the exception is
                        // traced and then rethrown to the caller.
                        throw;
                    }
                }
            }
            else
            {
                TraceModuleEx<SessionRecording.SREndPointTraceModuleInstaller>.TraceInformation("Store with URL " + store.StoreUrl + " not found or is null");
            }
        }

        public void TryRemoveAllCWAStore()
        {
            try
            {
                // A snapshot list is iterated, so removing entries does not disturb the
                // enumeration. The first exception stops the loop, leaving the remaining stores
                // registered, and is traced and rethrown.
                var stores = StoresDic.Values.ToList();
                for (int i = 0; i < stores.Count; i++)
                {
                    TryRemoveStore(stores[i], true);
                }
            }
            catch (Exception ex)
            {
                TraceModuleEx<SessionRecording.SREndPointTraceModuleInstaller>.TraceInformation("Got exception when TryRemoveAllCWAStore");
                TraceModuleEx<SessionRecording.SREndPointTraceModuleInstaller>.TraceInformation(ex.ToString());
                throw ex;
            }
        }

        /// <summary>
        /// Returns null when no store is mapped to the pid.
        /// </summary>
        public CitrixStore GetStoreByClientPid(int clientPid)
        {
            if(ClientPidtoStoreDic.ContainsKey(clientPid)) 
            {
                return ClientPidtoStoreDic[clientPid];
            }
            return null;
        }

        public void TryAddStoreToClientPidMap(int clientPid, CitrixStore store)
        {
            // TryAdd keeps the first mapping, so a second call for the same pid does not replace
            // the store.
            ClientPidtoStoreDic.TryAdd(clientPid, store);
        }


        public void TryRmOneClientPidMap(int clientPid)
        {
            // Removing a pid that is not mapped does nothing.
            ClientPidtoStoreDic.TryRemove(clientPid, out _);
        }


        /// <summary>
        /// An exception from one store stops the loop and is only traced, so stores after it are
        /// not disposed.
        /// </summary>
        public void Dispose()
        {
            try
            {
                foreach(var store in StoresDic.Values) 
                {
                    store.Dispose();
                }
            }
            catch (Exception ex)
            {
                TraceModuleEx<SessionRecording.SREndPointTraceModuleInstaller>.TraceInformation("Got exception when Dispose StoreMaintainer");
                TraceModuleEx<SessionRecording.SREndPointTraceModuleInstaller>.TraceInformation(ex.ToString());
            }
        }

    }
}
