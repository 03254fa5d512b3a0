namespace ForgeOrdnance;

/// <summary>The saved loadout: one definition id per slot, null for an empty slot.</summary>
internal sealed class LoadoutSave
{
    public string[] Slots { get; set; } = System.Array.Empty<string>();
}
