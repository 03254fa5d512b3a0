namespace ForgeOrdnance;

/// <summary>The sounds of the call terminal, the beacon and the drop.</summary>
internal enum OrdnanceSound
{
    KeyUp, KeyDown, KeyLeft, KeyRight, KeyWrong, CodeComplete,
    CallOpen, CallCancel, Denied, Click, SlotSelect,
    EquipAdd, EquipRemove,
    BeaconThrow, BeaconLand, BeaconTick,
    DropUnlatch, DropLeave, DropDebris, LidBlast,
}

/// <summary>A call's phase.</summary>
internal enum OrdnancePhase
{
    Idle,
    Entering,
    Holding,
}

/// <summary>Network ids, lobby keys and limits.</summary>
internal static class OrdnanceId
{
    /// <summary>
    /// Both ids must match on every peer for messages to reach their handlers.
    /// </summary>
    public const string ArsenalId = "EvtaNix.ForgeOrdnance.Arsenal";
    public const string FramesId = "EvtaNix.ForgeOrdnance.Frames";

    /// <summary>Lobby entries: accepted selections and the authored round overrides.</summary>
    public const string LobbyPicks = "picks";
    public const string LobbyRules = "rules";

    /// <summary>Longest payload block a lobby rule carries.</summary>
    public const int MaxPayloadData = 192;

    /// <summary>Most slots one loadout can hold.</summary>
    public const int MaxLoadout = 8;

    /// <summary>The beacon's item id.</summary>
    public const ushort BeaconItemId = 65114;
}
