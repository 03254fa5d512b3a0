/*
 * Intercepts the game's warden event execution so that events of the ordnance drop type are
 * handled here and not by the game. Fires decides whether the drop happens and after what delay.
 * The event's dimension, layer, zone and position become a drop location, and the session fires a
 * drop with the event's filter string.
 */
using System;
using ForgeCore;
using GameData;
using HarmonyLib;
using LevelGeneration;

namespace ForgeOrdnance;

[HarmonyPatch(typeof(WardenObjectiveManager), nameof(
    WardenObjectiveManager.CheckAndExecuteEventsOnTrigger),
    new[] { typeof(WardenObjectiveEventData), typeof(eWardenObjectiveEventTrigger),
            typeof(bool), typeof(float) })]
internal static class DeveloperDropEvents
{
    private const int DeveloperDropType = DeveloperDrops.EventType;

    [HarmonyPrefix]
    private static bool Prefix(WardenObjectiveEventData __0,
        eWardenObjectiveEventTrigger __1, bool __2, float __3)
    {
        try
        {
            WardenObjectiveEventData data = __0;
            // Returning true lets the original method run for every other event type.
            if (data == null || (int)data.Type != DeveloperDropType) return true;
            if (!DeveloperDrops.Fires((int)data.Type, (int)data.Trigger, (int)__1,
                    __2, data.Delay, __3, out float delay)) return false;
            var where = new DropWhere((int)data.DimensionIndex, (int)data.Layer,
                (int)data.LocalIndex, new DropPoint(-1,
                data.Position.x, data.Position.y, data.Position.z));
            Plugin.Session.FireEventDrop(data.WorldEventObjectFilter ?? "", where, delay);
        }
        catch (Exception e)
        {
            Plugin.Logger.ErrorOnce("Ordnance drop event failed: " + e);
        }
        // Reached for drop events whether they fired, were held back or threw, so the game never
        // runs its own handling of this type.
        return false;
    }
}
