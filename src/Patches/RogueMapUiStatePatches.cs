/*
 * Tracks whether the rogue map UI is open by patching the MainMenuGuiLayer methods whose names are
 * in the list below. TargetMethods resolves that type by name at runtime, and Prepare makes
 * Harmony skip the patch when the type or every listed method is missing. Prefix and Postfix both
 * call SafeUpdate, but every branch returns before the original runs, so RogueMapUiState changes
 * only after the original method returns. The method name picks the branch: toggle, force open,
 * force close, or a page change decided by the page argument.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using QualeTra.Core;
using QualeTra.UI;

namespace QualeTra.Patches
{
    [HarmonyPatch]
    public static class RogueMapUiStatePatches
    {
        /// <summary>
        /// Names are matched exactly; names the type does not declare are simply not patched.
        /// </summary>
        private static readonly string[] MapStateMethodNames =
        {
            "ToggleMap",
            "ExitMap",
            "ExitPage",
            "OpenMap",
            "CloseMap",
            "EnterMap",
            "ChangePage",
            "EnterMenu",
            "ShowPage",
            "HidePage",
            "OnChangePage",
            "OpenNextPageFrom"
        };

        public static bool Prepare()
        {
            return ResolveMainMenuGuiLayerType() != null &&
                   TargetMethods().Any();
        }

        public static IEnumerable<MethodBase> TargetMethods()
        {
            Type guiLayerType = ResolveMainMenuGuiLayerType();
            if (guiLayerType == null)
                yield break;

            // Only methods declared on the type itself are checked, and every overload with a
            // listed name is patched.
            foreach (MethodInfo method in AccessTools.GetDeclaredMethods(guiLayerType))
            {
                if (MapStateMethodNames.Contains(method.Name))
                    yield return method;
            }
        }

        /// <summary>
        /// Harmony injects the patched method and its argument array, so one handler can tell the
        /// targets apart by name.
        /// </summary>
        public static void Prefix(MethodBase __originalMethod, object[] __args)
        {
            SafeUpdate(__originalMethod, __args, true);
        }

        public static void Postfix(MethodBase __originalMethod, object[] __args)
        {
            SafeUpdate(__originalMethod, __args, false);
        }

        private static void SafeUpdate(
            MethodBase method,
            object[] args,
            bool beforeOriginal)
        {
            try
            {
                string methodName = method.Name;
                if (methodName == "ToggleMap")
                {
                    if (beforeOriginal)
                        return;

                    // Flips the stored flag rather than reading the game's state: closed becomes
                    // open, and a second toggle closes it again.
                    RogueMapUiState.SetMapOpen(!RogueMapUiState.IsMapOpen);
                    return;
                }

                if (methodName == "OpenMap" || methodName == "EnterMap")
                {
                    if (beforeOriginal)
                        return;

                    RogueMapUiState.SetMapOpen(true);
                    return;
                }

                if (methodName == "ExitMap" ||
                    methodName == "ExitPage" ||
                    methodName == "CloseMap")
                {
                    if (beforeOriginal)
                        return;

                    RogueMapUiState.SetMapOpen(false);
                    return;
                }

                if (methodName == "HidePage")
                {
                    // Closes the map only when the hidden page is a map page; hiding any other
                    // page leaves the flag as it is.
                    if (!TryReadPageArg(args, out object hiddenPage) ||
                        !IsMapPage(hiddenPage) ||
                        beforeOriginal)
                        return;

                    RogueMapUiState.SetMapOpen(false);
                    return;
                }

                if (methodName == "ChangePage" ||
                    methodName == "EnterMenu" ||
                    methodName == "ShowPage" ||
                    methodName == "OnChangePage" ||
                    methodName == "OpenNextPageFrom")
                {
                    // Calls whose arguments contain no page value leave the state untouched.
                    if (!TryReadPageArg(args, out object page))
                        return;

                    if (beforeOriginal)
                        return;

                    // The page shown decides the state, so switching from the map to any non-map
                    // page closes it.
                    RogueMapUiState.SetMapOpen(IsMapPage(page));
                }
            }
            catch (Exception ex)
            {
                // Catching here keeps a failure in this bookkeeping from escaping into the patched
                // game method.
                RogueLogger.Error("KRP map UI state patch failed.", ex);
            }
        }

        private static bool TryReadPageArg(
            object[] args,
            out object page)
        {
            // Returns the first non-null argument whose runtime type is named eCM_MenuPage or
            // whose text contains "CMP_"; later arguments are ignored.
            foreach (object arg in args)
            {
                if (arg == null)
                    continue;

                string typeName = arg.GetType().Name;
                string pageText = arg.ToString();
                if (typeName != "eCM_MenuPage" &&
                    !pageText.Contains("CMP_"))
                    continue;

                page = arg;
                return true;
            }

            page = null;
            return false;
        }

        private static bool IsMapPage(object page)
        {
            string pageText = page.ToString();
            // Any page text containing "MAP" counts as a map page, for example "CMP_MAP".
            return pageText.Contains("CMP_MAP") ||
                   pageText.Contains("MAP");
        }

        private static Type ResolveMainMenuGuiLayerType()
        {
            return AccessTools.TypeByName("MainMenuGuiLayer");
        }
    }
}
