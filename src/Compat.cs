/*
 * Once, after GameNetworkManager.Start, it looks up another mod's HUD healing postfix by type name
 * and puts a prefix in front of it. The prefix skips that postfix while the local player holds the
 * perk tracked by Perks.Jug and has health at or above Perks.BaseMaxHealth, so health raised above
 * the base maximum is not cut back.
 */
using HarmonyLib;
using LethalLib.Extras;
using UnityEngine;

namespace CyleTia
{
	/// <summary>
	/// Compatibilidad con otros mods.
	/// </summary>
	[HarmonyPatch(typeof(GameNetworkManager), "Start")]
	static class Compat
	{
		static bool done;

		[HarmonyPostfix]
		static void Postfix()
		{
			if (done)
				return;
			done = true;
			var h = new Harmony("bravinex.cyletia.compat");

			var hud = AccessTools.TypeByName("LethalRegeneration.patches.HUDManagerPatch");
			var regenPost = AccessTools.Method(hud, "healingPostfix");
			if (regenPost != null)
			{
				h.Patch(regenPost, prefix: new HarmonyMethod(typeof(Compat), nameof(SkipRegenAboveMax)));
				Plugin.Log.LogInfo("[Compat] LethalRegeneration detectado: no recortara la vida de Juggernog");
			}
		}
		/// <summary>
		/// Returning false makes Harmony skip the original postfix; with no local player, the
		/// postfix runs as normal.
		/// </summary>
		static bool SkipRegenAboveMax()
		{
			var p = GameNetworkManager.Instance?.localPlayerController;
			return p == null || !Perks.Jug.LocalHasPerk || p.health < Perks.BaseMaxHealth;
		}
	}
}
