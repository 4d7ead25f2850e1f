/*
 * Turns the configuration's Spanish section and key names into English names and supplies English
 * texts. T returns the English argument and ignores the Spanish one. Bind wraps ConfigFile.Bind.
 * It replaces section and key through the Sections and Keys tables when they are found there,
 * keeps other names as given, and uses the English description, accepting the Spanish one without
 * using it.
 */
using System.Collections.Generic;
using BepInEx.Configuration;

namespace CyleTia
{
	/// <summary>
	/// Textos y nombres de configuración en inglés.
	/// </summary>
	internal static class L
	{
		/// <summary>
		/// Compile-time true, matching T, which only ever yields the English text.
		/// </summary>
		internal const bool EN = true;

		internal static string T(string es, string en) => en;

		// mapear las claves en castellano al nuevo idioma
		static readonly Dictionary<string, string> Sections = new Dictionary<string, string>
		{
			{ "Chapas", "BottleCaps" },
		};
		/// <summary>
		/// Lookups are exact and case-sensitive with the default string comparer; e.g. "Vida"
		/// becomes "Health", but "vida" is left unchanged.
		/// </summary>
		static readonly Dictionary<string, string> Keys = new Dictionary<string, string>
		{
			{ "PrecioMaquina", "MachinePrice" }, { "PrecioBotella", "DrinkPrice" }, { "Altura", "Height" },
			{ "RotacionModelo", "ModelRotation" }, { "AjusteAltura", "HeightOffset" },
			{ "IntervaloCancion", "JingleInterval" }, { "CancionAlComprar", "JingleOnPurchase" },
			{ "BrilloCartel", "SignGlow" }, { "LuzCartelIntensidad", "SignLightIntensity" }, { "LuzCartelRango", "SignLightRange" },
			{ "LuzBaseIntensidad", "BaseLightIntensity" }, { "LuzBaseRango", "BaseLightRange" },
			{ "Vida", "Health" }, { "AlturaRelativaJuggernog", "HeightRelativeToJuggernog" },
			{ "BrilloLogo", "LogoGlow" }, { "LuzLogoIntensidad", "LogoLightIntensity" }, { "LuzLogoRango", "LogoLightRange" },
			{ "CuracionPorcentaje", "HealPercent" }, { "SaludCritica", "CriticalHealth" },
			{ "AumentoVelocidad", "SpeedBonusPercent" }, { "ReduccionPesoArmas", "WeaponWeightReductionLb" },
			{ "BrilloLuces", "LightsGlow" }, { "LuzVentanaIntensidadV2", "WindowLightIntensity" }, { "LuzVentanaRango", "WindowLightRange" },
			{ "RecuperacionStamina", "StaminaRegenPercent" },
			{ "Valor", "Value" }, { "Rareza", "Rarity" }, { "Tamano", "Size" }, { "MostrarIconos", "ShowIcons" }, { "TamanoIcono", "IconSize" },
			{ "MargenIzquierdo", "MarginLeft" }, { "MargenInferior", "MarginBottom" },
			{ "PlantillaMueble", "FurnitureTemplate" }, { "TamanoBotella", "BottleSize" }, { "DuracionAnimacion", "DrinkAnimationSeconds" },
			{ "VolumenCancion", "JingleVolume" }, { "VolumenCompra", "PurchaseVolume" }, { "Distancia", "SoundDistance" },
			{ "AumentoRecarga", "ReloadSpeedBonusPercent" }, { "BrilloNeon", "NeonGlow" }, { "LuzPantallaIntensidad", "ScreenLightIntensity" }, { "LuzPantallaRango", "ScreenLightRange" },
			{ "DuracionBaterias", "BatteryLifeBonusPercent" }, { "ProbabilidadGolpe", "HitEffectChance" }, { "ProbabilidadZap", "ZapChance" }, { "DuracionZap", "ZapSeconds" }, { "DuracionStun", "StunSeconds" },
			{ "ProbabilidadBala", "FreeShellChance" }, { "Enfriamiento", "EffectCooldown" },
			{ "RegeneracionSegundos", "RegenIntervalSeconds" }, { "RegeneracionCantidad", "RegenAmount" }, { "SlotsExtra", "ExtraSlots" }, { "ReduccionCaida", "FallDamageReductionPercent" },
			{ "LuzEmblemaIntensidad", "EmblemLightIntensity" }, { "LuzEmblemaRango", "EmblemLightRange" },
			{ "LuzMedallonIntensidad", "MedallionLightIntensity" }, { "LuzMedallonRango", "MedallionLightRange" },
			{ "LuzLlamaIntensidad", "FlameLightIntensity" }, { "LuzLlamaRango", "FlameLightRange" },
			{ "RadioDeteccion", "DetectionRadius" }, { "DuracionParalisis", "ParalyzeSeconds" }, { "BrilloEnEspera", "CooldownBrightness" },
			{ "AnguloLuz", "LightConeAngle" }, { "BrilloAlrededor", "GlowIntensity" }, { "StunIgnoraResistencia", "StunIgnoresResistance" },
			{ "TamanoLlama", "FlameSize" }, { "AlturaLlama", "FlameHeight" }, { "LuzAfuera", "OutdoorLight" }, { "TeclaLuz", "LightToggleKey" },
		};

		/// <summary>Igual que Config.Bind pero sección y nombre se traducen al inglés.</summary>
		internal static ConfigEntry<T> Bind<T>(ConfigFile c, string section, string key, T def, string descEs, string descEn)
		{
			// E.g. Bind(c, "Chapas", "Valor", ...) is bound as section BottleCaps with key Value.
			if (Sections.TryGetValue(section, out string s))
				section = s;
			if (Keys.TryGetValue(key, out string k))
				key = k;
			// The entry is bound only under the translated names, so values stored in the file
			// under the Spanish names are not read by it.
			return c.Bind(section, key, def, descEn);
		}
	}
}
