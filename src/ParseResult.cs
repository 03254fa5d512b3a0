/*
 * Holds the parsed definitions together with the error messages found.
 */
using System.Collections.Generic;

namespace ForgeOrdnance;

internal sealed class ParseResult
{
    public List<OrdnanceDefinition> Definitions { get; } = [];
    public List<string> Errors { get; } = [];
}
