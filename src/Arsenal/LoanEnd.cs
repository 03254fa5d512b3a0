namespace ForgeOrdnance.Arsenal;

/// <summary>How a loan ended.</summary>
internal enum LoanEnd : byte
{
    /// <summary>
    /// None means the loan has not ended.
    /// </summary>
    None,
    Empty,
    Dropped,
    Down,
}
