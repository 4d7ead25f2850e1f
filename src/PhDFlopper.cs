using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace CyleTia
{
    /// <summary>
    /// PhD Flopper (del COD: ser lanzado por los aires por una explosion no te hace dano) —
    /// con las minas: ni la explosion ni la caida.
    ///  - Explosion: se bloquea el dano cuando viene de Landmine.SpawnExplosion
    ///    (cancelando el resto de DamagePlayer) o la causa es Blast, y se cancela KillPlayer por blast.
    ///  - Caida: todo el dano por caida se reduce (PhDFallReduction %).
    /// Los prefijos llevan prioridad alta para correr antes que los de otros parches.
    /// </summary>
    static class PhDFlopper
    {
        /// <summary>
        /// Counts nested SpawnExplosion calls. Any damage or kill while it is above 0 counts as a
        /// blast, whatever cause is reported.
        /// </summary>
        static int explosionDepth;
        static PlayerControllerB Local => GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
        internal static bool Active => Perks.PhD != null && Perks.PhD.LocalHasPerk && Local != null && !Local.isPlayerDead;

        static bool IsBlast(CauseOfDeath cause) => explosionDepth > 0 || cause == CauseOfDeath.Blast;

        [HarmonyPatch(typeof(Landmine), "SpawnExplosion")]
        static class ExplosionPatch
        {
            static void Prefix() => explosionDepth++;
            /// <summary>
            /// A finalizer runs even if SpawnExplosion throws, so the counter cannot stay raised.
            /// The guard keeps it from going negative.
            /// </summary>
            [HarmonyFinalizer]
            static void Finalizer() { if (explosionDepth > 0) explosionDepth--; }
        }

        [HarmonyPatch(typeof(PlayerControllerB), "DamagePlayer")]
        static class DamagePatch
        {
            [HarmonyPrefix, HarmonyPriority(Priority.First)]
            static bool Prefix(PlayerControllerB __instance, ref int damageNumber, bool fallDamage, CauseOfDeath causeOfDeath)
            {
                // Only the local player's own damage is changed.
                if (__instance != Local || !Active || damageNumber <= 0) return true;
                if (IsBlast(causeOfDeath))
                {
                    Plugin.Log.LogInfo("[PhD Flopper] Explosion bloqueada (" + damageNumber + " de dano)");
                    damageNumber = 0;
                    // Returning false skips the original DamagePlayer. Priority.First puts this
                    // ahead of other prefixes.
                    return false;
                }
                if (fallDamage || causeOfDeath == CauseOfDeath.Gravity)
                {
                    int before = damageNumber;
                    // For example, 40 damage with a 75% reduction gives ceil(10) = 10. At 100% or
                    // more the damage becomes 0 and the call is skipped.
                    damageNumber = Mathf.Max(0, Mathf.CeilToInt(damageNumber * (1f - Perks.PhDFallReduction.Value / 100f)));
                    Plugin.Log.LogInfo("[PhD Flopper] Dano por caida " + before + " -> " + damageNumber);
                    if (damageNumber <= 0) return false;
                }
                return true;
            }
        }

        [HarmonyPatch(typeof(PlayerControllerB), "KillPlayer")]
        static class KillPatch
        {
            [HarmonyPrefix, HarmonyPriority(Priority.First)]
            static bool Prefix(PlayerControllerB __instance, CauseOfDeath causeOfDeath)
            {
                // KillPlayer by blast is blocked as well, so the perk still holds when death does
                // not come through DamagePlayer.
                if (__instance != Local || !Active || !IsBlast(causeOfDeath)) return true;
                Plugin.Log.LogInfo("[PhD Flopper] Muerte por explosion bloqueada");
                return false;
            }
        }
    }
}
