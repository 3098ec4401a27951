using System;
using System.Collections.Generic;
using System.IO;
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
