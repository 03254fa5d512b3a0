/*
 * Validates a heavy weapon ordnance payload read from JSON and turns it into parameters, then
 * passes execution, arrival display and data messages on to HeavyWeapons. Parse reads the spec and
 * checks its model. It then finds an offline gear block by id or by name and confirms that the
 * gear's base item belongs in the special inventory slot. Last, it registers the model and muzzle
 * and returns HeavyParameters with the gear's persistent id. A failed check throws
 * PayloadParameterException naming the field at fault.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using ForgeCore.Registry;
using Gear;
using GTFO.API;
using GameData;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Player;
using UnityEngine;
using Random = UnityEngine.Random;

namespace ForgeOrdnance.Arsenal;

internal sealed class HeavyWeaponPayload : IOrdnancePayload, IOrdnancePayloadParser
{
    internal static RegisteredPayload? Type;

    /// <summary>
    /// Each entry gives a field name with its lower and upper bound; AmmoRatio, for example, is
    /// held between 0 and 1.
    /// </summary>
    private static readonly OrdnanceOverrideField[] Fields =
    {
        new("AmmoRatio", 0, 1, false),
        new("Magazine", HeavyWeaponSpec.MagazineMin, HeavyWeaponSpec.MagazineMax, true),
        new("AmmoCost", ArchetypeTuning.AmmoCostMin, ArchetypeTuning.AmmoCostMax, false),
        new("Count", 1, HeavyWeaponSpec.MaxCount, true),
        new("Supply", 0, SupplyRule.SupplyMax, true),
        new("Restock", 0, SupplyRule.RestockMax, false),
    };

    public object Parse(JsonElement payload)
    {
        var spec = HeavyWeaponSpec.Parse(payload);
        var modelError = ArsenalArt.CheckWeaponModel(spec.Model);
        if (modelError != null)
            throw new PayloadParameterException("Model", modelError);
        // GearId wins when present; the name lookup is used only when no id was given.
        var gear = spec.GearId != null
            ? GameDataBlockBase<PlayerOfflineGearDataBlock>.GetBlock(spec.GearId.Value)
            : GameDataBlockBase<PlayerOfflineGearDataBlock>.GetBlock(spec.GearName);
        // WasCollected catches a managed wrapper whose underlying Il2Cpp object is gone.
        if (gear == null || gear.WasCollected)
            throw new PayloadParameterException("Gear", "no offline gear block " +
                (spec.GearId != null ? spec.GearId.Value.ToString() : $"'{spec.GearName}'") + " in this install.");
        if (string.IsNullOrEmpty(gear.GearJSON))
            throw new PayloadParameterException("Gear", "the gear block has no GearJSON.");
        // The base item id comes from the gear's component list inside GearJSON.
        var baseItemId = new GearIDRange(gear.GearJSON).GetCompID(eGearComponent.BaseItem);
        var baseItem = GameDataBlockBase<ItemDataBlock>.GetBlock(baseItemId);
        if (baseItem == null || baseItem.inventorySlot != InventorySlot.GearSpecial)
            throw new PayloadParameterException("Gear", "gear block " + gear.persistentID +
                $" is not a special slot weapon (base item {baseItemId}).");
        // Registration comes after every other check, so a payload rejected earlier never
        // registers its model; a non-null result is an error message.
        var hashCollision = HeavyModels.Register(spec.Model, spec.Muzzle);
        if (hashCollision != null)
            throw new PayloadParameterException("Model", hashCollision);
        return new HeavyParameters(spec, gear.persistentID);
    }

    public bool HasOwnArrival => true;
    public IReadOnlyList<OrdnanceOverrideField> OverrideFields => Fields;
    public bool SupportsDirect => true;

    public void Execute(OrdnanceExecution execution) => HeavyWeapons.HostArrived(execution);
    public void OnArrived(OrdnancePresentation presentation) => HeavyWeapons.ShowRack(presentation);
    public void OnData(OrdnancePayloadData data) => HeavyWeapons.OnData(data);
}
