namespace ForgeOrdnance;

/// <summary>A direction.</summary>
public enum Direction : byte { Up = 1, Down = 2, Left = 3, Right = 4 }
