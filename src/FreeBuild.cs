/*
 * Lets the local player build, repair and remove pieces by detaching a piece's crafting station
 * while each player check runs, then putting it back. Awake looks up the needed members by
 * reflection and installs each Harmony patch as a prefix paired with a finalizer. If any patch
 * fails, all of them are removed and the error is rethrown. Each prefix passes the detached
 * station, or the old value, to its finalizer through __state, so the original is restored even
 * when the patched method throws. Building still needs the station known at level 1. CheckUsable
 * drops its roof requirement only while it runs for the local player.
 */
using System;
using System.Linq;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace CyvaNia.FreeBuild;

[BepInPlugin(Id, "Build Without Stations by CyvaNia", "1.2.0")]
public sealed class FreeBuild : BaseUnityPlugin
{
    private const string Id = "cyvania.freebuild";
    /// <summary>
    /// The RequirementMode value IsKnown, parsed at runtime because the enum is not public; in this
    /// mode BuildPrefix leaves the station attached.
    /// </summary>
    private static object discoveryMode;
    private static MethodInfo knowStationLevel;
    private static MethodInfo characterMessage;
    /// <summary>
    /// One shared argument array for Message, holding the default of every optional parameter with
    /// the first two overwritten; every call reuses it.
    /// </summary>
    private static object[] missingStationMessage;
    private static AccessTools.FieldRef<Piece, CraftingStation> pieceStation;
    private static AccessTools.FieldRef<CraftingStation, bool> needsRoof;
    private static AccessTools.FieldRef<CraftingStation, string> stationName;
    /// <summary>
    /// Non-null only while RemovePiece runs, so CheckCanRemovePiece can tell whether it was reached
    /// from inside that call; ThreadStatic keeps each thread's value separate.
    /// </summary>
    [ThreadStatic] private static Player removingPlayer;
    private Harmony harmony;

    private void Awake()
    {
        knowStationLevel = AccessTools.DeclaredMethod(typeof(Player), "KnowStationLevel", new[] { typeof(string), typeof(int) })
            ?? throw new MissingMethodException(typeof(Player).FullName, "KnowStationLevel");
        ConfigureMessages();
        discoveryMode = Enum.Parse(AccessTools.Inner(typeof(Player), "RequirementMode"), "IsKnown");
        pieceStation = AccessTools.FieldRefAccess<Piece, CraftingStation>("m_craftingStation");
        needsRoof = AccessTools.FieldRefAccess<CraftingStation, bool>("m_craftRequireRoof");
        stationName = AccessTools.FieldRefAccess<CraftingStation, string>("m_name");
        harmony = new Harmony(Id);
        try
        {
            // The fifth argument is a finalizer, which runs even when the original method throws,
            // so a detached station is always reattached.
            harmony.Patch(AccessTools.Method(typeof(Player), "HaveRequirements", new[] { typeof(Piece), AccessTools.Inner(typeof(Player), "RequirementMode") }), Hook("BuildPrefix"), null, null, Hook("RestoreStation"));
            harmony.Patch(AccessTools.Method(typeof(Player), "Repair", new[] { typeof(ItemDrop.ItemData), typeof(Piece) }), Hook("RepairPrefix"), null, null, Hook("RestoreStation"));
            harmony.Patch(AccessTools.Method(typeof(Player), "RemovePiece", Type.EmptyTypes), Hook("RemovePrefix"), null, null, Hook("RestoreRemovingPlayer"));
            harmony.Patch(AccessTools.Method(typeof(Player), "CheckCanRemovePiece", new[] { typeof(Piece) }), Hook("RemovalStationPrefix"), null, null, Hook("RestoreStation"));
            harmony.Patch(AccessTools.Method(typeof(CraftingStation), "CheckUsable", new[] { typeof(Player), typeof(bool) }), Hook("RoofPrefix"), null, null, Hook("RestoreRoof"));
        }
        catch
        {
            // Removes the patches already applied, so a partial set never stays active.
            harmony.UnpatchSelf();
            throw;
        }
    }

    private void OnDestroy() => harmony?.UnpatchSelf();

