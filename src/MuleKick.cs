using System.Collections.Generic;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.UI;

namespace CyleTia
{
    /// <summary>
    /// Mule perk. It grants:
    ///  · Extra inventory slots, inserted right before the slots reserved by other mods (which stay
    ///    last), so the order of the normal slots never changes.
    ///    The number of available slots is synced to everyone, and each player grows their own HUD.
    ///  · Free slot switching: scrolling with a two-handed item in hand switches the slot and the
    ///    item keeps being carried.
    /// </summary>
    internal static class MuleKick
    {
        /// <summary>
        /// The same name registers the handler and tags every outgoing message, so all peers must
        /// agree on it.
        /// </summary>
        private const string MsgSlots = "CyleTia.MuleSlots";

        private static NetworkManager NM => NetworkManager.Singleton;
        private static PlayerControllerB Local => GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
        /// <summary>
        /// A dead local player counts as inactive, so Tick shrinks the inventory back to zero extra
        /// slots once those slots are empty.
        /// </summary>
        internal static bool Active => Perks.Mule != null && Perks.Mule.LocalHasPerk && Local != null && !Local.isPlayerDead;

        /// <summary>Extra slots synced by other players (player index to slot count).</summary>
        private static readonly Dictionary<int, int> remoteExtra = new Dictionary<int, int>();
        /// <summary>Remote values not applied yet.</summary>
        private static readonly Dictionary<int, int> remoteWanted = new Dictionary<int, int>();

        /// <summary>HUD slots created by the mod (extra frames and extra item icons).</summary>
        private static readonly List<GameObject> extraFrames = new List<GameObject>();
        /// <summary>
        /// Layout positions of the vanilla frames and icons, indexed like the frames. They are
        /// recorded once, on the first resize, and used as the fixed reference for every later
        /// relayout.
        /// </summary>
        private static readonly List<Vector3> originalFramePos = new List<Vector3>();
        private static readonly List<Vector3> originalIconPos = new List<Vector3>();
        /// <summary>
        /// -1 means the layout has not been recorded yet.
        /// </summary>
        private static int vanillaFrames = -1;

        /// <summary>
        /// Resets all sync and HUD state, so the inventory is treated as having no extra slots and
        /// the next resize records the layout again.
        /// </summary>
        internal static void Register()
        {
            NM?.CustomMessagingManager?.RegisterNamedMessageHandler(MsgSlots, OnSlotsMsg);
            remoteExtra.Clear();
            remoteWanted.Clear();
            rebroadcastAt = 0;
            localExtra = 0;
            extraFrames.Clear();
            originalFramePos.Clear();
            originalIconPos.Clear();
            vanillaFrames = -1;
        }

        private static float rebroadcastAt;
        private static int localExtra;

        /// <summary>Updates the number of available slots of the local player.</summary>
        internal static void Tick(PlayerControllerB me)
        {
            if (me == null || me.ItemSlots == null) return;

            // A negative config value is clamped to 0. Losing the perk or dying also gives 0,
            // which hands the slots back.
            int extra = Active ? Mathf.Max(0, Perks.MuleExtraSlots.Value) : 0;
            if (localExtra != extra)
            {
                // The change is relative: going from 4 extra slots to 0 asks ChangeSlots for -4.
                if (ChangeSlots(me, extra - localExtra))
                {
                    // Only updated on success, so a refused shrink is retried with the same delta
                    // on the next tick.
                    localExtra = extra;
                    Broadcast((int)me.playerClientId, extra);
                    rebroadcastAt = Time.time + 10f;
                }
                // If it cannot be done (items in the extra slots) it retries in the next tick
            }
            else if (extra > 0 && Time.time >= rebroadcastAt)
            {
                // Periodic resend: a peer may connect or take a moment to load the scene
                rebroadcastAt = Time.time + 10f;
                Broadcast((int)me.playerClientId, extra);
            }

            // Remote values still waiting to be applied
            if (remoteWanted.Count > 0)
            {
                StartOfRound sor = StartOfRound.Instance;
                // Iterates over a copy because entries are removed from remoteWanted inside the
                // loop.
                foreach (KeyValuePair<int, int> kv in new List<KeyValuePair<int, int>>(remoteWanted))
                {
                    // There is no round, or the index is out of range, so the value is dropped
                    // instead of retried.
                    if (sor == null || kv.Key >= sor.allPlayerScripts.Length)
                    {
                        remoteWanted.Remove(kv.Key);
                        continue;
                    }

                    // A player with no recorded value counts as having 0 extra slots.
                    remoteExtra.TryGetValue(kv.Key, out int current);
                    // When the resize fails, the entry stays in remoteWanted and is tried again on
                    // the next tick.
                    if (current == kv.Value || ChangeSlots(sor.allPlayerScripts[kv.Key], kv.Value - current))
                    {
                        remoteExtra[kv.Key] = kv.Value;
                        remoteWanted.Remove(kv.Key);
                    }
                }
            }
        }

