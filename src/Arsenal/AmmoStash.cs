using System.Text.Json;
using ForgeCore;

namespace ForgeOrdnance.Arsenal;

/// <summary>
/// The ammunition of one host chamber: the pool it refills from and the rounds left
/// in its magazine.
/// </summary>
internal sealed record AmmoStash(float Pool, int Clip);
