/*
 * Keeps each player's bought perks in the host's save file as one bitmask per player key, and
 * gives them back when that player joins again. OnSessionStart resets the state, registers three
 * named message handlers and, on the host, loads the stored map. Tick must then run repeatedly: it
 * retries a Hello request until a restore is applied, and after that sends the local mask whenever
 * it changes. Only the host fills the saved map, from its own calls or from client messages whose
 * key matches the sending client's player, and it writes the map whenever the game saves. Every
 * message carries the same payload: a ulong key followed by an int mask.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace CyleTia
{
    /// <summary>
    /// Guarda los perks comprados en el archivo de la partida y los recupera al reconectar.
    /// - Cada jugador manda al host su conjunto de perks (mensaje SaveState) cada vez que cambia.
    /// - Al unirse, cada jugador pide sus perks al host (mensaje Hello) y el host responde (mensaje Restore).
    /// - Solo el host escribe en disco: se engancha el guardado del juego, así que se escribe
    ///   cada vez que se guarda la partida.
    /// </summary>
    static class PerkSave
    {
        const string MsgHello = "CyleTia.SaveHello";
        const string MsgState = "CyleTia.SaveState";
        const string MsgRestore = "CyleTia.SaveRestore";
        const string SaveKey = "CyleTia_PlayerPerks";

        /// <summary>
        /// Host-side map from player key to perk mask; clients never fill it, because they neither
        /// load nor handle state locally, and their message handlers drop input.
        /// </summary>
        static readonly Dictionary<ulong, int> saved = new Dictionary<ulong, int>();
        /// <summary>
        /// Set once by ApplyRestore; until then Tick only sends Hello requests, and after that it
        /// only syncs mask changes.
        /// </summary>
        static bool restored;
        /// <summary>
        /// Time.time at which the next Hello goes out; OnSessionStart puts it 3 seconds ahead, and
        /// each attempt pushes it 5 seconds further.
        /// </summary>
        static float helloTime;
        /// <summary>
        /// Starting at -1 makes the first Tick after a restore send the mask, even an empty mask of
        /// 0.
        /// </summary>
        static int lastSentMask = -1;

        static NetworkManager NM => NetworkManager.Singleton;
        static PlayerControllerB Local => GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;

        /// <summary>Clave estable del jugador: su id de Steam; si no, un hash de su nombre.</summary>
        static ulong MyKey() => KeyOf(Local);

        /// <summary>
        /// Uses the Steam id when it is non-zero, otherwise a 64-bit xor-multiply hash of the
        /// username with the low bit forced on, so a real player never gets 0; a null player gives
        /// 0, which the other methods treat as no player.
        /// </summary>
        static ulong KeyOf(PlayerControllerB player)
        {
            if (player == null) return 0;
            if (player.playerSteamId != 0) return player.playerSteamId;
            ulong h = 1469598103934665603UL;
            string n = player.playerUsername ?? "";
            for (int i = 0; i < n.Length; i++) { h ^= n[i]; h *= 1099511628211UL; }
            return h | 1; // siempre distinto de 0
        }

        /// <summary>La clave recibida corresponde al jugador de ese cliente.</summary>
        static bool KeyBelongsTo(ulong clientId, ulong key)
        {
            // Accepts the key only if a player script with the sender's client id yields exactly
            // that key, so a client can only read or overwrite its own entry.
            if (key == 0) return false;
            var round = StartOfRound.Instance;
            if (round == null || round.allPlayerScripts == null) return false;
            foreach (var p in round.allPlayerScripts)
                if (p != null && p.actualClientId == clientId && KeyOf(p) == key) return true;
            return false;
        }

        static int CurrentMask()
        {
            // One bit per perk at its Index: owning the perks with Index 0 and 2 gives 1 | 4 = 5.
            int m = 0;
            foreach (var p in Perks.All)
                if (p.LocalHasPerk) m |= 1 << p.Index;
            return m;
        }

        internal static void OnSessionStart()
        {
            // Reset per session so a new Hello and restore cycle runs; the first Hello waits 3
            // seconds after the start.
            restored = false;
            lastSentMask = -1;
            helloTime = Time.time + 3f;
            var msg = NM?.CustomMessagingManager;
            // Without a messaging manager no handlers are registered and the host does not load
            // the file.
            if (msg == null) return;
            msg.RegisterNamedMessageHandler(MsgHello, OnHello);
            msg.RegisterNamedMessageHandler(MsgState, OnState);
            msg.RegisterNamedMessageHandler(MsgRestore, OnRestore);
            // Only the host reads the save file; clients get their masks through Restore messages.
            if (NM.IsServer) Load();
        }

        internal static void Tick()
        {
            if (NM == null || Local == null) return;

            if (!restored)
            {
                // helloTime stays 0 until OnSessionStart sets it, so no Hello is sent before a
                // session has started.
                if (helloTime > 0 && Time.time >= helloTime)
                {
                    // Pushed forward before the key check, so a zero key also waits 5 seconds
                    // before the next attempt.
                    helloTime = Time.time + 5f; // reintentar hasta que llegue o quede resuelto
                    ulong key = MyKey();
                    if (key == 0) return;
                    // The host answers its own request directly, without a network message.
                    if (NM.IsServer)
                        HandleHello(NM.LocalClientId, key);
                    else
                        Send(MsgHello, NetworkManager.ServerClientId, key, 0);
                }
                return;
            }

            // After the restore only changes are sent: buying a second perk turns 1 into 3, and
            // one State update follows.
            int mask = CurrentMask();
            if (mask == lastSentMask) return;
            lastSentMask = mask;
            ulong id = MyKey();
            if (NM.IsServer)
                HandleState(id, mask);
            else
                Send(MsgState, NetworkManager.ServerClientId, id, mask);
        }

        // ---------- mensajes ----------

        static void OnHello(ulong sender, FastBufferReader r)
        {
            // Read in the order Send writes them; Hello ignores the int.
            r.ReadValueSafe(out ulong key);
            r.ReadValueSafe(out int _);
            // Ignored on clients and when the key belongs to another player.
            if (!NM.IsServer || !KeyBelongsTo(sender, key)) return;
            HandleHello(sender, key);
        }

        static void OnState(ulong sender, FastBufferReader r)
        {
            r.ReadValueSafe(out ulong key);
            r.ReadValueSafe(out int mask);
            if (!NM.IsServer || !KeyBelongsTo(sender, key)) return;
            HandleState(key, mask);
        }

        static void HandleHello(ulong clientId, ulong key)
        {
            // An unknown key leaves mask at 0, so a new player is still answered and ends up
            // restored with no perks.
            saved.TryGetValue(key, out int mask);
            Plugin.Log.LogInfo("[Guardado] Jugador " + key + " pide sus perks -> " + Describe(mask));
            // The host's own request is applied in place; any other client gets a Restore message
            // addressed to its client id.
            if (clientId == NM.LocalClientId) ApplyRestore(mask);
            else Send(MsgRestore, clientId, key, mask);
        }

        static void HandleState(ulong key, int mask)
        {
            if (key == 0) return;
            // Overwrites the earlier mask, so the entry always holds the latest state, including
            // perks that were lost.
            saved[key] = mask;
        }

        // ---------- archivo de la partida ----------

        static void Load()
        {
            saved.Clear();
            try
            {
                string file = GameNetworkManager.Instance.currentSaveFileName;
                // Stored as one string of key:mask pairs joined by semicolons, for example
                // "12345:5;678:1"; ES3 returns the given default when the key is absent.
                string data = ES3.Load(SaveKey, file, "");
                foreach (string entry in data.Split(';'))
                {
                    var parts = entry.Split(':');
                    // Entries that do not split into exactly two parseable numbers are skipped, so
                    // a partly damaged string still loads the rest.
                    if (parts.Length == 2 && ulong.TryParse(parts[0], out ulong key) && int.TryParse(parts[1], out int mask))
                        saved[key] = mask;
                }
                Plugin.Log.LogInfo("[Guardado] Perks cargados de " + file + ": " + saved.Count + " jugadores");
            }
            catch (Exception e) { Plugin.Log.LogWarning("[Guardado] No se pudieron cargar los perks: " + e.Message); }
        }

        internal static void Save()
        {
            // Clients return here, so only the host writes the file.
            if (NM == null || !NM.IsServer) return;
            try
            {
                string file = GameNetworkManager.Instance.currentSaveFileName;
                // Builds the same format that Load parses.
                string data = string.Join(";", from kv in saved select kv.Key + ":" + kv.Value);
                ES3.Save(SaveKey, data, file);
                Plugin.Log.LogInfo("[Guardado] Perks guardados en " + file + ": " + saved.Count + " jugadores");
            }
            catch (Exception e) { Plugin.Log.LogWarning("[Guardado] No se pudieron guardar los perks: " + e.Message); }
        }

        /// <summary>El juego escribe el archivo de la partida: el host guarda los perks a la vez.</summary>
        [HarmonyPatch(typeof(GameNetworkManager), "SaveGameValues")]
        static class SavePatch
        {
            /// <summary>
            /// Runs after every game save, so the perk data is written together with it.
            /// </summary>
            static void Postfix() => Save();
        }

        static void OnRestore(ulong sender, FastBufferReader r)
        {
            // The key is discarded; the mask always applies to the local player.
            r.ReadValueSafe(out ulong _);
            r.ReadValueSafe(out int mask);
            ApplyRestore(mask);
        }

        static void ApplyRestore(int mask)
        {
            // Only the first restore counts; later or duplicate Restore messages are ignored.
            if (restored) return;
            restored = true;
            var me = Local;
            // With no living local player nothing is granted, but restored stays true, and -1
            // makes the next Tick send the current mask.
            if (me == null || me.isPlayerDead) { lastSentMask = -1; return; }
            foreach (var p in Perks.All)
                if ((mask & (1 << p.Index)) != 0) p.LocalHasPerk = true;
            // Juggernog llegó después de que el juego diera la vida de esta sesión.
            if (Perks.Jug.LocalHasPerk && me.health < Perks.MaxHealth)
            {
                // Health is raised only when it is below Perks.MaxHealth, and the HUD is refreshed
                // to match.
                me.health = Perks.MaxHealth;
                HUDManager.Instance?.UpdateHealthUI(me.health, false);
            }
            // Aligns the last sent mask with what is now owned, so Tick does not send the restored
            // mask straight back.
            lastSentMask = CurrentMask();
            Plugin.Log.LogInfo("[Guardado] Perks recuperados: " + Describe(mask));
        }

        static string Describe(int mask)
        {
            var names = (from p in Perks.All where (mask & (1 << p.Index)) != 0 select p.Name).ToArray();
            return names.Length == 0 ? "ninguno" : string.Join(", ", names);
        }

        // ---------- red ----------

        static void Send(string msg, ulong target, ulong key, int mask)
        {
            // 16 bytes hold the payload: an 8-byte key and a 4-byte int.
            using (FastBufferWriter w = new FastBufferWriter(16, Unity.Collections.Allocator.Temp))
            {
                w.WriteValueSafe(in key);
                w.WriteValueSafe(in mask);
                NM.CustomMessagingManager.SendNamedMessage(msg, target, w);
            }
        }

        internal static void ClearAll()
        {
            // Host only: empties the map and writes the empty map to the file at once.
            if (NM == null || !NM.IsServer) return;
            saved.Clear();
            Save();
        }
    }
}
