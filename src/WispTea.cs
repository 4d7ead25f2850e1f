/*
 * Each frame the local tick sends MsgState on a toggle, on an activity change or every 10 seconds
 * while active, and sends MsgAttack with a target's NetworkObjectId when the cooldown and scan
 * throttle allow. Every message goes through the host: the host handles it and relays it to the
 * other clients, while a client handles it at once and sends it to the server. The server checks
 * that the sender owns the player index before relaying. Handle draws or removes flames through
 * SetFlame and, for attacks, restarts that flame's cooldown, stuns the enemy through StunHelper
 * and flies the flame to it. Register must run once the NetworkManager exists and resets all
 * shared static state.
 */
using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;

namespace CyleTia;

// Wisp Tea: una llama acompana al jugador y, fuera del cooldown, aturde al enemigo hostil visible mas
// cercano dentro del radio. La tecla configurada prende o apaga su luz. Estado y ataques se sincronizan
// con mensajes con nombre de CustomMessaging, reenviados por el host.
internal static class WispTea
{
    /// <summary>
    /// Both messages share the four-field payload that Write writes and Read reads; fields a
    /// message does not use are sent as zero.
    /// </summary>
    private const string MsgState = "CyleTia.WispState"; // idx, state (0 apagado, 1 prendida, 2 prendida sin luz), cooldownRem
    private const string MsgAttack = "CyleTia.WispAttack"; // idx, networkObjectId

    private static bool lastLocalActive;
    /// <summary>
    /// Local light choice, flipped by the toggle key and sent as state 1 or 2.
    /// </summary>
    private static bool lightOn = true;
    private static Key toggleKey = Key.Digit5;
    /// <summary>
    /// Last config string parsed, so the key name is parsed again only when the setting changes.
    /// </summary>
    private static string parsedKeyName;
    /// <summary>
    /// Time.time at which the local flame may attack again.
    /// </summary>
    private static float localCooldownUntil;
    /// <summary>
    /// Throttles target searches to one every 0.3 seconds.
    /// </summary>
    private static float nextScan;
    /// <summary>
    /// Forces a state resend at least every 10 seconds while active.
    /// </summary>
    private static float rebroadcastAt;
    /// <summary>
    /// One flame per player, keyed by playerClientId, which also indexes allPlayerScripts.
    /// </summary>
    private static readonly Dictionary<int, WispFlame> flames = new();
    private static Mesh flameMesh;
    private static Material flameMat;

    // Enemigos neutrales hasta alcanzar cierto estado de comportamiento; los demas cuentan como hostiles.
    private static readonly Dictionary<string, int> NeutralAggroState = new()
    {
        ["HoarderBugAI"] = 2, ["NutcrackerEnemyAI"] = 2, ["ButlerEnemyAI"] = 2,
        ["BaboonBirdAI"] = 2, ["RedLocustBees"] = 2, ["PufferAI"] = 2, ["CaveDwellerAI"] = 1,
    };
    /// <summary>
    /// Compared against the runtime class name; these types are never targeted.
    /// </summary>
    private static readonly HashSet<string> NeverHostile = new() { "DocileLocustBeesAI", "DoublewingAI" };

    private static NetworkManager NM => NetworkManager.Singleton;
    private static PlayerControllerB Local => GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;

    internal static bool Active
    {
        get
        {
            PlayerControllerB me = Local;
            return Perks.Wisp != null && Perks.Wisp.LocalHasPerk && me != null && !me.isPlayerDead;
        }
    }

    internal static bool CooldownReady => Time.time >= localCooldownUntil;

    internal static void LoadAssets(Shader shader)
    {
        flameMesh = ModelLoader.LoadMesh("WispFlame.tsm");
        flameMat = ModelLoader.CreateMaterial("WispFlame", shader, new Color(0.55f, 0.8f, 1f) * 1.2f);
    }

    internal static void Register()
    {
        CustomMessagingManager cmm = NM?.CustomMessagingManager;
        if (cmm == null) return;
        cmm.RegisterNamedMessageHandler(MsgState, OnStateMsg);
        cmm.RegisterNamedMessageHandler(MsgAttack, OnAttackMsg);
        // Flames left from a previous session are destroyed, and timers return to zero, so the
        // first Tick sends state again.
        foreach (WispFlame fl in flames.Values) if (fl != null) UnityEngine.Object.Destroy(fl.gameObject);
        flames.Clear();
        lightOn = true;
        lastLocalActive = false;
        localCooldownUntil = 0f;
        nextScan = 0f;
        rebroadcastAt = 0f;
    }