    private static void ConfigureMessages()
    {
        // Takes the first Message overload whose first two parameters are MessageType and string
        // and whose other parameters all have defaults, so it can be invoked with a complete
        // argument array.
        characterMessage = typeof(Player).GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
            .FirstOrDefault(method =>
            {
                var parameters = method.GetParameters();
                return method.Name == "Message" && method.ReturnType == typeof(void) && parameters.Length >= 2 &&
                       parameters[0].ParameterType == typeof(MessageHud.MessageType) &&
                       parameters[1].ParameterType == typeof(string) &&
                       parameters.Skip(2).All(parameter => parameter.HasDefaultValue);
            }) ?? throw new MissingMethodException(typeof(Player).FullName, "Message");

        missingStationMessage = characterMessage.GetParameters().Select(parameter => parameter.DefaultValue).ToArray();
        missingStationMessage[0] = MessageHud.MessageType.Center;
        missingStationMessage[1] = "$msg_missingstation";
    }

    private static HarmonyMethod Hook(string method) => new(typeof(FreeBuild), method);

    private static bool BuildPrefix(Player __instance, Piece __0, object __1, ref bool __result, out CraftingStation __state)
    {
        __state = null;
        // Other players, null pieces and no-cost mode fall through to the original check
        // unchanged.
        if (__instance != Player.m_localPlayer || __0 == null || __instance.NoCostCheat()) return true;
        var station = pieceStation(__0);
        if (station == null) return true;
        // An unknown station makes HaveRequirements report false without running the original.
        if (!(bool)knowStationLevel.Invoke(__instance, new object[] { stationName(station), 1 }))
        {
            __result = false;
            return false;
        }

        // Otherwise the station is detached and handed to RestoreStation through __state.
        if (!Equals(__1, discoveryMode)) __state = TemporarilyRemoveStation(__0);
        return true;
    }

    private static bool RepairPrefix(Player __instance, Piece __1, out CraftingStation __state)
    {
        __state = null;
        if (__instance != Player.m_localPlayer || __1 == null) return true;
        // A piece with no Ship or Vagon on itself, its parents or its children (inactive ones
        // included) is repaired with its station detached.
        if (__1.GetComponentInParent<Ship>() == null && __1.GetComponentInChildren<Ship>(true) == null &&
            __1.GetComponentInParent<Vagon>() == null && __1.GetComponentInChildren<Vagon>(true) == null)
        {
            __state = TemporarilyRemoveStation(__1);
            return true;
        }
        var station = pieceStation(__1);
        // For boats and carts, a piece without a station falls back to the "$piece_workbench"
        // name; with none in range of the piece, a message is shown and the original repair is
        // skipped.
        if (CraftingStation.HaveBuildStationInRange(station != null ? stationName(station) : "$piece_workbench", __1.transform.position) != null) return true;
        characterMessage.Invoke(__instance, missingStationMessage);
        return false;
    }

    private static void RemovePrefix(Player __instance, out Player __state)
    {
        // Keeps the earlier value so a nested call hands it back when it finishes.
        __state = removingPlayer;
        removingPlayer = __instance;
    }
    private static void RestoreRemovingPlayer(Player __state) => removingPlayer = __state;

    private static void RemovalStationPrefix(Player __instance, Piece __0, out CraftingStation __state)
    {
        __state = null;
        // Detaches the station only when this check runs inside the local player's own
        // RemovePiece, not when it is called alone.
        if (__instance == Player.m_localPlayer && __instance == removingPlayer) __state = TemporarilyRemoveStation(__0);
    }

    private static CraftingStation TemporarilyRemoveStation(Piece piece)
    {
        if (piece == null) return null;
        var station = pieceStation(piece);
        // Writing through the field ref changes the piece itself, so the caller must reattach the
        // returned station.
        pieceStation(piece) = null;
        return station;
    }

    private static void RestoreStation(CraftingStation __state, object[] __args)
    {
        if (__state == null) return;
        // HaveRequirements and CheckCanRemovePiece take the piece as argument 0. Repair passes
        // ItemData there, so the cast yields null and argument 1 is used.
        var piece = __args[0] as Piece;
        if (piece == null && __args.Length > 1) piece = __args[1] as Piece;
        if (piece != null) pieceStation(piece) = __state;
    }

    private static void RoofPrefix(CraftingStation __instance, Player __0, out bool __state)
    {
        // True only if this call cleared the roof flag, so RestoreRoof resets just the stations it
        // changed.
        __state = __0 != null && __0 == Player.m_localPlayer && needsRoof(__instance);
        if (__state) needsRoof(__instance) = false;
    }
    private static void RestoreRoof(CraftingStation __instance, bool __state) { if (__state) needsRoof(__instance) = true; }
}
