// Does the plugin loader's part: starts FreeBuild as the loader does, has the local player act once
// for each job in a small scene, prints each result, then destroys the plugin.
using System;
using CyvaNia.FreeBuild;
using UnityEngine;
using Object = UnityEngine.Object;

var plugin = new GameObject().AddComponent<FreeBuild>();
var player = Player.m_localPlayer = new GameObject().AddComponent<Player>();
player.m_knownStations["$piece_workbench"] = 1;
var workbench = Place<CraftingStation>(100);
workbench.m_name = "$piece_workbench";
workbench.m_craftRequireRoof = true;
var forge = Place<CraftingStation>(100);
forge.m_name = "$piece_forge";
var wall = PieceFor(workbench);
var unknown = PieceFor(forge);
var floor = PieceFor(workbench);
var deck = PieceFor(workbench);
deck.gameObject.AddComponent<Ship>();

Console.WriteLine($"Build a wall with the workbench out of range: {player.HaveRequirements(wall, Player.RequirementMode.CanBuild)}");
Console.WriteLine($"Build a piece of an unknown station: {player.HaveRequirements(unknown, Player.RequirementMode.CanBuild)}");
Console.WriteLine("Repair a floor with the workbench out of range:");
player.Repair(null, floor);
Console.WriteLine("Repair a piece on a ship with the workbench out of range:");
player.Repair(null, deck);
player.m_hoveringPiece = floor;
Console.WriteLine($"Remove the floor with the workbench out of range: {player.RemovePiece()}");
Console.WriteLine($"Use the workbench without a roof: {workbench.CheckUsable(player, true)}");
Object.Destroy(plugin);
Console.WriteLine($"Plugin destroyed; build the wall again: {player.HaveRequirements(wall, Player.RequirementMode.CanBuild)}");

static T Place<T>(float x) where T : Component, new()
{
    var component = new GameObject().AddComponent<T>();
    component.transform.position = new Vector3(x, 0, 0);
    return component;
}

static Piece PieceFor(CraftingStation station)
{
    var piece = Place<Piece>(0);
    piece.m_craftingStation = station;
    return piece;
}