    internal static void Tick(PlayerControllerB me)
    {
        if (me == null) return;
        int idx = (int)me.playerClientId;
        bool active = Active;
        // The key only counts while the perk is active.
        bool toggled = active && TogglePressed(me);
        if (toggled) lightOn = !lightOn;

        // For example, when the perk turns on, active differs from lastLocalActive, so state 1 or
        // 2 is sent and the next resend is scheduled 10 seconds later.
        if (toggled || active != lastLocalActive || (active && Time.time >= rebroadcastAt))
        {
            lastLocalActive = active;
            rebroadcastAt = Time.time + 10f;
            // Cooldown is sent as remaining seconds because Time.time differs on each machine; the
            // receiver adds it to its own clock.
            float cdRem = Mathf.Max(0f, localCooldownUntil - Time.time);
            // 0 means no flame, 1 a flame with light, 2 a flame without light.
            int state = !active ? 0 : lightOn ? 1 : 2;
            SetFlame(idx, state, cdRem);
            Send(MsgState, idx, state, cdRem, 0UL);
        }

        if (!active || !CooldownReady || Time.time < nextScan) return;
        nextScan = Time.time + 0.3f;
        EnemyAI target = FindTarget(me);
        if (target == null) return;
        // The cooldown starts when the attack is sent, before any peer has applied the stun.
        localCooldownUntil = Time.time + Perks.WispCooldown.Value;
        Plugin.Log.LogInfo($"[Wisp Tea] Ataca a {target.enemyType?.enemyName} ({target.GetType().Name}, estado {target.currentBehaviourStateIndex})");
        Send(MsgAttack, idx, 0, 0f, target.NetworkObjectId);
    }

    private static bool TogglePressed(PlayerControllerB me)
    {
        string name = Perks.WispToggleKey.Value;
        if (name != parsedKeyName)
        {
            parsedKeyName = name;
            string k = (name ?? "").Trim();
            // A bare digit like "5" becomes "Digit5" to match the Key enum name.
            if (k.Length == 1 && char.IsDigit(k[0])) k = "Digit" + k;
            if (!Enum.TryParse(k, true, out toggleKey)) { toggleKey = Key.None; Plugin.Log.LogWarning("[Wisp Tea] Tecla desconocida: " + name); }
        }
        Keyboard kb = Keyboard.current;
        if (kb == null || toggleKey == Key.None) return false;
        // Ignored while typing in chat, using the terminal or with the quick menu open.
        if (me.isTypingChat || me.inTerminalMenu || (me.quickMenuManager != null && me.quickMenuManager.isMenuOpen)) return false;
        // Any exception from the keyboard lookup counts as not pressed.
        try { return kb[toggleKey].wasPressedThisFrame; } catch { return false; }
    }

    private static EnemyAI FindTarget(PlayerControllerB me)
    {
        RoundManager rm = RoundManager.Instance;
        if (rm == null || rm.SpawnedEnemies == null) return null;
        // The line runs from 2 units above the player's feet to 1 unit above the enemy's position.
        Vector3 from = me.transform.position + Vector3.up * 2f;
        // best starts at the radius and shrinks to each accepted distance, so the loop ends with
        // the nearest hostile enemy inside the radius.
        float best = Perks.WispRadius.Value;
        EnemyAI pick = null;
        int mask = LayerMask.GetMask("Room");
        foreach (EnemyAI e in rm.SpawnedEnemies)
        {
            if (!IsHostile(e)) continue;
            Vector3 to = e.transform.position + Vector3.up * 1f;
            float d = Vector3.Distance(from, to);
            if (d > best) continue;
            // A hit on the Room layer means a wall blocks the view, so that enemy is skipped.
            if (Physics.Linecast(from, to, mask, QueryTriggerInteraction.Ignore)) continue;
            best = d;
            pick = e;
        }
        return pick;
    }

    internal static bool IsHostile(EnemyAI e)
    {
        // Enemies that cannot be stunned are never targeted.
        if (e == null || e.isEnemyDead || e.enemyType == null || !e.enemyType.canBeStunned) return false;
        string t = e.GetType().Name;
        if (NeverHostile.Contains(t)) return false;
        // HoarderBugAI: hostil si esta enojado con un jugador o persiguiendo.
        if (e is HoarderBugAI hb && (hb.angryAtPlayer != null || hb.inChase)) return true;
        // A NutcrackerEnemyAI in state 1 gives 1 >= 2, false, so it is not hostile; in state 2 it
        // is. Types not listed are hostile in any state.
        return !NeutralAggroState.TryGetValue(t, out int calm) || e.currentBehaviourStateIndex >= calm;
    }

    // --- Red: siempre reenvia por el host (relay si viene de un cliente) ---

    private static void Send(string msg, int idx, int a, float f, ulong id)
    {
        if (NM == null || NM.CustomMessagingManager == null) return;
        // The host handles the message and fans it out itself. A client handles it first and then
        // sends it to the server.
        if (NM.IsServer) { Relay(msg, idx, a, f, id, NM.LocalClientId); return; }
        Handle(msg, idx, a, f, id); // el viaje por la red no trae de vuelta al emisor
        Write(msg, NetworkManager.ServerClientId, idx, a, f, id);
    }

