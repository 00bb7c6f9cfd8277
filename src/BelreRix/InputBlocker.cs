/*
 * Harmony patches that keep the local player's input from reaching the game while the snapshot
 * viewer is open, checking SnapshotViewer flags on every call. The attack, block, crouch and dodge
 * flags passed to Player.SetControls are cleared, and mouse look is skipped. Mouse delta and
 * scroll wheel results are zeroed, and the in-game menu's Update and Show are skipped while menu
 * suppression is on. Reflected patches use Prepare to skip patching when no matching method
 * exists, and TargetMethod repeats the same lookup so both agree.
 */
using System;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace BelreRix
{
    // Local input lock while the snapshot viewer is open.
    // Reflection + Prepare()/TargetMethod() avoids hard references to signatures that
    // may differ by Valheim version.

    internal static class InputBlocker
    {
        /// <summary>
        /// Returns the first non-abstract method of any visibility, static or instance, whose name
        /// matches and which passes the predicate, or null when none does, which makes the caller's
        /// Prepare return false.
        /// </summary>
        private static MethodInfo FindMethod(Type type, string name, Func<MethodInfo, bool> predicate)
        {
            return type.GetMethods(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)
                .FirstOrDefault(m => m.Name == name && !m.IsAbstract && predicate(m));
        }

        [HarmonyPatch(typeof(Player), "SetControls")]
        private static class Player_SetControls_BlockActions
        {
            private static void Prefix(
                Player __instance,
                ref bool attack,
                ref bool attackHold,
                ref bool secondaryAttack,
                ref bool secondaryAttackHold,
                ref bool block,
                ref bool blockHold,
                ref bool crouch,
                ref bool dodge)
            {
                // Other players' controls pass through unchanged. This gate uses
                // ShouldBlockPlayerActions, while the look and mouse patches use IsOpen.
                if (__instance != Player.m_localPlayer || !SnapshotViewer.ShouldBlockPlayerActions)
                    return;

                // Because these are ref parameters, the original SetControls receives false for
                // them, and parameters not listed here, such as movement, keep their values.
                attack = attackHold = false;
                secondaryAttack = secondaryAttackHold = false;
                block = blockHold = false;
                crouch = dodge = false;
            }
        }

        // The argument order/type of Player.SetMouseLook can vary across versions.
        // A prefix with an object-typed __instance avoids compile-time dependence on that overload.
        [HarmonyPatch]
        private static class Player_SetMouseLook_Freeze
        {
            private static bool Prepare()
            {
                return FindMethod(typeof(Player), "SetMouseLook", _ => true) != null;
            }

            private static MethodBase TargetMethod()
            {
                return FindMethod(typeof(Player), "SetMouseLook", _ => true);
            }

            private static bool Prefix(object __instance)
            {
                // Returning false skips the original, so look is frozen only while the viewer is
                // open and the call is on the local player.
                return !SnapshotViewer.IsOpen || !object.ReferenceEquals(__instance, Player.m_localPlayer);
            }
        }

        // Zero the mouse delta so the camera does not turn while the viewer is open.
        [HarmonyPatch]
        private static class ZInput_GetMouseDelta_Zero
        {
            private static bool Prepare()
            {
                // Only a Vector2-returning overload can bind to the Postfix's ref Vector2
                // __result.
                return FindMethod(typeof(ZInput), "GetMouseDelta", m => m.ReturnType == typeof(Vector2)) != null;
            }

            private static MethodBase TargetMethod()
            {
                return FindMethod(typeof(ZInput), "GetMouseDelta", m => m.ReturnType == typeof(Vector2));
            }

            private static void Postfix(ref Vector2 __result)
            {
                // The original still runs; callers only see a zero delta.
                if (SnapshotViewer.IsOpen)
                    __result = Vector2.zero;
            }
        }

        /// <summary>
        /// This patch is targeted by attribute alone, so the target's return type must be float to
        /// match __result.
        /// </summary>
        [HarmonyPatch(typeof(ZInput), "GetMouseScrollWheel")]
        private static class ZInput_GetMouseScrollWheel_Zero
        {
            private static void Postfix(ref float __result)
            {
                if (SnapshotViewer.IsOpen)
                    __result = 0f;
            }
        }

        [HarmonyPatch]
        private static class Menu_Update_SuppressWhileMapOpen
        {
            private static bool Prepare()
            {
                return FindMethod(typeof(Menu), "Update", m => m.GetParameters().Length == 0) != null;
            }

            private static MethodBase TargetMethod()
            {
                return FindMethod(typeof(Menu), "Update", m => m.GetParameters().Length == 0);
            }

            private static bool Prefix()
            {
                // Returning false skips Menu.Update entirely while ShouldSuppressGameMenu is true.
                return !SnapshotViewer.ShouldSuppressGameMenu;
            }
        }

        [HarmonyPatch]
        private static class Menu_Show_SuppressWhileMapOpen
        {
            private static bool Prepare()
            {
                return FindMethod(typeof(Menu), "Show", m => m.GetParameters().Length == 0) != null;
            }

            private static MethodBase TargetMethod()
            {
                return FindMethod(typeof(Menu), "Show", m => m.GetParameters().Length == 0);
            }

            private static bool Prefix()
            {
                // Skips Show, so this call does not display the menu while suppression holds.
                return !SnapshotViewer.ShouldSuppressGameMenu;
            }
        }
    }
}
