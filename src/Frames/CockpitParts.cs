namespace ForgeOrdnance.Frames;

/// <summary>Cockpit parts report in order, and each fades with its group's tone as the frame powers down.</summary>
internal static class CockpitParts
{
    /// <summary>
    /// This must match both the number of CockpitPart values and the length of
    /// BootPlan.DefaultReports.
    /// </summary>
    public const int Count = 7;

    /// <summary>The part's place in the report order.</summary>
    public static int Order(CockpitPart part) => (byte)part;

    /// <summary>
    /// Which stagger group the part's own tone leaves in.
    /// </summary>
    public static int DownGroup(CockpitPart part) => part switch
    {
        CockpitPart.Bars => 1,
        CockpitPart.Objectives => 3,
        var p when p is CockpitPart.Skills or CockpitPart.Teammates or CockpitPart.Weapon => 4,
        _ => 0,
    };

    /// <summary>Whether the part is still shown at this point of the power-down, by its group's own curve.</summary>
    public static bool ShownLeaving(CockpitPart part, float d)
    {
        // This always reads BootPlan.Default's timeline, whatever plan the power-on actually used.
        float height = BootPlan.Default.Timeline.DownGroup(DownGroup(part), d);
        // DownShiftSeconds (0.3) and DownClear (0.15) are compared here as heights, not times. The
        // part shows below 0.15 or within 0.3–0.55.
        return height < FrameBootScreen.DownClear || (height >= FrameBootScreen.DownShiftSeconds && height < 0.55f);
    }
}
