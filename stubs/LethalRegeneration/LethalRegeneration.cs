// Stand-in for the LethalRegeneration mod, a BepInEx plug-in: its HUD patch, whose healingPostfix regenerates the local
// player's health by 1 each second and holds it at 100.
using System.Runtime.CompilerServices;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace LethalRegeneration
{
    [BepInPlugin("lethalregeneration", "LethalRegeneration", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        void Awake() => new Harmony("lethalregeneration").PatchAll(typeof(Plugin).Assembly);
    }
}

namespace LethalRegeneration.patches
{
    [HarmonyPatch(typeof(HUDManager), "LateUpdate")]
    public class HUDManagerPatch
    {
        static float timer;

        [HarmonyPostfix, MethodImpl(MethodImplOptions.NoInlining)]
        static void healingPostfix()
        {
            var player = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
            if (player == null || player.isPlayerDead) return;
            timer += Time.deltaTime;
            if (player.health >= 100) { player.health = 100; timer = 0f; }
            else if (timer >= 1f) { timer -= 1f; player.health++; }
        }
    }
}
