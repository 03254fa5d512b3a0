namespace ForgeOrdnance.Arsenal;

/// <summary>A beam weapon's route: a start point and up to <see cref="Capacity"/> stored points.</summary>
internal sealed class BeamRoute(float x, float y, float z)
{
	/// <summary>
	/// Each coordinate array holds exactly Capacity entries, so Count never goes past 48.
	/// </summary>
	public const int Capacity = 48;
	public float X = x, Y = y, Z = z;
	public float Moved;
	readonly float[] _x = new float[Capacity];
	readonly float[] _y = new float[Capacity];
	readonly float[] _z = new float[Capacity];
	int _count, _next;

	public int Count => _count;

	public void Begin() => _count = _next = 0;

	/// <summary>Stores a point; when the route is full it starts over and the point is refused.</summary>
	public bool Add(float x, float y, float z)
	{
		// An overflowing point clears the route rather than dropping the oldest; the caller sees
		// false and an empty route.
		if (_count == Capacity)
		{
			Begin();
			return false;
		}
		_x[_count] = x;
		_y[_count] = y;
		_z[_count] = z;
		_count++;
		return true;
	}

	/// <summary>
	/// Walks up to <paramref name="distance"/> along the stored points from where the route stands,
	/// adding what it walks to Moved. A piece the blocker refuses stops the walk where it stands.
	/// </summary>
	public RouteStep Step<TBlocker>(float distance, ref TBlocker blocker) where TBlocker : IBlocker
	{
		while (_next < _count)
		{
			float dx = _x[_next] - X, dy = _y[_next] - Y, dz = _z[_next] - Z;
			var length = System.MathF.Sqrt(dx * dx + dy * dy + dz * dz);
			// The point is reached in this step, or the walk ends part way toward it.
			var share = length <= distance ? 1f : distance / length;
			float nx = X + dx * share, ny = Y + dy * share, nz = Z + dz * share;
			if (blocker.Blocked(X, Y, Z, nx, ny, nz)) return RouteStep.Blocked;
			X = nx;
			Y = ny;
			Z = nz;
			Moved += length * share;
			distance -= length * share;
			if (share < 1f) return RouteStep.Moving;
			_next++;
		}
		return RouteStep.Arrived;
	}
}
