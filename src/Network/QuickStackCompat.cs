using System;
using System.Collections;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using YggdrasilNetwork.I18n;
using YggdrasilNetwork.Pieces;
using YggdrasilNetwork.UI;

namespace YggdrasilNetwork.Network;

/// <summary>
/// Optional integration with the Quick Stack mod. It attaches to the methods that mod ships.
/// Two are patched:
/// - DoQuickStack: after it finishes storing into nearby chests, and with a network terminal
///   close by, the remaining items that the network already holds are sent to its chests,
///   keeping the same protection rules.
/// - ReportQuickStackResult: when it moved nothing but the network will take over, its
///   message is skipped and the network reports the result instead.
/// The integration is applied only if the methods are found; otherwise quick stack works as
/// though this mod were not installed.
/// </summary>
internal static class QuickStackCompat
{
    private const float TerminalRange = 10f;
    private const float WaitSeconds = 1f;

    private static MethodInfo _getPlayerConfig;
    private static MethodInfo _isFavorited;
    private static MonoBehaviour _runner;
    // Set while a network pass is waiting, so a repeated quick stack does not start another.
    private static bool _running;
    // Set when the mod's own result message was skipped, so the network reports instead.
    private static bool _quietReport;

    /// <summary>
    /// The Quick Stack types are looked up by name, so nothing is patched unless all three methods
    /// resolve.
    /// </summary>
    internal static void TryPatch(Harmony harmony, MonoBehaviour runner)
    {
        _runner = runner;

        var quickStackModule = AccessTools.TypeByName("QuickStackStore.QuickStackModule");
        var doQuickStack = quickStackModule != null
            ? AccessTools.Method(quickStackModule, "DoQuickStack")
            : null;
        var userConfig = AccessTools.TypeByName("QuickStackStore.UserConfig");
        _getPlayerConfig = userConfig != null
            ? AccessTools.Method(userConfig, "GetPlayerConfig")
            : null;
        _isFavorited = userConfig != null
            ? AccessTools.Method(userConfig, "IsItemNameOrSlotFavorited")
            : null;

        if (doQuickStack == null || _getPlayerConfig == null || _isFavorited == null)
        {
            YggdrasilPlugin.Log.LogInfo("Quick Stack no encontrado (o cambió): sin integración de quick stack.");
            return;
        }

        harmony.Patch(doQuickStack, postfix: new HarmonyMethod(
            typeof(QuickStackCompat), nameof(DoQuickStackPostfix)));
        // Its report is printed inside DoQuickStack, i.e. before the network sends anything,
        // so in this situation the report is skipped and left to the network.
        var report = AccessTools.Method(quickStackModule, "ReportQuickStackResult");
        // A failure here only logs; the DoQuickStack postfix stays in place.
        try
        {
            if (report != null)
                harmony.Patch(report, prefix: new HarmonyMethod(typeof(QuickStackCompat), nameof(ReportPrefix)));
        }
        catch (Exception e)
        {
            YggdrasilPlugin.Log.LogWarning($"Quick stack: no se pudo ajustar su mensaje de resultado: {e.Message}");
        }
        YggdrasilPlugin.Log.LogInfo("Integración con Quick Stack activa.");
    }

    private static void Diag(string msg)
    {
        if (YggdrasilPlugin.DebugLog.Value) YggdrasilPlugin.Log.LogInfo($"[Debug] {msg}");
    }

    private static void DoQuickStackPostfix()
    {
        try
        {
            var player = Player.m_localPlayer;
            Diag("Quick stack: el mod de quick stack terminó su parte.");
            // While a pass waits out its delay, further quick stacks do not queue another.
            if (!player || _running || !_runner) return;
            if (!CoreFor(player))
            {
                Diag($"Quick stack: sin terminal a menos de {TerminalRange} m (o sin núcleo cargado): no se usa la red.");
                return;
            }
            LinkedChests.Query(true);
            _runner.StartCoroutine(AfterDelay());
        }
        catch (Exception e)
        {
            YggdrasilPlugin.Log.LogWarning($"Integración de quick stack falló: {e.Message}");
        }
    }

