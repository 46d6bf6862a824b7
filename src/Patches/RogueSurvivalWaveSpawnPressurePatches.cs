/*
 * Prefixes every SurvivalWave method named Spawn whose parameters fit the expected layout, letting
 * the wave-pressure runtime adjust the two leading height offsets using the population data ID.
 * Because the layout varies, the prefix works on the boxed __args array. It finds the ID's index,
 * converts the values, calls ModifyWaveSpawn with the floats by ref, and writes them back into
 * __args so the game's Spawn receives them. TargetMethods and Prefix use the same index resolver,
 * so only methods it accepts are patched.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using QualeTra.Core;
using QualeTra.Runtime;
using UnityEngine;

namespace QualeTra.Patches;

[HarmonyPatch]
public static class RogueSurvivalWaveSpawnPressurePatches
{
    public static bool Prepare()
    {
        return TargetMethods().Any();
    }

    public static IEnumerable<MethodBase> TargetMethods()
    {
        return typeof(SurvivalWave)
            .GetMethods(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
            .Where(method => method.Name == "Spawn" && ResolvePopulationDataArgumentIndex(method.GetParameters()) >= 0);
    }

    public static void Prefix(object[] __args, MethodBase __originalMethod)
    {
        // Gated by WavePressureRuntime.IsEnabled rather than by KrpFeatureGate.
        if (!WavePressureRuntime.IsEnabled)
        {
            return;
        }

        try
        {
            // With fewer than two arguments there are no height offsets to rewrite.
            if (__args == null || __args.Length < 2)
            {
                return;
            }

            var populationDataIndex = ResolvePopulationDataArgumentIndex(__originalMethod.GetParameters());
            // The bounds check guards against an __args array shorter than the resolved index.
            if (populationDataIndex < 0 || populationDataIndex >= __args.Length)
            {
                return;
            }

            var minHeightOffset = ToFloat(__args[0]);
            var maxHeightOffset = ToFloat(__args[1]);
            var populationDataId = ToUInt32(__args[populationDataIndex]);
            WavePressureRuntime.ModifyWaveSpawn(ref minHeightOffset, ref maxHeightOffset, populationDataId);
            // Writing the floats back into __args is what carries the changed offsets into Spawn;
            // the ID is only read.
            __args[0] = minHeightOffset;
            __args[1] = maxHeightOffset;
        }
        catch (Exception ex)
        {
            RogueLogger.Error("Rogue survival-wave spawn pressure patch failed.", ex);
        }
    }

    /// <summary>
    /// Needs at least six parameters with float at positions 0 and 1. A parameter named exactly
    /// populationDataID with an ID type wins wherever it sits. Failing that, a Vector3 at 4 with an
    /// ID type at 6 gives 6, and otherwise an ID type at 5 gives 5, else -1. Example: (float,
    /// float, A, B, Vector3, C, uint) with no named ID resolves to 6.
    /// </summary>
    private static int ResolvePopulationDataArgumentIndex(ParameterInfo[] parameters)
    {
        if (parameters.Length < 6 ||
            parameters[0].ParameterType != typeof(float) ||
            parameters[1].ParameterType != typeof(float))
        {
            return -1;
        }

        for (var index = 0; index < parameters.Length; index++)
        {
            var parameter = parameters[index];
            if (parameter.Name == "populationDataID" && IsIdParameter(parameter.ParameterType))
            {
                return index;
            }
        }

        if (parameters.Length > 6 &&
            parameters[4].ParameterType == typeof(Vector3) &&
            IsIdParameter(parameters[6].ParameterType))
        {
            return 6;
        }

        return parameters.Length > 5 && IsIdParameter(parameters[5].ParameterType)
            ? 5
            : -1;
    }

    private static bool IsIdParameter(Type type)
    {
        return type == typeof(ushort) || type == typeof(uint) || type == typeof(int);
    }

    /// <summary>
    /// Convert.ToSingle handles boxed numeric types other than float; a value it cannot convert
    /// throws into the prefix's catch before anything is written back.
    /// </summary>
    private static float ToFloat(object value)
    {
        return value switch
        {
            float number => number,
            _ => Convert.ToSingle(value)
        };
    }

    /// <summary>
    /// A negative int falls through to Convert.ToUInt32, which throws OverflowException, for
    /// example on -1; the prefix then logs and leaves the arguments untouched.
    /// </summary>
    private static uint ToUInt32(object value)
    {
        return value switch
        {
            ushort number => number,
            uint number => number,
            int number when number >= 0 => (uint)number,
            _ => Convert.ToUInt32(value)
        };
    }
}
