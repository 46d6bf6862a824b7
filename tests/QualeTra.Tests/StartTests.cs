/*
 * Checks at load that every plugin type with HarmonyPatch on itself or on a declared static method
 * has a patch registered under the plugin's owner id. It also checks that exactly one enabled
 * runtime driver exists and has logged its update.
 */
using System.Linq;
using System.Reflection;
using HarmonyLib;
using QualeTra.Core;
using UnityEngine;
using Xunit;

namespace QualeTra.Tests
{
    public class StartTests
    {
        [Fact]
        public void LoadAppliesEveryPatchClassAndTheDriverTicks()
        {
            var game = TestHost.Game;
            Assert.NotNull(game.Plugin);

            // Collects the declaring types of every prefix, postfix, transpiler and finalizer
            // registered under the owner id.
            var patchMethods = Harmony.GetAllPatchedMethods()
                .Select(Harmony.GetPatchInfo)
                .SelectMany(info => info.Prefixes.Concat(info.Postfixes).Concat(info.Transpilers).Concat(info.Finalizers))
                .Where(patch => patch.owner == "velmelia.gtfo.rogueprotocol")
                .Select(patch => patch.PatchMethod.DeclaringType)
                .ToHashSet();
            var patchClasses = typeof(RoguePlugin).Assembly.GetTypes()
                .Where(type => type.GetCustomAttributes<HarmonyPatch>().Any()
                    || type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                        .Any(method => method.GetCustomAttributes<HarmonyPatch>().Any()))
                .ToList();
            // The lower bound stops Assert.All from passing on an empty scan.
            Assert.True(patchClasses.Count >= 40);
            Assert.All(patchClasses, type => Assert.Contains(type, patchMethods));

            // Single fails when there is no driver or more than one.
            var driver = Object.FindObjectsOfType<RogueRuntimeDriver>().Single();
            Assert.True(driver.isActiveAndEnabled);
            Assert.Contains("RogueRuntimeDriver Update is active.", TestHost.FullLog);
        }
    }
}
