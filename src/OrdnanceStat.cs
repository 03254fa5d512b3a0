namespace ForgeOrdnance;

/// <summary>A named readout of one ordnance's kit, shown alongside its description.</summary>
public sealed class OrdnanceStat
{
    /// <summary>
    /// Value and Max are stored as given; nothing here checks that Value fits within Max.
    /// </summary>
    internal OrdnanceStat(string name, int value, int max)
    {
        Name = name;
        Value = value;
        Max = max;
    }

    /// <summary>What it is, as the payload author named it.</summary>
    public string Name { get; }
    /// <summary>How much.</summary>
    public int Value { get; }
    /// <summary>Of how many.</summary>
    public int Max { get; }
}
