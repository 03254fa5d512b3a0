using ForgeCore;

namespace ForgeOrdnance.Arsenal;

/// <summary>
/// The heavy pack's four messages on the mod's own channel. The loan notice and the grenade shot and burst are sent
/// reliably; the homing shot uses the other delivery.
/// </summary>
internal static class ArsenalNetwork
{
    /// <summary>
    /// Each event is set once by Register; it is null until then.
    /// </summary>
    internal static NetEvent<LoanNotice> Loan { get; private set; } = null!;
    internal static NetEvent<GrenadeShot> Shot { get; private set; } = null!;
    internal static NetEvent<GrenadeBurst> Burst { get; private set; } = null!;
    internal static NetEvent<HomingShot> Homing { get; private set; } = null!;

    internal static void Register()
    {
        var channel = OrdnanceNetwork.Channel;
        // Loans and grenades must arrive; homing shots go unreliably and a lost one is dropped.
        Loan = channel.Event<LoanNotice>("Loan", HeavyWeapons.OnLoanNotice, NetDelivery.Reliable);
        Shot = channel.Event<GrenadeShot>("Grenade", Grenades.OnShot, NetDelivery.Reliable);
        Burst = channel.Event<GrenadeBurst>("GrenadeBurst", Grenades.OnBurst, NetDelivery.Reliable);
        Homing = channel.Event<HomingShot>("Homing", HomingFire.OnShot, NetDelivery.Unreliable);
    }
}
