// The start: a player's install in miniature. BepInEx loads the plug-ins under BepInEx/plugins beside this program (the
// build puts LethalLib and the mod there), the game boots and starts a session, runs a few seconds of frames, and the
// terminal's store lists the ship upgrades on sale.
using System;

GameWorld.Boot(AppContext.BaseDirectory);
GameWorld.Run(3f);
Console.WriteLine(UnityEngine.Object.FindObjectOfType<Terminal>().TypeLine("store"));
