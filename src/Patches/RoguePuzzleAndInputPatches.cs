/*
 * Blocks gameplay input by prefixing InputMapper's button, axis and mouse-look queries and
 * returning neutral values while the UI blocker or the agitation runtime asks for it. Three patch
 * classes cover the bool, float and Vector2 return types, each with its own list of names.
 * RogueInputMapperPatchTargets resolves those names by reflection to declared methods with the
 * matching return type, so every such overload of a name is patched. A class is skipped when the
 * diagnostics switch is off or none of its names resolve.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using QualeTra.Core;
using QualeTra.Runtime;
using QualeTra.Runtime.ActiveSkills;
using UnityEngine;

namespace QualeTra.Patches;

[HarmonyPatch]
public static class RogueInputMapperBooleanPatches
{
    /// <summary>
    /// Names given as strings rather than nameof are found only by reflection, and a name that
    /// resolves to nothing is dropped by Find.
    /// </summary>
    private static readonly string[] BooleanMethods =
    {
        nameof(InputMapper.GetButton),
        nameof(InputMapper.GetButtonDown),
        nameof(InputMapper.GetButtonUp),
        nameof(InputMapper.GetButtonKeyMouse),
        nameof(InputMapper.GetButtonDownKeyMouse),
        nameof(InputMapper.GetButtonUpKeyMouse),
        nameof(InputMapper.GetButtonKeyMouseGamepad),
        nameof(InputMapper.GetButtonDownKeyMouseGamepad),
        nameof(InputMapper.GetButtonUpKeyMouseGamepad),
        "GetButtonPlayerBot",
        "GetButtonDownPlayerBot",
        "GetButtonUpPlayerBot"
    };

    public static bool Prepare()
    {
        return RoguePatchDiagnostics.InputMapperGameplayBlockPatchesEnabled &&
               RogueInputMapperPatchTargets.HasAny(BooleanMethods, typeof(bool));
    }

    public static IEnumerable<MethodBase> TargetMethods()
    {
        return RogueInputMapperPatchTargets.Find(BooleanMethods, typeof(bool));
    }

    /// <summary>
    /// Either flag alone blocks input; returning false skips the game's method, so every patched
    /// button query reads false while blocked.
    /// </summary>
    public static bool Prefix(ref bool __result)
    {
        if (!RogueInputBlocker.BlockGameplayInput && !RogueForbiddenAgitationRuntime.ShouldBlockLocalInput)
        {
            return true;
        }

        __result = false;
        return false;
    }
}

[HarmonyPatch]
public static class RogueInputMapperFloatPatches
{
    private static readonly string[] FloatMethods =
    {
        nameof(InputMapper.GetAxis),
        nameof(InputMapper.GetAxisKeyMouse),
        nameof(InputMapper.GetAxisKeyMouseGamepad),
        "GetAxisPlayerBot"
    };

    public static bool Prepare()
    {
        return RoguePatchDiagnostics.InputMapperGameplayBlockPatchesEnabled &&
               RogueInputMapperPatchTargets.HasAny(FloatMethods, typeof(float));
    }

    public static IEnumerable<MethodBase> TargetMethods()
    {
        return RogueInputMapperPatchTargets.Find(FloatMethods, typeof(float));
    }

    public static bool Prefix(ref float __result)
    {
        if (!RogueInputBlocker.BlockGameplayInput && !RogueForbiddenAgitationRuntime.ShouldBlockLocalInput)
        {
            return true;
        }

        // While blocked, every patched axis reads a neutral 0.
        __result = 0f;
        return false;
    }
}

[HarmonyPatch]
public static class RogueInputMapperVector2Patches
{
    private static readonly string[] Vector2Methods =
    {
        nameof(InputMapper.GetMouseLook),
        nameof(InputMapper.GetMouseLookRaw)
    };

    public static bool Prepare()
    {
        return RoguePatchDiagnostics.InputMapperGameplayBlockPatchesEnabled &&
               RogueInputMapperPatchTargets.HasAny(Vector2Methods, typeof(Vector2));
    }

    public static IEnumerable<MethodBase> TargetMethods()
    {
        return RogueInputMapperPatchTargets.Find(Vector2Methods, typeof(Vector2));
    }

    public static bool Prefix(ref Vector2 __result)
    {
        if (!RogueInputBlocker.BlockGameplayInput && !RogueForbiddenAgitationRuntime.ShouldBlockLocalInput)
        {
            return true;
        }

        // While blocked, mouse look reads Vector2.zero.
        __result = Vector2.zero;
        return false;
    }
}

/// <summary>
/// Shared reflection helper that resolves InputMapper by its type name at run time rather than
/// through a compile-time reference.
/// </summary>
public static class RogueInputMapperPatchTargets
{
    public static bool HasAny(string[] methodNames, Type returnType)
    {
        // Find is an iterator, so its body and its warning run only once HasAny starts
        // enumerating; if the type is missing, each of the three Prepare calls logs the warning.
        return Find(methodNames, returnType).Cast<MethodBase?>().FirstOrDefault() != null;
    }

    public static IEnumerable<MethodBase> Find(string[] methodNames, Type returnType)
    {
        var type = AccessTools.TypeByName("InputMapper");
        if (type == null)
        {
            RogueLogger.Warning("Could not find GTFO InputMapper type. KRP UI will not be able to block gameplay input.");
            yield break;
        }

        var methods = AccessTools.GetDeclaredMethods(type);
        // Results follow the order of the name list, then declaration order; overloads whose
        // return type differs are skipped.
        foreach (var methodName in methodNames)
        {
            foreach (var method in methods)
            {
                if (method.Name == methodName && method.ReturnType == returnType)
                {
                    yield return method;
                }
            }
        }
    }
}
