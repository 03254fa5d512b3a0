namespace ForgeOrdnance.Frames;

/// <summary>
/// Raises the failing alert once when a frame's armour drops below a tenth
/// of its full armour.
/// </summary>
internal sealed class FrameAlerts
{
    public const float FailingArmor = 0.1f;

    private bool _seen;
    private bool _failing;

    public void Reset() => _seen = false;

    public static FrameAlertTone Tone(FrameAlert alert) => FrameAlertTone.Alert;

    public static string Text(FrameAlert alert, FrameWords words)
        => alert == FrameAlert.Failing ? words.Failing : "";

    public static float Seconds(FrameAlert alert) => 2f;

    public FrameAlert Next(FrameRecord record)
    {
        FrameSpec spec = record.Spec;
        // A frame with zero full armour never counts as failing, which also avoids dividing by
        // zero.
        bool failing = spec.Armor > 0f && record.Armor / spec.Armor < FailingArmor;
        bool wasFailing = _failing;
        _failing = failing;
        // The first record after Reset only notes the state, so a frame already failing when seen
        // raises no alert.
        if (!_seen)
        {
            _seen = true;
            return FrameAlert.None;
        }
        // The alert fires only on the change into failing; it fires again only after armour
        // recovers above a tenth first.
        if (!failing || wasFailing) return FrameAlert.None;
        return FrameAlert.Failing;
    }
}