        /// <summary>
        /// End (exclusive) of the normal slots: the index of the first HUD frame whose name contains
        /// "reserved" (the HUD holds the local extra frames, so another player's end moves by its own
        /// extra count less the local one), or the inventory length if there is none.
        /// </summary>
        private static int NormalEnd(PlayerControllerB p)
        {
            HUDManager hud = HUDManager.Instance;
            if (hud != null && hud.itemSlotIconFrames != null)
            {
                for (int i = 0; i < hud.itemSlotIconFrames.Length; i++)
                {
                    // Example for another player: the reserved frame is at 6 and the local extra
                    // count is 2, so the base is 4. With 3 extra slots of their own the end is 7,
                    // capped at that player's inventory length.
                    if (hud.itemSlotIconFrames[i] != null && hud.itemSlotIconFrames[i].name.ToLower().Contains("reserved"))
                        return Mathf.Min(p == Local ? i : i - localExtra + remoteExtra.GetValueOrDefault((int)p.playerClientId), p.ItemSlots.Length);
                }
            }
            return p.ItemSlots.Length;
        }

        /// <summary>
        /// Resizes a player inventory by delta slots (positive grows, negative shrinks).
        /// Extra slots are inserted just before the reserved slots. When shrinking, if the removed
        /// slots hold items it fails and retries in the next tick.
        /// </summary>
        private static bool ChangeSlots(PlayerControllerB p, int delta)
        {
            // Null or zero counts as success, so the caller still records the new value.
            if (p == null || p.ItemSlots == null || delta == 0) return true;

            int oldLen = p.ItemSlots.Length;
            int normalEnd = NormalEnd(p);
            GrabbableObject[] slots;

            if (delta > 0)
            {
                slots = new GrabbableObject[oldLen + delta];
                // Slots before normalEnd keep their index and the reserved ones shift up. Example:
                // length 6, normalEnd 4, delta 2 moves slots 4 and 5 to 6 and 7, leaving 4 and 5
                // empty.
                for (int i = 0; i < oldLen; i++) slots[i < normalEnd ? i : i + delta] = p.ItemSlots[i];
                // Keeps the selection on the same item when it sits in a reserved slot.
                if (p.currentItemSlot >= normalEnd) p.currentItemSlot += delta;
            }
            else
            {
                int removed = -delta;
                // The removed slots are the last normal ones. Example: normalEnd 6 and delta -2
                // removes slots 4 and 5.
                int start = normalEnd - removed;
                // Slot 0 must survive, because the selection falls back to it.
                if (start < 1) return false;
                for (int i = start; i < normalEnd; i++)
                    if (p.ItemSlots[i] != null) return false; // occupied: retry later
                if (p.currentItemSlot >= start && p.currentItemSlot < normalEnd)
                {
                    // The local player switches through the game so the held item follows. A
                    // remote player only gets the index.
                    if (p == Local) p.SwitchToItemSlot(0);
                    else p.currentItemSlot = 0;
                }
                slots = new GrabbableObject[oldLen - removed];
                for (int i = 0; i < oldLen; i++)
                {
                    if (i < start) slots[i] = p.ItemSlots[i];
                    else if (i >= normalEnd) slots[i - removed] = p.ItemSlots[i];
                }
                // A selection in the reserved slots shifts down with them.
                if (p.currentItemSlot >= normalEnd) p.currentItemSlot -= removed;
            }

            p.ItemSlots = slots;

            // Only the local player's inventory is mirrored on this client's HUD.
            if (p == Local)
                ResizeHud(delta, normalEnd);

            Plugin.Log.LogInfo($"[Mule Kick] {p.playerUsername}: {oldLen} -> {slots.Length} slots (insertados en el indice {normalEnd})");
            return true;
        }

        // =============================== HUD ===============================

