using UnityEngine;
using YggdrasilNetwork.Pieces;

namespace YggdrasilNetwork.Network;

/// <summary>
/// Proactive query for the linked chests while the player is in placement mode with a
/// linked or abyssal chest selected, so long-distance links show up before opening anything.
/// Runs at a slow interval.
/// </summary>
internal class LinkedChestTracker : MonoBehaviour
{
    private float _next;

    private void Update()
    {
        if (Time.time < _next) return;
        // Throttles the linked-chest query to once every five seconds; _next starts at zero, so
        // the first frame that finds a player in place mode may query at once.
        _next = Time.time + 5f;

        var player = Player.m_localPlayer;
        if (!player || !player.InPlaceMode()) return;
        var selected = player.GetSelectedPiece();
        if (!selected) return;
        if (selected.GetComponent<LinkedChest>() || selected.GetComponent<AbyssalChest>())
            LinkedChests.Query(false);
    }
}
