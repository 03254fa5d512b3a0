namespace ForgeOrdnance.Frames;

/// <summary>
/// Keeps a steady fire rate across frames: after each shot it schedules the
/// next one and counts the extra shots owed this frame.
/// </summary>
internal sealed class FireClock
{
    public const int MaxPerFrame = 4;
    public const float PauseSeconds = 0.25f;

    private float _due;
    private bool _running;

    public float Due => _due;

    /// <returns>The extra shots owed this frame.</returns>
    public int AfterShot(float now, float interval, out float nextTimer)
    {
        // A zero, negative or NaN interval stops the clock and owes no shots.
        if (!(interval > 0f))
        {
            _running = false;
            nextTimer = now;
            return 0;
        }
        // After a pause longer than 0.25 s, or on the first shot, the schedule restarts from now,
        // so a stall is not made up as a burst.
        if (!_running || now - _due > PauseSeconds) _due = now;
        _running = true;
        int extra = 0;
        _due += interval;
        // At most three extra shots a frame, four in all; any backlog beyond that is dropped by
        // rescheduling from now.
        while (_due <= now && extra < MaxPerFrame - 1)
        {
            extra++;
            _due += interval;
        }
        if (_due <= now) _due = now + interval;
        nextTimer = _due;
        return extra;
    }

    public void Stop() => _running = false;
}
