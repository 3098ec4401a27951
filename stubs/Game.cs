// Stand-in for the game: only the members the plugin names. Each method the plugin patches does the
// plain check the plugin changes; the world has no roofs and resources are not counted.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }
}

public class ItemDrop : MonoBehaviour
{
    public class ItemData { }
}

public class Ship : MonoBehaviour { }

public class Vagon : MonoBehaviour { }

public class Piece : MonoBehaviour
{
    public CraftingStation m_craftingStation;
}

public class CraftingStation : MonoBehaviour
{
    private static readonly List<CraftingStation> placed = new();

    public string m_name = "";
    public float m_rangeBuild = 20f;
    public bool m_craftRequireRoof;

    private void Awake() => placed.Add(this);
    private void OnDestroy() => placed.Remove(this);

    public static CraftingStation HaveBuildStationInRange(string name, Vector3 point) =>
        placed.Find(station => station.m_name == name && Vector3.Distance(station.transform.position, point) <= station.m_rangeBuild);

    public bool CheckUsable(Player player, bool showMessage)
    {
        if (!m_craftRequireRoof) return true;
        if (showMessage) player.Message(MessageHud.MessageType.Center, "$msg_stationneedroof");
        return false;
    }
}

public class Player : MonoBehaviour
{
    public static Player m_localPlayer;

    internal enum RequirementMode { CanBuild, IsKnown }

    /// <summary>The stations this player knows, with their levels.</summary>
    public readonly Dictionary<string, int> m_knownStations = new();
    public bool m_noPlacementCost;
    /// <summary>The piece the player aims at.</summary>
    public Piece m_hoveringPiece;

    public bool NoCostCheat() => m_noPlacementCost;

    internal bool KnowStationLevel(string name, int level) => m_knownStations.TryGetValue(name, out var known) && known >= level;

    /// <summary>The HUD's stand-in: writes the message to the console.</summary>
    public void Message(MessageHud.MessageType type, string msg, int amount = 0) => Console.WriteLine($"{type}: {msg}");

    private bool StationInRange(Piece piece) =>
        piece.m_craftingStation == null || CraftingStation.HaveBuildStationInRange(piece.m_craftingStation.m_name, transform.position) != null;

    internal bool HaveRequirements(Piece piece, RequirementMode mode) => NoCostCheat() || StationInRange(piece);

    public void Repair(ItemDrop.ItemData toolItem, Piece repairPiece) =>
        Message(MessageHud.MessageType.Center, StationInRange(repairPiece) ? "$msg_repaired" : "$msg_missingstation");

    public bool RemovePiece()
    {
        if (!CheckCanRemovePiece(m_hoveringPiece)) return false;
        Destroy(m_hoveringPiece.gameObject);
        return true;
    }

    // Kept out of line so that the patch on it also applies when RemovePiece calls it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CheckCanRemovePiece(Piece piece)
    {
        if (StationInRange(piece)) return true;
        Message(MessageHud.MessageType.Center, "$msg_missingstation");
        return false;
    }
}
