/*
 * Drives the local player's perks once per frame: each Update finds the local player and runs
 * every perk's tick inside its own try/catch, so an exception is logged as a warning and the
 * remaining perks still run. It also records the base max health while Juggernog is absent,
 * applies Quick Revive regeneration on its own timer, and updates Speed Cola weights only when the
 * active flag flips. The static AnimatorChanged flag marks that the body animator speed must be
 * put back to 1; RestoreAnimator does that, and OnDestroy also resets Speed Cola weights,
 * Elemental Pop batteries and Stamin-Up state.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;

namespace CyleTia;

// Motor de corrida de Speed Cola y de los demas perks
internal class SpeedColaRunner : MonoBehaviour
{
    internal static bool AnimatorChanged;
    /// <summary>
    /// Last seen Speed Cola state, so UpdateWeights and the log run only on a transition and not on
    /// every frame.
    /// </summary>
    private bool lastActive;
    /// <summary>
    /// Seconds gathered toward the next Quick Revive heal; it only grows while the perk can heal.
    /// </summary>
    private float regenTimer;

    internal static void RestoreAnimator()
    {
        if (!AnimatorChanged) return;
        PlayerControllerB lp = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
        if (lp != null && lp.playerBodyAnimator != null) lp.playerBodyAnimator.speed = 1f;
        // The flag is cleared even when no local player exists, so later calls return at the early
        // exit.
        AnimatorChanged = false;
    }

    private void Update()
    {
        PlayerControllerB me = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
        if (me == null) return;

        // Each tick has its own try/catch, so one perk failing does not skip the perks after it.
        try { StaminUp.Tick(me); } catch (Exception e) { Plugin.Log.LogWarning("[Stamin-Up] " + e.Message); }
        try { PerkHUD.Tick(me); } catch (Exception e) { Plugin.Log.LogWarning("[HUD] " + e.Message); }

        // vida maxima base, registrada solo sin Juggernog
        if (!me.isPlayerDead && !Perks.Jug.LocalHasPerk && me.health > Perks.BaseMaxHealth) Perks.BaseMaxHealth = me.health;
        try { PerkSave.Tick(); } catch (Exception e) { Plugin.Log.LogWarning("[Guardado] " + e.Message); }
        try { QuickRegenTick(me); } catch (Exception e) { Plugin.Log.LogWarning("[Quick Revive] " + e.Message); }
        try { MuleKick.Tick(me); } catch (Exception e) { Plugin.Log.LogWarning("[Mule Kick] " + e.Message); }
        try { WispTea.Tick(me); } catch (Exception e) { Plugin.Log.LogWarning("[Wisp Tea] " + e.Message); }
        try { ElementalPop.Tick(me); } catch (Exception e) { Plugin.Log.LogWarning("[Elemental Pop] " + e.Message); }

        bool active = SpeedCola.Active;
        // For example, drinking Speed Cola turns active from false to true, weights are updated
        // once and the log shows the multiplier; on later frames nothing runs until it changes
        // again.
        if (active != lastActive)
        {
            lastActive = active;
            SpeedCola.UpdateWeights(me, active);
            Plugin.Log.LogInfo($"[Speed Cola] {(active ? "Activo" : "Inactivo")}: escalera x{(active ? SpeedCola.Mult : 1f):0.00}");
        }

        if (AnimatorChanged)
        {
            Shovel sh = me.currentlyHeldObjectServer as Shovel;
            ShotgunItem sg = me.currentlyHeldObjectServer as ShotgunItem;
            bool reeling = (sh != null && sh.reelingUp) || (sg != null && sg.isReloading);
            // The altered animator speed is kept only while Speed Cola is active and a shovel is
            // reeling up or a shotgun is reloading; otherwise it goes back to 1.
            if (!active || !reeling) RestoreAnimator();
        }
    }

    private void QuickRegenTick(PlayerControllerB me)
    {
        float interval = Perks.QuickRegenSeconds.Value;
        // Any disqualifying condition clears the timer, so time spent at full health or without
        // the perk is not banked toward a burst of heals.
        if (interval <= 0f || !Perks.Quick.LocalHasPerk || me.isPlayerDead || me.health >= Perks.MaxHealth)
        {
            regenTimer = 0f;
            return;
        }
        regenTimer += Time.deltaTime;
        if (regenTimer < interval) return;
        // Subtracting the interval keeps the overshoot: interval 2 with timer 2.1 leaves 0.1
        // toward the next heal.
        regenTimer -= interval;
        // The amount is at least 1 and capped at MaxHealth: health 95, amount 10, max 100 gives
        // 100.
        me.health = Mathf.Min(Perks.MaxHealth, me.health + Mathf.Max(1, Perks.QuickRegenAmount.Value));
        HUDManager.Instance?.UpdateHealthUI(me.health, false);
    }

    private void OnDestroy()
    {
        RestoreAnimator();
        SpeedCola.ResetWeights();
        ElementalPop.ResetBatteries();
        StaminUp.Restore(GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null);
    }
}
