/*
 * Adds short typing aliases for perk purchases once the terminal awakes, as a Harmony postfix. For
 * each perk it builds the main word from the unlockable name, finds that noun under the "buy"
 * verb, and for each alias not already a keyword creates a TerminalKeyword that points at the same
 * result node under "buy" and, when present, under "info". The new keywords are written back to
 * allKeywords at the end. Any exception is caught and logged as a warning.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace CyleTia;

// Alias de escritura para el terminal
[HarmonyPatch(typeof(Terminal), "Awake")]
internal static class TerminalAliases
{
    /// <summary>
    /// Alias words per perk kind; a kind with no entry here gets no aliases.
    /// </summary>
    private static readonly Dictionary<PerkKind, string[]> Aliases = new()
    {
        [PerkKind.Juggernog] = new[] { "jugger", "juggernog", "jug" },
        [PerkKind.QuickRevive] = new[] { "quick", "quickrevive", "revive" },
        [PerkKind.SpeedCola] = new[] { "speed", "speedcola" },
        [PerkKind.StaminUp] = new[] { "stamin", "staminup", "stamina" },
        [PerkKind.ElementalPop] = new[] { "elemental", "elementalpop", "elem" },
        [PerkKind.MuleKick] = new[] { "mule", "mulekick", "kick" },
        [PerkKind.PhDFlopper] = new[] { "phd", "phdflopper", "flopper" },
        [PerkKind.WispTea] = new[] { "wisp", "wisptea", "tea" },
    };

    [HarmonyPostfix]
    private static void Postfix(Terminal __instance)
    {
        try
        {
            // A list copy lets new keywords be appended and then assigned back as an array at the
            // end.
            var keywords = __instance.terminalNodes.allKeywords.ToList();
            TerminalKeyword buy = keywords.FirstOrDefault(k => k.word == "buy");
            TerminalKeyword info = keywords.FirstOrDefault(k => k.word == "info");
            // Without a "buy" verb nothing is added; "info" is optional.
            if (buy == null) return;

            int count = 0;
            foreach (PerkDef pd in Perks.All)
            {
                // For example, "Speed Cola" becomes "speed-cola", which must match a noun already
                // under buy.
                string main = pd.UnlockableName.ToLowerInvariant().Replace(" ", "-");
                CompatibleNoun mainNoun = buy.compatibleNouns.FirstOrDefault(n => n.noun != null && n.noun.word == main);
                if (mainNoun == null)
                {
                    Plugin.Log.LogWarning($"[Terminal] No se encontro la palabra '{main}' de {pd.Name}");
                    continue;
                }
                CompatibleNoun infoMainNoun = info != null ? info.compatibleNouns.FirstOrDefault(n => n.noun != null && n.noun.word == main) : null;
                if (!Aliases.TryGetValue(pd.Kind, out string[] words)) continue;
                foreach (string word in words)
                {
                    // Skips an alias equal to the main word or to any existing keyword, including
                    // ones added earlier in this run, so no word is registered twice.
                    if (word == main || keywords.Any(k => k.word == word)) continue;
                    TerminalKeyword kw = ScriptableObject.CreateInstance<TerminalKeyword>();
                    kw.name = "CyleTia_" + word;
                    kw.word = word;
                    kw.isVerb = false;
                    kw.defaultVerb = buy;
                    keywords.Add(kw);
                    // compatibleNouns is an array, so it is rebuilt with the new noun that shares
                    // the main noun's result node.
                    buy.compatibleNouns = buy.compatibleNouns.Append(new CompatibleNoun(kw, mainNoun.result)).ToArray();
                    if (infoMainNoun != null) info.compatibleNouns = info.compatibleNouns.Append(new CompatibleNoun(kw, infoMainNoun.result)).ToArray();
                    count++;
                }
            }
            // Without this assignment the new keywords would exist only in the local list.
            __instance.terminalNodes.allKeywords = keywords.ToArray();
            Plugin.Log.LogInfo($"[Terminal] {count} alias agregados (ej: elemental, quick, speed, stamin, jugger)");
        }
        catch (Exception e) { Plugin.Log.LogWarning("[Terminal] No se pudieron agregar alias: " + e.Message); }
    }
}
