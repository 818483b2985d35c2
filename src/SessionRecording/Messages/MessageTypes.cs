namespace SessionRecording.Messages
{
    /// <summary>
    /// Message ids the SR plugin (client) sends to this agent, carried as "messageId".
    /// </summary>
    public enum C2S_Messages
    {
        C2S_StoreInformation,
        C2S_StartExit,
    }

    /// <summary>
    /// Message ids this agent sends to the SR plugin (client), carried as "messageId".
    /// </summary>
    public enum S2C_Messages
    {
        S2C_GetStoreInformation,
        S2C_ReadyForExit,
    }

    /// <summary>
    /// Why the client is exiting; see CWACommunicator.CWA_ActivityDic for the wording.
    /// </summary>
    public enum C2S_ExitType
    {
        Logoff,
        StoreRemoval,
        Exit,
        ResetOrUninstall,
    }

    public enum C2S_StoreType
    {
        OnPremise,
        Cloud,
        StoreTypeAll,
    }

    public enum C2S_StoreReachabilityMode
    {
        Internal,
        External,
    }
}
