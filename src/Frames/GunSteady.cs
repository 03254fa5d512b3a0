namespace ForgeOrdnance.Frames
{
  internal static class GunSteady
  {
    static Gear.BulletWeapon _weapon;
    static GameData.RecoilDataBlock _original;
    static GameData.RecoilDataBlock _applied;
    static readonly System.Collections.Generic.Dictionary<(nint, float), GameData.RecoilDataBlock> Copies = new System.Collections.Generic.Dictionary<(nint, float), GameData.RecoilDataBlock>();
    static float _multiplier = -1f;
    internal static bool Idle => _weapon == null;

    // Restores the pre-multiply recoil data onto the current weapon (if it
    // still exists) and drops all references.
    static void Restore()
    {
      Gear.BulletWeapon w = _weapon;
      // Skips the write-back if the weapon was collected or nothing was swapped, but the state
      // below is still cleared, so Idle turns true.
      if (w != null && !w.WasCollected && _original != null && _applied != null)
      {
        w.RecoilData = _original;
        if (w.m_archeType != null)
        {
          // The archetype holds its own recoil reference, so it is reset too.
          w.m_archeType.m_recoilData = _original;
        }
      }
      _weapon = null;
      _applied = null;
      _original = null;
      _multiplier = -1f;
    }
  }
}
