/*
 * Speed Cola effects for the local player. UpdateWeights lowers the weight of shovel-type items
 * while the perk is on and restores the exact amounts when it is off, correcting the player's
 * current carry weight both times. Harmony patches scale the fill speed of hold interactions. For
 * the shovel swing and shotgun reload coroutines, they speed up the body animator and shorten each
 * WaitForSeconds the routine yields while the local player holds the item. Active, Mult and
 * ReloadMult are read on every call, so config changes apply immediately.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace CyleTia
{
    /// <summary>
    /// Speed Cola: acelera (% configurable) el golpe de las armas tipo pala, la recarga de la
    /// escopeta y las interacciones que se mantienen pulsadas. Ademas reduce el peso de las
    /// armas tipo pala mientras el perk esta activo.
    /// </summary>
    static class SpeedCola
    {
        // Libras por cada unidad de peso del juego.
        const float LbPerWeight = 105f;

        /// <summary>
        /// Tracks whether the reductions are in place, so repeated calls with the same state do
        /// nothing.
        /// </summary>
        static bool weightApplied;
        /// <summary>
        /// Amount actually removed from each item, so the same amount is given back even if the
        /// setting changed in the meantime.
        /// </summary>
        static readonly Dictionary<Item, float> appliedReduction = new Dictionary<Item, float>();

        internal static bool Active
        {
            get
            {
                var me = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
                // Requires a living local player who owns the perk.
                return Perks.Speed != null && Perks.Speed.LocalHasPerk && me != null && !me.isPlayerDead;
            }
        }

        /// <summary>
        /// Turns a percent into a multiplier: 50 gives 1.5; negative settings clamp to 1, so
        /// nothing is ever slowed.
        /// </summary>
        internal static float Mult => Mathf.Max(1f, 1f + Perks.SpeedPercent.Value / 100f);
        internal static float ReloadMult => Mathf.Max(1f, 1f + Perks.SpeedReloadPercent.Value / 100f);

        // ---- peso de las armas tipo pala ----

        internal static void UpdateWeights(PlayerControllerB me, bool on)
        {
            // Only a change of state goes through, so calling with on twice does not stack the
            // reduction.
            if (on == weightApplied) return;
            var round = StartOfRound.Instance;
            // Without the item list nothing changes and weightApplied keeps its value, so the next
            // call tries again.
            if (round == null || round.allItemsList == null) return;

            if (on)
            {
                // Converts pounds to game weight units: 10.5 lb gives 0.1.
                float reduction = Perks.SpeedWeightLb.Value / LbPerWeight;
                // Known melee items plus any item whose prefab has a Shovel component; the set
                // drops duplicates.
                var items = new HashSet<Item>(MeleeWeapons.Items);
                foreach (Item item in round.allItemsList.itemsList)
                    if (item != null && item.spawnPrefab != null && item.spawnPrefab.GetComponent<Shovel>() != null)
                        items.Add(item);
                foreach (Item item in items)
                {
                    if (item == null) continue;
                    // Weight never drops below 1: an item at 1.05 with a 0.1 reduction ends at 1,
                    // and only 0.05 is recorded.
                    float newWeight = Mathf.Max(1f, item.weight - reduction);
                    float removed = item.weight - newWeight;
                    // Items already at 1 are left out of the map, so nothing is added back for
                    // them later.
                    if (removed <= 0f) continue;
                    appliedReduction[item] = removed;
                    item.weight = newWeight;
                    AdjustCarry(me, item, -removed);
                }
            }
            else
            {
                foreach (var kv in appliedReduction)
                {
                    // Adds back exactly the recorded amount for each item.
                    kv.Key.weight += kv.Value;
                    AdjustCarry(me, kv.Key, kv.Value);
                }
                // Cleared so the next reduction starts from an empty record.
                appliedReduction.Clear();
            }

            weightApplied = on;
            Plugin.Log.LogInfo("[Speed Cola] Peso de armas tipo pala " + (on ? "reducido " + Perks.SpeedWeightLb.Value + " lb" : "normal")
                + " (" + appliedReduction.Count + " tipos: " + string.Join(", ", appliedReduction.Keys.Select(i => i.itemName)) + ")");
        }

        /// <summary>Corrige el peso que ya lleva el jugador por los objetos de ese tipo en su inventario.</summary>
        static void AdjustCarry(PlayerControllerB me, Item item, float delta)
        {
            if (me == null || me.ItemSlots == null) return;
            // carryWeight already counts held items, so each held copy is corrected: two such
            // items with 0.05 removed lower it by 0.1, never below 1.
            int count = me.ItemSlots.Count(g => g != null && g.itemProperties == item);
            if (count > 0) me.carryWeight = Mathf.Max(1f, me.carryWeight + delta * count);
        }

        internal static void ResetWeights()
        {
            // Removes any active reduction, using the local player for the carry correction.
            UpdateWeights(GameNetworkManager.Instance?.localPlayerController, false);
        }

        [HarmonyPatch(typeof(HUDManager), "HoldInteractionFill")]
        static class HoldFillPatch
        {
            static void Prefix(ref float speedMultiplier)
            {
                // Scales the fill speed of every hold interaction while the perk is active.
                if (Active) speedMultiplier *= Mult;
            }
        }

        // ---- golpe de la pala ----
        // Los WaitForSeconds de la rutina se crean sobre la marcha, así que se escala m_Seconds
        // del objeto que devuelve cada MoveNext mientras el golpe sea del jugador con el perk.
        [HarmonyPatch]
        static class ShovelSwingPatch
        {
            /// <summary>
            /// Private duration field of WaitForSeconds; when it is null, waits are left unchanged.
            /// </summary>
            static readonly FieldInfo secondsField = AccessTools.Field(typeof(WaitForSeconds), "m_Seconds");
            static FieldInfo thisField;
            static FieldInfo currentField;
            static bool logged;

            /// <summary>
            /// Finds Shovel's nested coroutine type whose name contains reelUpShovel and patches
            /// its MoveNext, which runs each step of the swing; &lt;&gt;4__this holds the shovel
            /// and &lt;&gt;2__current the value just yielded.
            /// </summary>
            static MethodBase TargetMethod()
            {
                var inner = typeof(Shovel).GetNestedTypes(BindingFlags.NonPublic | BindingFlags.Public)
                    .FirstOrDefault(n => n.Name.Contains("reelUpShovel"));
                if (inner == null) { Plugin.Log.LogWarning("[Speed Cola] No se encontro la rutina del golpe de pala"); return null; }
                thisField = AccessTools.Field(inner, "<>4__this");
                currentField = AccessTools.Field(inner, "<>2__current");
                MethodInfo moveNext = AccessTools.Method(inner, "MoveNext");
                // Prepare and Harmony both call TargetMethod, so this flag keeps the log to one
                // line.
                if (!logged)
                {
                    logged = true;
                    Plugin.Log.LogInfo("[Speed Cola] Parche de golpe en " + inner.Name + ".MoveNext (campo segundos: " + (secondsField != null) + ")");
                }
                return moveNext;
            }

            /// <summary>
            /// When the routine is missing, Prepare returns false and Harmony skips this patch
            /// class.
            /// </summary>
            static bool Prepare() => TargetMethod() != null;

            static void Prefix(object __instance, out Shovel __state)
            {
                // __state stays null unless the swing belongs to the local player with the perk,
                // and Postfix does nothing in that case.
                __state = null;
                var shovel = thisField?.GetValue(__instance) as Shovel;
                if (shovel == null || !Active) return;
                var me = GameNetworkManager.Instance.localPlayerController;
                if (shovel.playerHeldBy != me) return;
                __state = shovel;
                // The animator speed is set to Mult and SpeedColaRunner.AnimatorChanged is flagged
                // only when the speed actually changes.
                if (me.playerBodyAnimator != null && me.playerBodyAnimator.speed != Mult)
                {
                    me.playerBodyAnimator.speed = Mult;
                    SpeedColaRunner.AnimatorChanged = true;
                }
            }

            static void Postfix(object __instance, bool __result, Shovel __state)
            {
                if (__state == null) return;
                // true means MoveNext yielded, so a WaitForSeconds of 0.3 s at Mult 1.5 becomes
                // 0.2 s, and other yield types stay as they are; false means the routine ended,
                // and SpeedColaRunner.RestoreAnimator is called.
                if (__result)
                {
                    var wait = currentField?.GetValue(__instance) as WaitForSeconds;
                    if (wait != null && secondsField != null)
                        secondsField.SetValue(wait, (float)secondsField.GetValue(wait) / Mult);
                }
                else
                    SpeedColaRunner.RestoreAnimator();
            }
        }

        // ---- recarga de la escopeta ----
        [HarmonyPatch]
        static class ShotgunReloadPatch
        {
            static readonly FieldInfo secondsField = AccessTools.Field(typeof(WaitForSeconds), "m_Seconds");
            static FieldInfo thisField;
            static FieldInfo currentField;
            static bool logged;

            /// <summary>
            /// Same approach as the shovel swing, applied to ShotgunItem's nested coroutine whose
            /// name contains reloadGunAnimation.
            /// </summary>
            static MethodBase TargetMethod()
            {
                var inner = typeof(ShotgunItem).GetNestedTypes(BindingFlags.NonPublic | BindingFlags.Public)
                    .FirstOrDefault(n => n.Name.Contains("reloadGunAnimation"));
                if (inner == null) { Plugin.Log.LogWarning("[Speed Cola] No se encontro la rutina de recarga de la escopeta"); return null; }
                thisField = AccessTools.Field(inner, "<>4__this");
                currentField = AccessTools.Field(inner, "<>2__current");
                if (!logged)
                {
                    logged = true;
                    Plugin.Log.LogInfo("[Speed Cola] Parche de recarga en " + inner.Name + ".MoveNext");
                }
                return AccessTools.Method(inner, "MoveNext");
            }

            static bool Prepare() => TargetMethod() != null;

            static void Prefix(object __instance, out ShotgunItem __state)
            {
                __state = null;
                var gun = thisField?.GetValue(__instance) as ShotgunItem;
                if (gun == null || !Active) return;
                var me = GameNetworkManager.Instance.localPlayerController;
                if (gun.playerHeldBy != me) return;
                __state = gun;
                // The reload uses its own multiplier, so the animator speed can differ from the
                // one used for the swing.
                if (me.playerBodyAnimator != null && me.playerBodyAnimator.speed != ReloadMult)
                {
                    me.playerBodyAnimator.speed = ReloadMult;
                    SpeedColaRunner.AnimatorChanged = true;
                }
            }

            static void Postfix(object __instance, bool __result, ShotgunItem __state)
            {
                if (__state == null) return;
                // A yielded WaitForSeconds is divided by ReloadMult, so 1 s at 2.0 becomes 0.5 s;
                // when the routine ends, SpeedColaRunner.RestoreAnimator is called.
                if (__result)
                {
                    var wait = currentField?.GetValue(__instance) as WaitForSeconds;
                    if (wait != null && secondsField != null)
                        secondsField.SetValue(wait, (float)secondsField.GetValue(wait) / ReloadMult);
                }
                else
                    SpeedColaRunner.RestoreAnimator();
            }
        }
    }
}
