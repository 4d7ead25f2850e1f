/*
 * Stuns an enemy and logs how long the stun really lasted. Stun skips null or dead enemies,
 * optionally divides the requested seconds by the enemy type's stunTimeMultiplier, then starts
 * Measure as a coroutine on the SpeedColaRunner attached to StartOfRound. Measure polls
 * stunNormalizedTimer until it reaches zero, the enemy dies or 60 seconds pass, and then logs the
 * result.
 */
using System.Collections;
using GameNetcodeStuff;
using UnityEngine;

namespace CyleTia;

// Aturde a un enemigo; opcionalmente compensa su resistencia (stunTimeMultiplier) y registra cuanto duro.
internal static class StunHelper
{
    internal static void Stun(EnemyAI e, float seconds, PlayerControllerB who, string source)
    {
        if (e == null || e.isEnemyDead) return;
        // Multipliers at or below 0.05 count as 1, so a near-zero value cannot blow up the
        // division. With seconds 3 and mult 0.5, compensation gives 6 seconds.
        float mult = e.enemyType != null && e.enemyType.stunTimeMultiplier > 0.05f ? e.enemyType.stunTimeMultiplier : 1f;
        float applied = Perks.StunIgnoreResistance.Value ? seconds / mult : seconds;
        e.SetEnemyStunned(true, applied, who);

        SpeedColaRunner runner = StartOfRound.Instance != null ? StartOfRound.Instance.GetComponent<SpeedColaRunner>() : null;
        // Without a runner the stun still applies; only the measurement is skipped.
        if (runner != null) runner.StartCoroutine(Measure(e, seconds, mult, source));
    }

    private static IEnumerator Measure(EnemyAI e, float seconds, float mult, string source)
    {
        // Polling starts on the frame after the stun was applied.
        yield return null;
        float t0 = Time.time;
        while (e != null && !e.isEnemyDead && e.stunNormalizedTimer > 0f && Time.time - t0 < 60f) yield return null;
        string name = e != null && e.enemyType != null ? e.enemyType.enemyName : "?";
        Plugin.Log.LogInfo($"[{source}] Aturdimiento en {name}: duro {Time.time - t0:0.0} s (configurado {seconds:0.0} s, resistencia del enemigo x{mult:0.00}, compensado={Perks.StunIgnoreResistance.Value})");
    }
}
