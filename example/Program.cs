// The host's part: boots the stand-in world, loads Jötunn and the built YggdrasilNetwork.dll
// through the Chainloader, lets Jötunn announce the vanilla prefabs, starts the game, then plays a
// short session as the player and prints what the game would show.
using System;
using System.IO;
using System.Reflection;
using BepInEx.Bootstrap;

World.Boot();
Chainloader.LoadPlugins(typeof(Jotunn.Main).Assembly,
    Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "YggdrasilNetwork.dll")));
World.Step();
World.StartGame();
World.Step();
