/*
 * Holds one card effect: a type name plus its raw parameter values keyed by name.
 */
using System.Collections.Generic;

namespace QualeTra.Data;

public sealed class RogueCardEffect
{
    public string Type { get; set; } = "LogOnly";
    public Dictionary<string, object?> Parameters { get; set; } = new();
}
