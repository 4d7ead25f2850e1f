// The start: a player's install in miniature. BepInEx loads the plug-ins under BepInEx/plugins beside this program (the
// build puts LethalLib and the mod there), the game boots and starts a session, runs a few seconds of frames, and the
// terminal's store lists the ship upgrades on sale; then the crew buys Juggernog by its alias and it starts on the ship.
using System;

GameWorld.Boot(AppContext.BaseDirectory);
GameWorld.Run(3f);
var terminal = UnityEngine.Object.FindObjectOfType<Terminal>();
Console.WriteLine(terminal.TypeLine("store"));
Console.WriteLine(terminal.TypeLine("buy jug"));
Console.WriteLine(terminal.TypeLine("confirm"));
GameWorld.Run(1f);
