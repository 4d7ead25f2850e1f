/*
 * Adds buyable perk machines to the ship and runs the buying process over Netcode named messages.
 * Each PerkMachine registers itself by perk index when it starts, creates its lights and two sound
 * sources, and passes interactions to PerkNet.LocalTryBuy. PerkNet sends the request to the host.
 * The host checks the player, terminal, cap, daily limit and credits, replies to the buyer with a
 * result code, and on success broadcasts an effect message so machines play the buy sound and
 * other clients show the buyer drinking. Harmony patches on StartOfRound reset state and register
 * handlers each session, clear daily limits on revive, remove perks on death, and let Juggernog
 * health above 100 absorb hits.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using GameNetcodeStuff;
using HarmonyLib;
using LethalLib.Modules;
using Unity.Netcode;
using Unity.Netcode.Components;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.Rendering.HighDefinition;

namespace CyleTia
{
    /// <summary>
    /// Component on a placed machine. perkIndex picks its PerkDef in Start, and the three local
    /// vectors place the sign light, the base light and the audio object relative to the machine.
    /// </summary>
    public class PerkMachine : MonoBehaviour
    {
        /// <summary>
        /// Maps a perk index to its live machine so network handlers know where to play sounds.
        /// Only one machine per index is kept, and the most recent Start or re-enable overwrites
        /// the entry.
        /// </summary>
        internal static readonly Dictionary<int, PerkMachine> Current = new Dictionary<int, PerkMachine>();

        public int perkIndex;
        public InteractTrigger trigger;

        public Vector3 signLightLocal;
        public Vector3 baseLightLocal;
        public Vector3 audioLocal;

        /// <summary>
        /// Stays null until Start runs, and Update returns early until then.
        /// </summary>
        PerkDef perk;
        AudioSource jingleSource, buySource;
        /// <summary>
        /// Counts seconds on the server only, toward the next periodic jingle.
        /// </summary>
        float jingleTimer;
        /// <summary>
        /// Starts true so the first switch to a blocked placement gets logged.
        /// </summary>
        bool lastCanConfirm = true;

        void Awake()
        {
            // The true argument includes inactive children, so every object under the machine ends
            // up with HideFlags.None whatever the prefab had.
            foreach (var t in GetComponentsInChildren<Transform>(true))
                t.gameObject.hideFlags = HideFlags.None;
        }

        void Start()
        {
            perk = Perks.Get(perkIndex);
            Current[perkIndex] = this;

            if (trigger != null)
            {
                // Clears listeners added at runtime before OnInteract is attached.
                trigger.onInteract.RemoveAllListeners();
                trigger.onInteract.AddListener(OnInteract);
            }

            // MakeLight returns when intensity is 0 or less, so setting a config intensity to 0
            // removes that light.
            MakeLight("PerkLuzLogo", signLightLocal, perk.SignLight.Value, perk.SignRange.Value);
            MakeLight("PerkLuzBase", baseLightLocal, perk.BaseLight.Value, perk.BaseRange.Value);

            var aGo = new GameObject("PerkAudio");
            aGo.transform.SetParent(transform, false);
            aGo.transform.localPosition = audioLocal;
            // The jingle and buy sounds use separate sources on one child object, so PlayBuy can
            // cut the jingle and PlayJingle can hold back while the buy sound plays.
            jingleSource = MakeSource(aGo, Plugin.VolumenCancion.Value);
            buySource = MakeSource(aGo, Plugin.VolumenCompra.Value);

            // Puesta reciente, no carga de guardado
            bool placed = Time.time - PerkNet.SessionStartTime > 10f;
            jingleTimer = 0f;
            // Example: the session started at t=50 and the machine starts at t=65, so 15 > 10
            // counts as freshly placed and the jingle plays if JingleOnBuy is on.
            if (placed && perk.JingleOnBuy.Value) PlayJingle();

            Plugin.Log.LogInfo($"[CyleTia] Maquina {perk.Name} aparecio en {transform.position} (recien comprada={placed})");
        }

        void OnEnable()
        {
            // The first OnEnable runs before Start while perk is still null, so this line only
            // registers again after a later re-enable.
            if (perk != null) Current[perkIndex] = this;
        }

        void OnDestroy()
        {
            // Removes the entry only if it still points at this instance, so destroying an older
            // duplicate does not unregister a newer machine for the same perk.
            if (Current.TryGetValue(perkIndex, out var cur) && cur == this) Current.Remove(perkIndex);
        }

        void MakeLight(string name, Vector3 local, float intensity, float range)
        {
            if (intensity <= 0f) return;
            try
            {
                var lg = new GameObject(name);
                lg.transform.SetParent(transform, false);
                lg.transform.localPosition = local;
                // The light takes the perk's GlowColor, and the configured intensity and range are
                // applied to the HDRP point light.
                var hd = lg.AddHDLight(HDLightTypeAndShape.Point);
                hd.SetColor(perk.GlowColor);
                hd.SetIntensity(intensity);
                hd.SetRange(range);
                var unityLight = lg.GetComponent<Light>();
                // Shadows on the plain Light component are turned off. Any failure is logged as a
                // warning and the machine works without that light.
                if (unityLight != null) unityLight.shadows = LightShadows.None;
            }
            catch (Exception e) { Plugin.Log.LogWarning("[CyleTia] No se pudo crear la luz " + name + ": " + e.Message); }
        }

        AudioSource MakeSource(GameObject go, float volume)
        {
            var src = go.AddComponent<AudioSource>();
            src.playOnAwake = false;
            // Fully 3D with linear rolloff: full volume within 2 units, fading to silent at the
            // configured DistanciaSonido.
            src.spatialBlend = 1f; // 3D
            src.rolloffMode = AudioRolloffMode.Linear;
            src.minDistance = 2f;
            src.maxDistance = Plugin.DistanciaSonido.Value;
            src.dopplerLevel = 0f;
            src.volume = volume;
            try
            {
                // Uses the ship's 3D audio mixer group when it exists. Any error is ignored and
                // the source keeps Unity's default output.
                var ship = StartOfRound.Instance != null ? StartOfRound.Instance.ship3DAudio : null;
                if (ship != null) src.outputAudioMixerGroup = ship.outputAudioMixerGroup;
            }
            catch { }
            return src;
        }

        void Update()
        {
            // Once StartOfRound.Instance is gone, the machine destroys its own object.
            if (StartOfRound.Instance == null) { Destroy(gameObject); return; }
            if (perk == null) return;
            UpdateHoverTip();
            // Diagnostic errors are swallowed so logging can never stop the jingle timer below.
            try { BuildDiagnostics(); } catch { }

            var nm = NetworkManager.Singleton;
            // Only the server advances the timer and broadcasts the jingle, so every client plays
            // it when the message arrives. Example: with interval 60, the timer passes 60, resets
            // to 0, and one broadcast goes out. An interval of 0 or less disables it.
            if (nm == null || !nm.IsServer) return;
            jingleTimer += Time.deltaTime;
            float interval = perk.JingleInterval.Value;
            if (interval > 0f && jingleTimer >= interval)
            {
                jingleTimer = 0f;
                PerkNet.ServerPlayJingle(perk);
            }
        }

        void UpdateHoverTip()
        {
            if (trigger == null) return;
            var me = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
            // Non-null means the local player is holding a cap that matches this perk.
            bool hasCap = PerkCaps.HeldCap(me, perk) != null;
            string tip;
            // Order matters: owned perk first, then a held cap (unless drinking), then the daily
            // limit. A cap therefore outranks the daily limit, which matches LocalTryBuy. While
            // drinking the tip is blank.
            if (perk.LocalHasPerk)
                tip = L.T("Ya tienes " + perk.Name, "You already have " + perk.Name);
            else if (hasCap && !PerkNet.Drinking)
                tip = L.T("Canjear chapa de " + perk.Name + " : [E]", "Redeem " + perk.Name + " cap : [E]");
            else if (perk.LocalBoughtToday)
                tip = L.T("Limite diario alcanzado", "Daily limit reached");
            else if (PerkNet.Drinking)
                tip = "";
            else
                tip = L.T(
                    $"Comprar {perk.Name} (${perk.DrinkPrice.Value}) : [E]",
                    $"Buy {perk.Name} (${perk.DrinkPrice.Value}) : [E]");
            // Assigns only when the text changed.
            if (trigger.hoverTip != tip) trigger.hoverTip = tip;
        }

        // Mientras construyes, si el chequeo de colision rechaza la posicion lo
        // registramos: nombre del objeto + capa con la que choca el fantasma.
        void BuildDiagnostics()
        {
            // Runs only while build mode is moving this machine, meaning the object being placed
            // is this transform or one of its children.
            var buildMode = ShipBuildModeManager.Instance;
            if (buildMode == null || !buildMode.InBuildMode || buildMode.placingObject == null) return;
            if (!buildMode.placingObject.transform.IsChildOf(transform)) return;
            // Logs only when CanConfirmPosition changes. It writes one entry each time placement
            // becomes blocked, and nothing while it stays blocked or turns valid.
            if (buildMode.CanConfirmPosition == lastCanConfirm) return;
            lastCanConfirm = buildMode.CanConfirmPosition;
            if (buildMode.CanConfirmPosition) return;

            var clashes = new List<string>();
            if (buildMode.ghostObject != null && buildMode.currentCollider != null)
            {
                // The box overlap uses the ghost's position and rotation with the placement mask.
                // Trigger colliders are ignored, so only solid hits are listed with their layer
                // names.
                var half = buildMode.currentCollider.size * 0.5f * 0.57f;
                foreach (var col in Physics.OverlapBox(buildMode.ghostObject.position, half,
                             Quaternion.Euler(buildMode.ghostObject.eulerAngles), buildMode.placementMaskAndBlockers,
                             QueryTriggerInteraction.Ignore))
                    clashes.Add(col.name + "(" + LayerMask.LayerToName(col.gameObject.layer) + ")");
            }
            Plugin.Log.LogInfo($"[{perk.Name}] Construccion bloqueada: fantasma={buildMode.ghostObject?.position} choca con: {string.Join(", ", clashes)}");
        }

        void OnInteract(PlayerControllerB player)
        {
            // Interactions by anyone but the local player are ignored, so each client only ever
            // buys for itself.
            if (player == null || player != GameNetworkManager.Instance.localPlayerController) return;
            PerkNet.LocalTryBuy(perk);
        }

        internal void PlayJingle()
        {
            // The jingle never interrupts a playing buy sound. Otherwise it restarts from the
            // beginning.
            if (perk.Jingle == null || jingleSource == null) return;
            if (buySource != null && buySource.isPlaying) return;
            jingleSource.Stop();
            jingleSource.clip = perk.Jingle;
            jingleSource.Play();
        }

        internal void PlayBuy()
        {
            if (perk.Buy == null || buySource == null) return;
            // The buy sound takes priority and cuts off any playing jingle.
            if (jingleSource != null && jingleSource.isPlaying) jingleSource.Stop();
            buySource.clip = perk.Buy;
            buySource.Play();
        }
    }

    // ================= Red (compra) + efectos =================
    internal static class PerkNet
    {
        /// <summary>
        /// Every message carries two ints written by Send: the perk index, then a cap flag, result
        /// code, player index or 0, depending on the message.
        /// </summary>
        const string MsgBuy = "CyleTia.PerkBuy";           // pide compra
        const string MsgResult = "CyleTia.PerkResult";     // resultado al comprador
        const string MsgFx = "CyleTia.PerkFx";             // jingle + bebida a todos
        const string MsgJingle = "CyleTia.PerkJingle";     // solo jingle

        static NetworkManager NM => NetworkManager.Singleton;
        static PlayerControllerB Local => GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
        /// <summary>
        /// Set when a successful result starts the local drink. It blocks new requests and blanks
        /// the hover tip.
        /// </summary>
        internal static bool Drinking;
        /// <summary>
        /// Set in StartOfRound.Start and compared in PerkMachine.Start to tell saved machines from
        /// newly placed ones.
        /// </summary>
        internal static float SessionStartTime; // arranque de la carga: distingue puesta reciente
        /// <summary>
        /// Time.time deadline that throttles requests. A request blocks new ones for 3 seconds, or
        /// until any result resets it to 0.
        /// </summary>
        static float pendingUntil;

        internal static void Register()
        {
            // Needs a running NetworkManager. Without one it warns and returns without registering
            // any handler.
            var mm = NM?.CustomMessagingManager;
            if (mm == null) { Plugin.Log.LogWarning("[CyleTia] CustomMessagingManager no disponible"); return; }
            mm.RegisterNamedMessageHandler(MsgBuy, OnBuyMsg);
            mm.RegisterNamedMessageHandler(MsgResult, OnResultMsg);
            mm.RegisterNamedMessageHandler(MsgFx, OnFxMsg);
            mm.RegisterNamedMessageHandler(MsgJingle, OnJingleMsg);
        }

        /// <summary>
        /// Clears both the local flags and the host's per-client daily lists for every perk.
        /// </summary>
        internal static void ResetAll()
        {
            Drinking = false;
            pendingUntil = 0f;
            foreach (var p in Perks.All)
            {
                p.LocalHasPerk = false;
                p.LocalBoughtToday = false;
                p.ServerBoughtToday.Clear();
            }
        }

        static void Send(string msg, ulong target, int a, int b)
        {
            // Eight bytes fit exactly the two 4-byte ints. The using block disposes the temporary
            // buffer after sending.
            using (var w = new FastBufferWriter(8, Unity.Collections.Allocator.Temp))
            {
                w.WriteValueSafe(a);
                w.WriteValueSafe(b);
                NM.CustomMessagingManager.SendNamedMessage(msg, target, w, NetworkDelivery.Reliable);
            }
        }

        // ---------- CLIENTE: pedir compra ----------
        internal static void LocalTryBuy(PerkDef perk)
        {
            var me = Local;
            // A dead player or one already drinking gets no tip and no request.
            if (me == null || me.isPlayerDead || Drinking) return;
            if (perk.LocalHasPerk)
            {
                Tip(perk.Name, L.T("Ya tienes el efecto activo.", "You already have this perk."));
                return;
            }
            bool useCap = PerkCaps.HeldCap(me, perk) != null;
            // Holding a matching cap skips the local daily-limit check. The host also skips its
            // limit and credit checks for cap redemptions.
            if (!useCap && perk.LocalBoughtToday)
            {
                Tip(perk.Name, L.T("Solo 1 botella por dia.", "Only 1 drink per day."));
                return;
            }
            // Example: a press at t=100 sets the deadline to 103, so a second press at t=101 is
            // ignored unless a result arrived in between.
            if (Time.time < pendingUntil) return;
            pendingUntil = Time.time + 3f;
            Plugin.Log.LogInfo($"[{perk.Name}] Pidiendo {(useCap ? "canje de chapa" : "compra")} al host");

            // The host handles its own request directly with its client id. Clients send to the
            // server with the perk index and a cap flag of 1 or 0.
            if (NM.IsServer) ServerHandleBuy(NM.LocalClientId, perk, useCap);
            else Send(MsgBuy, NetworkManager.ServerClientId, perk.Index, useCap ? 1 : 0);
        }

        static void OnResultMsg(ulong sender, FastBufferReader r)
        {
            // Reads in the same order Send wrote. An unknown perk index is ignored, and the
            // throttle then runs out after 3 seconds.
            r.ReadValueSafe(out int perkIdx);
            r.ReadValueSafe(out int code);
            var perk = Perks.Get(perkIdx);
            if (perk != null) HandleResult(perk, code);
        }

        static void HandleResult(PerkDef perk, int code)
        {
            // Any result clears the throttle, even a failure.
            pendingUntil = 0f;
            Plugin.Log.LogInfo($"[{perk.Name}] Resultado de compra: {code}");
            // Codes: 0 is a paid purchase, 1 is too few credits, 2 is already bought today, 10 is
            // a redeemed cap. The host also sends 3, which falls to the generic failure.
            switch (code)
            {
                case 0: break; // OK
                case 1: Tip(perk.Name, L.T($"No hay creditos suficientes (${perk.DrinkPrice.Value}).", $"Not enough credits (${perk.DrinkPrice.Value}).")); return;
                // Code 2 marks the perk bought locally too, so the hover tip and later presses
                // agree with the host.
                case 2: perk.LocalBoughtToday = true; Tip(perk.Name, L.T("Solo 1 botella por dia.", "Only 1 drink per day.")); return;
                case 10: break; // canje de chapa
                default: Tip(perk.Name, L.T("No se pudo comprar.", "Purchase failed.")); return;
            }
            var me = Local;
            // Only a paid purchase uses up the daily limit. A cap redemption destroys the cap if
            // it is still in the current slot.
            if (code == 0) perk.LocalBoughtToday = true;
            else
            {
                // canje: destruir la chapa de la mano
                if (PerkCaps.HeldCap(me, perk) != null) me.DestroyItemInSlotAndSync(me.currentItemSlot);
                Tip(perk.Name, L.T("Chapa canjeada: bebida gratis.", "Cap redeemed: free drink."));
            }
            // Starts the local drink and sets Drinking, which blocks further requests.
            if (me != null && !me.isPlayerDead)
            {
                Drinking = true;
                BottleDrink.Begin(me, local: true, perk: perk);
            }
        }

        // ---------- Aplicar efecto ----------
        internal static void LocalApplyPerk(PerkDef perk)
        {
            var me = Local;
            if (me == null || me.isPlayerDead) return;
            // Marks the perk owned before the kind-specific effects and tips.
            perk.LocalHasPerk = true;
            if (perk.Kind == PerkKind.Juggernog)
            {
                // Health is raised to at least Perks.MaxHealth and never lowered, and any
                // critical-injury state is cleared.
                me.health = Mathf.Max(me.health, Perks.MaxHealth);
                if (me.criticallyInjured) me.MakeCriticallyInjured(false);
                HUDManager.Instance?.UpdateHealthUI(me.health, false);
                Tip("Juggernog", L.T($"Vida maxima: {Perks.MaxHealth}", $"Max health: {Perks.MaxHealth}"));
            }
            else if (perk.Kind == PerkKind.WispTea)
                Tip("Wisp Tea", L.T(
                    "Una llama azul te acompana, ilumina hacia donde miras y paraliza enemigos hostiles cercanos. [" +
                    Perks.WispToggleKey.Value + "] apaga/enciende la luz.",
                    "A blue flame follows you, lights where you look and paralyzes nearby hostile enemies. [" +
                    Perks.WispToggleKey.Value + "] turns the light off/on."));
            else if (perk.Kind == PerkKind.PhDFlopper)
                Tip("PhD Flopper", L.T(
                    $"Inmune a explosiones y {Perks.PhDFallReduction.Value:0}% menos dano por caida.",
                    $"Immune to explosions and {Perks.PhDFallReduction.Value:0}% less fall damage."));
            else if (perk.Kind == PerkKind.MuleKick)
                Tip("Mule Kick", L.T(
                    "Slot extra de inventario y cambio de slot con objetos de dos manos.",
                    "Extra inventory slot and slot switching with two-handed items."));
            else if (perk.Kind == PerkKind.ElementalPop)
                Tip("Elemental Pop", L.T(
                    "Baterias que duran mas y golpes y disparos con efectos.",
                    "Longer battery life and special hit and shot effects."));
            else if (perk.Kind == PerkKind.StaminUp)
                Tip("Stamin-Up", L.T(
                    $"{Perks.StaminSpeedPercent.Value:0}% mas velocidad, sin freno en pendientes y stamina mas rapida.",
                    $"{Perks.StaminSpeedPercent.Value:0}% faster, no slowdown on slopes and faster stamina."));
            else if (perk.Kind == PerkKind.SpeedCola)
                Tip("Speed Cola", L.T(
                    $"Golpes, puertas y escaleras {Perks.SpeedPercent.Value:0}% mas rapido.",
                    $"Swings, doors and ladders {Perks.SpeedPercent.Value:0}% faster."));
            else
            {
                // This branch covers Quick Revive and any kind not listed above. It then checks
                // the heal at once, so drinking while already at critical health heals
                // immediately.
                Tip("Quick Revive", L.T(
                    $"Regeneras vida y al llegar a salud critica te curaras el {Perks.QuickHealPercent.Value}% de tu vida.",
                    $"You regenerate health, and at critical health you will heal {Perks.QuickHealPercent.Value}% of your max health."));
                TryQuickRevive(me);
            }
            Plugin.Log.LogInfo($"[{perk.Name}] Perk aplicado, vida = {me.health}");
        }

        static void TryQuickRevive(PlayerControllerB me)
        {
            var perk = Perks.Quick;
            if (!perk.LocalHasPerk || me == null || me.isPlayerDead) return;
            // Does nothing while health is above the configured critical threshold.
            if (me.health > Perks.QuickCriticalHealth.Value) return;

            int max = Perks.MaxHealth;
            // Example: MaxHealth 100 and QuickHealPercent 50 give heal 50. At health 20 the result
            // is 70, capped at MaxHealth.
            int heal = Mathf.RoundToInt(max * Perks.QuickHealPercent.Value / 100f);
            int before = me.health;
            me.health = Mathf.Min(max, me.health + heal);
            // One use: the perk is removed as soon as it heals.
            perk.LocalHasPerk = false;
            if (me.criticallyInjured) me.MakeCriticallyInjured(false);
            HUDManager.Instance?.UpdateHealthUI(me.health, false);
            Tip("Quick Revive", L.T($"Te curaste {me.health - before} de vida.", $"You healed {me.health - before} health."));
            Plugin.Log.LogInfo($"[Quick Revive] Activado: vida {before} -> {me.health} (se consumio)");
        }

        static void Tip(string h, string b)
        {
            // Tip errors are swallowed so HUD problems never break the buying or perk logic.
            try { HUDManager.Instance?.DisplayTip(h, b, false, false, "LC_Tip1"); } catch { }
        }

        // ---------- SERVIDOR ----------
        static void OnBuyMsg(ulong sender, FastBufferReader r)
        {
            r.ReadValueSafe(out int perkIdx);
            r.ReadValueSafe(out int useCap);
            var perk = Perks.Get(perkIdx);
            // Only the server acts. The buyer is identified by Netcode's sender id, not by the
            // payload.
            if (NM.IsServer && perk != null) ServerHandleBuy(sender, perk, useCap == 1);
        }

        static void ServerHandleBuy(ulong clientId, PerkDef perk, bool useCap = false)
        {
            // Each check runs only while code is still 0, so the first failure decides the result.
            int code = 0;
            int playerIdx = -1;
            var ship = StartOfRound.Instance;
            // An unknown client id or a missing StartOfRound gives code 3.
            if (ship == null || !ship.ClientPlayerList.TryGetValue(clientId, out playerIdx)) code = 3;
            var term = UnityEngine.Object.FindObjectOfType<Terminal>();
            int price = perk.DrinkPrice.Value;
            if (code == 0 && term == null) code = 3;
            if (code == 0 && useCap)
            {
                // canje: el jugador destruye la chapa (debe tenerla en la mano)
                var buyer = playerIdx >= 0 && playerIdx < ship.allPlayerScripts.Length ? ship.allPlayerScripts[playerIdx] : null;
                code = buyer != null && PerkCaps.HeldCap(buyer, perk) != null ? 10 : 3;
            }
            // The daily limit is tracked per client id for each perk.
            if (code == 0 && perk.ServerBoughtToday.Contains(clientId)) code = 2;
            if (code == 0 && term.groupCredits < price) code = 1;
            if (code == 0)
            {
                perk.ServerBoughtToday.Add(clientId);
                // Example: 500 credits and price 300 leave 200. The result is clamped at 0, then
                // synced to clients along with the dropship item count.
                term.groupCredits = Mathf.Max(0, term.groupCredits - price);
                term.SyncGroupCreditsClientRpc(term.groupCredits, term.numberOfItemsInDropship);
            }
            // Credits show -1 in the log when no terminal was found.
            Plugin.Log.LogInfo($"[{perk.Name}] Host: compra de cliente {clientId} (jugador {playerIdx}) -> codigo {code}, creditos {(term != null ? term.groupCredits : -1)}");

            // The host's own result is handled in place. Remote buyers get a result message.
            if (clientId == NM.LocalClientId) HandleResult(perk, code);
            else Send(MsgResult, clientId, perk.Index, code);

            // Only successful outcomes broadcast the effect. It carries the buyer's player index
            // for the drinking animation.
            if (code == 0 || code == 10) Broadcast(MsgFx, perk.Index, playerIdx);
        }

        internal static void ServerPlayJingle(PerkDef perk)
        {
            Broadcast(MsgJingle, perk.Index, 0);
        }

        static void Broadcast(string msg, int perkIdx, int value)
        {
            // The host runs the handler itself, then sends to every other connected client,
            // skipping its own id.
            Handle(msg, perkIdx, value); // propio (el host es cliente 0)
            foreach (var id in NM.ConnectedClientsIds)
            {
                if (id == NM.LocalClientId) continue;
                Send(msg, id, perkIdx, value);
            }
        }

        // ---------- Recepcion (servidor y cliente) ----------
        static void OnFxMsg(ulong sender, FastBufferReader r) { r.ReadValueSafe(out int perkIdx); r.ReadValueSafe(out int playerIdx); Handle(MsgFx, perkIdx, playerIdx); }
        static void OnJingleMsg(ulong sender, FastBufferReader r) { r.ReadValueSafe(out int perkIdx); r.ReadValueSafe(out int playerIdx); Handle(MsgJingle, perkIdx, playerIdx); }

        static void Handle(string msg, int perkIdx, int value)
        {
            var perk = Perks.Get(perkIdx);
            if (perk == null) return;
            PerkMachine.Current.TryGetValue(perkIdx, out var machine);
            // A jingle message only plays the jingle and touches no player.
            if (msg == MsgJingle)
            {
                if (machine != null) machine.PlayJingle();
                return;
            }
            if (machine != null) machine.PlayBuy();
            var ship = StartOfRound.Instance;
            // Skips the animation when the player index is out of range. The buy sound has already
            // played.
            if (ship == null || value < 0 || value >= ship.allPlayerScripts.Length) return;
            var p = ship.allPlayerScripts[value];
            // Only other living players get the drinking animation here. The buyer's own drink was
            // started by HandleResult, so it never runs twice.
            if (p != null && p != Local && !p.isPlayerDead) BottleDrink.Begin(p, local: false, perk: perk);
        }

        // ---------- Ciclo ----------
        [HarmonyPatch(typeof(StartOfRound), "Start")]
        static class StartPatch
        {
            /// <summary>
            /// Order matters: the session time is recorded before machines start, and state is
            /// reset before handlers and saved perks are loaded. A SpeedColaRunner is added only if
            /// missing.
            /// </summary>
            [HarmonyPostfix]
            static void Postfix(StartOfRound __instance)
            {
                PerkNet.SessionStartTime = Time.time;
                Perks.BaseMaxHealth = 100;
                PerkNet.ResetAll();
                PerkNet.Register();
                ElementalPop.Register();
                MuleKick.Register();
                WispTea.Register();
                PerkSave.OnSessionStart();
                if (__instance.GetComponent<SpeedColaRunner>() == null) __instance.gameObject.AddComponent<SpeedColaRunner>();
            }
        }

        // Tanda ("dia") nueva: se resetea el limite de compra diario; efectos siguen hasta morir.
        [HarmonyPatch(typeof(StartOfRound), "ReviveDeadPlayers")]
        static class RevivePatch
        {
            /// <summary>
            /// Clears both the host lists and the local flags each new day. Active perks remain.
            /// </summary>
            [HarmonyPostfix]
            static void Postfix()
            {
                foreach (var p in Perks.All)
                {
                    p.ServerBoughtToday.Clear();
                    p.LocalBoughtToday = false;
                }
                // Without Juggernog, base max health becomes the current health but never less
                // than 100. With Juggernog, health is topped back up to MaxHealth.
                var me = Local;
                if (me != null && !me.isPlayerDead && !Perks.Jug.LocalHasPerk)
                    Perks.BaseMaxHealth = Mathf.Max(100, me.health);
                // Juggernog sigue activo: mantener la vida maxima tras revivir
                if (Perks.Jug.LocalHasPerk && me != null && !me.isPlayerDead && me.health < Perks.MaxHealth)
                {
                    me.health = Perks.MaxHealth;
                    HUDManager.Instance?.UpdateHealthUI(me.health, false);
                }
                Plugin.Log.LogInfo($"[CyleTia] Nuevo dia. Juggernog={Perks.Jug.LocalHasPerk} QuickRevive={Perks.Quick.LocalHasPerk} SpeedCola={Perks.Speed.LocalHasPerk} StaminUp={Perks.Stamin.LocalHasPerk} ElementalPop={Perks.EPop.LocalHasPerk} MuleKick={Perks.Mule.LocalHasPerk} PhD={Perks.PhD.LocalHasPerk} Wisp={Perks.Wisp.LocalHasPerk} vida={(me != null ? me.health : -1)}");
            }
        }

        // Nave reiniciada: se pierden los perks.
        [HarmonyPatch(typeof(StartOfRound), "ResetShip")]
        static class ResetShipPatch
        {
            /// <summary>
            /// Removes all perks locally and clears saved perk data.
            /// </summary>
            [HarmonyPostfix]
            static void Postfix()
            {
                PerkNet.ResetAll();
                PerkSave.ClearAll();
            }
        }

        // La nave ya no existe (elevatorTransform => null): se destruye la maquina
        // y se salta el LateUpdate de AutoParentToShip.
        [HarmonyPatch(typeof(AutoParentToShip), "LateUpdate")]
        static class AutoParentPatch
        {
            /// <summary>
            /// While the ship's elevator transform is missing, LateUpdate is skipped for every
            /// AutoParentToShip, but only perk machines are destroyed.
            /// </summary>
            [HarmonyPrefix]
            static bool Prefix(AutoParentToShip __instance)
            {
                if (StartOfRound.Instance != null && StartOfRound.Instance.elevatorTransform != null) return true;
                if (__instance.GetComponent<PerkMachine>() != null)
                    UnityEngine.Object.Destroy(__instance.gameObject);
                return false;
            }
        }

        /// <summary>
        /// Checks the result after KillPlayer and clears every active local perk only if the local
        /// player actually died.
        /// </summary>
        [HarmonyPatch(typeof(PlayerControllerB), "KillPlayer")]
        static class KillPatch
        {
            [HarmonyPostfix]
            static void Postfix(PlayerControllerB __instance)
            {
                // Verificamos el resultado: matarte no siempre te mata
                if (__instance != Local || !__instance.isPlayerDead) return;
                foreach (var p in Perks.All)
                {
                    if (!p.LocalHasPerk) continue;
                    p.LocalHasPerk = false;
                    Plugin.Log.LogInfo($"[{p.Name}] Moriste: perdiste el efecto");
                }
            }
        }

        // Juggernog: la vida por encima de 100 absorbe el golpe; al juego solo le
        // llega el dano que baja de 100.
        [HarmonyPatch(typeof(PlayerControllerB), "DamagePlayer")]
        static class DamagePatch
        {
            /// <summary>
            /// __state stays -1 unless a hit was fully absorbed.
            /// </summary>
            [HarmonyPrefix]
            static void Prefix(PlayerControllerB __instance, ref int damageNumber, out int __state)
            {
                __state = -1;
                if (__instance != Local || !__instance.IsOwner || __instance.isPlayerDead) return;
                // Only health above 100 is handled, and only for the local owner who is alive. If
                // AllowPlayerDeath throws, death is treated as allowed.
                if (__instance.health <= 100 || damageNumber <= 0) return;
                bool allowDeath = true;
                try { allowDeath = __instance.AllowPlayerDeath(); } catch { }
                if (!allowDeath) return;
                int oldHealth = __instance.health;
                int remaining = oldHealth - damageNumber;
                // Example: health 150 and damage 30 leave 120, so the game takes 0 and the postfix
                // restores 120. With damage 80, health is set to 100 and the game takes 30, ending
                // at 70.
                if (remaining > 100)
                {
                    __state = remaining;
                    damageNumber = 0;
                }
                else
                {
                    damageNumber = 100 - remaining;
                    __instance.health = 100;
                }
                Plugin.Log.LogInfo($"[Juggernog] Golpe con vida extra: {oldHealth} -> {Mathf.Max(remaining, 0)} (dano al juego: {damageNumber})");
            }

            // Si el golpe quedo absorbido, se restaura la vida restante; luego Quick Revive.
            [HarmonyPostfix]
            static void Postfix(PlayerControllerB __instance, int __state)
            {
                // Restores absorbed health, then runs the Quick Revive check after every hit on
                // the local living player.
                if (__instance != Local || __instance.isPlayerDead) return;
                if (__state > 0) { __instance.health = __state; HUDManager.Instance?.UpdateHealthUI(__instance.health, false); }
                PerkNet.TryQuickRevive(__instance);
            }
        }
    }

    // ================= Geometria de cada maquina =================
    internal class MachineGeometry
    {
        /// <summary>
        /// Holds the transforms, colliders and meshes of one machine. ShipToRoot converts ship
        /// space to the root's space.
        /// </summary>
        public Transform Root;
        public MeshFilter Mesh;               // el cuerpo
        public PlaceableShipObject Pso;
        public BoxCollider PlaceCol;          // caja de construccion
        public BoxCollider Solid;             // colision solida
        public BoxCollider Trigger;           // trigger de interaccion
        public PerkMachine Machine;
        public AutoParentToShip Apts;

        public Matrix4x4 ShipToRoot;          // espacio nave -> espacio del root
        public Mesh Model;
        public MeshFilter Screen;
        public Mesh ScreenModel;
        public Vector3 BasePositionOffset;
        public float BuiltHeight;
    }
}
