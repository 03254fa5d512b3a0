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

    // Holds the weapon's recoil at the multiplier, one scaled copy per block and multiplier; null,
    // or a multiplier of 1, gives the game's own recoil back.
    internal static void Keep(Gear.BulletWeapon weapon, float multiplier = 1f)
    {
      if (weapon == null || weapon.WasCollected || multiplier == 1f) { Restore(); return; }
      // Already held, unless the game has swapped the block since.
      if (_weapon != null && _weapon.Pointer == weapon.Pointer && _multiplier == multiplier && weapon.RecoilData == _applied) return;
      Restore();
      GameData.RecoilDataBlock original = weapon.m_archeType?.m_recoilData ?? weapon.RecoilData;
      if (original == null) return;
      if (!Copies.TryGetValue((original.Pointer, multiplier), out GameData.RecoilDataBlock copy))
        Copies[(original.Pointer, multiplier)] = copy = ForgeCore.Gear.ScaledRecoil(original, multiplier);
      _weapon = weapon;
      _original = original;
      _applied = copy;
      _multiplier = multiplier;
      weapon.RecoilData = copy;
      if (weapon.m_archeType != null) weapon.m_archeType.m_recoilData = copy;
    }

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
