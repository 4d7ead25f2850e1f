/*
 * BepInEx entry point for the mod. Awake stores the logger, config and plugin folder in static
 * fields, binds the general settings, initialises Perks and applies every Harmony patch in the
 * assembly. FindFile and LoadClip are static helpers for other code; both read Folder and Log, so
 * they can only be used after Awake has run.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Networking;

namespace CyleTia
{
    /// <summary>
    /// Hard dependency: BepInEx will not load this plugin when LethalLib is missing.
    /// </summary>
    [BepInDependency("evaisa.lethallib", BepInDependency.DependencyFlags.HardDependency)]
    [BepInPlugin("trepidrock.cyletia", "CyleTia", "1.4.3")]
    public class Plugin : BaseUnityPlugin
    {
        internal static Plugin Instance;
        internal static ManualLogSource Log;
        internal static string Folder;
        /// <summary>
        /// Harmony id under which PatchAll registers all patches.
        /// </summary>
        readonly Harmony harmony = new Harmony("trepidrock.cyletia");

        // Configuracion general (todas en un mismo archivo, con valores por defecto).
        internal static ConfigFile Cfg;
        internal static ConfigEntry<string> PlantillaMueble;
        internal static ConfigEntry<float> TamanoBotella;
        internal static ConfigEntry<float> DuracionTrago;
        internal static ConfigEntry<float> VolumenCancion;
        internal static ConfigEntry<float> VolumenCompra;
        internal static ConfigEntry<float> DistanciaSonido;

        internal static AudioClip PlaceClip;

        void Awake()
        {
            // These statics are set first, because the helpers below and other classes read them.
            Instance = this;
            Log = Logger;
            Cfg = Config;
            // Directory of the plugin DLL; FindFile searches from here.
            Folder = Path.GetDirectoryName(Info.Location);

            // Each setting is bound through L.Bind with a section, a key, a default and two
            // description strings; an empty PlantillaMueble means the choice is automatic.
            PlantillaMueble = L.Bind(Config, "General", "PlantillaMueble", "", "Avanzado: nombre del mueble del juego que se usa como base (vacio = automatico). Los candidatos salen en el log.", "Advanced: name of the game furniture used as a base (empty = automatic).");
            TamanoBotella = L.Bind(Config, "General", "TamanoBotella", 0.24f, "Alto de la botella en metros durante la animacion.", "Bottle height in meters during the animation.");
            DuracionTrago = L.Bind(Config, "General", "DuracionAnimacion", 2.8f, "Segundos que dura la animacion de tomarse la botella.", "Seconds the drinking animation lasts.");
            VolumenCancion = L.Bind(Config, "General", "VolumenCancion", 0.8f, "Volumen de las canciones de las maquinas (0 a 1).", "Volume of the machine jingles (0 to 1).");
            VolumenCompra = L.Bind(Config, "General", "VolumenCompra", 1f, "Volumen del sonido al comprar una bebida (0 a 1).", "Volume of the drink purchase sound (0 to 1).");
            DistanciaSonido = L.Bind(Config, "General", "Distancia", 22f, "Distancia maxima a la que se escuchan las maquinas (metros).", "Max distance at which the machines can be heard (meters).");

            // Perks receives the same ConfigFile as the general settings.
            Perks.Init(Config);
            // Applies every HarmonyPatch class in this assembly, including the perk patches.
            harmony.PatchAll();
            Log.LogInfo("[CyleTia] v1.4.3 cargado. Carpeta: " + Folder);
        }

        /// <summary>Busca un archivo por nombre en todas las subcarpetas.</summary>
        internal static string FindFile(string name, bool optional = false)
        {
            // The plugin folder itself is checked first, and only on a miss are all subfolders
            // searched.
            string direct = Path.Combine(Folder, name);
            if (File.Exists(direct)) return direct;
            // name is passed as a search pattern, and the first match is returned.
            foreach (string f in Directory.GetFiles(Folder, name, SearchOption.AllDirectories))
                return f;
            // A missing file returns null and is logged as an error unless optional is true.
            if (!optional) Log.LogError("[CyleTia] No se encontro el archivo " + name);
            return null;
        }

        /// <summary>Carga un audio OGG de la carpeta del plugin, esperando a que termine la carga.</summary>
        internal static AudioClip LoadClip(string file)
        {
            string path = FindFile(file);
            if (path == null) return null;
            try
            {
                using (UnityWebRequest uwr = UnityWebRequestMultimedia.GetAudioClip("file:///" + path.Replace('\\', '/'), AudioType.OGGVORBIS))
                {
                    ((DownloadHandlerAudioClip)uwr.downloadHandler).streamAudio = false;
                    // The request starts and the calling thread then blocks, polling every 2 ms
                    // for up to 10 seconds.
                    var op = uwr.SendWebRequest();
                    Stopwatch watch = Stopwatch.StartNew();
                    while (!op.isDone && watch.ElapsedMilliseconds < 10000) Thread.Sleep(2);
                    // A timeout also ends here, because an unfinished request does not report
                    // Success.
                    if (uwr.result != UnityWebRequest.Result.Success)
                    {
                        Log.LogError("[CyleTia] Error cargando " + file + ": " + uwr.error + " (isDone=" + op.isDone + ")");
                        return null;
                    }
                    AudioClip clip = DownloadHandlerAudioClip.GetContent(uwr);
                    // The clip is named after the file without its extension, so jingle.ogg gives
                    // jingle.
                    clip.name = Path.GetFileNameWithoutExtension(file);
                    Log.LogInfo("[CyleTia] Sonido cargado: " + file + " (" + clip.length.ToString("0.0") + "s)");
                    return clip;
                }
            }
            catch (Exception e)
            {
                // Any exception during loading is logged and turns into a null result.
                Log.LogError("[CyleTia] Error cargando " + file + ": " + e);
                return null;
            }
        }
    }
}
