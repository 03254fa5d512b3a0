using ForgeCore;
using Player;

namespace ForgeOrdnance.Frames;

// A live Frame: its persisted record, its visual, and its host-side runtime state.
internal sealed class FrameUnit
{
    internal FrameUnit(FrameRecord record) => Record = record;

    internal FrameRecord Record { get; }
    internal FrameVisual? Visual;
    // The last shield state broadcast.
    internal bool SentShieldUp = true;
    internal bool Dirty;
    internal float NextSend;
    internal bool RetainPending;
    internal float NextRepel;
    /// <summary>
    /// -1 means no host pilot index is set.
    /// </summary>
    internal int HostPilotIndex = -1;

    /// <summary>The Frame's own pilot, while a pilot is aboard. The pilot holds a noise lease
    /// while aboard; it is released when the pilot changes.</summary>
    internal Player.PlayerAgent? HostPilot
    {
        get => _hostPilot;
        set
        {
            // Same-pilot assignment returns early, so reassigning the current pilot never releases
            // and re-takes the noise lease.
            if (NativeObjects.Same(_hostPilot, value)) return;
            // The old lease is released before the pilot changes; setting null leaves no lease
            // held.
            _noise?.Dispose();
            _noise = null;
            _hostPilot = value;
            if (value != null) _noise = Noise.Scale(value);
        }
    }
    private Player.PlayerAgent? _hostPilot;
    // The pilot's noise lease while aboard; released when they leave.
    private PlayerNoiseLease? _noise;
}
