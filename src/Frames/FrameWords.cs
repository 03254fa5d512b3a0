/*
 * Looks up each line the suit's HUD, board, banners, refusals, gun, boot sequence and slot show
 * once, through a caller-given text function, and keeps them as read-only strings. FrameWords
 * calls that function only in its constructor, so a change of language needs a new instance.
 * StepGate remembers the last step it let through and whether there has been one, and its single
 * check both reads and updates that state.
 */
using System;

namespace ForgeOrdnance.Frames;

/// <summary>The localised lines the suit's HUD, board and boot sequence show.</summary>
internal sealed class FrameWords
{
    /// <summary>
    /// Each property's key is fixed here. A few names differ from their key's last word: Ready
    /// reads hud.suitReady, RocketRange reads refuse.range and LinkHeader reads boot.header.
    /// </summary>
    public FrameWords(Func<string, string> text)
    {
        // A null function throws before any key is looked up, so no instance is left half filled.
        ArgumentNullException.ThrowIfNull(text);
        Barrier = text("hud.barrier");
        Pilot = text("hud.pilot");
        Heat = text("hud.heat");
        Overheat = text("hud.overheat");
        Ready = text("hud.suitReady");
        Active = text("hud.active");
        On = text("hud.on");
        Off = text("hud.off");
        Deploying = text("hud.deploying");
        Rockets = text("hud.rockets");
        Lamp = text("hud.lamp");
        Exit = text("hud.exit");
        CarryTake = text("hud.carryTake");
        CarryStow = text("hud.carryStow");
        Charge = text("special.charge");
        Siege = text("special.siege");
        Scan = text("special.scan");
        BoardHeader = text("board.header");
        BoardHold = text("board.hold");
        BoardBehind = text("board.behind");
        BoardArmor = text("board.armor");
        BoardAmmo = text("board.ammo");
        Failing = text("banner.failing");
        Destroyed = text("banner.destroyed");
        ForcedOut = text("banner.forcedOut");
        NotFree = text("refuse.notFree");
        TooFar = text("refuse.tooFar");
        AlreadyIn = text("refuse.alreadyIn");
        PilotDown = text("refuse.pilotDown");
        NotReady = text("refuse.notReady");
        Planted = text("refuse.planted");
        Charging = text("refuse.charging");
        RocketRange = text("refuse.range");
        NotNow = text("refuse.notNow");
        TooClose = text("refuse.tooClose");
        GunEmpty = text("gun.empty");
        GunSwap = text("gun.swap");
        Link = text("boot.link");
        BootSeal = text("boot.seal");
        BootArmor = text("boot.armor");
        BootServos = text("boot.servos");
        BootWeapon = text("boot.weapon");
        BootSensors = text("boot.sensors");
        LinkHeader = text("boot.header");
        BootOk = text("boot.ok");
        BootSync = text("boot.sync");
        Shutdown = text("boot.shutdown");
        Hull = text("hud.hull");
        LoadoutTitle = text("hud.loadout");
        Squad = text("hud.squad");
        Behind = text("hud.behind");
        Grabbed = text("hud.grabbed");
        Stunned = text("hud.stunned");
        Piloting = text("slot.piloting");
    }

    public string Piloting { get; }
    public string Grabbed { get; }
    public string Stunned { get; }

    /// <summary>Fills a line's placeholder, culture-invariant.</summary>
    public static string Format(string text, object value)
        => string.Format(System.Globalization.CultureInfo.InvariantCulture, text, value);

    /// <summary>
    /// Set only by the constructor, from the key named there; with no setter the string never
    /// changes afterwards.
    /// </summary>
    public string Barrier { get; }
    public string Pilot { get; }
    public string Heat { get; }
    public string Overheat { get; }
    public string Ready { get; }
    public string Active { get; }
    public string On { get; }
    public string Off { get; }
    public string Deploying { get; }
    public string Rockets { get; }
    public string Lamp { get; }
    public string Exit { get; }
    public string CarryTake { get; }
    public string CarryStow { get; }
    public string Charge { get; }
    public string Siege { get; }
    public string Scan { get; }
    public string BoardHeader { get; }
    public string BoardHold { get; }
    public string BoardBehind { get; }
    public string BoardArmor { get; }
    public string BoardAmmo { get; }
    public string Failing { get; }
    public string Destroyed { get; }
    public string ForcedOut { get; }
    public string NotFree { get; }
    public string TooFar { get; }
    public string AlreadyIn { get; }
    public string PilotDown { get; }
    public string NotReady { get; }
    public string Planted { get; }
    public string Charging { get; }
    public string RocketRange { get; }
    public string NotNow { get; }
    public string TooClose { get; }
    public string GunEmpty { get; }
    public string GunSwap { get; }
    public string Link { get; }
    public string LinkHeader { get; }
    public string Shutdown { get; }
    public string BootOk { get; }
    public string BootSync { get; }
    public string BootSeal { get; }
    public string BootArmor { get; }
    public string BootServos { get; }
    public string BootWeapon { get; }
    public string BootSensors { get; }
    public string Hull { get; }
    public string LoadoutTitle { get; }
    public string Squad { get; }
    public string Behind { get; }
}

/// <summary>Lets a step through at most once every 0.2 seconds; a clock that went back admits at once.</summary>
internal struct StepGate
{
    /// <summary>
    /// The time of the last admitted step; it means something only once _any is set.
    /// </summary>
    private float _last;
    /// <summary>
    /// False in a new or default gate, so the first step is admitted whatever the time.
    /// </summary>
    private bool _any;

    /// <summary>
    /// A refused step leaves _last unchanged, so the gap is always counted from the last admitted
    /// step. Being a struct, the gate must be kept in a mutable field or local, since a copy keeps
    /// a time of its own.
    /// </summary>
    public bool Admit(float now)
    {
        // A step is refused only when one was admitted before, less than MinStepGap has passed,
        // and now is not earlier than the last step. With the last step at 10, a call at 10 plus
        // half the gap is refused, while a call at 9 is admitted and 9 becomes the new last time.
        if (_any && now - _last < Gait.MinStepGap && now >= _last) return false;
        _any = true;
        _last = now;
        return true;
    }
}
