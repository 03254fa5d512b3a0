/*
 * Holds checked descriptions of a pod's authored parts: a door with the rotation for its open
 * stage, and a bay collar with its inner size and opening rotation. Their constructors throw
 * ArgumentException on bad input.
 */
namespace ForgeOrdnance;

/// <summary>A named pod part and the normalised motion for its open stage.</summary>
public readonly struct OrdnancePodDoor
{
    public OrdnancePodDoor(string path, UnityEngine.Vector3 axis, float degrees)
    {
        if (string.IsNullOrWhiteSpace(path)) throw new System.ArgumentException("A door path is required.", nameof(path));
        // The axis must be at least 0.001 long, a squared length of 0.000001, and is then
        // normalised to unit length.
        if (!ForgeCore.Vec.Finite(axis) || ForgeCore.Vec.SqrLength(axis) < 0.000001f || !float.IsFinite(degrees))
            throw new System.ArgumentException("Door motion must have a finite, nonzero axis and finite angle.");
        Path = path;
        Axis = axis.normalized;
        Degrees = degrees;
    }

    public string Path { get; }
    public UnityEngine.Vector3 Axis { get; }
    public float Degrees { get; }
}

/// <summary>Authored detail for a declared pod-bay collar.</summary>
public readonly struct OrdnancePodSocket
{
    /// <param name="path">Authored collar or opening.</param>
    /// <param name="size">Positive volume available inside that collar, in metres.</param>
    /// <param name="rotation">Rotation of the opening.</param>
    public OrdnancePodSocket(string path, UnityEngine.Vector3 size, UnityEngine.Quaternion rotation)
    {
        if (string.IsNullOrWhiteSpace(path)) throw new System.ArgumentException("A bay anchor path is required.", nameof(path));
        if (!ForgeCore.Vec.Finite(size) || size.x <= 0f || size.y <= 0f || size.z <= 0f)
            throw new System.ArgumentException("Bay size must be finite and positive.", nameof(size));
        // Accepts a squared length within 0.001 of 1, so a normal rotation passes but the all-zero
        // default quaternion is rejected.
        var lengthSquared = rotation.x * rotation.x + rotation.y * rotation.y + rotation.z * rotation.z +
                            rotation.w * rotation.w;
        if (!float.IsFinite(lengthSquared) || System.Math.Abs(lengthSquared - 1f) > 0.001f)
            throw new System.ArgumentException("Bay rotation must be a unit quaternion.", nameof(rotation));
        Path = path;
        Size = size;
        Rotation = rotation;
    }

    public string Path { get; }
    public UnityEngine.Vector3 Size { get; }
    public UnityEngine.Quaternion Rotation { get; }
}