        private static void ResizeHud(int delta, int at)
        {
            HUDManager hud = HUDManager.Instance;
            if (hud == null || hud.itemSlotIconFrames == null || hud.itemSlotIcons == null) return;

            // Edited as lists and written back to the HUD arrays at the end.
            List<Image> frames = new List<Image>(hud.itemSlotIconFrames);
            List<Image> icons = new List<Image>(hud.itemSlotIcons);

            // Layout positions of the vanilla slots, recorded before touching anything
            if (vanillaFrames < 0)
            {
                // The first resize happens before any extra frame exists, so `at` is the vanilla
                // slot count here.
                vanillaFrames = Mathf.Min(at, frames.Count);
                for (int i = 0; i < vanillaFrames; i++)
                {
                    originalFramePos.Add(frames[i].rectTransform.anchoredPosition3D);
                    originalIconPos.Add(icons[i].rectTransform.anchoredPosition3D);
                }
            }
            // At least two vanilla frames are needed to derive the spacing.
            if (vanillaFrames < 2) return;

            // The interval looks at the layout positions (constant) rather than the animated ones
            Vector3 step = originalFramePos[vanillaFrames - 1] - originalFramePos[vanillaFrames - 2];
            // New slots are cloned from the last vanilla frame and its icon.
            Image refFrame = frames[vanillaFrames - 1];
            Image refIcon = icons[vanillaFrames - 1];

            if (delta > 0)
            {
                for (int n = 0; n < delta; n++)
                {
                    GameObject fo = Object.Instantiate(refFrame.gameObject, refFrame.transform.parent);
                    // This prefix is what the frame count below relies on.
                    fo.name = "LorvavioMuleSlot" + (extraFrames.Count + 1);
                    Image fi = fo.GetComponent<Image>();
                    Image ii = null;
                    // An icon nested inside the frame is cloned along with it and found again by
                    // its relative path.
                    if (refIcon.transform.IsChildOf(refFrame.transform))
                    {
                        // Its icon is inside the frame
                        Transform child = fo.transform.Find(GetPath(refIcon.transform, refFrame.transform));
                        ii = child != null ? child.GetComponent<Image>() : null;
                    }
                    else
                    {
                        // A separate icon is cloned on its own and tracked so it can be destroyed
                        // on shrink.
                        GameObject io = Object.Instantiate(refIcon.gameObject, refIcon.transform.parent);
                        io.name = fo.name + "Icon";
                        ii = io.GetComponent<Image>();
                        extraFrames.Add(io);
                    }
                    if (ii != null)
                    {
                        // Start empty: nobody has items in the new slot, otherwise the box would
                        // show whatever sprite remained from the reference icon
                        ii.enabled = false;
                        ii.sprite = null;
                    }
                    extraFrames.Add(fo);
                    // Inserted at `at`, so the reserved frames stay after the extra ones.
                    frames.Insert(at + n, fi);
                    icons.Insert(at + n, ii);
                }
            }
            else
            {
                // Removes downward from `at`-1 and never goes below vanillaFrames, so vanilla
                // frames are never destroyed.
                for (int n = 0, rem = -delta; n < rem && at - 1 - n >= vanillaFrames; n++)
                {
                    int i = at - 1 - n;
                    Image f = frames[i];
                    Image ic = icons[i];
                    frames.RemoveAt(i);
                    icons.RemoveAt(i);
                    // Icons nested in the frame are destroyed with it.
                    if (ic != null && !ic.transform.IsChildOf(f.transform))
                    {
                        extraFrames.Remove(ic.gameObject);
                        Object.Destroy(ic.gameObject);
                    }
                    extraFrames.Remove(f.gameObject);
                    Object.Destroy(f.gameObject);
                }
            }

            // Counts only frames; the icons carry the "Icon" suffix.
            int total = vanillaFrames + extraFrames.FindAll(g => g != null && g.GetComponent<Image>() != null
                && g.name.StartsWith("LorvavioMuleSlot") && !g.name.EndsWith("Icon")).Count;
            int extra = total - vanillaFrames;
            for (int i = 0; i < total && i < frames.Count; i++)
            {
                // Extra frames continue the vanilla spacing. With 4 vanilla frames, index 5 sits
                // two steps past the last one.
                Vector3 fp = i < vanillaFrames ? originalFramePos[i] : originalFramePos[vanillaFrames - 1] + step * (i - vanillaFrames + 1);
                // The row shifts back by half the extra count to stay centred. With 2 extra slots
                // every frame moves one step back.
                frames[i].rectTransform.anchoredPosition3D = fp - step * (extra * 0.5f);
                // Nested icons move with their frame.
                if (icons[i] != null && !icons[i].transform.IsChildOf(frames[i].transform))
                {
                    Vector3 ip = i < vanillaFrames ? originalIconPos[i] : originalIconPos[vanillaFrames - 1] + step * (i - vanillaFrames + 1);
                    icons[i].rectTransform.anchoredPosition3D = ip - step * (extra * 0.5f);
                }
            }

            hud.itemSlotIconFrames = frames.ToArray();
            hud.itemSlotIcons = icons.ToArray();
        }