    /// <summary>
    /// __1 is the report's second argument, read as the count the mod moved; its message is skipped
    /// only when that is zero and a core is reachable.
    /// </summary>
    private static bool ReportPrefix(int __1)
    {
        var player = Player.m_localPlayer;
        if (__1 > 0 || !player || !CoreFor(player)) return true;
        _quietReport = true;
        return false;  // their report would say "Nothing here to send": it does not know about the network
    }

    private static IEnumerator AfterDelay()
    {
        _running = true;
        // Gives the mod's own writes time to land.
        yield return new WaitForSeconds(WaitSeconds);
        // Cleared before Send, so an exception in Send cannot leave the flag set and block later
        // passes.
        _running = false;
        try
        {
            var player = Player.m_localPlayer;
            // The local player is read again after the wait rather than reusing the one seen
            // before it.
            if (player) Send(player);
        }
        catch (Exception e)
        {
            YggdrasilPlugin.Log.LogWarning($"Integración de quick stack falló: {e.Message}");
        }
    }

    private static StorageCore CoreFor(Player player)
    {
        // With the terminal window open, any loaded core; otherwise the core of a
        // terminal within range.
        if (TerminalWindow.IsOpen) return StorageCore.All.FirstOrDefault(c => c);
        var terminal = AccessTerminal.All
            .FirstOrDefault(t => t && Vector3.Distance(t.transform.position, player.transform.position) <= TerminalRange);
        // The first terminal within range in list order is used, not necessarily the nearest.
        return terminal ? StorageCore.FindFor(terminal.transform.position) : null;
    }

    private static void Send(Player player)
    {
        var core = CoreFor(player);
        if (!core) return;
        var network = StorageNetwork.For(core, player.GetPlayerID());

        var networkNames = new System.Collections.Generic.HashSet<string>(network.AggregateItems().Select(i => i.Name));
        // When no player config is returned, the favorite check is skipped and such items can be
        // sent.
        var config = _getPlayerConfig.Invoke(null, new object[] { player.GetPlayerID() });
        // Copied, because RequestStore changes the inventory during the loop.
        var items = player.GetInventory().GetAllItems().ToList();
        Diag($"Quick stack: red con {network.ChestCount} cofres y {networkNames.Count} tipos de ítem; {items.Count} ítems en el inventario.");

        // Same protections the mod applies when storing into nearby chests:
        // quick-slot items, gear worn, runes in use and favorited items stay put.
        int total = 0;
        foreach (var item in items)
        {
            string skip = null;
            // Row 0 of the inventory grid is the quick-slot bar.
            if (item.m_gridPos.y == 0) skip = "barra rápida";
            else if (player.IsItemEquiped(item)) skip = "equipado";
            else if (TerminalWindow.IsProtected(item)) skip = "runa en uso";
            else if (config != null && (bool)_isFavorited.Invoke(config, new object[] { item })) skip = "favorito";
            else if (!networkNames.Contains(item.m_shared.m_name)) skip = "no hay de ese ítem en la red";

            if (skip != null)
            {
                Diag($"Quick stack: {item.m_shared.m_name} x{item.m_stack} no se envía: {skip}.");
                continue;
            }
            int sent = network.RequestStore(player, item, item.m_stack);
            Diag($"Quick stack: {item.m_shared.m_name} x{item.m_stack} → {sent} enviados.");
            total += sent;
        }
        if (total > 0)
            player.Message(MessageHud.MessageType.Center, Texts.T("rv_stored_many", total));
        else if (_quietReport)
            player.Message(MessageHud.MessageType.Center, Texts.T("rv_stored_none"));
        // Reset on every pass so one suppressed report does not affect the next pass.
        _quietReport = false;
    }
}
