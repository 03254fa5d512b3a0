/*
 * Maps each payload type name to the parser that reads it, with ordinal matching and one parser
 * per name. TypesHash summarises the registered names.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace ForgeOrdnance;

/// A payload's own rule that the named parameters are wrong, reported like any
/// other load error.
public sealed class PayloadParameterException(string field, string message)
    : ForgeCore.StrictJsonException(field, message);

internal sealed class PayloadRegistry
{
    private readonly Dictionary<string, IOrdnancePayloadParser> _parsers = new(StringComparer.Ordinal);

    public void Register(string type, IOrdnancePayloadParser parser)
    {
        // Rejects blank names and names with surrounding spaces, so " Smoke" fails while "Smoke"
        // passes.
        if (string.IsNullOrWhiteSpace(type) || type.Trim() != type)
            throw new ArgumentException("Payload type must be a non-empty name without surrounding spaces.", nameof(type));
        ArgumentNullException.ThrowIfNull(parser);
        // TryAdd returns false for a name already present, so registering it again throws instead
        // of replacing the first parser.
        if (!_parsers.TryAdd(type, parser))
            throw new InvalidOperationException($"Payload type '{type}' is already registered.");
    }

    public bool TryGet(string type, out IOrdnancePayloadParser parser) => _parsers.TryGetValue(type, out parser!);
    public IEnumerable<string> Types => _parsers.Keys;
    public ulong TypesHash => Hashing.TypesHash(_parsers.Keys);
}
