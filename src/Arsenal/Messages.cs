using System.Runtime.InteropServices;

namespace ForgeOrdnance.Arsenal;

/// <summary>What happened to a loan.</summary>
internal enum LoanAction : byte
{
    Returned,
    Stashed,
}

/// <summary>A notice about a loan.</summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
internal struct LoanNotice
{
    /// <summary>
    /// Name is the message's name; Attempt ties the notice to one claim attempt.
    /// </summary>
    public const string Name = "Loan";
    public ulong Summoner;
    public uint ThrowId;
    public uint Attempt;
    public LoanAction Action;
}
