using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;
namespace CyleTia
{
    /// <summary>
    /// One perk: fixed definition, its config entries, and the assets and state filled in at
    /// startup and in play.
    /// </summary>
    internal class PerkDef
    {
        public int Index;
        public PerkKind Kind;
        public string Name;
        public string UnlockableName;              // mueble del barco
        public string PrefabName;
        public string ModelBase;                   // <ModelBase>.tsm
        public string BottleBase;                  // <BottleBase>.tsm
        public string JingleFile;
        public string BuyFile;
        /// <summary>
        /// Removes every "Machine" from ModelBase, e.g. "XMachine" → "X". It names the icon file.
        /// </summary>
        public string Id => ModelBase.Replace("Machine", "");
        public Color GlowColor;
        public Color? EmissionTint;
        public string ScreenModel;                 // cristal que parpadea con <ScreenModel>_Sheet.jpg
        public Vector3 SignLightModel;             // luz del cartel (posicion local en el modelo, a mano)
        public Vector3 BaseLightModel;             // luz de la base (posicion local en el modelo, a mano)
        public ConfigEntry<int> MachinePrice, DrinkPrice;
        public ConfigEntry<float> RelativeHeight, RotationY, HeightAdjust,
                                  JingleInterval, SignEmission, SignLight, SignRange, BaseLight, BaseRange;
        public ConfigEntry<bool> JingleOnBuy;
        /// <summary>
        /// By default the screen sheet is a 4×4 grid with all 16 frames used.
        /// </summary>
        public int ScreenCols = 4, ScreenRows = 4, ScreenFrames = 16;
        public float ScreenFps = 10f;
        /// <summary>
        /// Juggernog's height is in metres. Other kinds are a ratio of the Jug machine's height, e.g. 0.9
        /// × 2.0 m = 1.8 m.
        /// </summary>
        public float Height => Kind == PerkKind.Juggernog ? RelativeHeight.Value : RelativeHeight.Value * Perks.Jug.Height;  // las demas son relativas a la altura de la Jug
        public GameObject Prefab;                  // plantilla de red (vive mientras viva la aplicacion)
        public MachineGeometry Geo;                // geometria de la maquina construida
        public Mesh BottleMesh;
        public Material BottleMaterial;
        public AudioClip Jingle, Buy;
        /// <summary>
        /// A HashSet, so the same id added twice is recorded once.
        /// </summary>
        public readonly HashSet<ulong> ServerBoughtToday = new HashSet<ulong>();
        public Sprite Icon;                        // icono del perk
        public Item CapItem;                       // chapa del perk
        public bool LocalHasPerk, LocalBoughtToday;  // estado del cliente
    }
}
