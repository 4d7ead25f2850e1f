using HarmonyLib;
using UnityEngine;

namespace CyleTia
{
	/// <summary>
	/// API pública para que otros mods puedan leer el estado de CyleTia sin depender
	/// de sus clases internas. Referencia el DLL y usa esta clase o BepInDependency.
	/// </summary>
	public static class CyleTiaAPI
	{
		/// <summary>Multiplicador de velocidad de recarga (1 si sin perk).</summary>
		public static float ReloadSpeedMultiplier => SpeedCola.Active ? SpeedCola.ReloadMult : 1f;

		/// <summary>Multiplicador de velocidad melee (1 si sin perk).</summary>
		public static float MeleeSpeedMultiplier => SpeedCola.Active ? SpeedCola.Mult : 1f;

		/// <summary>Indica si el jugador local tiene un perk concreto.</summary>
		public static bool HasPerk(string name)
		{
			// Matches by exact, case-sensitive name. The first perk with that name decides, and an
			// unknown name gives false.
			foreach (var p in Perks.All)
				if (p.Name == name)
					return p.LocalHasPerk;
			return false;
		}
	}
}
