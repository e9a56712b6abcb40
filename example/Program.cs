// The host's part: boots the stand-in world, loads Jötunn and the built YggdrasilNetwork.dll
// through the Chainloader, lets Jötunn announce the vanilla prefabs, starts the game, then plays a
// short session as the player and prints what the game would show.
using System;
using System.IO;
using System.Reflection;
using System.Linq;
using BepInEx.Bootstrap;
using UnityEngine;

World.Boot();
Chainloader.LoadPlugins(typeof(Jotunn.Main).Assembly,
    Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "YggdrasilNetwork.dll")));
World.Step();
World.StartGame();
World.Step();

// A short session as the player: the core, a rune pillar inside its radius and one outside it, a
// terminal and an ordinary chest with a few stacks; then the hover texts and the core's use.
Player player = Player.m_localPlayer;
GameObject core = Place("piece_runevault_core", new Vector3(0f, 0f, 6f));
GameObject near = Place("piece_runevault_pillar", new Vector3(7f, 0f, 6f));
GameObject far = Place("piece_runevault_pillar", new Vector3(40f, 0f, 6f));
GameObject terminal = Place("piece_runevault_terminal", new Vector3(0f, 0f, 2f));
GameObject chest = Place("piece_chest_wood", new Vector3(-3f, 0f, 6f));
Inventory items = chest.GetComponent<Container>().GetInventory();
items.AddItem(World.CreateItem("Wood", 30));
items.AddItem(World.CreateItem("Stone", 12));
items.AddItem(World.CreateItem("Iron", 5));
World.Advance(2f);

Show("núcleo", core);
Show("pilar cercano", near);
Show("pilar lejano", far);
Show("terminal", terminal);
player.Interact(core, false, false);
World.Step();

GameObject Place(string prefab, Vector3 position)
{
    player.m_placementPosition = position;
    player.TryPlacePiece(ZNetScene.instance.GetPrefab(prefab).GetComponent<Piece>());
    World.Step();
    return UnityEngine.Object.FindObjectsOfType<Piece>()
        .Last(p => p.name.StartsWith(prefab) && p.transform.position == position).gameObject;
}

void Show(string what, GameObject go)
{
    Console.WriteLine("--- Texto al pasar sobre " + what + ":");
    Console.WriteLine(player.GetHoverText(go));
}
