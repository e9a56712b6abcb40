/*
 * Shared test host. It boots one world and loads Jotunn and the plug-in on the first Fresh(). Each
 * Fresh() then clears peers, objects, global keys, the inventory and messages, and forces a fresh
 * linked-chest query. Place, Give, Click and LastMessage work as the local player through the
 * game's own calls, and the tests build on them.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using UnityEngine;
using UnityEngine.EventSystems;
using Xunit;
using YggdrasilNetwork.Network;
using YggdrasilNetwork.UI;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace YggdrasilNetwork.Tests
{
    /// <summary>
    /// One stand-in world for every test, booted and loaded as example/ does; each test starts from
    /// Fresh(), which empties the world again.
    /// </summary>
    internal static class Host
    {
        private static bool _booted;

        internal static Player Player => Player.m_localPlayer;

        internal static void Fresh()
        {
            if (!_booted)
            {
                _booted = true;
                // The config file is deleted before the first boot so every setting starts at its
                // default.
                string config = Path.Combine(BepInEx.Paths.ConfigPath, YggdrasilPlugin.PluginGuid + ".cfg");
                if (File.Exists(config)) File.Delete(config);
                World.Boot();
                Chainloader.LoadPlugins(typeof(Jotunn.Main).Assembly, typeof(YggdrasilPlugin).Assembly);
                World.Step();
                World.StartGame();
                World.Step();
            }
            if (InventoryGui.IsVisible()) InventoryGui.instance.Hide();
            // Thirty frames let pending work and RPCs finish before anything is torn down.
            World.Step(30);
            // Peers added by a test through World.AddPeer are removed.
            foreach (ZNetPeer peer in ZNet.instance.GetPeers()) World.RemovePeer(peer.m_uid);
            foreach (ZDO zdo in ZDOMan.instance.GetAllZDOs())
            {
                GameObject instance = ZNetScene.instance.FindInstance(zdo);
                // Objects with a live instance are destroyed through their ZNetView so the
                // GameObject goes too; unloaded ones lose only their ZDO.
                if (instance) instance.GetComponent<ZNetView>().Destroy();
                else ZDOMan.instance.DestroyZDO(zdo);
            }
            // Clearing the global keys removes the core key, level keys and boss keys such as
            // defeated_queen.
            foreach (string key in ZoneSystem.instance.GetGlobalKeys()) ZoneSystem.instance.RemoveGlobalKey(key);
            Player player = Player;
            // Items are unequipped over a copied list first, so nothing stays equipped once the
            // list is cleared.
            foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems().ToList())
                player.UnequipItem(item);
            player.GetInventory().GetAllItems().Clear();
            player.SetHealth(player.m_maxHealth);
            player.transform.position = Vector3.zero;
            MessageHud.instance.m_shown.Clear();
            // Two seconds pass before the forced query, so the linked-chest lists start empty for
            // each test.
            World.Advance(2f);
            LinkedChests.Query(true);
            World.Step();
        }

        /// <summary>The player places the piece at the position, through the game's placement.</summary>
        internal static GameObject Place(string prefab, Vector3 position)
        {
            Player.m_placementPosition = position;
            int before = ZDOMan.instance.NrOfObjects();
            // TryPlacePiece applies the game's placement rules, including the plug-in's own
            // refusals, which then return null.
            bool placed = Player.TryPlacePiece(ZNetScene.instance.GetPrefab(prefab).GetComponent<Piece>());
            World.Step();
            if (!placed) return null;
            // The new piece is found by name prefix and exact position; LastOrDefault takes the
            // most recent if several match.
            return UnityEngine.Object.FindObjectsOfType<Piece>()
                .Where(p => p.name.StartsWith(prefab) && p.transform.position == position)
                .Select(p => p.gameObject).LastOrDefault();
        }

        /// <summary>Puts a stack in the player's inventory at that grid slot (row 0 is the hotbar).</summary>
        internal static ItemDrop.ItemData Give(string prefab, int amount, int x, int y)
        {
            ItemDrop.ItemData item = World.CreateItem(prefab, amount);
            item.m_gridPos = new Vector2i(x, y);
            // Adding straight to the list puts the stack in that slot without merging it into
            // matching stacks.
            Player.GetInventory().GetAllItems().Add(item);
            return item;
        }

        /// <summary>The host fires the pointer click on the object, then runs frames (the RPCs travel).</summary>
        internal static void Click(Component target, PointerEventData.InputButton button = PointerEventData.InputButton.Left, int frames = 3)
        {
            // Every click handler on the object gets the same button.
            foreach (IPointerClickHandler h in target.GetComponents<IPointerClickHandler>())
                h.OnPointerClick(new PointerEventData { button = button });
            World.Step(frames);
        }

        /// <summary>
        /// LastMessage gives an empty string when no message has been shown.
        /// </summary>
        internal static string LastMessage => MessageHud.instance.m_shown.LastOrDefault() ?? "";
    }
}
