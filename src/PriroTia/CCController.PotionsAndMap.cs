/*
 * Handles effect commands that each take an id, an unused argument string and a check flag. Each
 * handler tests whether its effect can apply now and calls Retry(id) if not. When check is set it
 * calls Success(id) without acting; otherwise it applies the effect and then reports success. The
 * potion commands act during combat on the player from GetTargetPlayer, while the map commands
 * only set shared flags such as automove or addchest. The execute methods do the map work: they
 * click a next room or retype the rooms reachable from the current one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Godot;
using MegaCrit.Sts2.Core.Audio.Debug;
using MegaCrit.Sts2.Core.AutoSlay.Helpers;
using MegaCrit.Sts2.Core.Combat;
using MegaCrit.Sts2.Core.Commands;
using MegaCrit.Sts2.Core.Entities.Players;
using MegaCrit.Sts2.Core.Entities.Potions;
using MegaCrit.Sts2.Core.Hooks;
using MegaCrit.Sts2.Core.Map;
using MegaCrit.Sts2.Core.Models;
using MegaCrit.Sts2.Core.Models.Potions;
using MegaCrit.Sts2.Core.Multiplayer.Game;
using MegaCrit.Sts2.Core.Nodes;
using MegaCrit.Sts2.Core.Nodes.Screens.Map;
using MegaCrit.Sts2.Core.Runs;

namespace PriroTia;

public partial class CCController : Node2D
{
	/// <summary>
	/// Retries when not in combat, when no target player is found, or when the potion count equals
	/// the slot count, meaning no slot is free. Only when all three tests pass can check mode
	/// report success.
	/// </summary>
	public async Task regenpot(int id, string arg, bool check)
	{
		if (!IsCombat(id))
		{
			Retry(id);
			return;
		}
		CombatState combatState = CombatManager.Instance.DebugOnlyGetState();
		List<Player> players = combatState.Players.ToList();
		Player player = GetTargetPlayer(players);
		if (player == null)
		{
			Retry(id);
			return;
		}
		IReadOnlyList<PotionModel> slots = player.PotionSlots;
		IEnumerable<PotionModel> pots = player.Potions;
		if (slots.Count() == pots.Count())
		{
			Retry(id);
			return;
		}
		if (check)
		{
			Success(id);
			return;
		}

		// The instance returned by ToMutable is the one that is added, animated and passed to the
		// hook, so all three refer to the same potion object.
		PotionModel pot = ModelDb.Potion<RegenPotion>().ToMutable();
		// If AddPotionInternal reports failure, the command retries and plays no sound, runs no
		// animation and calls no hook.
		var result = player.AddPotionInternal(pot);
		if (result.success)
		{
			// The null-conditional calls skip the sound or the top-bar animation when their
			// singleton is absent, and the potion stays added either way.
			NDebugAudioManager.Instance?.Play("gain_potion.mp3", 1.0f);
			NRun.Instance?.GlobalUi.TopBar.PotionContainer.AnimatePotion(pot);
			// Success is reported only after the AfterPotionProcured hook has finished; the combat
			// state is read again for that call.
			await Hook.AfterPotionProcured(player.RunState, CombatManager.Instance.DebugOnlyGetState(), pot);
            Success(id);
		}
		else
		{
            Retry(id);
        }
	}

	/// <summary>
	/// Discards one held potion at random during combat. It retries when out of combat, when there
	/// is no target player, or when the player holds no potions.
	/// </summary>
	public async Task takepot(int id, string arg, bool check)
	{
		if (!IsCombat(id))
		{
			Retry(id);
			return;
		}
		CombatState combatState = CombatManager.Instance.DebugOnlyGetState();
		List<Player> players = combatState.Players.ToList();
		Player player = GetTargetPlayer(players);
		if (player == null)
		{
			Retry(id);
			return;
		}
		List<PotionModel> potions = player.Potions.ToList();
		if (potions.Count() < 1)
		{
			Retry(id);
			return;
		}
		if (check)
		{
			Success(id);
			return;
		}

		// randomize(count) is used directly as a list index, so it must return a value below the
		// count. For example, with 3 potions it must return 0, 1 or 2.
		PotionModel pot = potions[randomize(potions.Count())];
		await PotionCmd.Discard(pot);
		Success(id);
	}

	/// <summary>
	/// Queues a single automatic map move by setting automove. While a move is already pending,
	/// further requests retry. The log line prints even in check mode.
	/// </summary>
	public async Task movemap(int id, string arg, bool check)
	{
		GD.Print("[PriroTia] queuing move");
		if (automove)
		{
			Retry(id);
			return;
		}
		if (check)
		{
			Success(id);
			return;
		}
		automove = true;
        Success(id);
	}

	public async Task chestmap(int id, string arg, bool check)
	{
        // The five room-type flags act as one shared slot. While any one of them is set, chestmap,
        // shopmap, elitemap, restmap and eventmap all retry. For example, a pending addchest makes
        // a shopmap request retry.
        if (addchest || addshop || addelite || addrest || addevent)
        {
            Retry(id);
            return;
        }
        if (check)
        {
            Success(id);
            return;
        }
		addchest = true;
        Success(id);
    }
    /// <summary>
    /// Same gate as chestmap, but claims the shared slot with addshop.
    /// </summary>
    public async Task shopmap(int id, string arg, bool check)
    {
        if (addchest || addshop || addelite || addrest || addevent)
        {
            Retry(id);
            return;
        }
        if (check)
        {
            Success(id);
            return;
        }
        addshop = true;
        Success(id);
    }
    /// <summary>
    /// Same gate as chestmap, but claims the shared slot with addelite.
    /// </summary>
    public async Task elitemap(int id, string arg, bool check)
    {
        if (addchest || addshop || addelite || addrest || addevent)
        {
            Retry(id);
            return;
        }
        if (check)
        {
            Success(id);
            return;
        }
        addelite = true;
        Success(id);
    }
    /// <summary>
    /// Same gate as chestmap, but claims the shared slot with addrest.
    /// </summary>
    public async Task restmap(int id, string arg, bool check)
    {
        if (addchest || addshop || addelite || addrest || addevent)
        {
            Retry(id);
            return;
        }
        if (check)
        {
            Success(id);
            return;
        }
        addrest = true;
        Success(id);
    }
    /// <summary>
    /// Same gate as chestmap, but claims the shared slot with addevent.
    /// </summary>
    public async Task eventmap(int id, string arg, bool check)
    {
        if (addchest || addshop || addelite || addrest || addevent)
        {
            Retry(id);
            return;
        }
        if (check)
        {
            Success(id);
            return;
        }
        addevent = true;
        Success(id);
    }

    /// <summary>
    /// Collects every NMapPoint under the map screen and picks a destination. Before any visit it
    /// takes a row-0 point; after that it takes a random child of the last visited coordinate. It
    /// then waits for that point to become enabled and clicks it. Each First call throws
    /// InvalidOperationException if no point matches.
    /// </summary>
    public async Task executemove()
	{
        GD.Print("[PriroTia] executing move");
        Node root = ((SceneTree)Engine.GetMainLoop()).Root;
        NRun runNode = root.GetNode<NRun>("/root/Game/RootSceneContainer/Run");
        List<NMapPoint> all_rooms = UiHelper.FindAll<NMapPoint>(runNode.GlobalUi.MapScreen);

        RunState runState = RunManager.Instance.DebugOnlyGetState();
        NMapPoint nextRoom;
        if (runState.VisitedMapCoords.Count == 0)
        {
            // Initial room
            nextRoom = all_rooms.First(mp => mp.Point.coord.row == 0);
        }
        else
        {
            IReadOnlyList<MapCoord> visitedCoords = runState.VisitedMapCoords;
            MapCoord lastCoord = visitedCoords[visitedCoords.Count - 1];
            // The current position is the last entry of VisitedMapCoords, matched to a screen node
            // by coordinate equality.
            NMapPoint curPoint = all_rooms.First(mp => mp.Point.coord.Equals(lastCoord));
            List<MapPoint> options = curPoint.Point.Children.ToList();
            // The index must fall within the child count. For example, with 2 children
            // randomize(2) must give 0 or 1.
            MapPoint chosen = options[randomize(curPoint.Point.Children.Count)];
            nextRoom = all_rooms.First(mp => mp.Point.coord.Equals(chosen.coord));
        }

        // Wait until the room is clickable
        await WaitHelper.Until(
            () => nextRoom.IsEnabled,
            new CancellationTokenSource().Token,
            TimeSpan.FromSeconds(10),
            "Map point not enabled"
        );

        // Only the host enqueues a CCMapAction named "movemap" through ActionQueueSynchronizer. It
        // carries the local player and the rngover, choiceover, playover and viewover values.
        await UiHelper.Click(nextRoom);
        if (nettype == NetGameType.Host)
            RunManager.Instance.ActionQueueSynchronizer.RequestEnqueue(new CCMapAction(GetLocalPlayer(), "movemap", rngover, choiceover, new List<ulong> { playover }, viewover));
    }

    /// <summary>
    /// Retypes every non-boss child of the last visited point to Treasure. Rooms are changed only
    /// once a room has been visited, because only the else branch does this.
    /// </summary>
    public async Task executechest()
    {
        Node root = ((SceneTree)Engine.GetMainLoop()).Root;
        NRun runNode = root.GetNode<NRun>("/root/Game/RootSceneContainer/Run");
        List<NMapPoint> all_rooms = UiHelper.FindAll<NMapPoint>(runNode.GlobalUi.MapScreen);

        RunState runState = RunManager.Instance.DebugOnlyGetState();
        NMapPoint nextRoom;
        if (runState.VisitedMapCoords.Count == 0)
        {
            // Initial room
            nextRoom = all_rooms.First(mp => mp.Point.coord.row == 0);
        }
        else
        {
            IReadOnlyList<MapCoord> visitedCoords = runState.VisitedMapCoords;
            MapCoord lastCoord = visitedCoords[visitedCoords.Count - 1];
            NMapPoint curPoint = all_rooms.First(mp => mp.Point.coord.Equals(lastCoord));
            List<MapPoint> options = curPoint.Point.Children.ToList();
            // Each child MapPoint is changed in place. The matching node then calls
            // RefreshVisualsInstantly so its icon shows the new type. Boss children are skipped
            // and keep their type.
            foreach (MapPoint child in options)
            {
                if (child.PointType == MapPointType.Boss) continue;
                nextRoom = all_rooms.First(mp => mp.Point.coord.Equals(child.coord));
                child.PointType = MapPointType.Treasure;
                nextRoom.RefreshVisualsInstantly();
            }
        }
    }

    /// <summary>
    /// Same traversal as executechest, but each non-boss child of the current point becomes a Shop.
    /// </summary>
    public async Task executeshop()
    {
        Node root = ((SceneTree)Engine.GetMainLoop()).Root;
        NRun runNode = root.GetNode<NRun>("/root/Game/RootSceneContainer/Run");
        List<NMapPoint> all_rooms = UiHelper.FindAll<NMapPoint>(runNode.GlobalUi.MapScreen);

        RunState runState = RunManager.Instance.DebugOnlyGetState();
        NMapPoint nextRoom;
        if (runState.VisitedMapCoords.Count == 0)
        {
            // Initial room
            nextRoom = all_rooms.First(mp => mp.Point.coord.row == 0);
        }
        else
        {
            IReadOnlyList<MapCoord> visitedCoords = runState.VisitedMapCoords;
            MapCoord lastCoord = visitedCoords[visitedCoords.Count - 1];
            NMapPoint curPoint = all_rooms.First(mp => mp.Point.coord.Equals(lastCoord));
            List<MapPoint> options = curPoint.Point.Children.ToList();
            foreach (MapPoint child in options)
            {
                if (child.PointType == MapPointType.Boss) continue;
                nextRoom = all_rooms.First(mp => mp.Point.coord.Equals(child.coord));
                child.PointType = MapPointType.Shop;
                nextRoom.RefreshVisualsInstantly();
            }
        }
    }

    /// <summary>
    /// Same traversal as executechest, but each non-boss child becomes an Elite.
    /// </summary>
    public async Task executeelite()
    {
        Node root = ((SceneTree)Engine.GetMainLoop()).Root;
        NRun runNode = root.GetNode<NRun>("/root/Game/RootSceneContainer/Run");
        List<NMapPoint> all_rooms = UiHelper.FindAll<NMapPoint>(runNode.GlobalUi.MapScreen);

        RunState runState = RunManager.Instance.DebugOnlyGetState();
        NMapPoint nextRoom;
        if (runState.VisitedMapCoords.Count == 0)
        {
            // Initial room
            nextRoom = all_rooms.First(mp => mp.Point.coord.row == 0);
        }
        else
        {
            IReadOnlyList<MapCoord> visitedCoords = runState.VisitedMapCoords;
            MapCoord lastCoord = visitedCoords[visitedCoords.Count - 1];
            NMapPoint curPoint = all_rooms.First(mp => mp.Point.coord.Equals(lastCoord));
            List<MapPoint> options = curPoint.Point.Children.ToList();
            foreach (MapPoint child in options)
            {
                // The Boss check comes before the node lookup and the type change, so a boss room
                // is neither looked up nor retyped.
                if (child.PointType == MapPointType.Boss) continue;
                nextRoom = all_rooms.First(mp => mp.Point.coord.Equals(child.coord));
                child.PointType = MapPointType.Elite;
                nextRoom.RefreshVisualsInstantly();
            }
        }
    }

    /// <summary>
    /// Same traversal as executechest, but each non-boss child becomes a RestSite.
    /// </summary>
    public async Task executerest()
    {
        Node root = ((SceneTree)Engine.GetMainLoop()).Root;
        NRun runNode = root.GetNode<NRun>("/root/Game/RootSceneContainer/Run");
        List<NMapPoint> all_rooms = UiHelper.FindAll<NMapPoint>(runNode.GlobalUi.MapScreen);

        RunState runState = RunManager.Instance.DebugOnlyGetState();
        NMapPoint nextRoom;
        if (runState.VisitedMapCoords.Count == 0)
        {
            // Initial room
            nextRoom = all_rooms.First(mp => mp.Point.coord.row == 0);
        }
        else
        {
            IReadOnlyList<MapCoord> visitedCoords = runState.VisitedMapCoords;
            MapCoord lastCoord = visitedCoords[visitedCoords.Count - 1];
            NMapPoint curPoint = all_rooms.First(mp => mp.Point.coord.Equals(lastCoord));
            List<MapPoint> options = curPoint.Point.Children.ToList();
            foreach (MapPoint child in options)
            {
                if (child.PointType == MapPointType.Boss) continue;
                nextRoom = all_rooms.First(mp => mp.Point.coord.Equals(child.coord));
                child.PointType = MapPointType.RestSite;
                nextRoom.RefreshVisualsInstantly();
            }
        }
    }

    /// <summary>
    /// Same traversal as executechest, but each non-boss child becomes Unknown, the type this event
    /// command assigns.
    /// </summary>
    public async Task executeevent()
    {
        Node root = ((SceneTree)Engine.GetMainLoop()).Root;
        NRun runNode = root.GetNode<NRun>("/root/Game/RootSceneContainer/Run");
        List<NMapPoint> all_rooms = UiHelper.FindAll<NMapPoint>(runNode.GlobalUi.MapScreen);

        RunState runState = RunManager.Instance.DebugOnlyGetState();
        NMapPoint nextRoom;
        if (runState.VisitedMapCoords.Count == 0)
        {
            // Initial room
            nextRoom = all_rooms.First(mp => mp.Point.coord.row == 0);
        }
        else
        {
            IReadOnlyList<MapCoord> visitedCoords = runState.VisitedMapCoords;
            MapCoord lastCoord = visitedCoords[visitedCoords.Count - 1];
            NMapPoint curPoint = all_rooms.First(mp => mp.Point.coord.Equals(lastCoord));
            List<MapPoint> options = curPoint.Point.Children.ToList();
            foreach (MapPoint child in options)
            {
                if (child.PointType == MapPointType.Boss) continue;
                nextRoom = all_rooms.First(mp => mp.Point.coord.Equals(child.coord));
                child.PointType = MapPointType.Unknown;
                nextRoom.RefreshVisualsInstantly();
            }
        }
    }

    /// <summary>
    /// An empty override, so this node draws nothing of its own.
    /// </summary>
    public override void _Draw()
	{
	}
}
