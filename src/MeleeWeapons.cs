/*
 * Decides which grabbable item types count as swung melee weapons, records their Item assets in
 * Items, and hooks the MoveNext of those types' nested enumerators through Harmony. Scan
 * classifies a prefab list and creates the Harmony instance that later patching uses. Learn adds a
 * single weapon met afterwards. patchedTypes keeps each class in a hierarchy from being patched
 * twice. SwingPrefix tells its paired SwingPostfix through __state whether Speed Cola is active
 * and the local player holds the weapon. If so, the postfix divides any WaitForSeconds just
 * yielded by SpeedCola.Mult.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using System.Text;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace CyleTia
{
    // Melee weapons (shovel, axe, etc.): perks that apply to the shovel should
    // also apply to other swung close-range weapons, not just the stock shovel.
    internal static class MeleeWeapons
    {
        /// <summary>
        /// Created on the first Scan call and reused by every later patch, including those made
        /// from Learn.
        /// </summary>
        private static Harmony harmony;
        // Loose "melee" test. Stock Shovel plus anything whose type name or item
        // name reads as a swung close-range weapon. Shotguns, knives and any
        // gun-like names are excluded.
        private static readonly string[] MeleeWords = { "shovel", "axe", "pickaxe", "pick", "hammer", "sword", "mace", "bat", "club", "crowbar", "machete", "katana", "sledge", "sledgehammer", "wrench", "pipe", "scythe", "spear", "blade", "melee", "cleaver", "hatchet", "sickle", "halberd" };
        /// <summary>
        /// Matching is on whole words from Words, so "Batteries" yields only "batteries" and does
        /// not match "bat".
        /// </summary>
        private static readonly string[] GunWords = { "gun", "rifle", "pistol", "revolver", "shotgun", "launcher", "blaster", "zap", "patcher", "knife" };
        /// <summary>
        /// The checks run in order and the first to decide wins: null, then shotgun or knife
        /// subclasses, then Shovel subclasses, then gun words, then shovel-like members, then bare
        /// base classes, then melee words. For example, a type named "BaseballBat" splits into
        /// {"baseball","bat"}, passes every gun check and returns true on "bat".
        /// </summary>
        internal static bool IsMeleeType(Type t, Item item)
        {
            if (t == null) { return false; }
            if (typeof(ShotgunItem).IsAssignableFrom(t) || typeof(KnifeItem).IsAssignableFrom(t)) { return false; }
            if (typeof(Shovel).IsAssignableFrom(t)) { return true; }
            // Gun words are checked against the type name and the item name together, so an item
            // named "Zap Hammer" is rejected even though "hammer" is a melee word.
            HashSet<string> words = Words(t.Name);
            if (item != null) { words.UnionWith(Words(item.itemName)); }
            foreach (string gw in GunWords) if (words.Contains(gw)) { return false; }
            // A component with these shovel fields/methods is shovel-class
            // regardless of its name.
            if (t.GetField("reelingUp", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic) != null
                || t.GetField("shovelHitForce", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic) != null
                || t.GetMethod("HitShovel", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic) != null
                || t.GetMethod("SwingShovel", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic) != null) { return true; }
            // The plain base types carry no melee meaning of their own, so these classes are not
            // judged by their item name.
            if (t == typeof(PhysicsProp) || t == typeof(GrabbableObject)) { return false; }
            // Rebuilt from the type name alone, because the item name is matched separately below
            // and only for non-scrap items.
            words = Words(t.Name);
            foreach (string mw in MeleeWords) if (words.Contains(mw)) { return true; }
            // For scrap, a melee-sounding item name is not enough; only the type name can qualify
            // it.
            if (item != null && !item.isScrap)
            {
                HashSet<string> iw = Words(item.itemName);
                foreach (string mw in MeleeWords) if (iw.Contains(mw)) { return true; }
            }
            return false;
        }
        /// <summary>
        /// Splits at any non-alphanumeric character and wherever a capital follows a lowercase
        /// letter, then lowercases each part; "SledgeHammer_v2" gives {"sledge","hammer","v2"}. An
        /// empty or null string gives an empty set.
        /// </summary>
        private static HashSet<string> Words(string s)
        {
            HashSet<string> words = new HashSet<string>();
            if (string.IsNullOrEmpty(s)) { return words; }
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if ((!char.IsLetterOrDigit(c) || (char.IsUpper(c) && i > 0 && char.IsLower(s[i - 1]))) && sb.Length > 0) { words.Add(sb.ToString().ToLowerInvariant()); sb.Clear(); }
                if (char.IsLetterOrDigit(c)) { sb.Append(c); }
            }
            if (sb.Length > 0) { words.Add(sb.ToString().ToLowerInvariant()); }
            return words;
        }
        // Catalog every melee-type weapon and patch its swing coroutines so Speed
        // Cola quickens them. The coroutines are compiler-generated nested
        // enumerators; they are found by their <>4__this field and MoveNext.
        internal static readonly HashSet<Item> Items = new HashSet<Item>();
        /// <summary>
        /// Holds every class already visited, whether or not it had any enumerators, so a base
        /// class shared by several weapons is patched once.
        /// </summary>
        private static readonly HashSet<Type> patchedTypes = new HashSet<Type>();
        internal static void Scan(List<GameObject> prefabs)
        {
            harmony = harmony ?? new Harmony("bravinex.cyletia.melee");
            List<string> names = new List<string>();
            foreach (GameObject p in prefabs)
            {
                GrabbableObject g = p.GetComponent<GrabbableObject>();
                // Prefabs without a GrabbableObject or an Item asset are skipped.
                if (g == null || g.itemProperties == null) { continue; }
                if (!IsMeleeType(g.GetType(), g.itemProperties)) { continue; }
                Items.Add(g.itemProperties);
                names.Add(g.itemProperties.itemName);
                // Shovel subclasses are recorded but do not get the coroutine patch here.
                if (!typeof(Shovel).IsAssignableFrom(g.GetType())) { PatchSwingCoroutines(g.GetType()); }
            }
            Plugin.Log.LogInfo("[Armas] Armas tipo pala reconocidas (" + names.Count + "): " + string.Join(", ", names));
        }
        // A melee weapon landing in the cache after the initial Scan (hit-learning)
        // needs its swing coroutines patched too.
        internal static void Learn(GrabbableObject g)
        {
            if (g == null || g.itemProperties == null) { return; }
            // An Item already known returns early, so it is neither patched nor logged again.
            if (Items.Contains(g.itemProperties)) { return; }
            Items.Add(g.itemProperties);
            if (!(g is Shovel)) { PatchSwingCoroutines(g.GetType()); }
            Plugin.Log.LogInfo("[Armas] Arma tipo pala aprendida al golpear: " + g.itemProperties.itemName + " (" + g.GetType().FullName + ")");
        }
        private static void PatchSwingCoroutines(Type weapon)
        {
            // Walks up from the weapon's own class and stops before GrabbableObject, so
            // enumerators declared in intermediate base classes are also patched.
            for (Type t = weapon; t != null && t != typeof(GrabbableObject); t = t.BaseType)
            {
                if (!patchedTypes.Add(t)) { continue; }
                foreach (Type nested in t.GetNestedTypes(BindingFlags.Public | BindingFlags.NonPublic))
                {
                    // Every nested enumerator type that has both a <>4__this field and a MoveNext
                    // method is patched, not only swing routines; the postfix only alters yields
                    // of WaitForSeconds.
                    if (!typeof(IEnumerator).IsAssignableFrom(nested)) { continue; }
                    FieldInfo thisField = AccessTools.Field(nested, "<>4__this");
                    MethodInfo moveNext = AccessTools.Method(nested, "MoveNext");
                    if (thisField == null || moveNext == null) { continue; }
                    try
                    {
                        harmony.Patch(moveNext, prefix: new HarmonyMethod(typeof(MeleeWeapons), "SwingPrefix"),
                            postfix: new HarmonyMethod(typeof(MeleeWeapons), "SwingPostfix"));
                        Plugin.Log.LogInfo("[Armas] Speed Cola acelera la rutina " + t.Name + "." + nested.Name);
                    }
                    catch (Exception e) { Plugin.Log.LogWarning("[Armas] No se pudo parchear " + t.Name + "." + nested.Name + ": " + e.Message); }
                }
            }
        }
        // Speed Cola shortens each WaitForSeconds the swing coroutine yields
        // (private field, set via reflection).
        private static readonly System.Reflection.FieldInfo secondsField =
            AccessTools.Field(typeof(WaitForSeconds), "m_Seconds");
        /// <summary>
        /// Finds the owning weapon through the enumerator's &lt;&gt;4__this field. __state stays
        /// false unless Speed Cola is active and the weapon is held by the local player, so other
        /// players' swings keep their normal timing.
        /// </summary>
        private static void SwingPrefix(object __instance, out bool __state)
        {
            __state = false;
            if (!SpeedCola.Active) { return; }
            GrabbableObject weapon = AccessTools.Field(__instance.GetType(), "<>4__this")?.GetValue(__instance) as GrabbableObject;
            PlayerControllerB local = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
            if (weapon == null || local == null || weapon.playerHeldBy != local) { return; }
            __state = true;
        }
        private static void SwingPostfix(object __instance, bool __result, bool __state)
        {
            // A false __result means the enumerator has finished and yielded nothing new.
            if (!__state || !__result || secondsField == null) { return; }
            object yielded = AccessTools.Field(__instance.GetType(), "<>2__current")?.GetValue(__instance);
            // Reads the value just yielded from <>2__current and shortens it in place; with Mult
            // 1.5, a 0.3 second wait becomes 0.2 seconds.
            if (yielded is WaitForSeconds w) { secondsField.SetValue(w, (float)secondsField.GetValue(w) / SpeedCola.Mult); }
        }
    }
}
