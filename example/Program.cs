// The start: does the game host's part and no more. It loads the built mod through the stand-in
// loader in a game folder (the current directory, or the one given), then steps a few frames.
using System.Reflection;
using BepInEx;
using UnityEngine;

string gameFolder = args.Length > 0 ? args[0] : Directory.GetCurrentDirectory();
PluginLoader.Load(Assembly.Load("ChillFishing"), gameFolder);
for (int frame = 0; frame < 10; frame++)
    Engine.Step(1f / 60f);
Console.WriteLine($"Config: {Path.Combine(gameFolder, "BepInEx", "config", "Quamemex.valheim.ChillFishing.cfg")}");
