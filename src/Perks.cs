/*
 * Builds the eight perk definitions and every tunable setting from a BepInEx ConfigFile, and keeps
 * them as static state that the rest of the mod reads. Init must run before any field here is
 * used, because until then every field is null. Init runs in this order: it creates each PerkDef
 * with its machine settings, binds that perk's gameplay settings, and rewrites stored values that
 * still equal earlier defaults. It then appends the perks to All in a fixed order and finally
 * stamps each one with its list position. Get maps a position back to a PerkDef, MaxHealth adds
 * the Juggernog bonus to BaseMaxHealth, and InfoText builds the terminal purchase text from the
 * current values.
 */
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace CyleTia
{
    /// <summary>
    /// Holds only static state, so every reader in the process shares the same config entries and
    /// PerkDef objects; nothing here is per player except what PerkDef itself tracks.
    /// </summary>
    internal static class Perks
    {
        /// <summary>
        /// The eight definitions, null until Init assigns them; each is also the same object that
        /// Init places in All, so changes made through either reference are seen through both.
        /// </summary>
        internal static PerkDef Jug, Quick, Speed, Stamin, EPop, Mule, PhD, Wisp;
        /// <summary>
        /// JugHealth is the absolute target health counted from a base of 100, not the bonus
        /// itself; JugBonus subtracts 100 from it. QuickCriticalHealth is the health value at which
        /// Quick Revive's heal fires.
        /// </summary>
        internal static ConfigEntry<int> JugHealth, QuickHealPercent, QuickCriticalHealth;
        /// <summary>
        /// Interval in seconds between Quick Revive regeneration ticks; its description says 0
        /// turns regeneration off.
        /// </summary>
        internal static ConfigEntry<float> QuickRegenSeconds;
        /// <summary>
        /// Health added on each regeneration tick; paired with QuickRegenSeconds, the defaults give
        /// 2 health every 4 seconds.
        /// </summary>
        internal static ConfigEntry<int> QuickRegenAmount;
        /// <summary>
        /// Number of inventory slots Mule Kick adds; InfoText prints it as given.
        /// </summary>
        internal static ConfigEntry<int> MuleExtraSlots;
        /// <summary>
        /// Percent removed from fall damage; at the default 50 a 40 point fall would cost 20, going
        /// by its description.
        /// </summary>
        internal static ConfigEntry<float> PhDFallReduction;
        /// <summary>
        /// Bound under the General section because both Wisp Tea and Elemental Pop stun effects
        /// read it; false leaves each enemy's own resistance in play.
        /// </summary>
        internal static ConfigEntry<bool> StunIgnoreResistance;
        /// <summary>
        /// Light and glow settings for the Wisp Tea flame; intensities are in lumens and the range
        /// is in meters, per their descriptions.
        /// </summary>
        internal static ConfigEntry<float> WispLightIntensity, WispLightRange, WispLightAngle, WispGlowIntensity;
        /// <summary>
        /// Detection radius, stun length, cooldown, cooldown dimming factor and flame size and
        /// position for Wisp Tea; the cooldown is in seconds and InfoText shows it in minutes.
        /// </summary>
        internal static ConfigEntry<float> WispRadius, WispStunSeconds, WispCooldown, WispCooldownDim, WispFlameSize, WispHeight;
        /// <summary>
        /// Multiplier applied to the flame light outside the facility; at 0.35 the default 2500
        /// lumens would become 875.
        /// </summary>
        internal static ConfigEntry<float> WispOutdoorFactor;
        /// <summary>
        /// Kept as plain text such as "5", "F" or "Numpad5"; InfoText shows it inside square
        /// brackets.
        /// </summary>
        internal static ConfigEntry<string> WispToggleKey;
        /// <summary>
        /// Speed Cola percentages and weight cut, plus the Stamin-Up movement percent; percents are
        /// extra on top of normal, so 50 means one and a half times as fast.
        /// </summary>
        internal static ConfigEntry<float> SpeedPercent, SpeedWeightLb, StaminSpeedPercent;
        /// <summary>
        /// Stamin-Up stamina recovery percent and the Speed Cola shotgun reload percent.
        /// </summary>
        internal static ConfigEntry<float> StaminRegenPercent, SpeedReloadPercent;
        /// <summary>
        /// Elemental Pop percentages on a 0 to 100 scale; the zap chance is the share of triggered
        /// hit effects that become a zap, and the rest become a stun.
        /// </summary>
        internal static ConfigEntry<float> EPopBatteryPercent, EPopHitChance, EPopZapChance;
        /// <summary>
        /// Elemental Pop durations in seconds, the shotgun shell saving chance in percent, and the
        /// wait in seconds between random effects.
        /// </summary>
        internal static ConfigEntry<float> EPopZapSeconds, EPopStunSeconds, EPopAmmoChance, EPopCooldown;
        /// <summary>
        /// Bottle cap scrap value and spawn weight; the description puts common scrap at about 20
        /// to 60, so the default 4 makes caps rare.
        /// </summary>
        internal static ConfigEntry<int> CapValue, CapRarity;
        /// <summary>
        /// Bottle cap diameter in meters.
        /// </summary>
        internal static ConfigEntry<float> CapSize;
        /// <summary>
        /// Turns the active perk icon row on or off.
        /// </summary>
        internal static ConfigEntry<bool> HudEnabled;
        /// <summary>
        /// Icon size and its offsets from the left and bottom screen edges.
        /// </summary>
        internal static ConfigEntry<float> HudIconSize, HudMarginX, HudMarginY;

        /// <summary>
        /// Ordered registry of all perks; Init fills it, and a perk's Index is its position here.
        /// The reference is readonly but the contents are not. Init appends without clearing, so
        /// Init must run only once; a second call would leave sixteen entries.
        /// </summary>
        internal static readonly List<PerkDef> All = new List<PerkDef>();
        /// <summary>
        /// Starts at 100. MaxHealth adds the Juggernog bonus on top of whatever this holds, so if
        /// it were 120 and JugHealth were 165, MaxHealth with the perk would be 120 + 65 = 185.
        /// </summary>
        internal static int BaseMaxHealth = 100;

        /// <summary>
        /// Every ConfigEntry comes from the ConfigFile passed in, and the PerkDef objects are built
        /// in the same order they are later added to All. The perk-specific extras are bound right
        /// after each definition, so a description can use that perk's Name.
        /// </summary>
        internal static void Init(ConfigFile c)
        {
            // For Juggernog only, RelativeHeight holds an absolute height in meters (2.8). The
            // other machines store a fraction of this value, according to their own descriptions.
            Jug = new PerkDef
            {
                Kind = PerkKind.Juggernog,
                Name = "Juggernog",
                UnlockableName = "Juggernog",
                PrefabName = "LorvavioJuggernogMachine",
                ModelBase = "JuggernogMachine",
                BottleBase = "JuggernogBottle",
                JingleFile = "Juggernog_Jingle.ogg",
                BuyFile = "Juggernog_Compra.ogg",
                GlowColor = new Color(1.00f, 0.07f, 0.05f),
                SignLightModel = new Vector3(0f, 0.93f, 0.28f),
                BaseLightModel = new Vector3(0f, 0.02f, 0.28f),
                MachinePrice = L.Bind(c, "Juggernog", "PrecioMaquina", 550, "Precio de la maquina en la terminal (comando: juggernog).", "Machine price in the terminal (command: juggernog)."),
                DrinkPrice = L.Bind(c, "Juggernog", "PrecioBotella", 50, "Creditos que cuesta cada botella.", "Credits each drink costs."),
                RelativeHeight = L.Bind(c, "Juggernog", "Altura", 2.8f, "Altura de la maquina en metros (el jugador mide unos 2.5).", "Machine height in meters (the player is about 2.5)."),
                RotationY = L.Bind(c, "Juggernog", "RotacionModelo", 0f, "Giro del modelo en grados por si queda mirando a la pared.", "Model rotation in degrees, in case it faces the wall."),
                HeightAdjust = L.Bind(c, "Juggernog", "AjusteAltura", 0f, "Sube (+) o baja (-) el modelo en metros.", "Raises (+) or lowers (-) the model in meters."),
                JingleInterval = L.Bind(c, "Juggernog", "IntervaloCancion", 240f, "Segundos entre cada cancion (240 = 4 min).", "Seconds between jingles (240 = 4 min)."),
                JingleOnBuy = L.Bind(c, "Juggernog", "CancionAlComprar", true, "Tocar la cancion al comprar la maquina.", "Play the jingle when the machine is bought."),
                SignEmission = L.Bind(c, "Juggernog", "BrilloCartel", 0.35f, "Brillo rojo del cartel con el + (0 = apagado).", "Red glow of the + sign (0 = off)."),
                SignLight = L.Bind(c, "Juggernog", "LuzCartelIntensidad", 25f, "Intensidad de la luz del cartel (lumenes).", "Sign light intensity (lumens)."),
                SignRange = L.Bind(c, "Juggernog", "LuzCartelRango", 1.2f, "Alcance de la luz del cartel (metros).", "Sign light range (meters)."),
                BaseLight = L.Bind(c, "Juggernog", "LuzBaseIntensidad", 60f, "Intensidad de la luz de la base (lumenes).", "Base light intensity (lumens)."),
                BaseRange = L.Bind(c, "Juggernog", "LuzBaseRango", 1.3f, "Alcance de la luz de la base (metros).", "Base light range (meters)."),
            };
            // Runs on every start, so a stored 650 is always turned back into 550, even if it was
            // typed in by hand; any other value is left alone.
            if (Jug.MachinePrice.Value == 650) Jug.MachinePrice.Value = 550;  // migración del precio anterior
            // Bound after Jug exists, because both description texts interpolate Jug.Name. The
            // default 165 gives a bonus of 65 through JugBonus.
            JugHealth = L.Bind(c, "Juggernog", "Vida", 165, $"Vida maxima con {Jug.Name} partiendo de 100 (suma +65; si otro mod sube tu vida, se suma encima).", $"Max health with {Jug.Name} starting from 100 (adds +65; if another mod raises your health, it stacks on top).");

            // Quick Revive's RelativeHeight of 0.75 is a fraction of Juggernog's height; with
            // Juggernog at 2.8 m, its description puts it at 3/4 of that, which is 2.1 m.
            Quick = new PerkDef
            {
                Kind = PerkKind.QuickRevive,
                Name = "Quick Revive",
                UnlockableName = "Quick Revive",
                PrefabName = "LorvavioQuickReviveMachine",
                ModelBase = "QuickReviveMachine",
                BottleBase = "QuickReviveBottle",
                JingleFile = "QuickRevive_Jingle.ogg",
                BuyFile = "QuickRevive_Compra.ogg",
                GlowColor = new Color(0.15f, 0.72f, 1.00f),           // azul celeste (textura Lapida.png)
                SignLightModel = new Vector3(0f, 0.84f, 0.02f),       // el rectangulo azul, al lado de la lapida
                BaseLightModel = new Vector3(0f, 0.02f, 0.38f),
                MachinePrice = L.Bind(c, "QuickRevive", "PrecioMaquina", 350, "Precio de la maquina en la terminal (comando: quick-revive).", "Machine price in the terminal (command: quick-revive)."),
                DrinkPrice = L.Bind(c, "QuickRevive", "PrecioBotella", 30, "Creditos que cuesta cada botella.", "Credits each drink costs."),
                RelativeHeight = L.Bind(c, "QuickRevive", "AlturaRelativaJuggernog", 0.75f, "Altura de la maquina respecto a Juggernog (0.75 = 3/4).", "Machine height relative to Juggernog (0.75 = 3/4)."),
                RotationY = L.Bind(c, "QuickRevive", "RotacionModelo", 0f, "Giro del modelo en grados por si queda mirando a la pared.", "Model rotation in degrees, in case it faces the wall."),
                HeightAdjust = L.Bind(c, "QuickRevive", "AjusteAltura", 0f, "Sube (+) o baja (-) el modelo en metros.", "Raises (+) or lowers (-) the model in meters."),
                JingleInterval = L.Bind(c, "QuickRevive", "IntervaloCancion", 420f, "Segundos entre cada cancion (420 = 7 min).", "Seconds between jingles (420 = 7 min)."),
                JingleOnBuy = L.Bind(c, "QuickRevive", "CancionAlComprar", true, "Tocar la cancion al comprar la maquina.", "Play the jingle when the machine is bought."),
                SignEmission = L.Bind(c, "QuickRevive", "BrilloLogo", 0.30f, "Brillo celeste del logo de la lapida (0 = apagado).", "Light blue glow of the tombstone logo (0 = off)."),
                SignLight = L.Bind(c, "QuickRevive", "LuzLogoIntensidad", 20f, "Intensidad de la luz del logo (lumenes).", "Logo light intensity (lumens)."),
                SignRange = L.Bind(c, "QuickRevive", "LuzLogoRango", 1f, "Alcance de la luz del logo (metros).", "Logo light range (meters)."),
                BaseLight = L.Bind(c, "QuickRevive", "LuzBaseIntensidad", 140f, "Intensidad de la luz celeste de la base (lumenes).", "Light blue base light intensity (lumens)."),
                BaseRange = L.Bind(c, "QuickRevive", "LuzBaseRango", 1.6f, "Alcance de la luz de la base (metros).", "Base light range (meters).")
            };
            // Percent of maximum health restored once health reaches the critical value; at 50 and
            // a maximum of 165 that is 82.5 points before any rounding elsewhere.
            QuickHealPercent = L.Bind(c, "QuickRevive", "CuracionPorcentaje", 50, "Porcentaje de la vida maxima que cura al llegar a salud critica.", "Percent of max health healed when reaching critical health.");
            // Threshold health for the Quick Revive heal; the default 20 matches the game's own
            // critical injury line named in the description.
            QuickCriticalHealth = L.Bind(c, "QuickRevive", "SaludCritica", 20, "Vida a la que se activa Quick Revive (el juego marca herido grave por debajo de 20).", "Health at which Quick Revive triggers (the game marks critical injury below 20).");
            // Float seconds; InfoText prints it with the "0" format, so 2.6 would be shown as "3"
            // while the stored value stays 2.6.
            QuickRegenSeconds = L.Bind(c, "QuickRevive", "RegeneracionSegundos", 4f, "Cada cuantos segundos regenera vida mientras tengas Quick Revive (0 = sin regeneracion).", "How often (seconds) you regenerate health while you have Quick Revive (0 = no regeneration).");
            // Integer amount per tick, so fractional health cannot be configured.
            QuickRegenAmount = L.Bind(c, "QuickRevive", "RegeneracionCantidad", 2, "Vida que regenera cada vez.", "Health regenerated each time.");

            // Speed Cola keeps a slightly off-center sign light position (-0.03 on X), unlike the
            // other machines, which all use 0 for X.
            Speed = new PerkDef
            {
                Kind = PerkKind.SpeedCola,
                Name = "Speed Cola",
                UnlockableName = "Speed Cola",
                PrefabName = "LorvavioSpeedColaMachine",
                ModelBase = "SpeedColaMachine",
                BottleBase = "SpeedColaBottle",
                JingleFile = "SpeedCola_Jingle.ogg",
                BuyFile = "SpeedCola_Compra.ogg",
                GlowColor = new Color(0.30f, 1.00f, 0.20f),
                SignLightModel = new Vector3(-0.03f, 0.89f, 0.20f),   // el cuadrado verde
                BaseLightModel = new Vector3(0f, 0.02f, 0.26f),
                MachinePrice = L.Bind(c, "SpeedCola", "PrecioMaquina", 300, "Precio de la maquina en la terminal (comando: speed-cola).", "Machine price in the terminal (command: speed-cola)."),
                DrinkPrice = L.Bind(c, "SpeedCola", "PrecioBotella", 30, "Creditos que cuesta cada botella.", "Credits each drink costs."),
                RelativeHeight = L.Bind(c, "SpeedCola", "AlturaRelativaJuggernog", 1.00f, "Altura de la maquina respecto a Juggernog (1 = igual).", "Machine height relative to Juggernog (1 = same)."),
                RotationY = L.Bind(c, "SpeedCola", "RotacionModelo", 0f, "Giro del modelo en grados por si queda mirando a la pared.", "Model rotation in degrees, in case it faces the wall."),
                HeightAdjust = L.Bind(c, "SpeedCola", "AjusteAltura", 0f, "Sube (+) o baja (-) el modelo en metros.", "Raises (+) or lowers (-) the model in meters."),
                JingleInterval = L.Bind(c, "SpeedCola", "IntervaloCancion", 600f, "Segundos entre cada cancion (600 = 10 min).", "Seconds between jingles (600 = 10 min)."),
                JingleOnBuy = L.Bind(c, "SpeedCola", "CancionAlComprar", true, "Tocar la cancion al comprar la maquina.", "Play the jingle when the machine is bought."),
                SignEmission = L.Bind(c, "SpeedCola", "BrilloLogo", 0.30f, "Brillo verde del logo (0 = apagado).", "Green logo glow (0 = off)."),
                SignLight = L.Bind(c, "SpeedCola", "LuzLogoIntensidad", 20f, "Intensidad de la luz del logo (lumenes).", "Logo light intensity (lumens)."),
                SignRange = L.Bind(c, "SpeedCola", "LuzLogoRango", 1f, "Alcance de la luz del logo (metros).", "Logo light range (meters)."),
                BaseLight = L.Bind(c, "SpeedCola", "LuzBaseIntensidad", 140f, "Intensidad de la luz verde de la base (lumenes).", "Green base light intensity (lumens)."),
                BaseRange = L.Bind(c, "SpeedCola", "LuzBaseRango", 1.6f, "Alcance de la luz de la base (metros).", "Base light range (meters).")
            };
            // One percentage covers three actions: shovel-type weapon swings, hold-E interactions
            // and ladder climbing.
            SpeedPercent = L.Bind(c, "SpeedCola", "AumentoVelocidad", 50f, "Porcentaje extra de velocidad al golpear con armas tipo pala, mantener E (puertas, etc.) y subir escaleras.", "Extra speed percent for shovel-type weapon swings, hold-E interactions (doors, etc.) and ladder climbing.");
            // Pounds taken off shovel-type weapons only while the perk is held.
            SpeedWeightLb = L.Bind(c, "SpeedCola", "ReduccionPesoArmas", 3f, "Libras que pesan menos las armas tipo pala mientras tengas Speed Cola.", "Pounds removed from shovel-type weapons while you have Speed Cola.");
            // Applies to shotguns and to weapons built on them, per its description.
            SpeedReloadPercent = L.Bind(c, "SpeedCola", "AumentoRecarga", 50f, "Porcentaje extra de velocidad de recarga de escopetas (y armas basadas en ella).", "Extra reload speed percent for shotguns (and weapons based on them).");

            // Stamin-Up's sign key name ends in V2, so a value stored under the older key name is
            // not picked up here.
            Stamin = new PerkDef
            {
                Kind = PerkKind.StaminUp,
                Name = "Stamin-Up",
                UnlockableName = "Stamin-Up",
                PrefabName = "LorvavioStaminUpMachine",
                ModelBase = "StaminUpMachine",
                BottleBase = "StaminUpBottle",
                JingleFile = "StaminUp_Jingle.ogg",
                BuyFile = "StaminUp_Compra.ogg",
                GlowColor = new Color(1.00f, 0.55f, 0.12f),
                SignLightModel = new Vector3(0f, 0.83f, 0.35f),       // la ventanita
                BaseLightModel = new Vector3(0f, 0.02f, 0.24f),
                MachinePrice = L.Bind(c, "StaminUp", "PrecioMaquina", 300, "Precio de la maquina en la terminal (comando: stamin-up).", "Machine price in the terminal (command: stamin-up)."),
                DrinkPrice = L.Bind(c, "StaminUp", "PrecioBotella", 30, "Creditos que cuesta cada botella.", "Credits each drink costs."),
                RelativeHeight = L.Bind(c, "StaminUp", "AlturaRelativaJuggernog", 1.00f, "Altura de la maquina respecto a Juggernog (1 = igual).", "Machine height relative to Juggernog (1 = same)."),
                RotationY = L.Bind(c, "StaminUp", "RotacionModelo", 0f, "Giro del modelo en grados por si queda mirando a la pared.", "Model rotation in degrees, in case it faces the wall."),
                HeightAdjust = L.Bind(c, "StaminUp", "AjusteAltura", 0f, "Sube (+) o baja (-) el modelo en metros.", "Raises (+) or lowers (-) the model in meters."),
                JingleInterval = L.Bind(c, "StaminUp", "IntervaloCancion", 720f, "Segundos entre cada cancion (720 = 12 min).", "Seconds between jingles (720 = 12 min)."),
                JingleOnBuy = L.Bind(c, "StaminUp", "CancionAlComprar", true, "Tocar la cancion al comprar la maquina.", "Play the jingle when the machine is bought."),
                SignEmission = L.Bind(c, "StaminUp", "BrilloLuces", 0.6f, "Brillo de la ventana, paneles de rombos y tubos de luz (0 = apagado).", "Glow of the window, diamond panels and light tubes (0 = off)."),
                SignLight = L.Bind(c, "StaminUp", "LuzVentanaIntensidadV2", 8f, "Intensidad de la luz de la ventana (lumenes).", "Window light intensity (lumens)."),
                SignRange = L.Bind(c, "StaminUp", "LuzVentanaRango", 1.2f, "Alcance de la luz de la ventana (metros).", "Window light range (meters)."),
                BaseLight = L.Bind(c, "StaminUp", "LuzBaseIntensidad", 140f, "Intensidad de la luz naranja de la base (lumenes).", "Orange base light intensity (lumens)."),
                BaseRange = L.Bind(c, "StaminUp", "LuzBaseRango", 1.6f, "Alcance de la luz de la base (metros).", "Base light range (meters).")
            };
            // Default 20; the migration further down rewrites a stored 33 to 20.
            StaminSpeedPercent = L.Bind(c, "StaminUp", "AumentoVelocidad", 20f, "Porcentaje extra de velocidad de movimiento.", "Extra movement speed percent.");
            // Default 20; the migration further down rewrites a stored 15 to 20.
            StaminRegenPercent = L.Bind(c, "StaminUp", "RecuperacionStamina", 20f, "Porcentaje extra de velocidad de recuperacion de la stamina.", "Extra stamina regeneration speed percent.");

            // Elemental Pop is the only definition here that sets ScreenModel; the other perks
            // leave it at whatever PerkDef defaults to.
            EPop = new PerkDef
            {
                Kind = PerkKind.ElementalPop,
                Name = "Elemental Pop",
                UnlockableName = "Elemental Pop",
                PrefabName = "LorvavioElementalPopMachine",
                ModelBase = "ElementalPopMachine",
                BottleBase = "ElementalPopBottle",
                JingleFile = "ElementalPop_Jingle.ogg",
                BuyFile = "ElementalPop_Compra.ogg",
                GlowColor = new Color(1.00f, 0.30f, 0.85f),
                EmissionTint = Color.white,                            // la pantalla ya trae su brillo en la textura
                ScreenModel = "ElementalPopScreen",
                SignLightModel = new Vector3(0f, 0.61f, 0.20f),
                BaseLightModel = new Vector3(0f, 0.02f, 0.32f),
                MachinePrice = L.Bind(c, "ElementalPop", "PrecioMaquina", 450, "Precio de la maquina en la terminal (comando: elemental-pop).", "Machine price in the terminal (command: elemental-pop)."),
                DrinkPrice = L.Bind(c, "ElementalPop", "PrecioBotella", 40, "Creditos que cuesta cada botella.", "Credits each drink costs."),
                RelativeHeight = L.Bind(c, "ElementalPop", "AlturaRelativaJuggernog", 0.9f, "Altura de la maquina respecto a Juggernog (0.9 = 9/10).", "Machine height relative to Juggernog (0.9 = 9/10)."),
                RotationY = L.Bind(c, "ElementalPop", "RotacionModelo", 0f, "Giro del modelo en grados por si queda mirando a la pared.", "Model rotation in degrees, in case it faces the wall."),
                HeightAdjust = L.Bind(c, "ElementalPop", "AjusteAltura", 0f, "Sube (+) o baja (-) el modelo en metros.", "Raises (+) or lowers (-) the model in meters."),
                JingleInterval = L.Bind(c, "ElementalPop", "IntervaloCancion", 600f, "Segundos entre cada cancion (600 = 10 min).", "Seconds between jingles (600 = 10 min)."),
                JingleOnBuy = L.Bind(c, "ElementalPop", "CancionAlComprar", true, "Tocar la cancion al comprar la maquina.", "Play the jingle when the machine is bought."),
                SignEmission = L.Bind(c, "ElementalPop", "BrilloNeon", 1f, "Brillo de los neones (0 = apagado).", "Neon glow (0 = off)."),
                SignLight = L.Bind(c, "ElementalPop", "LuzPantallaIntensidad", 30f, "Intensidad de la luz de la pantalla (lumenes).", "Screen light intensity (lumens)."),
                SignRange = L.Bind(c, "ElementalPop", "LuzPantallaRango", 1.5f, "Alcance de la luz de la pantalla (metros).", "Screen light range (meters)."),
                BaseLight = L.Bind(c, "ElementalPop", "LuzBaseIntensidad", 120f, "Intensidad de la luz rosa de la base (lumenes).", "Pink base light intensity (lumens)."),
                BaseRange = L.Bind(c, "ElementalPop", "LuzBaseRango", 1.6f, "Alcance de la luz de la base (metros).", "Base light range (meters).")
            };
            // Percent longer battery life; at 50 a charge lasting 100 seconds would last 150,
            // going by its description.
            EPopBatteryPercent = L.Bind(c, "ElementalPop", "DuracionBaterias", 50f, "Porcentaje extra de duracion de los objetos con bateria.", "Extra battery life percent for battery-powered items.");
            // First roll of a hit effect: at 25, one shovel-type hit in four on average triggers
            // an effect, subject to EPopCooldown.
            EPopHitChance = L.Bind(c, "ElementalPop", "ProbabilidadGolpe", 25f, "Probabilidad (%) de que un golpe con arma tipo pala (incluye armas de otros mods como pico o hacha) active un efecto.", "Chance (%) that a shovel-type weapon hit (including other mods' weapons like pickaxes or axes) triggers an effect.");
            // Second roll, taken only among triggered effects: with 25 and 75, each hit gives a
            // zap 0.25 × 0.75 = 18.75% of the time and a stun 6.25% of the time.
            EPopZapChance = L.Bind(c, "ElementalPop", "ProbabilidadZap", 75f, "De los efectos de golpe, probabilidad (%) de que sea zap (el resto es stun).", "Of the hit effects, chance (%) of zap (the rest is stun).");
            // Default 3; the migration further down rewrites a stored 1 or 2 to 3.
            EPopZapSeconds = L.Bind(c, "ElementalPop", "DuracionZap", 3f, "Segundos que el zap paraliza al enemigo.", "Seconds the zap paralyzes the enemy.");
            // Its description says the stun does not affect players; StunIgnoreResistance decides
            // whether enemy resistance can shorten it.
            EPopStunSeconds = L.Bind(c, "ElementalPop", "DuracionStun", 3f, "Segundos que el stun aturde al enemigo (no afecta a jugadores).", "Seconds the stun stuns the enemy (does not affect players).");
            // Percent chance that a shotgun shot keeps its shell.
            EPopAmmoChance = L.Bind(c, "ElementalPop", "ProbabilidadBala", 15f, "Probabilidad (%) de que un disparo de escopeta no gaste la bala.", "Chance (%) that a shotgun shot does not use up the shell.");
            // Seconds between random Elemental Pop effects; InfoText lists it as the wait between
            // effects.
            EPopCooldown = L.Bind(c, "ElementalPop", "Enfriamiento", 5f, "Segundos de espera entre efectos al azar.", "Cooldown in seconds between random effects.");

            // Mule Kick, like Elemental Pop, PhD Flopper and Wisp Tea, sets EmissionTint to white;
            // Juggernog, Quick Revive, Speed Cola and Stamin-Up do not set it.
            Mule = new PerkDef
            {
                Kind = PerkKind.MuleKick,
                Name = "Mule Kick",
                UnlockableName = "Mule Kick",
                PrefabName = "LorvavioMuleKickMachine",
                ModelBase = "MuleKickMachine",
                BottleBase = "MuleKickBottle",
                JingleFile = "MuleKick_Jingle.ogg",
                BuyFile = "MuleKick_Compra.ogg",
                GlowColor = new Color(0.45f, 1.00f, 0.30f),
                EmissionTint = Color.white,                            // el neon ya trae su color
                SignLightModel = new Vector3(0f, 0.87f, 0.15f),        // el neon verde
                BaseLightModel = new Vector3(0f, 0.02f, 0.26f),
                MachinePrice = L.Bind(c, "MuleKick", "PrecioMaquina", 400, "Precio de la maquina en la terminal (comando: mule).", "Machine price in the terminal (command: mule)."),
                DrinkPrice = L.Bind(c, "MuleKick", "PrecioBotella", 20, "Creditos que cuesta cada botella.", "Credits each drink costs."),
                RelativeHeight = L.Bind(c, "MuleKick", "AlturaRelativaJuggernog", 0.9f, "Altura de la maquina respecto a Juggernog (0.9 = 9/10).", "Machine height relative to Juggernog (0.9 = 9/10)."),
                RotationY = L.Bind(c, "MuleKick", "RotacionModelo", 0f, "Giro del modelo en grados por si queda mirando a la pared.", "Model rotation in degrees, in case it faces the wall."),
                HeightAdjust = L.Bind(c, "MuleKick", "AjusteAltura", 0f, "Sube (+) o baja (-) el modelo en metros.", "Raises (+) or lowers (-) the model in meters."),
                JingleInterval = L.Bind(c, "MuleKick", "IntervaloCancion", 600f, "Segundos entre cada cancion (600 = 10 min).", "Seconds between jingles (600 = 10 min)."),
                JingleOnBuy = L.Bind(c, "MuleKick", "CancionAlComprar", true, "Tocar la cancion al comprar la maquina.", "Play the jingle when the machine is bought."),
                SignEmission = L.Bind(c, "MuleKick", "BrilloLogo", 1f, "Brillo del cartel con el logo (0 = apagado).", "Logo sign glow (0 = off)."),
                SignLight = L.Bind(c, "MuleKick", "LuzLogoIntensidad", 35f, "Intensidad de la luz del logo (lumenes).", "Logo light intensity (lumens)."),
                SignRange = L.Bind(c, "MuleKick", "LuzLogoRango", 1f, "Alcance de la luz del logo (metros).", "Logo light range (meters)."),
                BaseLight = L.Bind(c, "MuleKick", "LuzBaseIntensidad", 180f, "Intensidad de la luz verde de la base (lumenes).", "Green base light intensity (lumens)."),
                BaseRange = L.Bind(c, "MuleKick", "LuzBaseRango", 1.6f, "Alcance de la luz de la base (metros).", "Base light range (meters).")
            };
            // Integer slot count; InfoText prints it with "slot(s)" so that singular and plural
            // both read correctly.
            MuleExtraSlots = L.Bind(c, "MuleKick", "SlotsExtra", 1, "Slots de inventario extra con Mule Kick.", "Extra inventory slots with Mule Kick.");

            // PhD Flopper's default jingle interval is 900 s; the migration further down rewrites
            // a stored 600 to match.
            PhD = new PerkDef
            {
                Kind = PerkKind.PhDFlopper,
                Name = "PhD Flopper",
                UnlockableName = "PhD Flopper",
                PrefabName = "LorvavioPhDFlopperMachine",
                ModelBase = "PhDFlopperMachine",
                BottleBase = "PhDFlopperBottle",
                JingleFile = "PhDFlopper_Jingle.ogg",
                BuyFile = "PhDFlopper_Compra.ogg",
                GlowColor = new Color(0.70f, 0.30f, 1.00f),
                EmissionTint = Color.white,                            // el marco y la bombilla arrancan apagados
                SignLightModel = new Vector3(0f, 0.85f, 0.15f),        // el medallion
                BaseLightModel = new Vector3(0f, 0.02f, 0.20f),
                MachinePrice = L.Bind(c, "PhDFlopper", "PrecioMaquina", 325, "Precio de la maquina en la terminal (comando: phd).", "Machine price in the terminal (command: phd)."),
                DrinkPrice = L.Bind(c, "PhDFlopper", "PrecioBotella", 35, "Creditos que cuesta cada botella.", "Credits each drink costs."),
                RelativeHeight = L.Bind(c, "PhDFlopper", "AlturaRelativaJuggernog", 1.00f, "Altura de la maquina respecto a Juggernog (1 = igual).", "Machine height relative to Juggernog (1 = same)."),
                RotationY = L.Bind(c, "PhDFlopper", "RotacionModelo", 0f, "Giro del modelo en grados por si queda mirando a la pared.", "Model rotation in degrees, in case it faces the wall."),
                HeightAdjust = L.Bind(c, "PhDFlopper", "AjusteAltura", 0f, "Sube (+) o baja (-) el modelo en metros.", "Raises (+) or lowers (-) the model in meters."),
                JingleInterval = L.Bind(c, "PhDFlopper", "IntervaloCancion", 900f, "Segundos entre cada cancion (900 = 15 min).", "Seconds between jingles (900 = 15 min)."),
                JingleOnBuy = L.Bind(c, "PhDFlopper", "CancionAlComprar", true, "Tocar la cancion al comprar la maquina.", "Play the jingle when the machine is bought."),
                SignEmission = L.Bind(c, "PhDFlopper", "BrilloLuces", 1f, "Brillo de bombillas, neon, estrellas y letreros (0 = apagado).", "Glow of bulbs, neon, stars and signs (0 = off)."),
                SignLight = L.Bind(c, "PhDFlopper", "LuzEmblemaIntensidad", 40f, "Intensidad de la luz calida del emblema (lumenes).", "Warm emblem light intensity (lumens)."),
                SignRange = L.Bind(c, "PhDFlopper", "LuzEmblemaRango", 1.6f, "Alcance de la luz del emblema (metros).", "Emblem light range (meters)."),
                BaseLight = L.Bind(c, "PhDFlopper", "LuzBaseIntensidad", 150f, "Intensidad de la luz morada de la base (lumenes).", "Purple base light intensity (lumens)."),
                BaseRange = L.Bind(c, "PhDFlopper", "LuzBaseRango", 1.6f, "Alcance de la luz de la base (metros).", "Base light range (meters).")
            };
            // Percent reduction only; InfoText pairs it with explosion immunity, which has no
            // setting of its own here.
            PhDFallReduction = L.Bind(c, "PhDFlopper", "ReduccionCaida", 50f, "Porcentaje menos de dano por caida.", "Percent less fall damage.");

            // Wisp Tea uses 0.75 for RelativeHeight, the same fraction as Quick Revive, as its
            // description notes.
            Wisp = new PerkDef
            {
                Kind = PerkKind.WispTea,
                Name = "Wisp Tea",
                UnlockableName = "Wisp Tea",
                PrefabName = "LorvavioWispTeaMachine",
                ModelBase = "WispTeaMachine",
                BottleBase = "WispTeaBottle",
                JingleFile = "WispTea_Jingle.ogg",
                BuyFile = "WispTea_Compra.ogg",
                GlowColor = new Color(0.35f, 0.60f, 1.00f),
                EmissionTint = Color.white,                            // medallón y cuentas de porcelana
                SignLightModel = new Vector3(0f, 0.88f, 0.30f),        // el medallón
                BaseLightModel = new Vector3(0f, 0.02f, 0.30f),
                MachinePrice = L.Bind(c, "WispTea", "PrecioMaquina", 450, "Precio de la maquina en la terminal (comando: wisp).", "Machine price in the terminal (command: wisp)."),
                DrinkPrice = L.Bind(c, "WispTea", "PrecioBotella", 40, "Creditos que cuesta cada botella.", "Credits each drink costs."),
                RelativeHeight = L.Bind(c, "WispTea", "AlturaRelativaJuggernog", 0.75f, "Altura de la maquina respecto a Juggernog (0.75 = igual que Quick Revive).", "Machine height relative to Juggernog (0.75 = same as Quick Revive)."),
                RotationY = L.Bind(c, "WispTea", "RotacionModelo", 0f, "Giro del modelo en grados por si queda mirando a la pared.", "Model rotation in degrees, in case it faces the wall."),
                HeightAdjust = L.Bind(c, "WispTea", "AjusteAltura", 0f, "Sube (+) o baja (-) el modelo en metros.", "Raises (+) or lowers (-) the model in meters."),
                JingleInterval = L.Bind(c, "WispTea", "IntervaloCancion", 600f, "Segundos entre cada cancion (600 = 10 min).", "Seconds between jingles (600 = 10 min)."),
                JingleOnBuy = L.Bind(c, "WispTea", "CancionAlComprar", true, "Tocar la cancion al comprar la maquina.", "Play the jingle when the machine is bought."),
                SignEmission = L.Bind(c, "WispTea", "BrilloLuces", 1f, "Brillo de linternas, neon, medallon y porcelana (0 = apagado).", "Glow of lanterns, neon, medallion and porcelain (0 = off)."),
                SignLight = L.Bind(c, "WispTea", "LuzMedallonIntensidad", 30f, "Intensidad de la luz del medallon (lumenes).", "Medallion light intensity (lumens)."),
                SignRange = L.Bind(c, "WispTea", "LuzMedallonRango", 1.4f, "Alcance de la luz del medallon (metros).", "Medallion light range (meters)."),
                BaseLight = L.Bind(c, "WispTea", "LuzBaseIntensidad", 140f, "Intensidad de la luz azul de la base (lumenes).", "Blue base light intensity (lumens)."),
                BaseRange = L.Bind(c, "WispTea", "LuzBaseRango", 1.6f, "Alcance de la luz de la base (metros).", "Base light range (meters).")
            };
            // Default 2500; the migration further down rewrites stored 600, 2000 or 5000 to it.
            WispLightIntensity = L.Bind(c, "WispTea", "LuzLlamaIntensidad", 2500f, "Intensidad del cono de luz azulada que la llama proyecta hacia donde miras (lumenes).", "Intensity of the bluish cone of light the flame casts where you look (lumens).");
            // Full opening of the light cone in degrees, default 75; the migration further down
            // rewrites stored 55 or 60.
            WispLightAngle = L.Bind(c, "WispTea", "AnguloLuz", 75f, "Apertura del cono de luz en grados.", "Cone of light angle in degrees.");
            // A separate soft glow, much weaker than the cone (60 against 2500 lumens by default).
            WispGlowIntensity = L.Bind(c, "WispTea", "BrilloAlrededor", 60f, "Brillo suave alrededor de la llama (lumenes).", "Soft glow around the flame (lumens).");
            // Cone reach in meters, default 40; the migration further down rewrites stored 16 or
            // 25.
            WispLightRange = L.Bind(c, "WispTea", "LuzLlamaRango", 40f, "Alcance del cono de luz (metros).", "Cone of light range (meters).");
            // Factor rather than a lumen value, so it scales whatever WispLightIntensity holds.
            WispOutdoorFactor = L.Bind(c, "WispTea", "LuzAfuera", 0.35f, "Intensidad de la luz fuera del edificio (0.35 = 35%), para no encandilar de dia.", "Light intensity outside the facility (0.35 = 35%), so it doesn't blind you in daylight.");
            // Bound as a string, so any text can be stored; InfoText shows it unchanged.
            WispToggleKey = L.Bind(c, "WispTea", "TeclaLuz", "5", "Tecla para apagar/encender la luz de la llama (5, F, G, Numpad5...).", "Key to turn the flame's light off/on (5, F, G, Numpad5...).");
            // Detection reach in meters for hostile enemies.
            WispRadius = L.Bind(c, "WispTea", "RadioDeteccion", 10f, "Distancia a la que la llama detecta enemigos hostiles (metros).", "Distance at which the flame detects hostile enemies (meters).");
            // Stun length in seconds; StunIgnoreResistance decides whether enemy resistance can
            // reduce it.
            WispStunSeconds = L.Bind(c, "WispTea", "DuracionParalisis", 5f, "Segundos que la llama paraliza al enemigo.", "Seconds the flame paralyzes the enemy.");
            // Seconds; InfoText divides by 60, so the default 150 reads as "2.5" min and 120 would
            // read as "2".
            WispCooldown = L.Bind(c, "WispTea", "Enfriamiento", 150f, "Segundos de espera de la llama despues de atacar (150 = 2.5 min).", "Flame cooldown in seconds after attacking (150 = 2.5 min).");
            // Brightness multiplier while cooling down; 0.2 leaves a fifth of full brightness.
            WispCooldownDim = L.Bind(c, "WispTea", "BrilloEnEspera", 0.2f, "Brillo de la llama durante la espera (0.2 = 20%).", "Flame brightness during cooldown (0.2 = 20%).");
            // Flame height in meters.
            WispFlameSize = L.Bind(c, "WispTea", "TamanoLlama", 0.30f, "Alto de la llama en metros.", "Flame height in meters.");
            // Height in meters above the player's feet; the default 2.9 sits just above the 2.8 m
            // Juggernog machine height.
            WispHeight = L.Bind(c, "WispTea", "AlturaLlama", 2.9f, "Altura de la llama sobre los pies del jugador (metros).", "Flame height above the player's feet (meters).");

            // Placed in the General section because neither perk owns it alone.
            StunIgnoreResistance = L.Bind(c, "General", "StunIgnoraResistencia", false, "true = Wisp Tea y Elemental Pop aturden el tiempo configurado sin importar la resistencia de cada enemigo. false = cada enemigo resiste como en el juego normal.", "true = Wisp Tea and Elemental Pop stun for the configured time regardless of each enemy's resistance. false = each enemy resists like in vanilla.");

            // Each of these lines runs on every start and replaces a stored value only when it
            // equals one of the earlier defaults. Mathf.Approximately is used because stored
            // floats may not compare exactly; it tolerates tiny differences, so 33.0000001 also
            // counts as 33.
            if (Mathf.Approximately(StaminSpeedPercent.Value, 33f)) StaminSpeedPercent.Value = 20f;         // migración defaults anteriores
            // Either of two older values, 1 or 2 seconds, moves the zap length to 3; any other
            // stored value is kept.
            if (Mathf.Approximately(EPopZapSeconds.Value, 1f) || Mathf.Approximately(EPopZapSeconds.Value, 2f)) EPopZapSeconds.Value = 3f;
            // Only PhD Flopper's interval is migrated here; the other perks that default to 600 s
            // are not touched.
            if (Mathf.Approximately(PhD.JingleInterval.Value, 600f)) PhD.JingleInterval.Value = 900f;
            // Only an exact earlier 240 s cooldown is moved to 150; a user's 200, for example,
            // stays 200.
            if (Mathf.Approximately(WispCooldown.Value, 240f)) WispCooldown.Value = 150f;
            // Three earlier intensities collapse onto the new 2500 default.
            if (Mathf.Approximately(WispLightIntensity.Value, 600f) || Mathf.Approximately(WispLightIntensity.Value, 2000f) || Mathf.Approximately(WispLightIntensity.Value, 5000f)) WispLightIntensity.Value = 2500f;
            // Earlier ranges of 16 or 25 meters become 40.
            if (Mathf.Approximately(WispLightRange.Value, 16f) || Mathf.Approximately(WispLightRange.Value, 25f)) WispLightRange.Value = 40f;
            if (Mathf.Approximately(WispLightAngle.Value, 60f) || Mathf.Approximately(WispLightAngle.Value, 55f)) WispLightAngle.Value = 75f;
            // These three lines raise Mule Kick's glow and lights only where the stored value is
            // still the older default.
            if (Mathf.Approximately(Mule.SignEmission.Value, 0.6f)) Mule.SignEmission.Value = 1f;            // neon mas fuerte
            if (Mathf.Approximately(Mule.SignLight.Value, 20f)) Mule.SignLight.Value = 35f;
            if (Mathf.Approximately(Mule.BaseLight.Value, 140f)) Mule.BaseLight.Value = 180f;
            // Raises an unchanged earlier stamina default of 15 to 20.
            if (Mathf.Approximately(StaminRegenPercent.Value, 15f)) StaminRegenPercent.Value = 20f;
            // Moves an unchanged earlier Elemental Pop height fraction of 0.8 to 0.9; with
            // Juggernog at 2.8 m that is 2.52 m instead of 2.24 m.
            if (Mathf.Approximately(EPop.RelativeHeight.Value, 0.8f)) EPop.RelativeHeight.Value = 0.9f;
            // Shortens an unchanged earlier Elemental Pop wait of 8 s to 5 s.
            if (Mathf.Approximately(EPopCooldown.Value, 8f)) EPopCooldown.Value = 5f;                      // más seguido

            // The order of these Add calls fixes every perk's Index: Juggernog 0, Quick Revive 1,
            // Speed Cola 2, Stamin-Up 3, Elemental Pop 4, Mule Kick 5, PhD Flopper 6, Wisp Tea 7.
            // Inserting or moving a perk shifts the index of every perk after it.
            All.Add(Jug);
            All.Add(Quick);
            All.Add(Speed);
            All.Add(Stamin);
            All.Add(EPop);
            All.Add(Mule);
            All.Add(PhD);
            All.Add(Wisp);

            // Bottle cap settings are bound once for all perks, not per perk, so every cap shares
            // one value, weight and size.
            CapValue = L.Bind(c, "Chapas", "Valor", 10, "Valor aproximado de cada chapa como chatarra.", "Approximate scrap value of each bottle cap.");
            CapRarity = L.Bind(c, "Chapas", "Rareza", 4, "Peso de aparicion de cada chapa en todas las lunas (mas alto = mas comun; la chatarra comun ronda 20-60).", "Spawn weight of each bottle cap on every moon (higher = more common; common scrap is around 20-60).");
            CapSize = L.Bind(c, "Chapas", "Tamano", 0.20f, "Diametro de la chapa en metros.", "Bottle cap diameter in meters.");

            // HUD settings are bound last; nothing in this file reads them.
            HudEnabled = L.Bind(c, "HUD", "MostrarIconos", true, "Mostrar los iconos de los perks activos debajo del chat.", "Show the icons of your active perks under the chat.");
            HudIconSize = L.Bind(c, "HUD", "TamanoIcono", 20f, "Tamano de cada icono.", "Size of each icon.");
            HudMarginX = L.Bind(c, "HUD", "MargenIzquierdo", 46f, "Separacion desde el borde izquierdo de la pantalla.", "Distance from the left edge of the screen.");
            HudMarginY = L.Bind(c, "HUD", "MargenInferior", 8f, "Separacion desde el borde inferior de la pantalla.", "Distance from the bottom edge of the screen.");
            // Runs after all Add calls, so each perk's Index equals its position in All, and
            // Get(p.Index) returns p itself.
            for (var k = 0; k < All.Count; k++) All[k].Index = k;
        }

        /// <summary>
        /// Reverse of Index: turns a position back into its PerkDef.
        /// </summary>
        internal static PerkDef Get(int i)
        {
            // Out-of-range input returns null instead of throwing; -1 or 8 both give null with
            // eight perks, and so does any value before Init has filled All.
            if (i < 0 || i >= All.Count) return null;
            // Valid indexes 0 to 7 return the same object that the matching static field holds.
            return All[i];
        }

        // Lo que Juggernog suma a la vida base del local
        internal static int JugBonus => Mathf.Max(0, JugHealth.Value - 100);

        // Máximo con Juggernog
        internal static int MaxHealth => Jug.LocalHasPerk ? BaseMaxHealth + JugBonus : BaseMaxHealth;

        // Línea de info por perk para la compra en la terminal
        internal static string InfoText(PerkDef p)
        {
            // Holds only the perk-specific clause; the shared price and purchase rules are added
            // around it in the return statement.
            string eff;
            // There is no case for PerkKind.SpeedCola: Speed Cola takes the default branch, and so
            // would any kind not listed here.
            switch (p.Kind)
            {
                // Shows JugHealth as the absolute total (165), not the +65 that JugBonus adds.
                case PerkKind.Juggernog:
                    eff = L.T($"sube tu vida a {JugHealth.Value}. La conservas mientras no mueras.", $"raises your health to {JugHealth.Value}. You keep it until you die.");
                    break;
                case PerkKind.QuickRevive:
                    // Three values are shown: regeneration per tick, interval rounded to whole
                    // seconds, and the heal percent; the text notes that the heal is consumed once
                    // per drink.
                    eff = L.T($"regeneras {QuickRegenAmount.Value} de vida cada {QuickRegenSeconds.Value:0} s, y al llegar a salud critica te cura el {QuickHealPercent.Value}% de tu vida maxima (una vez por botella; ahi se consume). Se pierde al morir.", $"you regenerate {QuickRegenAmount.Value} health every {QuickRegenSeconds.Value:0} s, and when you reach critical health it heals {QuickHealPercent.Value}% of your max health (once per drink; then it is consumed). Lost on death.");
                    break;
                case PerkKind.StaminUp:
                    // Both percents are printed rounded to whole numbers with the "0" format, so
                    // 20.4 would show as "20".
                    eff = L.T($"te mueves un {StaminSpeedPercent.Value:0}% mas rapido, las pendientes ya no te frenan y la stamina se recupera un {StaminRegenPercent.Value:0}% mas rapido. Se pierde al morir.", $"you move {StaminSpeedPercent.Value:0}% faster, slopes no longer slow you down and stamina recovers {StaminRegenPercent.Value:0}% faster. Lost on death.");
                    break;
                case PerkKind.WispTea:
                    // The cooldown is printed in minutes with the "0.#" format, which keeps at
                    // most one decimal and drops a trailing zero: 150 gives "2.5", 120 gives "2",
                    // and 100 gives "1.7".
                    eff = L.T($"una llama azul flota sobre ti e ilumina hacia donde miras ([{WispToggleKey.Value}] apaga/enciende la luz); si hay un enemigo hostil cerca, lo paraliza {WispStunSeconds.Value:0} s y descansa {WispCooldown.Value / 60f:0.#} min. Se pierde al morir.", $"a blue flame floats above you and lights where you look ([{WispToggleKey.Value}] turns the light off/on); when a hostile enemy is near it paralyzes it for {WispStunSeconds.Value:0} s and rests for {WispCooldown.Value / 60f:0.#} min. Lost on death.");
                    break;
                case PerkKind.PhDFlopper:
                    // Only the fall reduction is configurable; the explosion immunity in this text
                    // has no setting here.
                    eff = L.T($"eres inmune a las explosiones y recibes {PhDFallReduction.Value:0}% menos dano por caida. Se pierde al morir.", $"you are immune to explosions and take {PhDFallReduction.Value:0}% less fall damage. Lost on death.");
                    break;
                case PerkKind.MuleKick:
                    // MuleExtraSlots is inserted as an integer, so 2 reads "2 slot(s)".
                    eff = L.T($"tienes {MuleExtraSlots.Value} slot(s) extra de inventario y puedes cambiar de slot aunque cargues un objeto de dos manos. Se pierde al morir.", $"you get {MuleExtraSlots.Value} extra inventory slot(s) and can switch slots even while carrying a two-handed item. Lost on death.");
                    break;
                case PerkKind.ElementalPop:
                    // Lists four Elemental Pop numbers, all rounded to whole values; the zap/stun
                    // split from EPopZapChance is not shown.
                    eff = L.T($"las baterias duran un {EPopBatteryPercent.Value:0}% mas, los golpes con armas tipo pala tienen {EPopHitChance.Value:0}% de paralizar o aturdir al enemigo, y la escopeta tiene {EPopAmmoChance.Value:0}% de no gastar la bala (espera de {EPopCooldown.Value:0} s entre efectos). Se pierde al morir.", $"batteries last {EPopBatteryPercent.Value:0}% longer, shovel-type weapon hits have a {EPopHitChance.Value:0}% chance to zap or stun the enemy, and shotguns have a {EPopAmmoChance.Value:0}% chance not to use the shell ({EPopCooldown.Value:0} s cooldown between effects). Lost on death.");
                    break;
                default:
                    // Speed Cola's text; it is reached through default because the switch has no
                    // explicit case for it.
                    eff = L.T($"golpeas con armas tipo pala, abres puertas y subes escaleras un {SpeedPercent.Value:0}% mas rapido, recargas la escopeta un {SpeedReloadPercent.Value:0}% mas rapido y las armas tipo pala pesan {SpeedWeightLb.Value:0} lb menos. Se pierde al morir.", $"shovel-type weapon swings, doors and ladders are {SpeedPercent.Value:0}% faster, shotguns reload {SpeedReloadPercent.Value:0}% faster, and shovel-type weapons weigh {SpeedWeightLb.Value:0} lb less. Lost on death.");
                    break;
            }
            // Wraps eff with the upper-cased name and the drink price after a dollar sign, so
            // Juggernog at 50 reads "JUGGERNOG" and "$50"; both texts end with two newlines.
            return L.T($"{p.Name.ToUpper()}\n\nMaquina de bebidas para la nave. Se puede mover como cualquier mueble.\n\nCada botella cuesta ${p.DrinkPrice.Value} y {eff}\nSolo puedes comprar si no tienes el efecto activo, y maximo 1 botella por jugador por dia.\nSu chapa (chatarra rara) se canjea en la maquina por una bebida gratis.\n\n",
                       $"{p.Name.ToUpper()}\n\nDrink machine for the ship. It can be moved like any furniture.\n\nEach drink costs ${p.DrinkPrice.Value} and {eff}\nYou can only buy it if the perk is not active, max 1 drink per player per day.\nIts bottle cap (rare scrap) can be redeemed at the machine for a free drink.\n\n");
        }
    }
}
