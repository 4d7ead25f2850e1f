using GameNetcodeStuff;
using UnityEngine;

namespace CyleTia;

// Stamin-Up: la barra de sprint se recarga mas rapido mientras el perk esta activo.
internal static class StaminUp
{
    private static bool lastActive;

    internal static bool Active(PlayerControllerB me) =>
        Perks.Stamin != null && Perks.Stamin.LocalHasPerk && me != null && !me.isPlayerDead;

    private static float lastSprint = -1f;

    internal static void Tick(PlayerControllerB me)
    {
        bool active = Active(me);

        // recarga extra: se suma un porcentaje de lo que la barra subio desde el cuadro anterior
        float sprint = me.sprintMeter;
        // A negative lastSprint means there is no previous frame yet. The bonus applies only while
        // the bar is rising and not full. Example: 0.50 to 0.52 at 50% adds 0.01, giving 0.53.
        if (active && lastSprint >= 0f && sprint > lastSprint && sprint < 1f)
        {
            float bonus = (sprint - lastSprint) * (Perks.StaminRegenPercent.Value / 100f);
            me.sprintMeter = Mathf.Min(1f, sprint + bonus);
        }
        // Stored after the bonus, so next frame's rise doesn't count the bonus again.
        lastSprint = me.sprintMeter;

        if (active != lastActive)
        {
            lastActive = active;
            Plugin.Log.LogInfo($"[Stamin-Up] {(active ? "Activo" : "Inactivo")}: velocidad x{1f + Perks.StaminSpeedPercent.Value / 100f:0.00} y sin freno en pendientes (base actual {me.movementSpeed:0.00})");
        }
    }

    internal static void Restore(PlayerControllerB me)
    {
        // Clearing lastSprint keeps the first frame after a restore from being read as a rise.
        lastActive = false;
        lastSprint = -1f;
    }
}
