/*
 * Wraps each PlayerControllerB.Update so that, for the local living player only, movementSpeed and
 * climbSpeed are multiplied and slopeIntensity is zeroed during the original method, then put
 * back. The prefix runs after other prefixes and the postfix before other postfixes, so the
 * changed values are seen mainly by the original Update body. Static fields carry the multipliers
 * and the saved slope from a call's prefix to its postfix.
 */
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace CyleTia
{
    // Scales the local player's movement for the duration of
    // PlayerControllerB.Update: Stamin-Up raises movement speed and flattens the
    // slope penalty, Speed Cola raises climb speed. The postfix restores the
    // original values.
    [HarmonyPatch(typeof(PlayerControllerB), "Update")]
    internal static class MovementScope
    {
        /// <summary>
        /// Shared between prefix and postfix; 1 means nothing was scaled on this call.
        /// </summary>
        private static float speedMult = 1f;
        private static float climbMult = 1f;
        private static float savedSlope;
        private static bool slopeSaved;

        [HarmonyPrefix]
        [HarmonyPriority(Priority.Last)]
        private static void Prefix(PlayerControllerB __instance)
        {
            // Reset on every call, so a non-local or dead player's Update leaves nothing for the
            // postfix to undo.
            speedMult = 1f;
            climbMult = 1f;
            slopeSaved = false;
            PlayerControllerB lp = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
            if (__instance != lp || lp == null || lp.isPlayerDead) { return; }
            // Stamin-Up
            if (StaminUp.Active(lp))
            {
                // A StaminSpeedPercent of 20 gives 1.2, so a movementSpeed of 5 reads 6 during
                // Update and is divided back to 5 afterwards.
                speedMult = 1f + Perks.StaminSpeedPercent.Value / 100f;
                lp.movementSpeed *= speedMult;
                savedSlope = lp.slopeIntensity;
                slopeSaved = true;
                lp.slopeIntensity = 0f;
            }
            // Speed Cola
            if (SpeedCola.Active)
            {
                climbMult = SpeedCola.Mult;
                lp.climbSpeed *= climbMult;
            }
        }

        [HarmonyPostfix]
        [HarmonyPriority(Priority.First)]
        private static void Postfix(PlayerControllerB __instance)
        {
            PlayerControllerB lp = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
            // Death is not checked here; if the prefix skipped scaling, the multipliers are 1 and
            // the steps below do nothing.
            if (__instance != lp || lp == null) { return; }
            if (speedMult != 1f)
            {
                lp.movementSpeed /= speedMult;
                speedMult = 1f;
            }
            if (climbMult != 1f)
            {
                lp.climbSpeed /= climbMult;
                climbMult = 1f;
            }
            if (slopeSaved)
            {
                // The saved slope is written back only if the value is still zero, so a new slope
                // that Update set during the call is kept.
                if (lp.slopeIntensity == 0f) { lp.slopeIntensity = savedSlope; }
                slopeSaved = false;
            }
        }
    }
}
