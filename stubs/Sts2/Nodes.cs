// Stand-in for the game's nodes: the run node with its top bar and map screen, the combat room's
// creature nodes and the helpers that find and click nodes. Nothing is drawn and no sound plays.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Godot;
using MegaCrit.Sts2.Core.Entities.Creatures;
using MegaCrit.Sts2.Core.Map;
using MegaCrit.Sts2.Core.Models;
using MegaCrit.Sts2.Core.Nodes.CommonUi;
using MegaCrit.Sts2.Core.Nodes.Combat;
using MegaCrit.Sts2.Core.Nodes.Screens.Map;
using MegaCrit.Sts2.Core.Nodes.TopBar;
using MegaCrit.Sts2.Core.Runs;

namespace MegaCrit.Sts2.Core.Nodes
{
    public class NRun : Node
    {
        public NRun() => Instance = this;

        public static NRun Instance { get; private set; }

        public NGlobalUi GlobalUi { get; } = new();
    }
}

namespace MegaCrit.Sts2.Core.Nodes.CommonUi
{
    public class NGlobalUi : Node
    {
        public NTopBar TopBar { get; } = new();

        public NMapScreen MapScreen { get; } = new();
    }

    public enum CardPreviewStyle
    {
        HorizontalLayout
    }
}

namespace MegaCrit.Sts2.Core.Nodes.TopBar
{
    public class NTopBar : Node
    {
        public NPotionContainer PotionContainer { get; } = new();
    }

    public class NPotionContainer : Node
    {
        public void AnimatePotion(PotionModel potion, Vector2? startPosition = null) {}
    }
}

namespace MegaCrit.Sts2.Core.Nodes.Screens.Map
{
    public class NMapScreen : Node
    {
        public bool IsOpen { get; private set; }

        // Opening lays out one point node for each point of the run's map.
        public void Open()
        {
            Children.Clear();
            foreach (var point in RunManager.Instance.DebugOnlyGetState().Map.Points) AddChild(new NMapPoint(point));
            IsOpen = true;
        }

        public void Close() => IsOpen = false;
    }

    public class NMapPoint(MapPoint point) : Node
    {
        public MapPoint Point { get; } = point;

        // On the open map: a row-0 point at the start of the run, else a child of the last visited point.
        public bool IsEnabled
        {
            get
            {
                var runState = RunManager.Instance.DebugOnlyGetState();
                var visited = runState.VisitedMapCoords;
                return ((NMapScreen)Parent).IsOpen && (visited.Count == 0
                    ? Point.coord.row == 0
                    : runState.Map.Points.First(p => p.coord == visited[^1]).Children.Contains(Point));
            }
        }

        public void RefreshVisualsInstantly() {}
    }
}

namespace MegaCrit.Sts2.Core.Nodes.Rooms
{
    public class NCombatRoom : Node
    {
        private readonly Dictionary<Creature, NCreature> creatureNodes = new();

        public static NCombatRoom Instance { get; internal set; }

        public NCreature GetCreatureNode(Creature creature)
        {
            if (!creatureNodes.TryGetValue(creature, out var node)) creatureNodes[creature] = node = new NCreature();
            return node;
        }
    }
}

namespace MegaCrit.Sts2.Core.Nodes.Combat
{
    public class NCreature : Node2D {}
}

namespace MegaCrit.Sts2.Core.Audio.Debug
{
    // There is no sound device, so there is no instance.
    public class NDebugAudioManager : Node
    {
        public static NDebugAudioManager Instance { get; }

        public void Play(string file, float volume = 1f) {}
    }
}

namespace MegaCrit.Sts2.Core.AutoSlay.Helpers
{
    public static class UiHelper
    {
        public static List<T> FindAll<T>(Node root) where T : Node
            => root.Children.SelectMany(c => (c is T t ? new List<T> { t } : new List<T>()).Concat(FindAll<T>(c))).ToList();

        // A click on an enabled map point travels there.
        public static Task Click(NMapPoint point) => point.IsEnabled ? RunManager.Instance.EnterMapPoint(point.Point) : Task.CompletedTask;
    }

    public static class WaitHelper
    {
        public static async Task Until(Func<bool> condition, CancellationToken token, TimeSpan timeout, string message)
        {
            var deadline = DateTime.UtcNow + timeout;
            while (!condition())
            {
                if (DateTime.UtcNow > deadline) throw new TimeoutException(message);
                await Task.Delay(50, token);
            }
        }
    }
}