        /// <summary>
        /// Builds the path from root (exclusive) down to t, such as "A/B", for Transform.Find on
        /// the clone.
        /// </summary>
        private static string GetPath(Transform t, Transform root)
        {
            List<string> parts = new List<string>();
            for (; t != null && t != root; t = t.parent) parts.Insert(0, t.name);
            return string.Join("/", parts);
        }

        // =============================== Sync ===============================

        /// <summary>Sends our extra slot count to the whole game (through the host if we are a client).</summary>
        private static void Broadcast(int playerIndex, int extra)
        {
            if (NM == null || NM.CustomMessagingManager == null) return;
            if (NM.IsServer)
            {
                // The host relays its own value with itself as sender, so it is not applied
                // locally and not sent back to itself.
                Relay(playerIndex, extra, NM.LocalClientId);
                return;
            }
            // Clients send only to the server, which redistributes.
            Send(NetworkManager.ServerClientId, playerIndex, extra);
        }

        private static void OnSlotsMsg(ulong sender, FastBufferReader r)
        {
            r.ReadValueSafe(out int idx);
            r.ReadValueSafe(out int extra);
            // Negative counts are discarded.
            if (extra < 0) return;

            // Server: apply and redistribute to the rest of the game. Clients: apply. The value
            // waits in remoteWanted and is applied in Tick. The server only accepts the count of
            // the player that belongs to the sending client.
            if (NM.IsServer)
            {
                StartOfRound sor = StartOfRound.Instance;
                // The index must belong to the sending client, so a client can only set its own
                // player's count.
                if (sor == null || idx < 0 || idx >= sor.allPlayerScripts.Length
                    || sor.allPlayerScripts[idx] == null || sor.allPlayerScripts[idx].actualClientId != sender) return;
                Relay(idx, extra, sender);
            }
            else ApplyRemote(idx, extra);
        }

        private static void Relay(int idx, int extra, ulong from)
        {
            // The host's own value is not queued for itself. Forwarding skips the sender and the
            // host.
            if (from != NM.LocalClientId) ApplyRemote(idx, extra);
            foreach (ulong cid in NM.ConnectedClientsIds)
                if (cid != NM.LocalClientId && cid != from)
                    Send(cid, idx, extra);
        }

        /// <summary>
        /// Records the slot count of a remote player (ignored for the local player); it is applied in Tick.
        /// </summary>
        private static void ApplyRemote(int idx, int extra)
        {
            StartOfRound sor = StartOfRound.Instance;
            if (sor == null || idx < 0 || idx >= sor.allPlayerScripts.Length || extra < 0) return;
            // Our own index may come back from the network; the local count is owned by Tick.
            if (sor.allPlayerScripts[idx] == Local) return;
            remoteWanted[idx] = extra;
        }

        private static void Send(ulong target, int idx, int extra)
        {
            // 8 bytes holds the two ints.
            using var writer = new FastBufferWriter(8, Unity.Collections.Allocator.Temp);
            writer.WriteValueSafe(idx);
            writer.WriteValueSafe(extra);
            NM.CustomMessagingManager.SendNamedMessage(MsgSlots, target, writer);
        }

        // =============================== Item kick ===============================

        /// <summary>
        /// Switching slots with a two-handed item in hand made the engine drop it. For the Mule
        /// carrier, scrolling with such an item in hand switches the slot and keeps the item.
        /// Grabbing, throwing and special interactions keep vanilla behavior.
        /// </summary>
        [HarmonyPatch(typeof(PlayerControllerB), "ScrollMouse_performed")]
        private static class ScrollPatch
        {
            /// <summary>
            /// The held item is passed to the postfix through __state; null means nothing to
            /// restore.
            /// </summary>
            [HarmonyPrefix]
            private static void Prefix(PlayerControllerB __instance, out GrabbableObject __state)
            {
                __state = null;
                // Only for the local Mule carrier holding a two-handed item.
                if (__instance != Local || !Active || !__instance.twoHanded) return;
                if (__instance.isGrabbingObjectAnimation || __instance.throwingObject || __instance.inSpecialInteractAnimation) return;

                __state = __instance.currentlyHeldObjectServer;
                __instance.twoHanded = false; // the engine checks this flag to decide whether to drop
            }

            [HarmonyPostfix]
            private static void Postfix(PlayerControllerB __instance, GrabbableObject __state)
            {
                if (__state == null) return;
                // The flag is restored only if the same item is still held and is still
                // two-handed; otherwise it stays false.
                if (__instance.currentlyHeldObjectServer == __state && __state.itemProperties != null && __state.itemProperties.twoHanded)
                {
                    __instance.twoHanded = true; // the item survived the switch
                    return;
                }
                Plugin.Log.LogInfo($"[Mule Kick] Cambio de slot con objeto de dos manos ({__state.itemProperties?.itemName})");
            }
        }
    }
}
