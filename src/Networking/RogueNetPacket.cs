/*
 * Declares an empty sealed packet type with no members.
 */
using SNetwork;
using UnityEngine;

namespace QualeTra.Networking;

public sealed class RogueNetPacket
{
}