    private static void Write(string msg, ulong target, int idx, int a, float f, ulong id)
    {
        using FastBufferWriter w = new(32, Unity.Collections.Allocator.Temp, -1);
        // Write order must match the read order in Read: int, int, float, ulong.
        w.WriteValueSafe(in idx);
        w.WriteValueSafe(in a);
        w.WriteValueSafe(in f);
        w.WriteValueSafe(in id);
        // Reliable sequenced delivery keeps state and attack messages in order and not lost.
        NM.CustomMessagingManager.SendNamedMessage(msg, target, w, NetworkDelivery.ReliableFragmentedSequenced);
    }

    private static void Relay(string msg, int idx, int a, float f, ulong id, ulong from)
    {
        // The host applies the message itself, then sends it to every client except itself and the
        // one it came from.
        Handle(msg, idx, a, f, id);
        foreach (ulong cid in NM.ConnectedClientsIds)
            if (cid != NM.LocalClientId && cid != from) Write(msg, cid, idx, a, f, id);
    }

    private static void OnStateMsg(ulong sender, FastBufferReader r) => Read(MsgState, sender, r);
    private static void OnAttackMsg(ulong sender, FastBufferReader r) => Read(MsgAttack, sender, r);

    private static void Read(string msg, ulong sender, FastBufferReader r)
    {
        // Reads in the same order Write wrote.
        r.ReadValueSafe(out int idx);
        r.ReadValueSafe(out int a);
        r.ReadValueSafe(out float f);
        r.ReadValueSafe(out ulong id);
        if (NM.IsServer)
        {
            // Drops messages whose player index does not belong to the sending client.
            if (!SentByOwner(idx, sender)) return;
            // An attack is relayed only when the host holds a live flame for that player, meaning
            // an active state was reported first.
            if (msg == MsgAttack && (!flames.TryGetValue(idx, out WispFlame fl) || fl == null)) return;
            Relay(msg, idx, a, f, id, sender);
        }
        else Handle(msg, idx, a, f, id);
    }

    private static bool SentByOwner(int idx, ulong sender)
    {
        StartOfRound sor = StartOfRound.Instance;
        if (sor == null || idx < 0 || idx >= sor.allPlayerScripts.Length) return false;
        PlayerControllerB p = sor.allPlayerScripts[idx];
        return p != null && p.actualClientId == sender;
    }

    private static void Handle(string msg, int idx, int a, float f, ulong id)
    {
        if (msg == MsgState)
        {
            // The local player's own state is skipped here because Tick already applied it before
            // sending.
            if (Local == null || idx != (int)Local.playerClientId) SetFlame(idx, a, f);
            return;
        }
        // The flame's cooldown is reset on this machine's clock even if the enemy cannot be
        // resolved below.
        if (flames.TryGetValue(idx, out WispFlame fl) && fl != null) fl.cooldownUntil = Time.time + Perks.WispCooldown.Value;
        // The enemy is found from its NetworkObjectId, which is the same on every peer.
        if (NM.SpawnManager == null || !NM.SpawnManager.SpawnedObjects.TryGetValue(id, out NetworkObject no) || no == null) return;
        EnemyAI enemy = no.GetComponent<EnemyAI>();
        if (enemy == null || enemy.isEnemyDead) return;
        StartOfRound sor = StartOfRound.Instance;
        PlayerControllerB owner = sor != null && idx >= 0 && idx < sor.allPlayerScripts.Length ? sor.allPlayerScripts[idx] : null;
        StunHelper.Stun(enemy, Perks.WispStunSeconds.Value, owner, "Wisp Tea");
        if (fl != null) fl.FlyTo(enemy.transform);
        // The zap sound from Elemental Pop plays only if that clip is loaded.
        if (ElementalPop.ZapSfx != null) AudioSource.PlayClipAtPoint(ElementalPop.ZapSfx, enemy.transform.position + Vector3.up, 0.9f);
    }

    private static void SetFlame(int idx, int state, float cooldownRemaining)
    {
        bool on = state != 0;
        StartOfRound sor = StartOfRound.Instance;
        if (sor == null || idx < 0 || idx >= sor.allPlayerScripts.Length) return;
        flames.TryGetValue(idx, out WispFlame f);
        if (!on)
        {
            if (f != null) UnityEngine.Object.Destroy(f.gameObject);
            flames.Remove(idx);
            return;
        }
        if (f == null)
        {
            // A flame is created the first time a non-zero state arrives for that player.
            f = new GameObject("LorvavioWispFlame_" + idx).AddComponent<WispFlame>();
            f.Init(sor.allPlayerScripts[idx], flameMesh, flameMat);
            flames[idx] = f;
        }
        // Converts the remaining seconds back into this machine's Time.time.
        f.cooldownUntil = Time.time + cooldownRemaining;
        f.lightOn = state != 2;
    }
}
