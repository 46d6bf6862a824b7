/*
 * A runtime service whose Reset and Tick are both empty and which keeps no state.
 */
using QualeTra.Core;
using Enemies;
using SNetwork;
using UnityEngine;
using Player;
using Agents;

namespace QualeTra.Runtime.Services
{
    public sealed class NetworkAuthorityRuntime : IRogueRuntimeService
    {
        public void Reset() { }
        public void Tick(float now) { }
    }
}
