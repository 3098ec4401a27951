using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace CyvaNia.FreeBuild.Tests;

// One class, so that Harmony's global patches never run in parallel. Each test starts the plugin as
// the loader does, with the local player far from the workbench that needs a roof.
public sealed class FreeBuildTests : IDisposable
{
    private const Player.RequirementMode CanBuild = Player.RequirementMode.CanBuild;
    private readonly List<GameObject> scene = new();
    private readonly StringWriter console = new();
    private readonly FreeBuild plugin;
    private readonly Player player, other;
    private readonly CraftingStation workbench;
    private readonly Piece piece;

    public FreeBuildTests()
    {
        Console.SetOut(console);
        plugin = Place<FreeBuild>(0);
        player = Player.m_localPlayer = Place<Player>(0);
        other = Place<Player>(0);
        workbench = Place<CraftingStation>(100);
        workbench.m_name = "$piece_workbench";
        workbench.m_craftRequireRoof = true;
        player.m_knownStations[workbench.m_name] = other.m_knownStations[workbench.m_name] = 1;
        piece = PieceFor(workbench);
    }

    public void Dispose() => scene.ForEach(Object.Destroy);

    [Fact]
    public void LoadPatchesFiveMethodsAndUnloadRestoresTheChecks()
    {
        var patched = new[]
        {
            AccessTools.Method(typeof(Player), "HaveRequirements"), AccessTools.Method(typeof(Player), "Repair"),
            AccessTools.Method(typeof(Player), "RemovePiece"), AccessTools.Method(typeof(Player), "CheckCanRemovePiece"),
            AccessTools.Method(typeof(CraftingStation), "CheckUsable"),
        };
        Assert.All(patched, method => Assert.Contains("cyvania.freebuild", Harmony.GetPatchInfo(method).Owners));
        Assert.True(player.HaveRequirements(piece, CanBuild));
        Object.Destroy(plugin);
        Assert.False(Harmony.HasAnyPatches("cyvania.freebuild"));
        Assert.False(player.HaveRequirements(piece, CanBuild));
    }

    [Fact]
    public void LocalPlayerBuildsWithoutStationInRange()
    {
        Assert.True(player.HaveRequirements(piece, CanBuild));
        Assert.Same(workbench, piece.m_craftingStation);
    }

    [Fact]
    public void BuildNeedsAKnownStationAndOtherwiseRunsTheGamesCheck()
    {
        var forge = Place<CraftingStation>(0);
        forge.m_name = "$piece_forge";
        var forgePiece = PieceFor(forge);
        Assert.False(player.HaveRequirements(forgePiece, CanBuild));
        Assert.True(player.HaveRequirements(PieceFor(null), CanBuild));
        Assert.False(player.HaveRequirements(piece, Player.RequirementMode.IsKnown));
        Assert.False(other.HaveRequirements(piece, CanBuild));
        player.m_noPlacementCost = true;
        Assert.True(player.HaveRequirements(forgePiece, CanBuild));
    }

    [Fact]
    public void LocalPlayerRepairsWithoutStationInRange()
    {
        player.Repair(null, piece);
        Assert.Equal(new[] { "Center: $msg_repaired" }, Messages());
        Assert.Same(workbench, piece.m_craftingStation);
    }

    [Fact]
    public void PiecesOnOrNearVehiclesNeedTheirStationInRangeOfThePiece()
    {
        var onShip = PieceFor(workbench);
        onShip.gameObject.AddComponent<Ship>();
        var underShip = PieceFor(workbench);
        underShip.transform.parent = Place<Ship>(0).transform;
        var overVagon = PieceFor(workbench);
        Place<Vagon>(0).transform.parent = overVagon.transform;
        var stationless = PieceFor(null);
        stationless.gameObject.AddComponent<Vagon>();
        foreach (var vehiclePiece in new[] { onShip, underShip, overVagon, stationless }) player.Repair(null, vehiclePiece);
        other.Repair(null, piece);
        Assert.Equal(Enumerable.Repeat("Center: $msg_missingstation", 5), Messages());

        Place<CraftingStation>(0).m_name = "$piece_workbench";
        player.Repair(null, onShip);
        player.Repair(null, stationless);
        Assert.Equal(new[] { "Center: $msg_repaired", "Center: $msg_repaired" }, Messages()[5..]);
    }

    [Fact]
    public void LocalPlayerRemovesAimedPieceWithoutStationInRange()
    {
        player.m_hoveringPiece = piece;
        Assert.True(player.RemovePiece());
        Assert.True(piece == null);
    }

    [Fact]
    public void RemovalCheckAloneAndOtherPlayersRemovalStillNeedTheStation()
    {
        Assert.False(player.CheckCanRemovePiece(piece));
        player.m_hoveringPiece = PieceFor(workbench);
        Assert.True(player.RemovePiece());
        Assert.False(player.CheckCanRemovePiece(piece));
        other.m_hoveringPiece = piece;
        Assert.False(other.RemovePiece());
        Assert.Same(workbench, piece.m_craftingStation);
    }

    [Fact]
    public void OnlyTheLocalPlayerUsesAStationWithoutRoof()
    {
        Assert.True(workbench.CheckUsable(player, true));
        Assert.True(workbench.m_craftRequireRoof);
        Assert.False(workbench.CheckUsable(other, true));
        Assert.Equal(new[] { "Center: $msg_stationneedroof" }, Messages());
    }

    private string[] Messages() => console.ToString().Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    private T Place<T>(float x) where T : Component, new()
    {
        var gameObject = new GameObject();
        scene.Add(gameObject);
        var component = gameObject.AddComponent<T>();
        component.transform.position = new Vector3(x, 0, 0);
        return component;
    }

    private Piece PieceFor(CraftingStation station)
    {
        var built = Place<Piece>(0);
        built.m_craftingStation = station;
        return built;
    }
}
