using ForgeVisual;
using UnityEngine;

namespace ForgeOrdnance.Arsenal;

// What a thrown grenade or fired rocket trails behind it — a ribbon, wider than a bullet's one and fading at
// the tail, plus smoke. This only supplies the trail. Built once: every throw of a kind shares the same style
// object.
internal static class ShellTrails
{
    private static TrailStyle? _grenade, _rocket;

    // Smoke puffs left behind the shell. The kind-specific part is how much, how big, and how long-lived.
    private static TrailPuff Smoke(SpriteSheet? sheet, float perSecond, float size, float end, float life, float alpha) => new()
    {
        Sheet = sheet, PerSecond = perSecond, Size = size, SizeJitter = 0.25f, SizeEnd = end,
        Life = life, LifeJitter = 0.25f, Spread = 0.04f,
        Velocity = new Vector3(0f, 0.25f, 0f), VelocityJitter = new Vector3(0.15f, 0.1f, 0.15f),
        Drag = 0.8f, Spin = 0.6f,
        Colour0 = new Color(0.62f, 0.60f, 0.58f, alpha), Colour1 = new Color(0.45f, 0.44f, 0.43f, 0f)
    };

    // Rents a trail at `at` in the rocket or grenade style.
    internal static Trail? Rent(Vector3 at, bool rocket)
    {
        // The smoke sheet is read only when a style is first built; both styles then keep it, even
        // if it was null.
        var smoke = ArsenalArt.Sheets?.Smoke;
        var style = rocket
            ? _rocket ??= new TrailStyle
            {
                RibbonPoints = 30, RibbonStep = 0.02f, RibbonWidth = 0.22f, RibbonTaper = 0.08f,
                RibbonHead = new Color(1f, 0.85f, 0.55f, 0.95f), RibbonTail = new Color(1f, 0.45f, 0.15f, 0f), RibbonBlend = FxBlend.Add,
                Puffs = new[] { Smoke(smoke, 26f, 0.50f, 3.0f, 1.8f, 0.45f) }
            }
            : _grenade ??= new TrailStyle
            {
                RibbonPoints = 26, RibbonStep = 0.02f, RibbonWidth = 0.10f, RibbonTaper = 0.06f,
                RibbonHead = new Color(1f, 0.9f, 0.7f, 0.8f), RibbonTail = new Color(0.9f, 0.6f, 0.3f, 0f), RibbonBlend = FxBlend.Add,
                Puffs = new[] { Smoke(smoke, 18f, 0.30f, 2.4f, 1.3f, 0.30f) }
            };
        return Trails.Rent(at, style);
    }
}
